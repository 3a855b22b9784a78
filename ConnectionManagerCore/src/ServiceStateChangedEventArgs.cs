/*
 * Event argument types for a service state snapshot, a connected flag and a log message. The
 * parameterless ServiceStateChangedEventArgs constructor supplies a fresh default
 * ServiceStateInfo.
 */
using ConnectionManagerCore.ServiceState;
using System;

namespace ConnectionManagerCore
{
    public class ServiceStateChangedEventArgs : EventArgs
    {
        public ServiceState.ServiceStateInfo ServiceState;

        public ServiceStateChangedEventArgs()
        {
            ServiceState = new ServiceStateInfo();
        }
        /// <summary>
        /// Stores the given reference, so handlers see the caller's object itself.
        /// </summary>
        public ServiceStateChangedEventArgs(ServiceState.ServiceStateInfo state)
        {
            ServiceState = state;
        }
    }

    public class ConnectStateEventArgument : EventArgs
    {
        public bool IsConnected;

        public ConnectStateEventArgument(bool state)
        {
            IsConnected = state;
        }
    }

    public class LogMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public LogMessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
