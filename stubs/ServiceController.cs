using System.ComponentModel;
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
    /// process that handles SIGTERM; Stop sends that process SIGTERM.
    /// </summary>
    public class ServiceController : Component
    {
        private static readonly string _Folder = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);

        private const ulong SIGTERM_MASK = 1 << (15 - 1);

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

        private string _ProcessId;

        /// <summary>
        /// Running once the process named by the lock file catches SIGTERM, which mono-service sets
        /// up after OnStart; StartPending before that; Stopped when the lock file is gone or its
        /// process has ended.
        /// </summary>
        public void Refresh()
        {
            Status = ServiceControllerStatus.Stopped;
            try
            {
                _ProcessId = File.ReadAllText(LockFile).Trim();
                string[] status = File.ReadAllLines("/proc/" + _ProcessId + "/status");
                if (!status.Any(l => l.StartsWith("State:\tZ")))
                {
                    ulong caught = Convert.ToUInt64(status.First(l => l.StartsWith("SigCgt:")).Substring(7).Trim(), 16);
                    Status = ((caught & SIGTERM_MASK) != 0) ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
                }
            }
            catch (IOException)
            {
            }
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
            Refresh();
            if (Status != ServiceControllerStatus.Running)
                throw new InvalidOperationException(string.Format("Cannot stop {0} service on this computer.", ServiceName));
            Process.Start("kill", _ProcessId).WaitForExit();
        }
    }
}
