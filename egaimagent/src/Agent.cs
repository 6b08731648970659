using NLog;

using CPI.DirectoryServices;

using Diagnostics = System.Diagnostics;
using Thread      = System.Threading.Thread;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Linq;

namespace eg.aim.agent {
  internal sealed class Agent : ServiceBase {

#pragma warning disable 1591, 649

    /// <summary>
    /// A signer passes when its subject holds every RDN of at least one checker given to
    /// CheckSignature, in any order.
    /// </summary>
    private readonly DN bellatiaDNChecker
      = new DN("CN=\"Amazon Web Services, Inc.\", O=\"Amazon Web Services, Inc.\", L=Example City, S=Example State, C=US");
    private readonly DN bellatiaAltDNChecker
      = new DN("CN=Amazon Services LLC, OU=Software Services, O=Amazon Services LLC, L=Example City, S=Example State, C=US");
    private readonly DN partnerDNChecker
      = new DN("CN=Example Partner s.r.l., O=Example Partner s.r.l., L=Example City, S=Example State, C=IT");

    /// <summary>
    /// Service attached logger
    /// </summary>
    private Logger m_logger;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private IContainer components;

#pragma warning restore 649

    public Agent() :
      this(LogManager.GetLogger("AIMAgentEventLogger")) {}

    internal Agent(Logger logger) {
      InitializeComponent();

      m_logger = logger;
    }

    /// <summary>
    /// args[0] names the action. For InstallPackage, args[1] is the package path and args[2] the
    /// wait flag. Missing arguments or an unknown action throw here, and the throw is logged and
    /// stops the service.
    /// </summary>
    protected override void OnStart(string[] args) {
      try {
        Thread workerThread = null;

        AgentAction action = AgentAction.ValueOf(args[0]);
        m_logger.Debug("{0} action requested", action);

        // Fire off worker thread supplied with appropriate data
        if (action == AgentAction.INSTALL_PACKAGE) {
          // The work runs on its own thread so that OnStart returns to the service control manager
          // at once.
          workerThread = new Thread(() => InstallComponent(new String[] { args[1], args[2] }));
          workerThread.Start();
        } else {
          workerThread = new Thread(() => ManageFilterDriver(action));
          workerThread.Start();
        }
      } catch (Exception ex) {
        m_logger.Error(ex, "Exception caught during agent execution: {0}", ex.Message);
        Stop();
      }
    }

    protected override void OnStop() {
      m_logger.Debug("Service stopped successfully");
    }

    /// <summary>
    /// Verifies and installs package file
    /// </summary>
    /// <param name="data">String array of package data</param>
    private void InstallComponent(object data) {
      try {
        String[] info = (String[])data;
        String filename   = info[0];
        // Anything Convert.ToBoolean rejects, including null or "yes", counts as false. The check
        // ignores case, so "TRUE" is true.
        bool waitForExit  = ConvertToBool(info[1]);

        // Check filename exists, install
        if (!File.Exists(filename)) {
          m_logger.Error("File {0} doesn't exist", filename);
          Stop();
          return;
        }

        // Keep the package open for reading only (no writers, no delete/rename)
        // from the signature check until msiexec has finished with it, or, when not waiting for
        // it, until msiexec has started
        using (FileStream package = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
          // Check signature
          m_logger.Info("Performing signature check on package {0}", filename);
          // The signature is checked while the package is held open, so a waited-for msiexec
          // installs the same bytes that were checked.
          if (!CheckSignature(filename)) {
            m_logger.Error("Signature check failed on package {0}", filename);
            Stop();
            return;
          }

          // Ready to install
          m_logger.Info("Signature checked successfully, installing package {0}", filename);
          Diagnostics::Process installer = new Diagnostics::Process();
          installer.StartInfo.FileName   = "msiexec";
          // /qn shows no UI and /norestart blocks a reboot. The path is quoted so that spaces
          // survive.
          installer.StartInfo.Arguments  = String.Format("/qn /norestart /i \"{0}\"", filename);
          installer.StartInfo.CreateNoWindow = true;
          installer.Start();

          // Write exit code (if told to) and stop
          if (waitForExit) {
            installer.WaitForExit();
            // The file is overwritten on each run. If the download folder is missing, the write
            // throws, and the throw is logged and stops the service.
            File.WriteAllText(AgentAction.INSTALL_PACKAGE.ExitCodeFile, installer.ExitCode.ToString());
            m_logger.Debug("msiexec exit code: {0}", installer.ExitCode);
            installer.Close();
            Stop();
          } else {
            installer.Close();
            Stop();
          }
        }

      } catch (Exception ex) {
        m_logger.Error("Unable to perform package installation:{0}\n{1}", ex.Message, ex.StackTrace);
        Stop();
      }
    }

