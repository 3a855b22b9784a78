using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Windows Forms, the registry and the working folder are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConnectionManagerTests
{
    static class TestUtil
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cmtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Pumps the UI thread's messages until the condition holds or the time runs out.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// The form's control field of that name, as its InitializeComponent set it.
        /// </summary>
        public static T Find<T>(Control form, string name) where T : Control
        {
            FieldInfo field = null;
            for (Type type = form.GetType(); field == null; type = type.BaseType)
                field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            return (T)field.GetValue(form);
        }

        /// <summary>
        /// Starts socat with a pseudo-terminal linked at path and the command behind it.
        /// </summary>
        public static Process StartPty(string path, string command)
        {
            Process socat = Process.Start(new ProcessStartInfo("socat", $"PTY,link={path},raw,echo=0 \"EXEC:{command}\"") { UseShellExecute = false });
            Assert.True(WaitFor(() => File.Exists(path), 10), "socat made no " + path);
            return socat;
        }

        public static void Kill(Process process)
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }
}
