/*
 * Shows a borderless, screen-centred splash that counts down and then closes itself, with seven
 * labels and a link that each open a fixed web page. The Load handler starts a one-second UI
 * timer, and each tick lowers the count and rewrites the countdown label. When the count drops
 * below zero, the tick handler sets DialogResult to OK, and that is the only state the closing
 * handler lets through. The hover handlers turn the label under the pointer red and show a hand
 * cursor, then reset every label to white when the pointer leaves. All click handlers go through
 * OpenUrl, so a failed launch never escapes an event handler.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
namespace ConnectionManager
{
    /// <summary>
    /// Promotional splash shown modally before the main window. It closes itself only when its
    /// countdown runs out.
    /// </summary>
    public class FormStartup : Form
    {
        /// <summary>
        /// Created in OnLoad and set back to null in OnTimer, which is the only place it is
        /// disposed. It is not added to components, so Dispose(bool) does not release it.
        /// </summary>
        private Timer _Timer;

        /// <summary>
        /// Seconds left, shown in the label. The count runs 10, 9, … 0, -1, and the label shows -1
        /// on the final tick just before the form closes.
        /// </summary>
        private int _Countdown;

        private IContainer components;

        /// <summary>
        /// Its design-time text "message" is replaced in OnLoad before the form is first painted.
        /// </summary>
        private Label _ctrlCountdown;

        private Panel panel1;

        private LinkLabel _ctrlLink;

        private Label _ctrlButtonGateways;

        private Label _ctrlButtonServices;

        private Label _ctrlButtonPortal;

        private Label _ctrlButtonPlans;

        private Label _ctrlButtonSensors;

        private Label _ctrlButtonAntennas;

        private Label _ctrlButtonPeripherals;

        public FormStartup()
        {
            InitializeComponent();
        }

        private void OnLoad(object sender, EventArgs e)
        {
            // Counts down from 10. The form closes on the tick that takes the count below zero,
            // which is the eleventh tick, about 11 seconds after load.
            _Countdown = 10;
            _ctrlCountdown.Text = string.Format("This window will be closed in {0} second(s) ...", _Countdown);
            // A Windows Forms timer raises Tick on the UI thread, so OnTimer can change the label
            // and DialogResult without marshalling.
            _Timer = new Timer();
            _Timer.Tick += OnTimer;
            _Timer.Interval = 1000;
            _Timer.Start();
        }

        private void OnTimer(object sender, EventArgs e)
        {
            _Countdown--;
            _ctrlCountdown.Text = string.Format("This window will be closed in {0} second(s) ...", _Countdown);
            if (_Countdown < 0)
            {
                // The timer is detached and disposed before DialogResult is set, so no further
                // tick can fire on a closing form.
                _Timer.Tick -= OnTimer;
                _Timer.Stop();
                _Timer.Dispose();
                _Timer = null;
                // Setting DialogResult on a modal form closes it. OK is the only value
                // OnFormClosing lets through.
                base.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Cancels every other close, such as Alt+F4, so the splash stays up for the full
        /// countdown.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (base.DialogResult != DialogResult.OK)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Hands the URL to the shell's default handler. Any launch failure is ignored, so a click
        /// never raises an exception out of the splash.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                // The using block disposes only the Process object after Start returns; the opened
                // page is never waited on.
                using (Process process = new Process
                {
                    StartInfo = new ProcessStartInfo(url)
                })
                {
                    process.Start();
                }
            }
            catch
            {
            }
        }

        private void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenUrl("http://www.vendor.example");
        }

        private void OnMouseEnter(object sender, EventArgs e)
        {
            base.Cursor = Cursors.Hand;
            // All seven labels wired to this handler are Labels; for any other sender, only the
            // cursor changes.
            if (sender is Label label)
            {
                label.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Resets all seven labels, not only the sender. The result is the same whichever label the
        /// pointer left.
        /// </summary>
        private void OnMouseLeave(object sender, EventArgs e)
        {
            base.Cursor = Cursors.Arrow;
            _ctrlButtonGateways.ForeColor = Color.White;
            _ctrlButtonPeripherals.ForeColor = Color.White;
            _ctrlButtonAntennas.ForeColor = Color.White;
            _ctrlButtonPlans.ForeColor = Color.White;
            _ctrlButtonSensors.ForeColor = Color.White;
            _ctrlButtonPortal.ForeColor = Color.White;
            _ctrlButtonServices.ForeColor = Color.White;
        }

        /// <summary>
        /// Each of the seven click handlers passes one fixed URL to OpenUrl and does nothing else.
        /// </summary>
        private void Gateways_OnClick(object sender, EventArgs e)
        {
            OpenUrl("http://www.vendor.example/periph_cat/us/72/138.html");
        }

        private void Peripherals_OnClick(object sender, EventArgs e)
        {
            OpenUrl("http://www.vendor.example/periph_cat/us/72/139.html");
        }

        private void Antennas_OnClick(object sender, EventArgs e)
        {
            OpenUrl("http://www.vendor.example/antennas_accessories.php");
        }

        private void Sensors_OnClick(object sender, EventArgs e)
        {
            OpenUrl("http://www.vendor.example/periph_cat/us/72/150.html");
        }

        private void Plans_OnClick(object sender, EventArgs e)
        {
            OpenUrl("http://www.vendor.example/data_plans.php");
        }

        private void Portal_OnClick(object sender, EventArgs e)
        {
            OpenUrl("http://www.vendor.example/web_portal.php");
        }

        private void Service_OnClick(object sender, EventArgs e)
        {
            OpenUrl("http://www.vendor.example/wireless.php");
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
        /// Places the seven 100x94 labels in one row at y=163 inside the panel, and gives them all
        /// the same hover handlers. Layout is suspended while controls are added, and Load and
        /// FormClosing are wired last.
        /// </summary>
        private void InitializeComponent()
        {
            this._ctrlCountdown = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this._ctrlButtonServices = new System.Windows.Forms.Label();
            this._ctrlButtonPortal = new System.Windows.Forms.Label();
            this._ctrlButtonPlans = new System.Windows.Forms.Label();
            this._ctrlButtonSensors = new System.Windows.Forms.Label();
            this._ctrlButtonAntennas = new System.Windows.Forms.Label();
            this._ctrlButtonPeripherals = new System.Windows.Forms.Label();
            this._ctrlButtonGateways = new System.Windows.Forms.Label();
            this._ctrlLink = new System.Windows.Forms.LinkLabel();
            this.panel1.SuspendLayout();
            base.SuspendLayout();
            this._ctrlCountdown.BackColor = System.Drawing.Color.Transparent;
            this._ctrlCountdown.ForeColor = System.Drawing.Color.White;
            this._ctrlCountdown.Location = new System.Drawing.Point(12, 267);
            this._ctrlCountdown.Name = "_ctrlCountdown";
            this._ctrlCountdown.Size = new System.Drawing.Size(517, 23);
            this._ctrlCountdown.TabIndex = 1;
            this._ctrlCountdown.Text = "message";
            this.panel1.BackgroundImage = ConnectionManager.Properties.Resources.Startup_Logo;
            this.panel1.Controls.Add(this._ctrlButtonServices);
            this.panel1.Controls.Add(this._ctrlButtonPortal);
            this.panel1.Controls.Add(this._ctrlButtonPlans);
            this.panel1.Controls.Add(this._ctrlButtonSensors);
            this.panel1.Controls.Add(this._ctrlButtonAntennas);
            this.panel1.Controls.Add(this._ctrlButtonPeripherals);
            this.panel1.Controls.Add(this._ctrlButtonGateways);
            this.panel1.Controls.Add(this._ctrlLink);
            this.panel1.Controls.Add(this._ctrlCountdown);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(796, 294);
            this.panel1.TabIndex = 2;
            this._ctrlButtonServices.BackColor = System.Drawing.Color.Transparent;
            this._ctrlButtonServices.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)204);
            this._ctrlButtonServices.ForeColor = System.Drawing.Color.White;
            this._ctrlButtonServices.Location = new System.Drawing.Point(655, 163);
            this._ctrlButtonServices.Name = "_ctrlButtonServices";
            this._ctrlButtonServices.Size = new System.Drawing.Size(100, 94);
            this._ctrlButtonServices.TabIndex = 3;
            this._ctrlButtonServices.Text = "Services";
            this._ctrlButtonServices.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this._ctrlButtonServices.Click += new System.EventHandler(Service_OnClick);
            this._ctrlButtonServices.MouseEnter += new System.EventHandler(OnMouseEnter);
            this._ctrlButtonServices.MouseLeave += new System.EventHandler(OnMouseLeave);
            this._ctrlButtonPortal.BackColor = System.Drawing.Color.Transparent;
            this._ctrlButtonPortal.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)204);
            this._ctrlButtonPortal.ForeColor = System.Drawing.Color.White;
            this._ctrlButtonPortal.Location = new System.Drawing.Point(549, 163);
            this._ctrlButtonPortal.Name = "_ctrlButtonPortal";
            this._ctrlButtonPortal.Size = new System.Drawing.Size(100, 94);
            this._ctrlButtonPortal.TabIndex = 3;
            this._ctrlButtonPortal.Text = "Portal";
            this._ctrlButtonPortal.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this._ctrlButtonPortal.Click += new System.EventHandler(Portal_OnClick);
            this._ctrlButtonPortal.MouseEnter += new System.EventHandler(OnMouseEnter);
            this._ctrlButtonPortal.MouseLeave += new System.EventHandler(OnMouseLeave);
            this._ctrlButtonPlans.BackColor = System.Drawing.Color.Transparent;
            this._ctrlButtonPlans.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)204);
            this._ctrlButtonPlans.ForeColor = System.Drawing.Color.White;
            this._ctrlButtonPlans.Location = new System.Drawing.Point(452, 163);
            this._ctrlButtonPlans.Name = "_ctrlButtonPlans";
            this._ctrlButtonPlans.Size = new System.Drawing.Size(100, 94);
            this._ctrlButtonPlans.TabIndex = 3;
            this._ctrlButtonPlans.Text = "Plans";
            this._ctrlButtonPlans.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this._ctrlButtonPlans.Click += new System.EventHandler(Plans_OnClick);
            this._ctrlButtonPlans.MouseEnter += new System.EventHandler(OnMouseEnter);
            this._ctrlButtonPlans.MouseLeave += new System.EventHandler(OnMouseLeave);
            this._ctrlButtonSensors.BackColor = System.Drawing.Color.Transparent;
            this._ctrlButtonSensors.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)204);
            this._ctrlButtonSensors.ForeColor = System.Drawing.Color.White;
            this._ctrlButtonSensors.Location = new System.Drawing.Point(350, 163);
            this._ctrlButtonSensors.Name = "_ctrlButtonSensors";
            this._ctrlButtonSensors.Size = new System.Drawing.Size(100, 94);
            this._ctrlButtonSensors.TabIndex = 3;
            this._ctrlButtonSensors.Text = "Sensors";
            this._ctrlButtonSensors.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this._ctrlButtonSensors.Click += new System.EventHandler(Sensors_OnClick);
            this._ctrlButtonSensors.MouseEnter += new System.EventHandler(OnMouseEnter);
            this._ctrlButtonSensors.MouseLeave += new System.EventHandler(OnMouseLeave);
            this._ctrlButtonAntennas.BackColor = System.Drawing.Color.Transparent;
            this._ctrlButtonAntennas.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)204);
            this._ctrlButtonAntennas.ForeColor = System.Drawing.Color.White;
            this._ctrlButtonAntennas.Location = new System.Drawing.Point(250, 163);
            this._ctrlButtonAntennas.Name = "_ctrlButtonAntennas";
            this._ctrlButtonAntennas.Size = new System.Drawing.Size(100, 94);
            this._ctrlButtonAntennas.TabIndex = 3;
            this._ctrlButtonAntennas.Text = "Antennas";
            this._ctrlButtonAntennas.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this._ctrlButtonAntennas.Click += new System.EventHandler(Antennas_OnClick);
            this._ctrlButtonAntennas.MouseEnter += new System.EventHandler(OnMouseEnter);
            this._ctrlButtonAntennas.MouseLeave += new System.EventHandler(OnMouseLeave);
            this._ctrlButtonPeripherals.BackColor = System.Drawing.Color.Transparent;
            this._ctrlButtonPeripherals.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)204);
            this._ctrlButtonPeripherals.ForeColor = System.Drawing.Color.White;
            this._ctrlButtonPeripherals.Location = new System.Drawing.Point(154, 163);
            this._ctrlButtonPeripherals.Name = "_ctrlButtonPeripherals";
            this._ctrlButtonPeripherals.Size = new System.Drawing.Size(100, 94);
            this._ctrlButtonPeripherals.TabIndex = 3;
            this._ctrlButtonPeripherals.Text = "Peripherals";
            this._ctrlButtonPeripherals.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this._ctrlButtonPeripherals.Click += new System.EventHandler(Peripherals_OnClick);
            this._ctrlButtonPeripherals.MouseEnter += new System.EventHandler(OnMouseEnter);
            this._ctrlButtonPeripherals.MouseLeave += new System.EventHandler(OnMouseLeave);
            this._ctrlButtonGateways.BackColor = System.Drawing.Color.Transparent;
            this._ctrlButtonGateways.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)204);
            this._ctrlButtonGateways.ForeColor = System.Drawing.Color.White;
            this._ctrlButtonGateways.Location = new System.Drawing.Point(48, 163);
            this._ctrlButtonGateways.Name = "_ctrlButtonGateways";
            this._ctrlButtonGateways.Size = new System.Drawing.Size(100, 94);
            this._ctrlButtonGateways.TabIndex = 3;
            this._ctrlButtonGateways.Text = "Gateways";
            this._ctrlButtonGateways.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this._ctrlButtonGateways.Click += new System.EventHandler(Gateways_OnClick);
            this._ctrlButtonGateways.MouseEnter += new System.EventHandler(OnMouseEnter);
            this._ctrlButtonGateways.MouseLeave += new System.EventHandler(OnMouseLeave);
            this._ctrlLink.AutoSize = true;
            this._ctrlLink.BackColor = System.Drawing.Color.Transparent;
            this._ctrlLink.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)204);
            this._ctrlLink.Location = new System.Drawing.Point(661, 262);
            this._ctrlLink.Name = "_ctrlLink";
            this._ctrlLink.Size = new System.Drawing.Size(123, 20);
            this._ctrlLink.TabIndex = 2;
            this._ctrlLink.TabStop = true;
            this._ctrlLink.Text = "www.vendor.example";
            this._ctrlLink.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._ctrlLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(OnLinkClicked);
            base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(796, 291);
            base.Controls.Add(this.panel1);
            base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            base.Name = "FormStartup";
            base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FormStartup";
            base.FormClosing += new System.Windows.Forms.FormClosingEventHandler(OnFormClosing);
            base.Load += new System.EventHandler(OnLoad);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            base.ResumeLayout(false);
        }
    }
}
