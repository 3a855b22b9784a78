using System;
using System.Windows.Forms;
using GalroRa.WinMLib.FormProgramProgress;

namespace GalroRa.WinMLib.Example {
    /// <summary>
    /// Shows FormProgramProgress for the port, HEX file and loader type given on the command line
    /// and prints whether the download succeeded.
    /// </summary>
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            if (args.Length != 3) {
                Console.WriteLine("Usage: FirmwareDownload.exe PORT HEXFILE _STM32ISPLoader|_STM32Loader");
                return 2;
            }
            FormProgramProgress.FormProgramProgress form = new FormProgramProgress.FormProgramProgress();
            form.SerialPort = int.Parse(args[0]);
            form.TargetHexFile = args[1];
            form.loaderType = (LoaderType)Enum.Parse(typeof(LoaderType), args[2]);
            // Mono runs Load while it makes the window, before the form knows its thread, so the
            // loader's first callback would not be marshalled; the window is made first.
            IntPtr handle = form.Handle;
            Application.Run(form);
            Console.WriteLine(form.Success ? "Download succeeded." : "Download failed.");
            return form.Success ? 0 : 1;
        }
    }
}