    /// <summary>
    /// Manages filter driver (redirector)
    /// </summary>
    /// <param name="action">Start/stop filter driver</param>
    private void ManageFilterDriver(AgentAction action) {
      // Any action other than LOAD_REDIRECTOR unloads the driver. Nothing in this method catches
      // exceptions, and an unhandled one on this worker thread ends the process.
      m_logger.Info("Performing filter driver {0}", action == AgentAction.LOAD_REDIRECTOR ? "loading" : "unloading");

      // Ready to load/unload filter driver
      Diagnostics::Process fltmcProcess         = new Diagnostics::Process();
      fltmcProcess.StartInfo.FileName           = "fltmc";
      fltmcProcess.StartInfo.Arguments          = String.Format("{0} egoglrd", action == AgentAction.LOAD_REDIRECTOR ? "load" : "unload");
      fltmcProcess.StartInfo.CreateNoWindow     = true;
      fltmcProcess.Start();

      // Write exit code and stop
      fltmcProcess.WaitForExit();
      // The exit code is written before Stop, so the result exists before the service goes down.
      File.WriteAllText(action.ExitCodeFile, fltmcProcess.ExitCode.ToString());
      m_logger.Debug("fltmc exit code: {0}", fltmcProcess.ExitCode);
      fltmcProcess.Close();
      Stop();
    }

    /// <summary>
    /// Checks that file has been signed with expected digital signature
    /// </summary>
    /// Checks that file has been digitally signed and that the signature
    /// matches the expected subject.
    /// <param name="filename">file to check</param>
    /// <returns>true if signed file, false otherwise</returns>
    private bool CheckSignature(string filename) {
      List<DN> checkers = new List<DN> { bellatiaDNChecker, bellatiaAltDNChecker };

      return CheckSignature(filename, checkers);
    }

    /// <summary>
    /// Checks that file has been signed with expected digital signature
    /// </summary>
    /// Checks that file has been digitally signed and that the signature
    /// matches the expected subject.
    /// <param name="filename">file to check</param>
    /// <param name="checkers">valid certificate subject signature</param>
    /// <returns>true if signed with an expected certificate, false otherwise</returns>
    internal bool CheckSignature(string filename, List<DN> checkers) {
      // The subject is compared only after SignatureTester.Verify accepts the file.
      if (!SignatureTester.Verify(filename)) {
        return false;
      }

      // Built from a signed file, this certificate is the signer's.
      X509Certificate2 cert = new X509Certificate2(filename);
      DN certDN = new DN(cert.Subject);
      return checkers.Any(checker => HasRDNs(certDN, checker.RDNs));
    }

    /// <summary>
    /// This is a subset test, so extra RDNs in the certificate are allowed. Example: a 7-RDN
    /// subject with an added OU passes a 6-RDN checker if all six appear. An empty list returns
    /// true.
    /// </summary>
    internal bool HasRDNs(DN certDN, IList<RDN> rdns) {
      if (rdns.Count > certDN.RDNs.Count) {
        return false;
      }
      foreach (var rdn in rdns) {
        if (!certDN.RDNs.Contains(rdn)) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Converts string to boolean, returning false if anything bad happens
    /// </summary>
    /// <param name="s">string representation of boolean</param>
    /// <returns>boolean value</returns>
    private bool ConvertToBool(String s) {
      try {
        return Convert.ToBoolean(s);
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.components = new Container();
      ServiceName = "EC2ElasticGPUs_ManagerAgent";
    }
  }
}
