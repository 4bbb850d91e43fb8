/*
 * Carries an elapsed time and a message as event data; both are set once in the constructor and
 * are readonly afterwards.
 */
using System;

namespace SignalProcessing.Library
{
    internal class WaitingSettlingArgs : EventArgs
    {
        public readonly double CurrentTimeElapsed;
        public readonly string CurrentMessage;

        public WaitingSettlingArgs(double currentTimeElapsed, string currentMessage)
        {
            this.CurrentTimeElapsed = currentTimeElapsed;
            this.CurrentMessage = currentMessage;
        }
    }
}
