// Stand-in for the Windows service control manager hosting a service process, which Mono on Linux
// lacks (there ServiceBase.Run only prints "Use mono-service").
//
//   mono servicehost.exe <service exe> [start arguments...]
//
// Runs the exe's Main in an application domain of its own (the exe's folder and .exe.config), as
// the service control manager starts the process. The services that Main hands to ServiceBase.Run
// get OnStart with the start arguments; the process ends, after OnStop, when a service stops itself
// (ServiceBase.Stop) or on Ctrl+C.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace eg.stubs
{
    public static class ServiceHost
    {
        private const BindingFlags NON_PUBLIC_INSTANCE = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Set when a service of this domain's process stops.
        /// </summary>
        private static readonly ManualResetEvent s_stopped = new ManualResetEvent(false);

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: servicehost.exe <service exe> [start arguments...]");
                return 1;
            }
            string exe = Path.GetFullPath(args[0]);
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = Path.GetDirectoryName(exe);
            setup.ConfigurationFile = exe + ".config";
            AppDomain domain = AppDomain.CreateDomain(Path.GetFileName(exe), null, setup);
            domain.SetData("exe", exe);
            domain.SetData("args", args.Skip(1).ToArray());
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                domain.DoCallBack(Stop);
            };
            domain.DoCallBack(RunServiceProcess);
            return 0;
        }

        private static void Stop()
        {
            s_stopped.Set();
        }

        /// <summary>
        /// Runs in the service's domain: hooks ServiceBase.Run, then calls the exe's Main.
        /// </summary>
        private static void RunServiceProcess()
        {
            FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo runServices = typeof(ServiceHost).GetMethod("RunServices", BindingFlags.Static | BindingFlags.NonPublic);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, runServices));

            MethodInfo main = Assembly.LoadFrom((string)AppDomain.CurrentDomain.GetData("exe")).EntryPoint;
            main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { new string[0] });
        }

        /// <summary>
        /// What ServiceBase.Run does under the service control manager: start, wait for the stop,
        /// then end the process with the service's exit code.
        /// </summary>
        private static void RunServices(ServiceBase[] services)
        {
            ServiceBase service = services[0];
            // ServiceBase.Stop signals this event instead of calling OnStop directly.
            typeof(ServiceBase).GetField("stop_event", NON_PUBLIC_INSTANCE).SetValue(service, s_stopped);
            typeof(ServiceBase).GetMethod("OnStart", NON_PUBLIC_INSTANCE).Invoke(service, new object[] { AppDomain.CurrentDomain.GetData("args") });
            s_stopped.WaitOne();
            typeof(ServiceBase).GetMethod("OnStop", NON_PUBLIC_INSTANCE).Invoke(service, null);
            Environment.Exit(service.ExitCode);
        }
    }
}
