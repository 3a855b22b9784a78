/*
 * Runs a firmware download behind a progress dialog: the caller sets the public fields and shows
 * the form, and its Load handler builds a loader, subscribes to its progress callback and runs
 * Download on a background task. The callback, the task and the completion continuation reach the
 * controls only through AddMessage, UpdateDownloadProgress and OnDownloadCompleted, which
 * re-invoke themselves on the UI thread. The button text doubles as state, reading "Cancel" while
 * running and "OK" once done, and the cancel flag travels back to the loader through the callback
 * data.
 */
using System;
using System.Windows.Forms;
using GalroRa.WinMLib.Loaders;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace GalroRa.WinMLib.FormProgramProgress {
    /// <summary>
    /// OnLoad picks STM32ISPLoader only for _STM32ISPLoader; every other value, including the two
    /// MMARM entries, gets STM32Loader.
    /// </summary>
    public enum LoaderType {
        _MMARM7ISPLoader,   // No Implementation
        _MMARM7Loader,      // No Implementation
        _STM32ISPLoader,
        _STM32Loader,
    }
    public partial class FormProgramProgress : Form {
        #region Properties
        /// <summary>
        /// Must be set before the form loads; STM32ISPLoader throws ArgumentOutOfRangeException
        /// from its constructor for values outside 1 to 65000, and that exception leaves OnLoad
        /// before any task starts.
        /// </summary>
        public int SerialPort;
        public string TargetHexFile;
        public LoaderType loaderType;
        public bool VerifyFlash = true;
        public bool MassErase;

        /// <summary>
        /// Written by the background task; read it after the dialog closes to learn whether
        /// Download returned error code 0.
        /// </summary>
        public bool Success = false;
        private bool CancelDownloading = false;
        #endregion

        public FormProgramProgress() {
            InitializeComponent();
        }
        private void OnLoad(object sender, EventArgs e) {
            //
            // Setup Loader
            //
            ILoader Loader;
            if (loaderType == LoaderType._STM32ISPLoader) {
                Loader = new STM32ISPLoader(SerialPort, VerifyFlash, MassErase);
                // Set callback
                ((Loader as STM32ISPLoader).CallbackLoader) += LoaderCallbackFunc;
            } else {
                Loader = new STM32Loader(SerialPort, VerifyFlash, MassErase);
                // Set callback
                ((Loader as STM32Loader).CallbackLoader) += LoaderCallbackFunc;
            }
            //
            // Start task
            //
            OnDownloadStart();
            Task task = new Task(() => {
                try {
                    int ErrorCode = 0;
                    Loader.Download(TargetHexFile, out ErrorCode);
                    if (ErrorCode == 0) {
                        this.Success = true;//OK!
                    } else {
                        this.Success = false;//NG
                        AddMessage(string.Format("ERROR: Loader return error: {0}", ErrorCode));
                    }
                } catch (Exception exception) {
                    this.Success = false;//NG
                    AddMessage("ERROR: Cannot call loader");
                    AddMessage(exception.Message);
                }
            });
            task.Start();
            //
            // Register the completed event using ContinueWith method
            //
            task.ContinueWith((Task prevTask) => {
                OnDownloadCompleted();
            });
        }
        private void OnDownloadStart() {
            //
            // UI initialization
            //
            _btnCancel.Text = "Cancel";
            CancelDownloading = false;

        }
        private void OnDownloadCompleted() {
            if (this.InvokeRequired) {
                this.Invoke(new MethodInvoker(() => {
                    OnDownloadCompleted();
                }));
                return;
            }
            AddMessage("Done.");
            _btnCancel.Text = "OK";
            CancelDownloading = false;
        }
        private void AddMessage(string Msg) {
            if (this.InvokeRequired) {
                // Invoke blocks the calling worker until the UI thread has appended the text.
                this.Invoke(new MethodInvoker(
                    () => { AddMessage(Msg); }));
                return;
            }
            if (Msg == null) return;
            string t = _ctrlMessages.Text;
            t += "\r\n";
            // Line breaks are flattened to spaces so each message stays on one line, and each
            // message is preceded by CRLF, so the box starts with an empty line.
            t += Msg.Replace("\n", " ").Replace("\r", " ");
            this._ctrlMessages.Text = t;
            _ctrlMessages.SelectionStart = _ctrlMessages.Text.Length;
            _ctrlMessages.ScrollToCaret();
            _ctrlMessages.Refresh();
        }
        private void UpdateDownloadProgress(int progress) {
            if (this.InvokeRequired) {
                this.Invoke(new MethodInvoker(
                    () => { UpdateDownloadProgress(progress); }));
                return;
            }
            // Clamped to 0 to 100, the ProgressBar's default range, and only forward moves are
            // applied: at value 40, progress 30 gives diff -10 and is ignored, while progress 120
            // becomes 100 and adds 60.
            if (progress < 0) progress = 0;
            if (progress > 100) progress = 100;
            int diff = progress - _ctrlProgress.Value;
            if (diff > 0) this._ctrlProgress.Increment(diff);
        }
        private void LoaderCallbackFunc(int progress, ref LoaderCallback callbackData) {
            UpdateDownloadProgress(progress);
            // A zero pointer yields null, which AddMessage ignores.
            string outputMsg = Marshal.PtrToStringAnsi(callbackData.outputMsg);
            AddMessage(outputMsg);
            // Reports the button's cancel request back to the loader on every callback, set to 1
            // while a cancel is pending.
            callbackData.cancelRequested = (CancelDownloading) ? 1 : 0;
        }
        private void _btnCancel_Click(object sender, EventArgs e) {
            if (_btnCancel.Text == "Cancel") {
                CancelDownloading = true;
            } else {
                Close();
            }
        }
    }//class FormProgramProgress
}
