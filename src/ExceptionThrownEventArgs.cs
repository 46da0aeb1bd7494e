/*
 * Carries one exception to ExceptionThrown handlers.
 */
using System;

namespace SimpleBGCProtocol
{
    public class ExceptionThrownEventArgs : EventArgs
    {
        public ExceptionThrownEventArgs(Exception ex)
        {
            Exception = ex;
        }

        public Exception Exception { get; set; }
    }
}
