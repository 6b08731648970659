using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using eg.aim;
using Xunit;

namespace eg.Tests
{
    /// <summary>
    /// The manager's status endpoint, answering the given status, for a test's run.
    /// </summary>
    sealed class StatusEndpoint : IDisposable
    {
        readonly EndpointListener m_listener = new EndpointListener(NLog.LogManager.GetLogger("StatusEndpoint"));

        public StatusEndpoint(Status status)
        {
            Status.Current = status;
            m_listener.Start();
            StubServer.WaitForPort(Configuration.EndpointListenerPort);
        }

        public void Dispose()
        {
            m_listener.Stop();
        }
    }

    public class ManagerTests
    {
        [Fact]
        public async Task StatusEndpointAnswersPostOnlyWithVersionAndStatus()
        {
            using (new StatusEndpoint(Status.CONNECTING_EGPU))
            using (var client = new HttpClient())
            {
                const string uri = "http://127.0.0.1:2017/status";
                Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.GetAsync(uri)).StatusCode);
                string json = await (await client.PostAsync(uri, new StringContent("{}"))).Content.ReadAsStringAsync();
                Assert.Contains("\"version\": \"2016-11-30\"", json);
                Assert.Contains("\"status\": \"CONNECTING_EGPU\"", json);
            }
        }
    }
}
