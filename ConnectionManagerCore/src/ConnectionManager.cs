/*
 * Runs a serial modem dialogue on a long-running task and keeps one ServiceStateInfo record of
 * port, modem, SIM, signal and connection. Start loads Cfg, starts the StatisticManager and then
 * the task. Stop must follow Start: it cancels and waits for the task, deactivates context 1 if
 * connected, closes the port and publishes a NotDefined state. The task opens the port and checks
 * the modem and SIM. It then polls signal, carrier and registration every second and connects once
 * registered. PublishState sends the record to the registry and to StateChanged at each step.
 */
using ConnectionManagerCore.ServiceState;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectionManagerCore
{
    /// <summary>
    /// Talks to the modem on the port named by Cfg.PortAlias, brings the connection up when
    /// AutoConnect is set, and publishes the state to the registry and to StateChanged.
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// Pause between polls; it waits on the cancellation handle, so Stop ends it early.
        /// </summary>
        private const int POLL_INTERVAL = 1000;
        private const int RETRY_INTERVAL = 3000;

        // +CPIN replies in the order of the SimStatus members from Ready on.
        private static readonly string[] _PinCodes = { "READY", "SIM PIN", "SIM PIN2", "SIM PUK", "SIM PUK2",
            "PH-NET PIN", "PH-NET PUK", "PH-NETSUB PIN", "PH-NETSUB PUK", "PH-SP PIN", "PH-SP PUK", "PH-CORP PIN", "PH-CORP PUK" };

        public Config Cfg;
        public EventLog EventLog;

        /// <summary>
        /// Raised on the publishing thread: the modem task while it runs, then the thread calling
        /// Stop.
        /// </summary>
        public event EventHandler<ServiceStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Only the modem task changes this, and Stop does so only after that task has ended, so it
        /// takes no lock.
        /// </summary>
        private ServiceStateInfo _State;
        /// <summary>
        /// Kept out of the published record; it only decides in MainTask whether to connect.
        /// </summary>
        private RegistrationStatus _RegistrationStatus;
        private SerialPort _Port;
        private StatisticManager _StatisticManager;
        private Task _ModemTask;
        private CancellationTokenSource _CancelTokenSource;
        /// <summary>
        /// Log appends may come from more than one thread; the lock keeps each appended line whole.
        /// </summary>
        private readonly object _LogLock = new object();

        public ConnectionManager()
        {
            Cfg = new Config();
            _State = new ServiceStateInfo();
        }

        public void Start()
        {
            // Load must run first, because the next line already appends to Cfg.LogFile.
            Cfg.Load();
            PostLogMessage("---- CONNECTION MANAGER STARTED -----", true);

            _StatisticManager = new StatisticManager(this);
            _StatisticManager.Start();

            _CancelTokenSource = new CancellationTokenSource();
            // The token is also the state argument that MainTask reads back; LongRunning gives the
            // blocking loop a thread of its own.
            _ModemTask = new Task(MainTask, _CancelTokenSource.Token, TaskCreationOptions.LongRunning);
            _ModemTask.Start();
        }

        /// <summary>
        /// Waits for the modem task, then takes the connection down while the port is still open.
        /// </summary>
        public void Stop()
        {
            // Cancel wakes the waits in MainTask at once, but a command already waiting for a
            // reply ends only at its read timeout.
            _CancelTokenSource.Cancel();
            // Once Wait returns, no other thread uses _Port or _State, so the steps below can
            // change both.
            _ModemTask.Wait();

            // Deactivation is sent only while the port is open and the record says Started; a
            // failure is logged and shutdown goes on.
            if (_Port != null && _Port.IsOpen && _State.ConnectionState == ConnectionState.Started)
            {
                try
                {
                    SendCommand("AT+CGACT=0,1");
                }
                catch (Exception ex)
                {
                    PostLogMessage("Modem: " + ex.Message, true);
                }
            }
            ClosePort();
            // Published so the registry record no longer says Started once the service stops.
            _State.ConnectionState = ConnectionState.NotDefined;
            PublishState();

            _StatisticManager.Stop();
            PostLogMessage("---- CONNECTION MANAGER STOPPED -----", true);
        }

        /// <summary>
        /// Writes to EventLog when the service has set it; with writeToFile also appends the message,
        /// time-stamped, as one line of Cfg.LogFile.
        /// </summary>
        public void PostLogMessage(string message, bool writeToFile)
        {
            if (EventLog != null)
                EventLog.WriteEntry(message, EventLogEntryType.Information);

            if (writeToFile)
            {
                lock (_LogLock)
                {
                    // Each line holds the local time as yyyy-MM-dd HH:mm:ss.fff, a space, the
                    // message and a newline; AppendAllText creates the file but not its folder.
                    File.AppendAllText(Cfg.LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, message, Environment.NewLine));
                }
            }
        }

        /// <summary>
        /// Opens the port and runs the dialogue until cancelled. Any failure is published with its
        /// text in Message, the port is closed and the whole dialogue starts again after a pause.
        /// </summary>
        private void MainTask(object state)
        {
            CancellationToken token = (CancellationToken)state;
            PostLogMessage("Modem: Start Modem Task...", true);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    OpenPort();
                    DetectModem();
                    _State.Message = "";
                    while (!token.IsCancellationRequested)
                    {
                        PollModem();
                        bool registered = _RegistrationStatus == RegistrationStatus.RegisteredHome || _RegistrationStatus == RegistrationStatus.RegisteredRoaming;
                        // Connect is tried on each poll where all three conditions hold; a failed
                        // Connect throws, so the next attempt comes through the outer loop, after
                        // RETRY_INTERVAL, on a fresh port.
                        if (Cfg.AutoConnect && registered && _State.ConnectionState != ConnectionState.Started)
                            Connect();
                        PublishState();
                        // The token's wait handle returns early when Stop cancels, so the inner
                        // loop exits without waiting out the full interval.
                        token.WaitHandle.WaitOne(POLL_INTERVAL);
                    }
                }
                catch (Exception ex)
                {
                    // Only timeouts mark a communication failure; DetectModem turns a silent modem
                    // into a ModemException, so its NotDetected state is kept.
                    if (ex is TimeoutException)
                        _State.ModemState = ModemState.CommunicationFailure;
                    // The connection cannot be vouched for once the dialogue broke off.
                    if (_State.ConnectionState == ConnectionState.Started)
                    {
                        _State.ConnectionState = ConnectionState.NotDefined;
                        _State.IPAddress = "";
                    }
                    _State.Message = ex.Message;
                    PostLogMessage("Modem: " + ex.Message, true);
                    PublishState();
                    // The record is published before the port closes, so it still carries the port
                    // state from before the close.
                    ClosePort();
                    // The outer condition is checked after this pause, so a cancel during the
                    // pause ends the task.
                    token.WaitHandle.WaitOne(RETRY_INTERVAL);
                }
            }
        }

        private void OpenPort()
        {
            // Accepts a port name the system lists or any existing file path, such as a device
            // node.
            if (!SerialPort.GetPortNames().Contains(Cfg.PortAlias) && !File.Exists(Cfg.PortAlias))
            {
                _State.ModemPortState = ModemPortState.NotPresent;
                throw new ModemException(string.Format("Port [{0}] is not present.", Cfg.PortAlias));
            }

            // With these timeouts, a silent modem makes ReadLine and Write throw TimeoutException
            // instead of blocking.
            _Port = new SerialPort(Cfg.PortAlias, Cfg.Baudrate, Cfg.Parity, Cfg.DataBits, Cfg.StopBits);
            _Port.ReadTimeout = Cfg.ReadTimeout;
            _Port.WriteTimeout = Cfg.WriteTimeout;
            try
            {
                _Port.Open();
            }
            catch
            {
                // The original exception is rethrown for MainTask to log and publish.
                _State.ModemPortState = ModemPortState.OpenFailed;
                throw;
            }
            _State.ModemPortState = ModemPortState.Opened;
            PublishState();
        }

        private void ClosePort()
        {
            if (_Port == null)
                return;

            // Only a port that was open is marked PresentButClosed; an OpenFailed state is left as
            // it was.
            if (_Port.IsOpen)
                _State.ModemPortState = ModemPortState.PresentButClosed;
            _Port.Close();
            _Port = null;
        }

        private void DetectModem()
        {
            _State.ModemState = ModemState.Detecting;
            PublishState();
            try
            {
                // A timeout means nothing answered; an ERROR reply instead propagates as a
                // ModemException and leaves the state at Detecting.
                SendCommand("AT");
            }
            catch (TimeoutException)
            {
                _State.ModemState = ModemState.NotDetected;
                throw new ModemException("Modem not detected.");
            }
            _State.ModemState = ModemState.Detected;

            _State.IMEI = SendCommand("AT+CGSN");
            _State.ModemInfo = SendCommand("ATI");

            try
            {
                // Example: "+CPIN: SIM PIN" becomes "SIM PIN", index 1, so SimStatus.Ready + 1;
                // any text not in the table gives -1 and Error.
                int index = Array.IndexOf(_PinCodes, SendCommand("AT+CPIN?").Replace("+CPIN:", "").Trim());
                _State.SimStatus = (index < 0) ? SimStatus.Error : SimStatus.Ready + index;
            }
            catch (ModemException ex)
            {
                // Error code 10 is taken as no SIM, and any other code, or none, as Error; a
                // timeout is not caught here and ends the round.
                _State.SimStatus = (ex.ErrorCode == 10) ? SimStatus.NotInstalled : SimStatus.Error;
            }
            // Any status but Ready ends the round before polling, so no connection is tried
            // without a ready SIM.
            if (_State.SimStatus != SimStatus.Ready)
                throw new ModemException(string.Format("SIM is not ready: {0}.", _State.SimStatus));
        }

        private void PollModem()
        {
            // Example: "+CSQ: 20,99" gives CsqRaw 20; a reply without that form gives CsqNotRead.
            Match csq = Regex.Match(SendCommand("AT+CSQ"), @"\+CSQ: *(\d+),");
            _State.CsqRaw = csq.Success ? int.Parse(csq.Groups[1].Value) : ServiceStateInfo.CsqNotRead;

            // Example: +COPS: 0,0,"Net" gives Net; a reply with no quoted operator, such as +COPS:
            // 0, gives an empty name.
            Match cops = Regex.Match(SendCommand("AT+COPS?"), "\\+COPS: *\\d+,\\d+,\"([^\"]*)\"");
            _State.CarrierName = cops.Success ? cops.Groups[1].Value : "";

            // Example: "+CREG: 0,5" gives 5, cast without a range check; a number too large for
            // int throws OverflowException and ends the round like any failure.
            Match creg = Regex.Match(SendCommand("AT+CREG?"), @"\+CREG: *\d+,(\d+)");
            _RegistrationStatus = creg.Success ? (RegistrationStatus)int.Parse(creg.Groups[1].Value) : RegistrationStatus.Unknown;
        }

        private void Connect()
        {
            // With UseAutoApn set, the context is defined with an empty APN.
            _State.SelectedApn = Cfg.UseAutoApn ? "" : Cfg.APN;
            _State.IPAddress = "";
            _State.ConnectionState = ConnectionState.SettingUp;
            PublishState();
            try
            {
                // Example: APN internet.test sends AT+CGDCONT=1,"IP","internet.test"; context 1 is
                // the one later activated, read back and deactivated by Stop.
                SendCommand(string.Format("AT+CGDCONT=1,\"IP\",\"{0}\"", _State.SelectedApn));
                if (!string.IsNullOrEmpty(Cfg.UserName))
                    SendCommand(string.Format("AT+CGAUTH=1,1,\"{0}\",\"{1}\"", Cfg.UserName, Cfg.Password));
                SendCommand("AT+CGACT=1,1");
            }
            catch (Exception ex)
            {
                // +CME ERROR 148 becomes UnspecifiedGprsError and every other failure, timeouts
                // included, StartFailed; the rethrow lets MainTask publish it and restart the
                // dialogue.
                bool gprsError = ex is ModemException modemException && modemException.ErrorCode == 148;
                _State.ConnectionState = gprsError ? ConnectionState.UnspecifiedGprsError : ConnectionState.StartFailed;
                throw;
            }

            string reply = SendCommand("AT+CGPADDR=1");
            Match address = Regex.Match(reply, "\\+CGPADDR: *1,\"?([0-9A-Fa-f.:]+)\"?");
            if (!address.Success)
            {
                _State.ConnectionState = ConnectionState.UnexpectedReply;
                throw new ModemException("Unexpected reply to AT+CGPADDR=1: " + reply);
            }
            // Started is not published here; MainTask publishes it right after Connect returns.
            _State.IPAddress = address.Groups[1].Value;
            _State.ConnectionState = ConnectionState.Started;
            PostLogMessage(string.Format("Modem: Connected, APN [{0}], IP {1}", _State.SelectedApn, _State.IPAddress), true);
        }

        /// <summary>
        /// Sends one command and returns the lines of its reply before OK, joined with '\n'. ERROR
        /// and +CME ERROR replies throw a ModemException; a silent modem throws TimeoutException.
        /// </summary>
        private string SendCommand(string command)
        {
            // Drops leftover input, such as a late reply or an unsolicited line, so it is not read
            // as part of this reply.
            _Port.DiscardInBuffer();
            // The command ends with CR; ReadLine waits for the port's NewLine, and Trim removes
            // any CR left on a line.
            _Port.Write(command + "\r");

            StringBuilder reply = new StringBuilder();
            while (true)
            {
                string line = _Port.ReadLine().Trim();
                // Skips blank lines and the modem's echo of the command.
                if (line.Length == 0 || line == command)
                    continue;
                if (line == "OK")
                    return reply.ToString();
                if (line == "ERROR")
                    throw new ModemException(command + ": ERROR");
                if (line.StartsWith("+CME ERROR:"))
                {
                    // Example: "+CME ERROR: 148" leaves " 148" after the 11-character prefix, so
                    // the code is 148; text that is not a number leaves the code at 0.
                    int.TryParse(line.Substring(11).Trim(), out int code);
                    throw new ModemException(command + ": " + line, code);
                }
                // Example: reply lines "a" and "b" return "a\nb".
                if (reply.Length > 0)
                    reply.Append('\n');
                reply.Append(line);
            }
        }

        /// <summary>
        /// Writes the record to HKLM\Config.REGISTRY_PATH\State and hands a copy to StateChanged.
        /// </summary>
        private void PublishState()
        {
            ServiceStateInfo state = _State.Clone();
            // CreateSubKey opens or creates the key under HKLM; the value is the record's ToString
            // form, which readers parse back with ServiceStateInfo.TryParse.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Config.REGISTRY_PATH))
            {
                key.SetValue("State", state.ToString());
            }
            StateChanged?.Invoke(this, new ServiceStateChangedEventArgs(state));
        }
    }
}
