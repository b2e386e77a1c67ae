namespace SLGraphScheduler
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller schedulerProcessInstaller;
        private System.ServiceProcess.ServiceInstaller schedulerInstaller;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.schedulerProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.schedulerInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // schedulerProcessInstaller
            // 
            this.schedulerProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.schedulerProcessInstaller.Password = null;
            this.schedulerProcessInstaller.Username = null;
            this.schedulerProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.schedulerProcessInstaller_AfterInstall);
            // 
            // schedulerInstaller
            // 
            this.schedulerInstaller.ServiceName = "SLGraphScheduler";
            this.schedulerInstaller.ServicesDependedOn = new string[] {
        "SLGraphWrapper"};
            this.schedulerInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.schedulerProcessInstaller,
            this.schedulerInstaller});

        }

        #endregion
    }
}
