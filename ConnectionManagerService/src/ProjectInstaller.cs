/*
 * Marked RunInstaller(true) so install tools run it, registering the service as LocalSystem with
 * automatic start.
 */
using System.Configuration.Install;

namespace ConnectionManagerService
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
