namespace ZooService
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            this.serviceProcessInstallerZoo = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstallerZoo = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstallerZoo
            // 	
            this.serviceProcessInstallerZoo.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstallerZoo.Password = null; // to prevent user interaction for LocalSystem account. Alternative is a custom action.
            this.serviceProcessInstallerZoo.Username = null;

            // 
            // serviceInstallerZoo
            // 
            this.serviceInstallerZoo.Description = "Provides network license management for Rhinoceros®";
            this.serviceInstallerZoo.DisplayName = "Zoo License Manager 5.0";
            this.serviceInstallerZoo.ServiceName = ZooCommon.ZooServiceSettings.ServiceName;
            this.serviceInstallerZoo.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
			this.serviceProcessInstallerZoo,
			this.serviceInstallerZoo});
        }

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstallerZoo;
        private System.ServiceProcess.ServiceInstaller serviceInstallerZoo;
        #endregion
    }
}
