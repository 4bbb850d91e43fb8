using System;

namespace PriraTo
{
    /// <summary>
    /// MessageType is free text and is not validated.
    /// </summary>
    public class FeedbackdArgs : EventArgs
    {
        /// <summary>
        /// Type - Status, Warning, Error
        /// </summary>
        public readonly string MessageType;
        /// <summary>
        /// Message String
        /// </summary>
        public readonly string Message;
        public FeedbackdArgs(string messageType, string message)
        {
            this.MessageType = messageType;
            this.Message = message;
        }
    }
}
