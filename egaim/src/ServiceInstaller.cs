/*
 * Registers the service to run as LocalService, start automatically and wait on the LSM and
 * Winmgmt services. Its service name matches the AIM component id.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;
namespace eg.aim {
	[RunInstaller(true)]
	public class ServiceInstaller : Installer {
		private System.ComponentModel.IContainer components;
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstallerCmp;
		private System.ServiceProcess.ServiceInstaller serviceInstallerCmp;

		public ServiceInstaller() {
			InitializeComponent();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.serviceProcessInstallerCmp = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstallerCmp = new System.ServiceProcess.ServiceInstaller();
			this.serviceProcessInstallerCmp.Account = System.ServiceProcess.ServiceAccount.LocalService;
			this.serviceProcessInstallerCmp.Password = null;
			this.serviceProcessInstallerCmp.Username = null;
			this.serviceInstallerCmp.Description = "Amazon Elastic Graphics Manager";
			this.serviceInstallerCmp.DisplayName = "Elastic Graphics Manager";
			this.serviceInstallerCmp.ServiceName = "EC2ElasticGPUs_Manager";
			this.serviceInstallerCmp.ServicesDependedOn = new string[] { "LSM", "Winmgmt" };
			this.serviceInstallerCmp.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
					this.serviceProcessInstallerCmp,
					this.serviceInstallerCmp});
		}
	}
}
