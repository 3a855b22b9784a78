/*
 * Wraps a native download routine: Download fills a LOADER_SETTINGS block with serial parameters
 * and option flags, makes sure a callback delegate is present, and passes both with the file name
 * to STM32ISP_Download, returning its result through ErrorCode. SetProgramMode and SetRunMode
 * drive RTS and DTR on an already opened SerialPort.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace GalroRa.WinMLib.Loaders {
    public class STM32ISPLoader : ILoader {
        #region ISP programmer implementation
        [DllImport("stm32isp.dll", CharSet = CharSet.Ansi)]
        static extern int STM32ISP_Download(
            ref LOADER_SETTINGS pSettings,
            string filename,
            CallbackLoaderDelegate callbackData);

        private const int MODE_PGM = 0;
        private const int MODE_RUN = 1;
        private bool VerifyFlash { get; set; }
        private bool MassErase { get; set; }

        private int _PortNumber;
        public int PortNumber {
            get => _PortNumber;
            set {
                // The constructor goes through this setter too, so an out-of-range port makes
                // construction fail.
                if (value <= 0 || value > 65000) {
                    throw new ArgumentOutOfRangeException();
                }
                _PortNumber = value;
            }
        }

        public CallbackLoaderDelegate CallbackLoader;

        public STM32ISPLoader(int PortNumber, bool VerifyFlash, bool MassErase) {
            this.PortNumber = PortNumber;
            this.VerifyFlash = VerifyFlash;
            this.MassErase = MassErase;
        }
        private void LoaderCallbackFuncDummy(int progress, ref LoaderCallback callbackData) {
        }
        public void Download(string TargetFile, out int ErrorCode) {
            if (TargetFile == null || TargetFile.Length <= 0) {
                throw new ArgumentException("HEX file didn't specified.");
            }
            //
            // Parameters
            //
            LOADER_SETTINGS Settings = new LOADER_SETTINGS();
            // The native side receives the number minus one, so port 3 is passed as 2.
            Settings.commSettings.port = (PortNumber - 1);
            Settings.commSettings.databits = 8;
            Settings.commSettings.echo = 0;
            Settings.commSettings.flow = 0;
            Settings.commSettings.parity = 2;
            Settings.commSettings.stopbits = 0;
            Settings.commSettings.baud = 115200;
            int reserved = (VerifyFlash) ? 1 : 0;
            // Bit flags: verify is bit 0 and mass erase is bit 1; with both set the value is 3,
            // stored in the third reserved slot.
            reserved |= (MassErase) ? 2 : 0;
            Settings.reserved = new int[5];
            Settings.reserved[2] = reserved;
            // A no-op handler is added when nobody has subscribed, so the native call never
            // receives a null delegate.
            if (CallbackLoader == null || CallbackLoader.GetInvocationList().Length == 0) {
                CallbackLoader += new CallbackLoaderDelegate(LoaderCallbackFuncDummy);
            }
            ErrorCode = STM32ISP_Download(ref Settings, TargetFile, CallbackLoader);
        }

        public void SetProgramMode(SerialPort ComPort) {
            // Holds RTS off and pulses DTR on for about 10 ms; SetRunMode differs only in holding
            // RTS on.
            ComPort.RtsEnable = false;
            ComPort.DtrEnable = true;
            System.Threading.Thread.Sleep(10);
            ComPort.DtrEnable = false;
        }

        public void SetRunMode(SerialPort ComPort) {
            ComPort.RtsEnable = true;
            ComPort.DtrEnable = true;
            System.Threading.Thread.Sleep(10);
            ComPort.DtrEnable = false;
        }
        #endregion
    }//class STM32ISPLoader
}//namespace
