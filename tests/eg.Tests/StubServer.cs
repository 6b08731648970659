/*
 * Starts one of the Python scripts under stubs/servers as a child process on a fixed loopback
 * port, blocks until that port accepts connections, and kills the process on Dispose. The
 * factories choose the script and port: Imds, Gas, and LocalGas, which runs the same GAS script on
 * LOCAL_GAS_PORT. RepositoryRoot walks up from the test binaries to the folder holding eg.sln so
 * the scripts can be found. WaitForPort is shared with StatusEndpoint.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace eg.Tests
{
    /// <summary>
    /// One of the stand-in servers of stubs/servers, started for a test and killed at its end.
    /// </summary>
    sealed class StubServer : IDisposable
    {
        public const int IMDS_PORT = 18169;
        public const int GAS_PORT = 18180;
        /// <summary>
        /// The GUI's local GAS port when IMDS is unavailable.
        /// </summary>
        public const int LOCAL_GAS_PORT = 2007;

        readonly Process m_process;

        StubServer(string script, int port, string[] args)
        {
            string path = Path.Combine(RepositoryRoot, "stubs", "servers", script);
            // Runs python3 unbuffered with --port first, and wraps each further argument in double
            // quotes so that values holding spaces stay whole.
            m_process = Process.Start(new ProcessStartInfo("python3", "-u \"" + path + "\" --port " + port + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                // Starts python3 directly rather than through the shell, so m_process is the
                // interpreter itself and Kill ends it.
                UseShellExecute = false
            });
            WaitForPort(port);
        }

        public static StubServer Imds(params string[] args)
        {
            return new StubServer("imds.py", IMDS_PORT, args);
        }

        public static StubServer Gas(params string[] args)
        {
            return new StubServer("gas.py", GAS_PORT, args);
        }

        public static StubServer LocalGas(params string[] args)
        {
            return new StubServer("gas.py", LOCAL_GAS_PORT, args);
        }

        public static string RepositoryRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "eg.sln")))
                {
                    // Strips a trailing slash before taking the parent, because GetDirectoryName
                    // of a path ending in / returns that same folder.
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                }
                return dir;
            }
        }

        public static void WaitForPort(int port)
        {
            // Tries a TCP connect to loopback every 100 ms. The filter catches failures for i from
            // 0 to 99, so the 101st failure escapes after about ten seconds of sleeping and fails
            // the test.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Waits for the process to end so it no longer holds the port when the next test
            // starts a server on it.
            m_process.Kill();
            m_process.WaitForExit();
        }
    }
}
