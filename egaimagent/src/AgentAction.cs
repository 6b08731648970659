/*
 * Maps the service's first start argument to one of three fixed action instances, which callers
 * compare by reference, and gives the path where each tool's exit code is written.
 */
using System;
using System.IO;

namespace eg.aim.agent {
  public sealed class AgentAction {
#pragma warning disable 1591
    public static readonly AgentAction INSTALL_PACKAGE = new AgentAction(INSTALL_PACKAGE_ACTION);
    public static readonly AgentAction LOAD_REDIRECTOR = new AgentAction(LOAD_REDIRECTOR_ACTION);
    public static readonly AgentAction UNLOAD_REDIRECTOR = new AgentAction(UNLOAD_REDIRECTOR_ACTION);
#pragma warning restore 1591

    private const String INSTALL_PACKAGE_ACTION    = "InstallPackage";
    private const String LOAD_REDIRECTOR_ACTION    = "LoadRedirector";
    private const String UNLOAD_REDIRECTOR_ACTION  = "UnloadRedirector";
    private const String ACTION_EXITCODE_FILENAME  = "action.exitcode";

    private readonly String name;

    private AgentAction(String name) {
      this.name = name;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "installpackage" or a null string throws
    /// ArgumentException.
    /// </summary>
    public static AgentAction ValueOf(String s) {
      switch (s) {
      case INSTALL_PACKAGE_ACTION:
        return INSTALL_PACKAGE;
      case LOAD_REDIRECTOR_ACTION:
        return LOAD_REDIRECTOR;
      case UNLOAD_REDIRECTOR_ACTION:
        return UNLOAD_REDIRECTOR;
      default:
        throw new ArgumentException();
      }
    }

    /// <summary>
    /// Every action yields the same path, so each run overwrites the last result; for example, a
    /// base directory C:\svc\ gives C:\svc\download\action.exitcode.
    /// </summary>
    public String ExitCodeFile {
      get {
        String appDir = AppDomain.CurrentDomain.BaseDirectory;
        return Path.Combine(appDir, "download", ACTION_EXITCODE_FILENAME);
      }
    }

    public override string ToString() {
      return this.name;
    }
  }
}
