/*
 * Event data that reports progress: a status message, the current time and the total duration,
 * stored as given without checks.
 */
using System;

namespace PriraTo
{
    public class TimeUpdatedArgs : EventArgs
    {
        public readonly string CurrentMessage;
        public readonly double CurrentTime;
        public readonly double Duration;

        public TimeUpdatedArgs(string currentMessage, double currentTime, double duration)
        {
            CurrentMessage = currentMessage;
            CurrentTime = currentTime;
            Duration = duration;
        }
    }
}
