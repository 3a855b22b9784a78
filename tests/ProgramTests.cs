/*
 * Exercises the desktop side: the startup splash's countdown and the main window, which reads the
 * service state record from the registry and reacts to the application's global window message. It
 * also covers ServiceManager starting, restarting and stopping a service and naming its status.
 * The main window test writes records to the registry value the window reads, then pumps messages
 * until the list changes. The service test always stops the service in finally, so a failed
 * assertion leaves nothing running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using ConnectionManager;
using ConnectionManagerCore;
using ConnectionManagerCore.ServiceState;
using Microsoft.Win32;
using Xunit;

namespace ConnectionManagerTests
{
    public class ProgramTests
    {
        private const string SERVICE_NAME = "GalroRa Connection Manager Service";

        /// <summary>
        /// Subclass that exposes the protected WndProc so a test can hand the window a message
        /// directly.
        /// </summary>
        class ProbeFormMain : FormMain
        {
            public void Post(int msg)
            {
                // The message is addressed to the form's own handle and handled synchronously,
                // without passing through the message queue.
                Message m = Message.Create(Handle, msg, IntPtr.Zero, IntPtr.Zero);
                WndProc(ref m);
            }
        }

        static void WriteRecord(string record)
        {
            // Writes the State value under the configuration's key in HKLM, which is where the
            // main window reads the service state.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Config.REGISTRY_PATH))
                key.SetValue("State", record);
        }

        [Fact]
        public void StartupSplashClosesOnlyAtEndOfCountdown()
        {
            var form = new FormStartup();
            bool refused = false;
            // A Windows Forms timer ticks on the UI thread inside ShowDialog's modal loop. One
            // second in, it asks the form to close and records whether the form is still visible.
            var closer = new Timer { Interval = 1000 };
            closer.Tick += (sender, e) => { closer.Stop(); form.Close(); refused = form.Visible; };
            closer.Start();
            Stopwatch watch = Stopwatch.StartNew();

            Assert.Equal(DialogResult.OK, form.ShowDialog());
            Assert.True(refused);
            // The splash refuses the early close and returns OK only once its countdown runs out,
            // between 10 and 14 seconds after it was shown.
            Assert.InRange(watch.Elapsed.TotalSeconds, 10, 14);
        }

        [Fact]
        public void MainWindowShowsRecordAndAnswersGlobalMessage()
        {
            // The window title is taken from AppInfo, so AppInfo is set before the form is built.
            Program.AppInfo = new AppInfo();
            var state = new ServiceStateInfo { CsqRaw = 99, CarrierName = "Net", IPAddress = "10.0.0.9", SimStatus = SimStatus.Ready,
                ConnectionState = ConnectionState.Started, IMEI = "1234", Message = "fine" };
            WriteRecord(state.ToString());
            var form = new ProbeFormMain();
            form.Show();
            ListView rows = TestUtil.Find<ListView>(form, "_ctrlState");
            Func<string, string> value = name => { foreach (ListViewItem item in rows.Items) if (item.Text == name) return item.SubItems[1].Text; return null; };
            try
            {
                Assert.Equal("Connection Manager 1.0.0.0", form.Text);
                Assert.NotNull(form.Icon);
                Assert.Equal("Started", value("Connection state"));
                // Raw signal 99 is shown as "not measured".
                Assert.Equal(("not measured", "Net", "10.0.0.9", "Ready", "1234", "fine"),
                    (value("Signal"), value("Carrier"), value("IP address"), value("SIM status"), value("IMEI"), value("Message")));

                state.CsqRaw = 31;
                WriteRecord(state.ToString());
                // The window picks up a changed record without being told, so the test pumps
                // messages until the new text appears; raw 31 shows as 100 % (-51 dBm).
                Assert.True(TestUtil.WaitFor(() => value("Signal") == "100 % (-51 dBm)", 5));
                WriteRecord("RALRAREX~2~broken");
                // A record with a valid tag and version but too few fields blanks the state rows
                // rather than keeping the old values.
                Assert.True(TestUtil.WaitFor(() => value("Connection state") == "", 5));
                Assert.Equal("", value("IMEI"));

                form.Hide();
                // Program._GlobalMsg and the posted message carry the same id, and the hidden
                // window shows itself on receiving it.
                Program._GlobalMsg = 0xC123;
                form.Post(0xC123);
                Assert.True(form.Visible);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void ServiceManagerStartsStopsAndRestartsServiceThroughStandIn()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), "ConnectionManagerService.exe.lock");
            try
            {
                ServiceManager.StartServiceAsync(SERVICE_NAME, 10000).Wait();
                Assert.Equal(ServiceControllerStatus.Running, ServiceManager.GetServiceStatus(SERVICE_NAME));
                // The lock file holds the service process's id, so different content after the
                // restart proves a new process was started.
                string firstProcess = File.ReadAllText(lockFile);

                ServiceManager.RestartServiceAsync(SERVICE_NAME, 10000).Wait();
                Assert.Equal(ServiceControllerStatus.Running, ServiceManager.GetServiceStatus(SERVICE_NAME));
                Assert.NotEqual(firstProcess, File.ReadAllText(lockFile));
            }
            finally
            {
                ServiceManager.StopServiceAsync(SERVICE_NAME, 10000).Wait();
            }
            Assert.Equal(ServiceControllerStatus.Stopped, ServiceManager.GetServiceStatus(SERVICE_NAME));
            Assert.False(File.Exists(lockFile));

            string missing = "Missing Service";
            foreach (Action call in new Action[] { () => ServiceManager.GetServiceStatus(missing), () => ServiceManager.StartServiceAsync(missing, 1000).Wait(),
                () => ServiceManager.StopServiceAsync(missing, 1000).Wait(), () => ServiceManager.RestartServiceAsync(missing, 1000).Wait() })
            {
                // Wait wraps the async calls' errors in an AggregateException, while
                // GetServiceStatus throws directly; "InnerException ?? ex" reaches the same
                // message in both cases.
                Exception ex = Record.Exception(call);
                Assert.Equal("Service with specified name [Missing Service] doesn't exists.", (ex.InnerException ?? ex).Message);
            }
        }

        [Fact]
        public void ServiceStatusTexts()
        {
            // A status value outside the enum, here 0, is named Unknown.
            Assert.Equal(new[] { "Stopped", "Start Pending", "Stop Pending", "Running", "Continue Pending", "Pause Pending", "Paused", "Unknown" },
                new[] { ServiceControllerStatus.Stopped, ServiceControllerStatus.StartPending, ServiceControllerStatus.StopPending, ServiceControllerStatus.Running,
                    ServiceControllerStatus.ContinuePending, ServiceControllerStatus.PausePending, ServiceControllerStatus.Paused, (ServiceControllerStatus)0 }
                .Select(ServiceManager.GetServiceStatusText));
        }
    }
}
