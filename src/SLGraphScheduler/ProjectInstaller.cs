/*
 * Service installer run by the installation tools; InitializeComponent adds a LocalSystem process
 * installer and an automatic-start service installer.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SLGraphScheduler
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void schedulerProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
