// Stand-in for System.ServiceProcess.ServiceController, compiled into the manager only off Windows,
// where Mono's throws NotImplementedException. It has the members the manager calls; Start runs
// the service's exe, beside the manager, under the service host stand-in (servicehost.exe).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace eg.aim
{
    internal sealed class ServiceController : IDisposable
    {
        /// <summary>
        /// The exe of each service this machine knows, as the service control manager has it.
        /// </summary>
        private static readonly Dictionary<string, string> s_serviceExes = new Dictionary<string, string>
        {
            { Configuration.ExecutorServiceName, "egaimagent.exe" }
        };

        /// <summary>
        /// The running process of each service, shared by every controller of that service.
        /// </summary>
        private static readonly Dictionary<string, Process> s_processes = new Dictionary<string, Process>();

        private readonly string m_serviceName;

        public ServiceController(string name)
        {
            if (!s_serviceExes.ContainsKey(name))
            {
                throw new InvalidOperationException(string.Format("Service {0} was not found on this computer.", name));
            }
            m_serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (s_processes)
                {
                    Process process;
                    return s_processes.TryGetValue(m_serviceName, out process) && !process.HasExited
                        ? ServiceControllerStatus.Running
                        : ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Start(string[] args)
        {
            lock (s_processes)
            {
                if (Status != ServiceControllerStatus.Stopped)
                {
                    throw new InvalidOperationException(string.Format("Cannot start service {0}: it is running.", m_serviceName));
                }
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                IEnumerable<string> hostArgs = new[] { Path.Combine(dir, "servicehost.exe"), Path.Combine(dir, s_serviceExes[m_serviceName]) }.Concat(args);
                ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", hostArgs.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")));
                info.UseShellExecute = false;
                s_processes[m_serviceName] = Process.Start(info);
            }
        }

        /// <summary>
        /// Status is read from the process each time, so there is nothing to refresh.
        /// </summary>
        public void Refresh()
        {
        }

        /// <summary>
        /// A controller holds no handle of its own here; the service's process is shared.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
