using System;
using System.IO;
using eg.cli;
using Xunit;

namespace eg.Tests
{
    public class CliTests
    {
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
        public void WithoutAvailabilityCheckReportsOutOfServiceWhenNoManagerAnswers()
        {
            TestSettings.Set("useIMDSOnly", "false");
            Assert.Equal(1, Run(out string output, "-i", "false", "-j", "false"));
            Assert.DoesNotContain("EG Infrastructure is", output);
            Assert.Contains("Egpu-id N/A", output);
            Assert.Contains("EG Status: Out Of Service", output);
            Assert.DoesNotContain("JSON Message", output);
        }

        [Fact]
        public void AvailabilityCheckAndJsonAreOnByDefault()
        {
            TestSettings.Set("useIMDSOnly", "false");
            Assert.Equal(2, Run(out string output));
            Assert.Contains("EG Infrastructure is not available on this instance.", output);
            Assert.Contains("\"status\": \"NO_EG_INSTANCE\"", output);
        }
    }
}
