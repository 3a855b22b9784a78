/*
 * Event data that carries one settable text message for a log event.
 */
using System;

namespace ConnectionManager
{
    public class LogMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public LogMessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
