/*
 * Drives the firmware download dialog end to end. A generated Intel HEX file, a port number and a
 * loader type are handed to the form, and the form is shown. The tests then wait for the button to
 * read OK before checking the message log, the success flag and the progress bar. A corrupt file,
 * a missing file, a cancel click and a port with no device each end in a logged error rather than
 * a download.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalroRa.WinMLib.FormProgramProgress;
using GalroRa.WinMLib.Loaders;
using Xunit;

namespace ConnectionManagerTests
{
    public class FormProgramProgressTests
    {
        /// <summary>
        /// Builds one Intel HEX line: byte count, 16-bit address high byte first, type, data, then
        /// a checksum that makes all bytes sum to zero modulo 256. For example, Record(0, 1) has
        /// bytes 00 00 00 01 with sum 1, so its checksum is FF and the line is ':00000001FF'.
        /// </summary>
        static string Record(int address, int type, params byte[] data)
        {
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            int sum = bytes.Sum(b => b);
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2"))) + ((-sum) & 0xFF).ToString("X2");
        }

        static string WriteHex(bool badChecksum)
        {
            // The type 4 record with 0x0800 sets the upper address half, so the eight 16-byte data
            // records land at 0x08000000 through 0x08000070; a type 1 record ends the file.
            string[] lines = Enumerable.Range(0, 8).Select(i => Record(i * 16, 0, Enumerable.Range(i, 16).Select(b => (byte)b).ToArray()))
                .Prepend(Record(0, 4, 0x08, 0x00)).Append(Record(0, 1)).ToArray();
            if (badChecksum)
                lines[3] = lines[3].Substring(0, lines[3].Length - 2) + "00";
            string file = Path.Combine(TestUtil.NewFolder(), "firmware.hex");
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// Shows the dialog and waits until the button reads OK; the log and the dialog are handed back.
        /// </summary>
        static string Run(FormProgramProgress form, bool cancel = false)
        {
            // Mono runs Load while it makes the window, before the form knows its thread, so the
            // loader's first callback would not be marshalled; the window is made first.
            IntPtr handle = form.Handle;
            form.Show();
            // The same button closes the dialog: it reads OK once the loader stops, whether it
            // succeeded, failed or was cancelled.
            Button button = TestUtil.Find<Button>(form, "_btnCancel");
            if (cancel)
                button.PerformClick();
            Assert.True(TestUtil.WaitFor(() => button.Text == "OK", 30));
            return TestUtil.Find<TextBox>(form, "_ctrlMessages").Text;
        }

        [Fact]
        public void IspLoaderDownloadsValidHexFileAndOkCloses()
        {
            var form = new FormProgramProgress { SerialPort = 3, TargetHexFile = WriteHex(false), loaderType = LoaderType._STM32ISPLoader };
            string log = Run(form);

            Assert.True(form.Success);
            Assert.Equal(100, TestUtil.Find<ProgressBar>(form, "_ctrlProgress").Value);
            // The logged port index is one below the SerialPort number given.
            Assert.Contains("Port index 2, 115200 baud", log);
            Assert.Contains("Erase: pages written, verify: on", log);
            Assert.Contains("Write 16 bytes at 0x08000070", log);
            Assert.EndsWith("Download complete\r\nDone.", log);
            // Once the button reads OK, clicking it closes and disposes the form.
            TestUtil.Find<Button>(form, "_btnCancel").PerformClick();
            Assert.True(TestUtil.WaitFor(() => form.IsDisposed, 10));
        }

        [Fact]
        public void LoaderErrorsAreReported()
        {
            var badFile = new FormProgramProgress { SerialPort = 1, TargetHexFile = WriteHex(true), loaderType = LoaderType._STM32ISPLoader, MassErase = true };
            string log = Run(badFile);
            Assert.False(badFile.Success);
            Assert.Contains("Erase: mass erase", log);
            Assert.Contains("Bad record at line 4\r\nERROR: Loader return error: 2\r\nDone.", log);

            var noFile = new FormProgramProgress { SerialPort = 1, TargetHexFile = "", loaderType = LoaderType._STM32ISPLoader };
            log = Run(noFile);
            Assert.False(noFile.Success);
            Assert.Contains("ERROR: Cannot call loader\r\nHEX file didn't specified.", log);

            var cancelled = new FormProgramProgress { SerialPort = 1, TargetHexFile = WriteHex(false), loaderType = LoaderType._STM32ISPLoader };
            log = Run(cancelled, cancel: true);
            Assert.False(cancelled.Success);
            Assert.DoesNotContain("Write 16 bytes", log);
            // The early click stops the loader with code 3 before any data is written.
            Assert.Contains("Cancelled\r\nERROR: Loader return error: 3", log);
        }

        [Fact]
        public void Stm32LoaderSwitchesModesOnPortAroundDownload()
        {
            string folder = TestUtil.NewFolder();
            string previous = Directory.GetCurrentDirectory();
            // socat links a pseudo-terminal at folder/COM47 to cat, which echoes back whatever the
            // loader writes.
            var socat = TestUtil.StartPty(Path.Combine(folder, "COM47"), "cat");
            try
            {
                // With this folder as the working directory, port 47 reaches the COM47 link while
                // port 48 finds nothing.
                Directory.SetCurrentDirectory(folder);
                var noPort = new FormProgramProgress { SerialPort = 48, TargetHexFile = WriteHex(false), loaderType = LoaderType._STM32Loader };
                string log = Run(noPort);
                Assert.False(noPort.Success);
                Assert.Contains("ERROR: Cannot call loader", log);

                var withPort = new FormProgramProgress { SerialPort = 47, TargetHexFile = WriteHex(false), loaderType = LoaderType._STM32Loader };
                log = Run(withPort);
                Assert.True(withPort.Success, log);
                Assert.Contains("Port index 46", log);
                Assert.EndsWith("Download complete\r\nDone.", log);
            }
            finally
            {
                // The working directory is process-wide, so it is restored, and socat stopped,
                // even when an assertion fails.
                Directory.SetCurrentDirectory(previous);
                TestUtil.Kill(socat);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(65001)]
        public void IspLoaderRefusesPortOutOfRange(int port)
        {
            // Port numbers 0 and 65001 are refused when the loader is constructed.
            Assert.Throws<ArgumentOutOfRangeException>(() => new STM32ISPLoader(port, true, false));
        }
    }
}
