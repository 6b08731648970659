using ServiceProcess=System.ServiceProcess;

namespace eg.aim.agent {
  static class ServiceRunner {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main() {
      // Run blocks until the service stops. It works only when the service control manager starts
      // the process.
      ServiceProcess::ServiceBase[] ServicesToRun;

      ServicesToRun = new ServiceProcess::ServiceBase[] {
        new Agent(),
      };
      ServiceProcess::ServiceBase.Run(ServicesToRun);
    }
  }
}
