/*
 * Lets subclasses raise ExceptionThrown through one protected method. Nothing happens when no
 * handler is attached.
 */
using System;

namespace SimpleBGCProtocol
{
    public abstract class ExceptionThrownEventSource
    {
        public event EventHandler<ExceptionThrownEventArgs> ExceptionThrown;
        
        protected void RaiseExceptionThrown(Exception ex)
        {
            ExceptionThrown?.Invoke(this, new ExceptionThrownEventArgs(ex));
        }
    }
}
