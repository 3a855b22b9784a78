namespace ConnectionManagerService
{
    partial class ProjectInstaller
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.HL7588CMServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.HL7588CMServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // HL7588CMServiceProcessInstaller
            // 
            this.HL7588CMServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.HL7588CMServiceProcessInstaller.Password = null;
            this.HL7588CMServiceProcessInstaller.Username = null;
            // 
            // HL7588CMServiceInstaller
            // 
            this.HL7588CMServiceInstaller.ServiceName = "GalroRa Connection Manager Service";
            this.HL7588CMServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.HL7588CMServiceProcessInstaller,
            this.HL7588CMServiceInstaller});
        }

        private System.ServiceProcess.ServiceProcessInstaller HL7588CMServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller HL7588CMServiceInstaller;
    }
}
