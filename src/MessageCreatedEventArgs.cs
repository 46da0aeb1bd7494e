/*
 * Event data carrying a single settable string message.
 */
using System;

namespace SimpleBGCProtocol
{
    public class MessageCreatedEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
