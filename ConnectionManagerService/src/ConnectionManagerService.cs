/*
 * Hosts a ConnectionManagerCore.ConnectionManager as a Windows service. The constructor creates
 * the manager, OnStart gives it the service's event log and starts it, and OnStop stops it. Each
 * start and stop is recorded in the event log. Any unhandled exception in the process is written
 * there as an error with its message and stack trace.
 */
using System;
using System.Timers;
using System.ServiceProcess;

namespace ConnectionManagerService
{
    public partial class ConnectionManagerService : ServiceBase
    {
        ConnectionManagerCore.ConnectionManager _ConnectionManager;

        public ConnectionManagerService()
        {
            InitializeComponent();
            this.CanPauseAndContinue = false;

            _ConnectionManager = new ConnectionManagerCore.ConnectionManager();

            // Replaces the designer's "Service1" with the same name the installer registers.
            ServiceName = "GalroRa Connection Manager Service";

        }

        protected override void OnStart(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);

            // Assigned before Start so the manager already holds the log when it starts.
            _ConnectionManager.EventLog = EventLog;
            _ConnectionManager.Start();

            EventLog.WriteEntry("Service Started.", System.Diagnostics.EventLogEntryType.Information);
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            string ErrMsg = "Service Crashed.";
            ErrMsg += "\n";
            ErrMsg += "Exception: " + ex.Message;
            ErrMsg += "\n";
            ErrMsg += "StackTrace: " + ex.StackTrace;
            ErrMsg += "\n";
            this.EventLog.WriteEntry(ErrMsg, System.Diagnostics.EventLogEntryType.Error);
        }

        protected override void OnStop()
        {
            _ConnectionManager.Stop();

            EventLog.WriteEntry("Service Stopped.", System.Diagnostics.EventLogEntryType.Information);
        }
    }
}
