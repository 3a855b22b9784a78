/*
 * Runs the built service as its own process under mono-service, with a modem process behind a
 * pseudo-terminal. It waits for the registry state record to reach Started, then stops the service
 * through its lock file and checks the event log, the application log and the modem log. The real
 * Config folder and file are used, so the previous config text is saved first and written back
 * afterwards. A second part calls the service's private unhandled-exception handler by reflection
 * and checks the crash entry it logs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using ConnectionManagerCore;
using ConnectionManagerCore.ServiceState;
using Microsoft.Win32;
using Xunit;

namespace ConnectionManagerTests
{
    public class ServiceTests
    {
        /// <summary>
        /// Reads every .log file anywhere below the folder and joins their text, so entries are
        /// found wherever they were written.
        /// </summary>
        static string Events(string folder)
        {
            return string.Concat(Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        static void StopService(string lockFile)
        {
            // Passes the process id held in the lock file to kill, whose default signal makes
            // mono-service stop the service.
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
        }

        /// <summary>
        /// Starts the built service under mono-service as the README does, against the modem
        /// stand-in, in Config's own folder; the Config's file is put back afterwards.
        /// </summary>
        [Fact]
        public void ServiceRunsManagerUnderMonoServiceAndLogsCrashes()
        {
            string folder = TestUtil.NewFolder();
            string events = Path.Combine(folder, "events");
            string lockFile = Path.Combine(folder, "service.lock");
            Config config = new Config();
            Directory.CreateDirectory(config.AppDataFolder);
            string previousCfg = File.Exists(config.CfgFile) ? File.ReadAllText(config.CfgFile) : null;
            // The log file is shared with earlier runs, so its current length marks where this
            // run's text begins.
            long logStart = File.Exists(config.LogFile) ? new FileInfo(config.LogFile).Length : 0;
            Process modem = ConnectionManagerTests.StartModem(Path.Combine(folder, "modem"), Path.Combine(folder, "modem.log"));
            try
            {
                // The config holds only the port, pointing at the modem's pseudo-terminal in the
                // test folder.
                File.WriteAllText(config.CfgFile, $"PortAlias={folder}/modem\n");
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Config.REGISTRY_PATH))
                    key.DeleteValue("State", false);
                var info = new ProcessStartInfo("mono-service", $"-l:{lockFile} -d:{AppDomain.CurrentDomain.BaseDirectory} ConnectionManagerService.exe") { UseShellExecute = false };
                // This variable sends the service's event log entries to files under the events
                // folder.
                info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + events;
                Process.Start(info).WaitForExit();

                Assert.True(TestUtil.WaitFor(() => ConnectionManagerTests.ReadRecord()?.ConnectionState == ConnectionState.Started, 20));
                Assert.Contains("Service Started.", Events(events));
                Assert.Contains("Modem: Connected, APN [], IP 10.64.0.2", File.ReadAllText(config.LogFile).Substring((int)logStart));

                StopService(lockFile);
                Assert.True(TestUtil.WaitFor(() => !File.Exists(lockFile), 20));
                Assert.Contains("Service Stopped.", Events(events));
                // On stopping, the service rewrites the record with ConnectionState NotDefined and
                // deactivates context 1 on the modem.
                Assert.Equal(ConnectionState.NotDefined, ConnectionManagerTests.ReadRecord().ConnectionState);
                Assert.Contains("context 1 deactivated", File.ReadAllText(Path.Combine(folder, "modem.log")));
            }
            finally
            {
                if (File.Exists(lockFile))
                    StopService(lockFile);
                TestUtil.Kill(modem);
                if (previousCfg != null)
                    File.WriteAllText(config.CfgFile, previousCfg);
                else
                    File.Delete(config.CfgFile);
            }

            // The same setting, applied to this process, sends the in-process service's crash
            // entry to the same folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + events);
            var service = new ConnectionManagerService.ConnectionManagerService();
            Exception crash = null;
            try
            {
                // Throwing and catching gives the exception a real stack trace that starts in this
                // test method, which the expected log text relies on.
                throw new InvalidOperationException("escaped from a worker");
            }
            catch (Exception ex)
            {
                crash = ex;
            }
            // The handler is private, so it is called by reflection with a null sender and
            // IsTerminating set to true.
            typeof(ConnectionManagerService.ConnectionManagerService).GetMethod("OnUnhandledException", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(service, new object[] { null, new UnhandledExceptionEventArgs(crash, true) });
            Assert.Contains("Service Crashed.\nException: escaped from a worker\nStackTrace:   at ConnectionManagerTests.ServiceTests.", Events(events));
        }
    }
}
