/*
 * Event data that holds recorded time blocks as a float matrix, kept by reference.
 */
using System;
using SignalProcessing.Library;

namespace PriraTo
{
    public class TimeDataRecordedArgs : EventArgs
    {
        public readonly float[,] TimeBlocks;

        public TimeDataRecordedArgs(float[,] currentTimeBlocks)
        {
            TimeBlocks = currentTimeBlocks;
        }
    }
}
