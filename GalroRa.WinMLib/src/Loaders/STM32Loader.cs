using System;
using System.IO.Ports;

namespace GalroRa.WinMLib.Loaders {
    /// <summary>
    /// Drives the board's mode lines on COM&lt;PortNumber&gt; around an STM32ISPLoader download:
    /// program mode before it, run mode after it.
    /// </summary>
    public class STM32Loader : ILoader {
        private STM32ISPLoader _ISPLoader;

        public CallbackLoaderDelegate CallbackLoader;

        public STM32Loader(int PortNumber, bool VerifyFlash, bool MassErase) {
            _ISPLoader = new STM32ISPLoader(PortNumber, VerifyFlash, MassErase);
        }

        public void Download(string TargetFile, out int ErrorCode) {
            string portName = string.Format("COM{0}", _ISPLoader.PortNumber);
            // The port is closed again before the download, which opens it by its own means.
            using (SerialPort comPort = new SerialPort(portName)) {
                comPort.Open();
                _ISPLoader.SetProgramMode(comPort);
            }
            _ISPLoader.CallbackLoader = CallbackLoader;
            _ISPLoader.Download(TargetFile, out ErrorCode);
            using (SerialPort comPort = new SerialPort(portName)) {
                comPort.Open();
                _ISPLoader.SetRunMode(comPort);
            }
        }
    }//class STM32Loader
}//namespace
