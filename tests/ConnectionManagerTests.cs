/*
 * Each test gets its own temporary folder and starts the modem script, which makes a file at the
 * given path and logs the commands it receives. Before Start, the manager's data, config, log and
 * statistics files are pointed into that folder. Every StateChanged record is kept in _States
 * under a lock. Tests wait for a matching record, then check it against the registry record, the
 * modem log, the statistics database or the log file. Dispose stops the manager, which deactivates
 * any connection, and kills the modem process.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ConnectionManagerCore;
using ConnectionManagerCore.ServiceState;
using Microsoft.Win32;
using Xunit;

namespace ConnectionManagerTests
{
    /// <summary>
    /// Runs ConnectionManager as the service joins it, against the modem stand-in, with its Config
    /// in a temporary folder.
    /// </summary>
    public class ConnectionManagerTests : IDisposable
    {
        /// <summary>
        /// Found relative to the test output folder: one level up, under stubs/modem.
        /// </summary>
        public static readonly string ModemScript = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs", "modem", "modem.sh"));

        /// <summary>
        /// xUnit makes a new instance for each test, so every test has its own folder and record
        /// list.
        /// </summary>
        private readonly string _Folder = TestUtil.NewFolder();
        /// <summary>
        /// Written on the manager's publishing thread and read on the test thread, so every access
        /// takes the lock.
        /// </summary>
        private readonly List<ServiceStateInfo> _States = new List<ServiceStateInfo>();
        private Process _Modem;
        private ConnectionManagerCore.ConnectionManager _Manager;

        public string ModemPath => Path.Combine(_Folder, "modem");
        public string ModemLog => Path.Combine(_Folder, "modem.log");

        /// <summary>
        /// Starts the modem stand-in at ModemPath with its commands logged to ModemLog.
        /// </summary>
        public static Process StartModem(string path, string log, string options = "")
        {
            // exec makes the started process the script itself, so killing it stops the modem;
            // stderr goes to the log file, and the options stay unquoted so several can be passed.
            var info = new ProcessStartInfo("bash", $"-c \"exec '{ModemScript}' '{path}' {options} 2>'{log}'\"") { UseShellExecute = false };
            Process modem = Process.Start(info);
            // Waits up to 10 seconds for the script to create its path.
            Assert.True(TestUtil.WaitFor(() => File.Exists(path), 10), "no modem at " + path);
            return modem;
        }

        public static ServiceStateInfo ReadRecord()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Config.REGISTRY_PATH))
            {
                ServiceStateInfo.TryParse(key?.GetValue("State") as string, out ServiceStateInfo state);
                return state;
            }
        }

        /// <summary>
        /// Null modemOptions starts no modem; null cfgLines writes no config file; {modem} in
        /// cfgLines becomes ModemPath.
        /// </summary>
        private void Start(string cfgLines, string modemOptions = "")
        {
            if (modemOptions != null)
                _Modem = StartModem(ModemPath, ModemLog, modemOptions);
            _Manager = new ConnectionManagerCore.ConnectionManager();
            // Set before Start so loading, logging and statistics all stay inside the test folder.
            _Manager.Cfg.AppDataFolder = Path.Combine(_Folder, "data");
            _Manager.Cfg.CfgFile = Path.Combine(_Folder, "data", "service.cfg");
            _Manager.Cfg.LogFile = Path.Combine(_Folder, "data", "log.txt");
            _Manager.Cfg.StatisticDbFile = Path.Combine(_Folder, "data", "statistic.info.db");
            if (cfgLines != null)
            {
                Directory.CreateDirectory(_Manager.Cfg.AppDataFolder);
                File.WriteAllText(_Manager.Cfg.CfgFile, cfgLines.Replace("{modem}", ModemPath));
            }
            // Subscribed before Start so the earliest published records are captured.
            _Manager.StateChanged += (sender, e) => { lock (_States) _States.Add(e.ServiceState); };
            _Manager.Start();
        }

        private ServiceStateInfo WaitForState(Func<ServiceStateInfo, bool> condition, int seconds = 20)
        {
            ServiceStateInfo found = null;
            // LastOrDefault takes the most recent matching record.
            Assert.True(TestUtil.WaitFor(() => { lock (_States) found = _States.LastOrDefault(condition); return found != null; }, seconds));
            return found;
        }

        private int CountStates(Func<ServiceStateInfo, bool> condition)
        {
            lock (_States) return _States.Count(condition);
        }

        private void StopManager()
        {
            // Stop waits for the modem task; nulling the field makes a second call do nothing.
            _Manager?.Stop();
            _Manager = null;
        }

        public void Dispose()
        {
            StopManager();
            if (_Modem != null)
                TestUtil.Kill(_Modem);
        }

        [Fact]
        public void AutoConnectPublishesStartedRecordAndStopDeactivates()
        {
            Start("PortAlias={modem}\nAPN=internet.test\nUseAutoApn=False\nUserName=user\nPassword=secret\n");

            // The event record and the registry record must agree on every checked field.
            ServiceStateInfo started = WaitForState(s => s.ConnectionState == ConnectionState.Started);
            ServiceStateInfo record = ReadRecord();
            foreach (ServiceStateInfo state in new[] { started, record })
            {
                Assert.Equal(ModemPortState.Opened, state.ModemPortState);
                Assert.Equal(ModemState.Detected, state.ModemState);
                Assert.Equal("353270000000017", state.IMEI);
                Assert.Equal("Stand-in Modem SM-1 1.0", state.ModemInfo);
                Assert.Equal(SimStatus.Ready, state.SimStatus);
                Assert.Equal(20, state.CsqRaw);
                Assert.Equal("Stand-in Net", state.CarrierName);
                Assert.Equal("internet.test", state.SelectedApn);
                Assert.Equal("10.64.0.2", state.IPAddress);
                Assert.Equal(ConnectionState.Started, state.ConnectionState);
            }
            Assert.Contains("modem: AT+CGAUTH=1,1,\"user\",\"secret\"", File.ReadAllText(ModemLog));

            // After Stop the registry says NotDefined, and the modem's last log line is the
            // deactivation.
            StopManager();
            Assert.Equal(ConnectionState.NotDefined, ReadRecord().ConnectionState);
            Assert.EndsWith("modem: context 1 deactivated\n", File.ReadAllText(ModemLog));
        }

        [Fact]
        public void StatisticsAreRecordedOnlyWhileStarted()
        {
            // AdapterFeature names the loopback adapter, which carries the packets sent below;
            // with no APN lines the defaults apply, giving an empty SelectedApn.
            Start("AdapterFeature=lo\nPortAlias={modem}\n");
            WaitForState(s => s.ConnectionState == ConnectionState.Started);
            Assert.Equal("", ReadRecord().SelectedApn);
            string connection = $"Data Source={_Manager.Cfg.StatisticDbFile};Version=3;";
            Func<long> countRows = () =>
            {
                using (var sqlite = new SQLiteConnection(connection))
                using (var command = new SQLiteCommand("SELECT COUNT(*) FROM Statistic WHERE BytesReceived > 0 AND BytesSent > 0", sqlite))
                {
                    sqlite.Open();
                    return (long)command.ExecuteScalar();
                }
            };
            using (var client = new UdpClient())
            {
                Assert.True(TestUtil.WaitFor(() =>
                {
                    // Each check sends 512 bytes to port 9 on loopback, so traffic keeps growing
                    // while the test waits.
                    client.Send(new byte[512], 512, new IPEndPoint(IPAddress.Loopback, 9));
                    try
                    {
                        // A missing database file, or fewer than two rows with traffic both ways,
                        // both mean keep waiting.
                        return File.Exists(_Manager.Cfg.StatisticDbFile) && countRows() >= 2;
                    }
                    catch (SQLiteException)
                    {
                        return false;  // the table is not there yet
                    }
                }, 20));
            }

            // After Stop and a 1.5 s settle, the row count must stay the same for another 2.5 s.
            StopManager();
            Thread.Sleep(1500);
            long rows = countRows();
            Thread.Sleep(2500);
            Assert.Equal(rows, countRows());
        }

        [Fact]
        public void FirstStartWritesDefaultsAndEditedValuesAreUsedNextStart()
        {
            // With no config and no modem, the first start writes the defaults and finds the port
            // not present.
            Start(null, modemOptions: null);
            StopManager();
            string cfgFile = Path.Combine(_Folder, "data", "service.cfg");
            string[] defaults = File.ReadAllLines(cfgFile);
            Assert.Contains("PortAlias=IMC Port (USB2)", defaults);
            Assert.Contains("AutoConnect=True", defaults);

            _Modem = StartModem(ModemPath, ModemLog);
            // Only PortAlias and AutoConnect change; every other default line is kept.
            File.WriteAllLines(cfgFile, defaults.Select(l => l.StartsWith("PortAlias=") ? "PortAlias=" + ModemPath : l.Replace("AutoConnect=True", "AutoConnect=False")));
            Start(null, modemOptions: null);
            // Records published before the clear are dropped, so the count below sees only later
            // polls.
            Thread.Sleep(500);
            lock (_States) _States.Clear();
            // Three polls with signal and carrier show that the dialogue runs without connecting.
            Assert.True(TestUtil.WaitFor(() => CountStates(s => s.CsqRaw == 20 && s.CarrierName == "Stand-in Net") >= 3, 20));
            Assert.Equal(ConnectionState.NotDefined, ReadRecord().ConnectionState);
            // Neither activation nor Stop's deactivation was sent, since the state never reached
            // Started.
            Assert.DoesNotContain("AT+CGACT", File.ReadAllText(ModemLog));
            StopManager();

            string log = File.ReadAllText(Path.Combine(_Folder, "data", "log.txt"));
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} ---- CONNECTION MANAGER STARTED -----", log);
            Assert.Contains("---- CONNECTION MANAGER STOPPED -----", log);
            Assert.Contains("---- STATISTIC TASK STARTED -----", log);
            Assert.Contains("Statistic: Start Statistics Task...", log);
        }

        [Theory]
        [InlineData("--no-sim")]
        [InlineData("--refuse-attach")]
        [InlineData(null)]
        public void FailuresArePublishedAndRetried(string modemOptions)
        {
            // With null options no modem runs, so the port is not present.
            Start("PortAlias={modem}\n", modemOptions);
            Func<ServiceStateInfo, bool> failed;
            if (modemOptions == "--no-sim")
                failed = s => s.SimStatus == SimStatus.NotInstalled && s.Message == "SIM is not ready: NotInstalled.";
            else if (modemOptions == "--refuse-attach")
                failed = s => s.ConnectionState == ConnectionState.UnspecifiedGprsError && s.Message == "AT+CGACT=1,1: +CME ERROR: 148";
            else
                failed = s => s.ModemPortState == ModemPortState.NotPresent && s.Message.Contains("is not present");
            WaitForState(failed);
            // A second matching record shows the failure came back after the retry pause.
            Assert.True(TestUtil.WaitFor(() => CountStates(failed) >= 2, 20), "not retried");
            // Without a SIM the dialogue never reaches Connect.
            if (modemOptions == "--no-sim")
                Assert.DoesNotContain("AT+CGACT", File.ReadAllText(ModemLog));
        }
    }
}
