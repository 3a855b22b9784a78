using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    /// <summary>
    /// Stand-in for Windows' service control manager, which Mono leaves unimplemented; compiled into
    /// the program when it is not built on Windows. The installed services are the lines
    /// "Service Name=Program.exe" of services.txt beside the program. Start runs the program with
    /// mono-service and a lock file; the service is Running while the lock file names a live
    /// process; Stop sends that process SIGTERM.
    /// </summary>
    public class ServiceController
    {
        private static readonly string _Folder = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);

        private readonly string _Program;

        public string ServiceName { get; }

        public ServiceControllerStatus Status { get; private set; }

        public ServiceController(string name)
        {
            ServiceName = name;
            string line = File.ReadAllLines(Path.Combine(_Folder, "services.txt")).FirstOrDefault(l => l.StartsWith(name + "="));
            if (line == null)
                throw new InvalidOperationException(string.Format("Service {0} was not found on this computer.", name));
            _Program = line.Substring(name.Length + 1).Trim();
            Refresh();
        }

        public static ServiceController[] GetServices()
        {
            return File.ReadAllLines(Path.Combine(_Folder, "services.txt"))
                .Where(l => l.Contains("="))
                .Select(l => new ServiceController(l.Substring(0, l.IndexOf('='))))
                .ToArray();
        }

        private string LockFile => Path.Combine(Path.GetTempPath(), _Program + ".lock");

        private int ProcessId
        {
            get
            {
                try
                {
                    return Process.GetProcessById(int.Parse(File.ReadAllText(LockFile).Trim())).Id;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public void Refresh()
        {
            Status = (ProcessId != 0) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            Process.Start(new ProcessStartInfo("mono-service", string.Format("-l:\"{0}\" -d:\"{1}\" \"{2}\"", LockFile, _Folder, _Program))
            {
                UseShellExecute = false
            }).WaitForExit();
        }

        public void Stop()
        {
            int id = ProcessId;
            if (id != 0)
                Process.Start("kill", id.ToString()).WaitForExit();
        }
    }
}
