/*
 * Shows the service's status and the state record the service writes to the registry, filling both
 * when the form loads and then on each one-second timer tick on the UI thread. Each tick asks
 * ServiceManager for the status text. It also reads the State value under Config.REGISTRY_PATH and
 * parses it with ServiceStateInfo.TryParse into the rows named by _RowNames. Each button hands a
 * ServiceManager command to RunServiceCommand, which reports a failure in a message box and
 * refreshes the status at once instead of waiting for the next tick.
 */
using ConnectionManagerCore;
using ConnectionManagerCore.ServiceState;
using GalroRa.WinMLib.Controls;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace ConnectionManager
{
    /// <summary>
    /// Main window: the service's status with its Start, Stop and Restart buttons, and the modem
    /// state that the service publishes, both refreshed once a second.
    /// </summary>
    public class FormMain : Form
    {
        /// <summary>
        /// Passed to every status query and service command in this form.
        /// </summary>
        private const string SERVICE_NAME = "GalroRa Connection Manager Service";

        /// <summary>
        /// Passed as the second argument of each start, stop or restart command.
        /// </summary>
        private const int SERVICE_TIMEOUT = 5000;

        /// <summary>
        /// Row i shows values[i] from UpdateModemState, so this order must match the order of the
        /// values array built there.
        /// </summary>
        private static readonly string[] _RowNames = { "Connection state", "Uptime", "Signal", "Carrier", "APN", "IP address",
            "SIM status", "Modem state", "Port state", "Modem info", "IMEI", "Message" };

        private Timer _Timer;

        private IContainer components;

        private PictureBox _ctrlLogo;

        private Label _ctrlServiceLabel;

        private Label _ctrlServiceStatus;

        private Button _btnStart;

        private Button _btnStop;

        private Button _btnRestart;

        private ListViewNoFlickering _ctrlState;

        public FormMain()
        {
            InitializeComponent();
            base.Icon = ConnectionManager.Properties.Resources.Connection_Manager;
            this.Text = string.Format("{0} {1}", Program.AppInfo.ProductName, Program.AppInfo.Version);
            foreach (string name in _RowNames)
            {
                // Each row starts with an empty second cell, so SubItems[1] exists when
                // UpdateModemState writes to it.
                this._ctrlState.Items.Add(new ListViewItem(new[] { name, "" }));
            }
        }

        private void OnLoad(object sender, EventArgs e)
        {
            // Filling the window once before the timer starts avoids a first second of empty
            // values.
            OnTimer(sender, e);
            // Handing the timer to components makes Dispose dispose it along with the form.
            _Timer = new Timer(components);
            _Timer.Tick += OnTimer;
            _Timer.Interval = 1000;
            _Timer.Start();
        }

        private void OnTimer(object sender, EventArgs e)
        {
            UpdateServiceStatus();
            UpdateModemState();
        }

        private void UpdateServiceStatus()
        {
            try
            {
                // A failed query becomes the status text, so a tick does not throw from here.
                _ctrlServiceStatus.Text = ServiceManager.GetServiceStatusText(ServiceManager.GetServiceStatus(SERVICE_NAME));
            }
            catch (Exception ex)
            {
                _ctrlServiceStatus.Text = ex.Message;
            }
        }

        /// <summary>
        /// Shows the service's state record; with no record, or one that does not parse, every
        /// value is empty.
        /// </summary>
        private void UpdateModemState()
        {
            string record;
            // With no key, key? yields null, and a value that is not a string also gives null;
            // both leave the record unparsed.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Config.REGISTRY_PATH))
            {
                record = key?.GetValue("State") as string;
            }
            // With no parsed record these stay null, and the loop below shows them as empty.
            string[] values = new string[_RowNames.Length];
            if (ServiceStateInfo.TryParse(record, out ServiceStateInfo state))
            {
                string signal = "";
                // The signal shows "not measured" for that marker, percent and dBm when a dBm
                // value was read, and is empty otherwise.
                if (state.CsqRaw == ServiceStateInfo.CsqNotMeasured)
                    signal = "not measured";
                else if (state.CsqdBm != ServiceStateInfo.CsqNotRead)
                    signal = string.Format("{0} % ({1} dBm)", state.CsqPercents, state.CsqdBm);
                // Uptime is cut to whole seconds before formatting, e.g. 83.7 s becomes 83 s and
                // shows as 00:01:23.
                values = new[] { state.ConnectionState.ToString(), TimeSpan.FromSeconds(Math.Floor(state.Uptime.TotalSeconds)).ToString(),
                    signal, state.CarrierName, state.SelectedApn, state.IPAddress, state.SimStatus.ToString(), state.ModemState.ToString(),
                    state.ModemPortState.ToString(), state.ModemInfo, state.IMEI, state.Message };
            }
            for (int i = 0; i < values.Length; i++)
            {
                this._ctrlState.Items[i].SubItems[1].Text = values[i] ?? "";
            }
        }

        /// <summary>
        /// The status is refreshed whether the command succeeded or failed.
        /// </summary>
        private async Task RunServiceCommand(Func<string, int, Task> command)
        {
            try
            {
                await command(SERVICE_NAME, SERVICE_TIMEOUT);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            UpdateServiceStatus();
        }

        /// <summary>
        /// async void is the form the Click event needs; failures of the command itself are caught
        /// inside RunServiceCommand.
        /// </summary>
        private async void Start_OnClick(object sender, EventArgs e)
        {
            await RunServiceCommand(ServiceManager.StartServiceAsync);
        }

        private async void Stop_OnClick(object sender, EventArgs e)
        {
            await RunServiceCommand(ServiceManager.StopServiceAsync);
        }

        private async void Restart_OnClick(object sender, EventArgs e)
        {
            await RunServiceCommand(ServiceManager.RestartServiceAsync);
        }

        /// <summary>
        /// A second copy of the program posts Program._GlobalMsg; this window then shows itself.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if ((uint)m.Msg == Program._GlobalMsg)
            {
                // Shows the window and restores it if minimized before Activate, so it comes to
                // the front.
                Show();
                if (base.WindowState == FormWindowState.Minimized)
                {
                    base.WindowState = FormWindowState.Normal;
                }
                Activate();
            }
            // Every message, this one included, still reaches the base handler.
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a fixed-size window that cannot be maximized; wiring Load to OnLoad is what
        /// starts the polling.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._ctrlLogo = new System.Windows.Forms.PictureBox();
            this._ctrlServiceLabel = new System.Windows.Forms.Label();
            this._ctrlServiceStatus = new System.Windows.Forms.Label();
            this._btnStart = new System.Windows.Forms.Button();
            this._btnStop = new System.Windows.Forms.Button();
            this._btnRestart = new System.Windows.Forms.Button();
            this._ctrlState = new GalroRa.WinMLib.Controls.ListViewNoFlickering();
            ((System.ComponentModel.ISupportInitialize)this._ctrlLogo).BeginInit();
            base.SuspendLayout();
            this._ctrlLogo.Image = ConnectionManager.Properties.Resources.Connection_Manager_Logo;
            this._ctrlLogo.Location = new System.Drawing.Point(0, 0);
            this._ctrlLogo.Name = "_ctrlLogo";
            this._ctrlLogo.Size = new System.Drawing.Size(520, 80);
            this._ctrlLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this._ctrlLogo.TabStop = false;
            this._ctrlServiceLabel.Location = new System.Drawing.Point(12, 97);
            this._ctrlServiceLabel.Name = "_ctrlServiceLabel";
            this._ctrlServiceLabel.Size = new System.Drawing.Size(50, 17);
            this._ctrlServiceLabel.Text = "Service:";
            this._ctrlServiceStatus.Location = new System.Drawing.Point(62, 97);
            this._ctrlServiceStatus.Name = "_ctrlServiceStatus";
            this._ctrlServiceStatus.Size = new System.Drawing.Size(200, 17);
            this._btnStart.Location = new System.Drawing.Point(271, 92);
            this._btnStart.Name = "_btnStart";
            this._btnStart.Size = new System.Drawing.Size(75, 25);
            this._btnStart.TabIndex = 0;
            this._btnStart.Text = "Start";
            this._btnStart.Click += new System.EventHandler(Start_OnClick);
            this._btnStop.Location = new System.Drawing.Point(352, 92);
            this._btnStop.Name = "_btnStop";
            this._btnStop.Size = new System.Drawing.Size(75, 25);
            this._btnStop.TabIndex = 1;
            this._btnStop.Text = "Stop";
            this._btnStop.Click += new System.EventHandler(Stop_OnClick);
            this._btnRestart.Location = new System.Drawing.Point(433, 92);
            this._btnRestart.Name = "_btnRestart";
            this._btnRestart.Size = new System.Drawing.Size(75, 25);
            this._btnRestart.TabIndex = 2;
            this._btnRestart.Text = "Restart";
            this._btnRestart.Click += new System.EventHandler(Restart_OnClick);
            this._ctrlState.Columns.Add("Name", 150);
            this._ctrlState.Columns.Add("Value", 320);
            this._ctrlState.FullRowSelect = true;
            this._ctrlState.Location = new System.Drawing.Point(12, 127);
            this._ctrlState.Name = "_ctrlState";
            this._ctrlState.Size = new System.Drawing.Size(496, 295);
            this._ctrlState.TabIndex = 3;
            this._ctrlState.View = System.Windows.Forms.View.Details;
            base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(520, 434);
            base.Controls.Add(this._ctrlLogo);
            base.Controls.Add(this._ctrlServiceLabel);
            base.Controls.Add(this._ctrlServiceStatus);
            base.Controls.Add(this._btnStart);
            base.Controls.Add(this._btnStop);
            base.Controls.Add(this._btnRestart);
            base.Controls.Add(this._ctrlState);
            base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            base.MaximizeBox = false;
            base.Name = "FormMain";
            base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            base.Load += new System.EventHandler(OnLoad);
            ((System.ComponentModel.ISupportInitialize)this._ctrlLogo).EndInit();
            base.ResumeLayout(false);
        }
    }
}
