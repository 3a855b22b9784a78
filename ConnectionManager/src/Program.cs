/*
 * Starts the application only when it already runs elevated, and otherwise relaunches itself with
 * elevation and exits. Once elevated, it gives the license helper its registry path and registers
 * a named window message. It then uses a named mutex to allow a single instance. The first
 * instance shows a startup dialog when no valid license key is found and then runs the main form.
 * Any later instance broadcasts the registered message and exits.
 */
using CMLicense;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace ConnectionManager
{
    static class Program
    {
        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so the
        /// value a second instance posts matches the id the first instance registered.
        /// </summary>
        public static uint _GlobalMsg;

        private const int HWND_BROADCAST = 0xFFFF;

        public static AppInfo AppInfo;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool PostMessage(int hWnd, uint Msg, int wParam, int lParam);

        [STAThread]
        static void Main(string[] args)
        {
            // Relaunches the same executable with the runas verb, which asks for elevation. This
            // copy then exits, also when the user declines the prompt.
            if (!IsAdministrator())
            {
                Process process = Process.GetCurrentProcess();
                try
                {
                    Process.Start(new ProcessStartInfo(process.MainModule.FileName)
                    {
                        Verb = "runas"
                    });
                }
                catch (Win32Exception)
                {
                }
                return;
            }
            // Assigned before IsDemoMode runs the license check below.
            CMLicense.LicenseUtils.RegistryPath = Program.RegistryPath;
            _GlobalMsg = RegisterWindowMessage("WM_SHOW_GALRORA_CONNECTION_MANAGER_WND");
            // The mutex is created with initiallyOwned true, so the process that creates it
            // already owns it, and this zero-timeout wait succeeds at once. In a later process the
            // name already exists, so the ownership request is ignored and the wait returns false
            // immediately.
            if (_Mutex.WaitOne(TimeSpan.Zero, exitContext: true))
            {
                AppInfo = new AppInfo();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(defaultValue: false);
                if (IsDemoMode)
                {
                    FormStartup form = new FormStartup();
                    // ShowDialog blocks until the startup form closes, and the main form then runs
                    // however that form was closed.
                    form.ShowDialog();
                }
                Application.Run(new FormMain());
            }
            else
            {
                // HWND_BROADCAST posts to all top-level windows, and PostMessage returns without
                // waiting for any of them to handle it.
                PostMessage(HWND_BROADCAST, _GlobalMsg, 0, 0);
            }
        }

        private static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// This is recomputed on every read, so each access repeats the license check.
        /// </summary>
        public static bool IsDemoMode => !LicenseUtils.CheckLicenseKey();

        public static string RegistryPath = "Software\\Connection Manager";

        public static string SoftwareUpdateFolder = "Update";

        public static string SoftwareUpdateInfoUrl = "https://www.vendor.example/files/sw-conn-mgr/upgrade.json";

        /// <summary>
        /// Held in a static field and never released explicitly, so the process keeps ownership
        /// until it exits.
        /// </summary>
        private static Mutex _Mutex = new Mutex(initiallyOwned: true, "JalleTro_ConnectionManager");
    }
}
