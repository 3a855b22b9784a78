/*
 * Controls Windows services by name: checking that a service exists, reading its status as a value
 * or as text, and starting, stopping or restarting it. Every operation except the text mapping
 * first scans the full service list and throws InvalidOperationException when the name is absent.
 * It then opens a ServiceController that is disposed when the method ends. Start and stop do
 * nothing when the service is already in, or moving towards, the target state. Otherwise they
 * issue the command and poll with WaitForServiceStateAsync, which throws TimeoutException when the
 * state is not reached in time.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace ConnectionManager
{
    public static class ServiceManager
    {
        public static bool IsServiceExists(string serviceName)
        {
            // List.Contains uses default string equality, which is case-sensitive, so "spooler"
            // does not match a service named "Spooler".
            return (from o in ServiceController.GetServices()
                    select o.ServiceName).ToList().Contains(serviceName);
        }

        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            if (!IsServiceExists(serviceName))
            {
                throw new InvalidOperationException(string.Format("Service with specified name [{0}] doesn't exists.", serviceName));
            }
            using ServiceController sc = new ServiceController(serviceName);
            return sc.Status;
        }

        public static string GetServiceStatusText(ServiceControllerStatus status)
        {
            // Any value outside the seven listed cases, such as a cast integer, falls through and
            // returns "Unknown".
            string result = "Unknown";
            switch (status)
            {
                case ServiceControllerStatus.ContinuePending:
                    result = "Continue Pending";
                    break;
                case ServiceControllerStatus.Paused:
                    result = "Paused";
                    break;
                case ServiceControllerStatus.PausePending:
                    result = "Pause Pending";
                    break;
                case ServiceControllerStatus.Running:
                    result = "Running";
                    break;
                case ServiceControllerStatus.StartPending:
                    result = "Start Pending";
                    break;
                case ServiceControllerStatus.Stopped:
                    result = "Stopped";
                    break;
                case ServiceControllerStatus.StopPending:
                    result = "Stop Pending";
                    break;
            }
            return result;
        }

        public static async Task StartServiceAsync(string serviceName, int timeoutMs)
        {
            if (!IsServiceExists(serviceName))
            {
                throw new InvalidOperationException(string.Format("Service with specified name [{0}] doesn't exists.", serviceName));
            }
            using ServiceController sc = new ServiceController(serviceName);
            // A service in StartPending is skipped without waiting, so the method can return
            // before the service is actually Running.
            if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
            {
                // timeoutMs is in milliseconds: 5000 gives a five-second limit.
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMs);
                sc.Start();
                await sc.WaitForServiceStateAsync(ServiceControllerStatus.Running, timeout);
            }
        }

        public static async Task StopServiceAsync(string serviceName, int timeoutMs)
        {
            if (!IsServiceExists(serviceName))
            {
                throw new InvalidOperationException(string.Format("Service with specified name [{0}] doesn't exists.", serviceName));
            }
            using ServiceController sc = new ServiceController(serviceName);
            // As with start, a StopPending service returns at once, without waiting for it to
            // reach Stopped.
            if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMs);
                sc.Stop();
                await sc.WaitForServiceStateAsync(ServiceControllerStatus.Stopped, timeout);
            }
        }

        public static async Task RestartServiceAsync(string serviceName, int timeoutMs)
        {
            if (!IsServiceExists(serviceName))
            {
                throw new InvalidOperationException(string.Format("Service with specified name [{0}] doesn't exists.", serviceName));
            }
            using ServiceController sc = new ServiceController(serviceName);
            // A service that is Stopped or StopPending is left alone, so the method never starts
            // it.
            if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
            {
                // The same timeout applies separately to the stop wait and to the start wait, so
                // the whole restart can take about twice timeoutMs.
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMs);
                sc.Stop();
                await sc.WaitForServiceStateAsync(ServiceControllerStatus.Stopped, timeout);
                sc.Start();
                await sc.WaitForServiceStateAsync(ServiceControllerStatus.Running, timeout);
            }
        }

        public static async Task WaitForServiceStateAsync(this ServiceController sc, ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime start = DateTime.Now;
            while (true)
            {
                // Status is cached on the controller, so without Refresh the loop would keep
                // seeing the value read on the first check.
                sc.Refresh();
                if (sc.Status == desiredStatus)
                {
                    break;
                }
                // The service is polled every 250 ms, and the elapsed time is checked only after
                // each delay. With a timeout of zero, the method still checks once and sleeps 250
                // ms before throwing. With 1000 ms, it polls about four or five times.
                await Task.Delay(250);
                // Elapsed time comes from DateTime.Now, so a change to the system clock during the
                // wait shortens or lengthens the effective timeout.
                if (DateTime.Now - start >= timeout)
                {
                    throw new System.TimeoutException();
                }
            }
        }
    }
}
