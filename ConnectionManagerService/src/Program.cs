using System.ServiceProcess;

namespace ConnectionManagerService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Blocks until the service stops and expects to be launched by the service control
            // manager.
            ServiceBase.Run(new ConnectionManagerService());
        }
    }
}
