/*
 * Runs the instance manager and its status endpoint in process against stub IMDS and GAS servers,
 * and checks the statuses they reach. StatusEndpoint starts the endpoint listener with a chosen
 * status and waits for its port. ManagerRun calls the protected OnStart and OnStop through
 * reflection and offers WaitForStatus, which polls the shared Status.Current. CatalogueWith builds
 * a package folder and writes an older installed version to the registry, so an update is pending.
 * The tests cover a full update to OK and later heartbeat changes, a refused unsigned package, a
 * self-update handed to the agent, setting defaults, and the endpoint's HTTP answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using eg.aim;
using Microsoft.Win32;
using Xunit;

namespace eg.Tests
{
    /// <summary>
    /// The manager's status endpoint, answering the given status, for a test's run.
    /// </summary>
    sealed class StatusEndpoint : IDisposable
    {
        /// <summary>
        /// The listener is created along with the object but only listens after the constructor
        /// calls Start.
        /// </summary>
        readonly EndpointListener m_listener = new EndpointListener(NLog.LogManager.GetLogger("StatusEndpoint"));

        public StatusEndpoint(Status status)
        {
            // Status.Current is shared static state. Setting it before Start means the first
            // request already sees the chosen status, and tests can change it later to alter the
            // answer.
            Status.Current = status;
            m_listener.Start();
            // Blocks until a TCP connect to the endpoint port succeeds, so a test's first request
            // is not refused.
            StubServer.WaitForPort(Configuration.EndpointListenerPort);
        }

        public void Dispose()
        {
            m_listener.Stop();
        }
    }

    /// <summary>
    /// The manager started as the service host starts it (OnStart), and stopped at the end.
    /// </summary>
    sealed class ManagerRun : IDisposable
    {
        readonly ApplicationInstanceManager m_manager = new ApplicationInstanceManager();

        public ManagerRun()
        {
            Directory.CreateDirectory(Configuration.DownloadPath);
            // Clears the shared status so WaitForStatus sees only what this run sets, not a value
            // left over from an earlier test.
            Status.Current = null;
            // OnStart takes the service's argument array, and a single null is passed as that
            // argument.
            Call("OnStart", new object[] { null });
        }

        void Call(string method, object[] args)
        {
            // OnStart and OnStop are protected on the manager, so they are reached by reflection.
            // Any exception they throw arrives wrapped in a TargetInvocationException.
            typeof(ApplicationInstanceManager).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_manager, args);
        }

        public static void WaitForStatus(Status expected)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Compares by reference every 50 ms for up to 60 seconds. It then asserts on Value so
            // that a failure prints both values; a null status shows as null.
            while (Status.Current != expected && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                Thread.Sleep(50);
            }
            Assert.Equal(expected.Value, Status.Current?.Value);
        }

        public void Dispose()
        {
            Call("OnStop", null);
        }
    }

    public class ManagerTests
    {
        const string OPENGL_LIBRARY_PACKAGE = "EC2ElasticGPUs_OGL-1.1.0.msi";

        /// <summary>
        /// package writes a package file to the given path, for example Packages.Signed, named with
        /// the component id plus -1.1.0.msi. The registry version is then set to 1.0, older than
        /// 1.1.0, so an update to 1.1.0 is pending for that component.
        /// </summary>
        static string CatalogueWith(Func<string, string> package, Component component = null)
        {
            component = component ?? Component.OPENGL_LIBRARY;
            string catalogue = TestSettings.NewFolder("catalogue");
            package(Path.Combine(catalogue, component.Id + "-1.1.0.msi"));
            // Writes under HKLM, so the test needs rights to that key. The value stays after the
            // test, and each call resets it to 1.0.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Amazon\EC2ElasticGPUs\" + component.Id))
            {
                key.SetValue("Version", "1.0");
            }
            return catalogue;
        }

        static StubServer Imds()
        {
            TestSettings.Set("useIMDSOnly", "true");
            // Unlike the GUI tests, IMDS gives only the attachment and the GAS address here, with
            // no GPU type or instance type.
            return StubServer.Imds("--attachment", "egpu-test", "--gas", "127.0.0.1:" + StubServer.GAS_PORT);
        }

        [Fact]
        public void StartUpdatesThroughAgentLoadsRedirectorAndHeartbeatFollowsGam()
        {
            string catalogue = CatalogueWith(Packages.Signed);
            using (Imds())
            using (new ManagerRun())
            {
                // The GAS is started inside the manager's run, so it can be killed while the
                // manager keeps going.
                using (StubServer.Gas("--catalogue", catalogue))
                {
                    // OK needs: versions synchronized with nothing newer left, redirector loaded, heartbeat answered.
                    ManagerRun.WaitForStatus(Status.OK);
                    Assert.Equal("1.1.0", Component.OPENGL_LIBRARY.GetInstalledVersion());
                }
                // Once the GAS stub is killed the manager gets no answer from it, which must turn
                // into ERROR_EGPU_CONNECTIVITY.
                ManagerRun.WaitForStatus(Status.ERROR_EGPU_CONNECTIVITY);
                // A GAS that reports IMPAIRED health must give ERROR_GA_HEALTH instead.
                using (StubServer.Gas("--catalogue", catalogue, "--health", "IMPAIRED"))
                {
                    ManagerRun.WaitForStatus(Status.ERROR_GA_HEALTH);
                }
            }
        }

        [Fact]
        public void UnsignedPackageIsRefusedByAgentAndUpdateFails()
        {
            string catalogue = CatalogueWith(Packages.Unsigned);
            using (Imds())
            using (StubServer.Gas("--catalogue", catalogue))
            using (new ManagerRun())
            {
                ManagerRun.WaitForStatus(Status.ERROR_UPDATE);
            }
            // Checked after the manager has stopped: the refused package left the registry version
            // at 1.0.
            Assert.Equal("1.0", Component.OPENGL_LIBRARY.GetInstalledVersion());
            // The agent's log sits under logs beside the test binaries, and the line names the
            // downloaded package's path under DownloadPath.
            string agentLog = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "egaimagent.log"));
            Assert.Contains("Signature check failed on package " + Path.Combine(Configuration.DownloadPath, OPENGL_LIBRARY_PACKAGE), agentLog);
        }

        [Fact]
        public void SelfUpdateIsHandedToTheAgentWhichStopsWithoutWaitingForTheInstaller()
        {
            // The catalogue offers a new version of the AIM component instead of the OpenGL
            // library.
            string catalogue = CatalogueWith(Packages.Signed, Component.AIM);
            using (Imds())
            using (StubServer.Gas("--catalogue", catalogue))
            using (new ManagerRun())
            {
                var agent = new eg.aim.ServiceController(Configuration.ExecutorServiceName);
                Stopwatch watch = Stopwatch.StartNew();
                // Polls until both conditions hold, the registry shows AIM at 1.1.0 and the
                // executor service is stopped, or until 60 seconds pass.
                while ((Component.AIM.GetInstalledVersion() != "1.1.0" || agent.Status != ServiceControllerStatus.Stopped) && watch.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Thread.Sleep(50);
                }
                Assert.Equal("1.1.0", Component.AIM.GetInstalledVersion());
                Assert.Equal(ServiceControllerStatus.Stopped, agent.Status);
            }
        }

        [Fact]
        public void SettingsBelowTheirMinimumOrUnreadableTakeTheDefault()
        {
            try
            {
                // 200 falls back to 30000 while 500 is kept, so the minimum lies above 200 and at
                // most at 500.
                TestSettings.Set("heartbeatInterval", "200");
                Assert.Equal(30000, Configuration.HeartbeatInterval);
                TestSettings.Set("heartbeatInterval", "500");
                Assert.Equal(500, Configuration.HeartbeatInterval);
                // -1 is kept and -2 gives 5000, so -1 is the lowest accepted timeout.
                TestSettings.Set("responseTimeout", "-1");
                Assert.Equal(-1, Configuration.ResponseTimeout);
                TestSettings.Set("responseTimeout", "-2");
                Assert.Equal(5000, Configuration.ResponseTimeout);
                // A value that is not a number falls back to 10.
                TestSettings.Set("networkMaxRetries", "many");
                Assert.Equal(10, Configuration.NetworkMaxRetries);
                // An empty useIMDSOnly reads as true, and GASHost is then null.
                TestSettings.Set("useIMDSOnly", "");
                Assert.True(Configuration.UseIMDSOnly);
                Assert.Null(Configuration.GASHost);
            }
            finally
            {
                // Resets two of the settings changed here. networkMaxRetries is set to 1 rather
                // than cleared, and heartbeatInterval stays at 500.
                TestSettings.Set("responseTimeout", "");
                TestSettings.Set("networkMaxRetries", "1");
            }
        }

        [Fact]
        public async Task StatusEndpointAnswersPostOnlyWithVersionAndStatus()
        {
            using (new StatusEndpoint(Status.CONNECTING_EGPU))
            using (var client = new HttpClient())
            {
                const string uri = "http://127.0.0.1:2017/status";
                // GET is refused with 405, and only POST returns a body.
                Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.GetAsync(uri)).StatusCode);
                // The request body is just {}, and only the reply is checked.
                string json = await (await client.PostAsync(uri, new StringContent("{}"))).Content.ReadAsStringAsync();
                Assert.Contains("\"version\": \"2016-11-30\"", json);
                Assert.Contains("\"status\": \"CONNECTING_EGPU\"", json);
            }
        }
    }
}
