using System;
using System.ServiceProcess;
using System.Linq;
using System.Security.Principal;
using System.Diagnostics;

namespace eg.aim
{
    /// <summary>
    /// The driver program for AIM. This class is responsible for start-up and shut-down duties and
    /// to log any unhandled exceptions to the event log.
    /// </summary>
    internal static class ServiceRunner
    {
        private const string EVENT_LOG_SOURCE = "EC2ElasticGPUs_Manager";

        private static void Main(string[] args)
        {
            // Add the event handler for unhandled exceptions.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            // "-console" runs the same manager interactively; any other arguments start it as a
            // Windows service.
            if (args.Contains("-console") == true)
            {
                new ApplicationInstanceManager().RunConsole();
            }
            else
            {
                ServiceBase[] ServicesToRun = new ServiceBase[] { new ApplicationInstanceManager() };
                ServiceBase.Run(ServicesToRun);
            }
        }

        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;

            if (ex != null)
            {
                Log(EventLogEntryType.Error, "Encountered exception on main method: " + ex.StackTrace);
            }
            else
            {
                Log(EventLogEntryType.Error, "Could not determine exception information. Exception is of type " + e.ExceptionObject.GetType());
            }

            // Exits with code 1 after logging, so the process does not go on in an unknown state.
            Environment.Exit(1);
        }

        static void Log(EventLogEntryType level, string message)
        {
            // The source must already be registered in the event log, or WriteEntry throws from
            // inside the exception handler.
            EventLog.WriteEntry(EVENT_LOG_SOURCE, message, level, 500);
        }
    }
}
