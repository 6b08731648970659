/*
 * Registers the service under the same name Agent sets, running as LocalSystem with no
 * credentials, when an installer tool processes this assembly.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace eg.aim.agent {
  [RunInstaller(true)]
  public class ServiceInstaller : Installer {
    private IContainer components;
    private ServiceProcessInstaller serviceProcessInstallerCmp;
    private System.ServiceProcess.ServiceInstaller serviceInstallerCmp;

    public ServiceInstaller() {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent() {
      serviceProcessInstallerCmp = new ServiceProcessInstaller();
      serviceInstallerCmp        = new System.ServiceProcess.ServiceInstaller();

      serviceProcessInstallerCmp.Account  = ServiceAccount.LocalSystem;
      serviceProcessInstallerCmp.Password = null;
      serviceProcessInstallerCmp.Username = null;

      serviceInstallerCmp.Description = "Amazon Elastic Graphics Manager Agent";
      serviceInstallerCmp.DisplayName = "Elastic Graphics Manager Agent";
      serviceInstallerCmp.ServiceName = "EC2ElasticGPUs_ManagerAgent";

      Installers.AddRange(new Installer[] {
        serviceProcessInstallerCmp,
        serviceInstallerCmp
      });
    }
  }
}
