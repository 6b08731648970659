/*
 * Runs the command-line tool's Main in process with console output captured, against the stub IMDS
 * server and the manager's status endpoint, and checks exit codes and printed text. The cases
 * cover a healthy attachment, no attachment, no answering manager with the availability check and
 * JSON turned off, and polling bounded by a timeout. Each test writes the useIMDSOnly setting
 * first, because the outcome depends on it.
 */
using System;
using System.IO;
using System.Threading;
using eg.aim;
using eg.cli;
using Xunit;

namespace eg.Tests
{
    public class CliTests
    {
        /// <summary>
        /// Swaps Console.Out for a StringWriter around Main and restores it in finally, so a
        /// throwing Main still leaves the console as it was. output is assigned in finally so that
        /// it holds everything written before the run ended.
        /// </summary>
        static int Run(out string output, params string[] args)
        {
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return CommandLineInterface.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                output = writer.ToString();
            }
        }

        [Fact]
        public void ReportsAttachmentFromImdsAndManagerStatus()
        {
            TestSettings.Set("useIMDSOnly", "true");
            using (StubServer.Imds("--attachment", "egpu-test", "--gpu-type", "eg1.large"))
            using (new StatusEndpoint(Status.OK))
            {
                // Exit code 0 goes with a Healthy status. The tests below show 2 when there is no
                // instance and 1 for Out Of Service or a timeout.
                Assert.Equal(0, Run(out string output));
                Assert.Contains("EG Infrastructure is available.", output);
                // The id and type lines are checked as one substring with \n between them, which
                // pins their order and adjacency.
                Assert.Contains("Egpu-id egpu-test\nEgpu-type eg1.large\n", output);
                Assert.Contains("EG Status: Healthy", output);
                Assert.Contains("\"status\": \"OK\"", output);
            }
        }

        [Fact]
        public void NoAttachmentMeansNoInstanceWithJsonByDefault()
        {
            TestSettings.Set("useIMDSOnly", "true");
            using (StubServer.Imds())
            {
                // With no options the tool checks availability and prints JSON, which is why this
                // run shows both the availability line and the JSON status.
                Assert.Equal(2, Run(out string output));
                Assert.Contains("EG Infrastructure is not available on this instance.", output);
                Assert.Contains("\"status\": \"NO_EG_INSTANCE\"", output);
            }
        }

        [Fact]
        public void WithoutAvailabilityCheckReportsOutOfServiceWhenNoManagerAnswers()
        {
            TestSettings.Set("useIMDSOnly", "false");
            // -i false skips the availability line and -j false drops the JSON block. With no
            // endpoint started nothing answers, which gives Out Of Service and exit code 1.
            Assert.Equal(1, Run(out string output, "-i", "false", "-j", "false"));
            Assert.DoesNotContain("EG Infrastructure is", output);
            Assert.Contains("Egpu-id N/A", output);
            Assert.Contains("EG Status: Out Of Service", output);
            Assert.DoesNotContain("JSON Message", output);
        }

        [Fact]
        public void PollsUntilStatusTurnsOkOrTimeoutIsReached()
        {
            TestSettings.Set("useIMDSOnly", "false");
            using (new StatusEndpoint(Status.UPDATING))
            {
                // -t 1500 bounds the polling at 1500 ms, so a status that stays UPDATING ends with
                // the timeout line and exit code 1.
                Assert.Equal(1, Run(out string output, "-i", "false", "-t", "1500"));
                Assert.Contains("TIMEOUT Reached after 1500 ms", output);
                Assert.Contains("EG Status: Updating", output);

                // Timeout.Infinite as the period makes this a one-shot timer. It flips the
                // endpoint's answer to OK 1500 ms into a 20000 ms poll, so the run must end early
                // with 0. Disposing the timer after Run keeps it from firing later.
                using (new Timer(state => Status.Current = Status.OK, null, 1500, Timeout.Infinite))
                {
                    Assert.Equal(0, Run(out output, "-i", "false", "-t", "20000"));
                }
                Assert.DoesNotContain("TIMEOUT", output);
                Assert.Contains("EG Status: Healthy", output);
            }
        }
    }
}
