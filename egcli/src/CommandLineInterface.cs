/*
 * Parses the command-line options, optionally checks that the infrastructure is present, and then
 * reads the status once. If that status is not OK and a positive timeout was given, a timer thread
 * polls it about once a second while the main thread blocks on a reset event. The timer callback
 * writes the shared status, JSON and timeout-flag fields, and signals the event once the status is
 * OK or the deadline has passed. The result is then printed and returned as the process exit code.
 */
using System;
using System.Timers;
using System.Threading;
using Fclp;

namespace eg.cli
{
    public class CommandLineInterface
    {
        private class CLIArguments
        {
            public bool json { get; set; }
            public bool useIMDS { get; set; }
            public int timeout { get; set; }

        }

        /// <summary>
        /// Fixed JSON printed when the availability check fails, because no response is fetched
        /// from the inquirer in that case.
        /// </summary>
        private const string NO_EG_INSTANCE = "{ \n"
                                              + "  \"version\": \"2016-11-30\",\n"
                                              + "  \"status\": \"NO_EG_INSTANCE\" \n"
                                              + "} ";

        private EGInquirer m_inquirer;
        private System.Timers.Timer m_timer;
        private EGStatus m_status;
        private string m_jsonResponse;
        /// <summary>
        /// Deadline is set right after the first timer start and is compared with local time by
        /// TimeoutExpired.
        /// </summary>
        private DateTime m_timeout;
        private int m_timeoutMs;
        private bool m_timeoutReached;
        /// <summary>
        /// Created unsignalled so that QueryStatus blocks until TimedGetStatus calls Set.
        /// </summary>
        private ManualResetEvent m_syncPoint;

        public CommandLineInterface()
        {
            m_status = EGStatus.UNKNOWN;
            m_jsonResponse = "{}";
            m_timeoutReached = false;
            m_syncPoint = new ManualResetEvent(false);
        }

        public static int Main(string[] args)
        {
            CommandLineInterface cli = new CommandLineInterface();
            // The enum's underlying value becomes the process exit code, for example 2 when no
            // instance is found.
            return (int) cli.Run(args);
        }


        private CliExitCode Run(string[] args)
        {
            var cmdArgs = new FluentCommandLineParser<CLIArguments>();
            PrepareArgs(ref cmdArgs);
            cmdArgs.Parse(args);
            m_inquirer = new EGInquirer();
            // A zero or negative timeout becomes 0, which turns off polling so that only a single
            // status query is made.
            m_timeoutMs = (cmdArgs.Object.timeout > 0) ? cmdArgs.Object.timeout : 0;

            // When this check is off, the status is queried directly and no availability message
            // is printed.
            if (cmdArgs.Object.useIMDS)
            {
                if (m_inquirer.IsEGAvailable())
                {
                    Console.WriteLine("EG Infrastructure is available.");
                }
                else
                {
                    ShowNoEgInstanceMessage(cmdArgs);
                    return CliExitCode.NO_EG_INSTANCE;
                }
            }

            QueryStatus();
            LogStatusInfo(m_status, m_jsonResponse, cmdArgs.Object.json);

            return m_status.AsCliExitCode();
        }

        private void QueryStatus()
        {
            m_status = m_inquirer.GetEGStatus(out m_jsonResponse);

            // Example: with --timeout 5000 and a first reply that is not OK, polling runs about
            // every second until the reply is OK or roughly five seconds have passed.
            if ((m_status != EGStatus.OK) && (m_timeoutMs > 0))
            {
                m_timer = new System.Timers.Timer();
                m_timer.Elapsed += new ElapsedEventHandler(TimedGetStatus);
                m_timer.Interval = 1 * 1000;
                // With AutoReset off, each tick fires once and TimedGetStatus restarts the timer,
                // so polls never overlap.
                m_timer.AutoReset = false;
                m_timer.Start();
                m_timeout = DateTime.Now.AddMilliseconds(m_timeoutMs);
                // Blocks the calling thread; only TimedGetStatus releases it.
                m_syncPoint.WaitOne();
            }
        }

        private bool TimeoutExpired()
        {
            // True only strictly after the deadline.
            return DateTime.Now.CompareTo(m_timeout) > 0;
        }

        private void LogStatusInfo(EGStatus status, string content, bool showJson)
        {
            // Only the timer path sets m_timeoutReached, so a timeout is reported only when
            // polling actually ran.
            if ((m_timeoutMs > 0) && (m_timeoutReached))
            {
                Console.WriteLine("TIMEOUT Reached after {0} ms", m_timeoutMs);
            }

            InstanceInfo instanceInfo = m_inquirer.GetInstanceInfo();
            Console.WriteLine("Egpu-id {0}\nEgpu-type {1}\nEG Version {2}", instanceInfo.Id, instanceInfo.Type, instanceInfo.Version);
            
            // The detailed status is folded into three output categories, and any value outside
            // them is printed by its raw enum name.
            switch (status.AsOutputStatus())
            {
                case OutputStatus.HEALTHY:
                    Console.WriteLine("EG Status: Healthy");
                    break;
                case OutputStatus.UPDATING:
                    Console.WriteLine("EG Status: Updating");
                    Console.WriteLine("Update may require few minutes. Please retry later.");
                    Console.WriteLine("Manager Internal state: " + status.ToString());
                    break;
                case OutputStatus.OUTOFSERVICE:
                    Console.WriteLine("EG Status: Out Of Service");
                    Console.WriteLine("Something prevented the EG Infrastructure to work properly.");
                    Console.WriteLine("Manager Internal state: {0}", status.ToString());
                    break;
                default:
                    Console.WriteLine("Unexpected EG Status: {0}", status.ToString());
                    break;
            }

            if (showJson)
            {
                Console.WriteLine("JSON Message:\n{0}", content);
            }
        }

        private void PrepareArgs(ref FluentCommandLineParser<CLIArguments> cmdArgs)
        {
            cmdArgs.Setup(arg => arg.json)
                .As('j', "json")
                .SetDefault(true);

            cmdArgs.Setup(arg => arg.useIMDS)
                .As('i', "imds")
                .SetDefault(true);

            cmdArgs.Setup(arg => arg.timeout)
                .As('t', "timeout")
                .SetDefault(0);
        }

        private void ShowNoEgInstanceMessage(FluentCommandLineParser<CLIArguments> cmdArgs)
        {
            Console.WriteLine("EG Infrastructure is not available on this instance.");

            if( cmdArgs.Object.json)
            {
                Console.WriteLine("JSON Message:\n{0}", NO_EG_INSTANCE);
            }
        }

        void TimedGetStatus(object source, ElapsedEventArgs e)
        {

            // Cleared once the wait has been ended, so the finally block neither restarts the
            // timer nor signals a second time.
            bool keepTrying = true;
            try
            {
                m_status = m_inquirer.GetEGStatus(out m_jsonResponse);

                if ( (m_status == EGStatus.OK) || TimeoutExpired())
                {
                    // Marks a timeout even when the final reply is OK, if that reply came after
                    // the deadline.
                    if (TimeoutExpired()) m_timeoutReached = true;
                    m_syncPoint.Set();
                    keepTrying = false;
                }
            }
            finally
            {
                // Restart happens in finally so that an exception from GetEGStatus still schedules
                // the next poll, or ends the wait once the deadline has passed, instead of leaving
                // Run blocked on the event.
                if (keepTrying && TimeoutExpired())
                {
                    m_timeoutReached = true;
                    m_syncPoint.Set();
                }
                else if (keepTrying)
                {
                    m_timer.Start();
                }
            }
        }
    }

}
