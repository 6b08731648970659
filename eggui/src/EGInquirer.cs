using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Linq;

namespace eg.gui
{
    /// <summary>
    /// Represents an EC2 Elastic GPU inquirer. 
    /// Provides methods for communication with the Elastic GPU instance metadata service (IMDS) 
    /// and Elastic GPU Agent (EGA) status listener endpoint.
    /// </summary>
    internal class EGInquirer
    {
        private const string CONF_GAS_HOST = "gasHost";
        private const string DEFAULT_GAM_HOST = "gam:8080";
        private const string DEFAULT_GAM_FEEDBACK_URL = "/gam/rest/feedback";
        private const string AIM_ENDPOINT_HOST = "127.0.0.1";
        private const string AIM_ENDPOINT_PORT = "2017";
        private const string AIM_ENDPOINT_STATUS_URL = "/status";
        private const string IMDS_HOST = "169.254.169.254";
        private const string IMDS_ATTACHMENTS_URL = "/latest/meta-data/elastic-gpus/associations";
        private const string IMDS_INSTANCE_TYPE_URL = "/latest/meta-data/instance-type";
        private const string AIM_STATUS_URI = "http://" + AIM_ENDPOINT_HOST + ":" + AIM_ENDPOINT_PORT + AIM_ENDPOINT_STATUS_URL;
        private const string CONF_USE_IMDS_ONLY = "useIMDSOnly";
        private const string CONF_IMDS_HOST = "imdsHost";
        private const bool DEFAULT_USE_IMDS_ONLY = true;
        private const int DEFAULT_RESPONSE_TIMEOUT = 5000;
        private const string EG_REGISTRY_SUBKEY = "SOFTWARE\\Amazon\\EC2ElasticGPUs";

        // The http clients are the main components performing the communications with all endpoints
        private HttpClient m_httpClient;
        private HttpReconnectingClient m_httpReconnectingClient;

        // Various endpoint URIs
        private Uri m_attachmentsUri;
        private Uri m_instanceTypeUri;
        private Uri m_statusUri;
        private Uri m_feedbackUri;
        private Uri m_gasUri;

        private int m_responseTimeout;

        // Instance info containing EGID, GAPID and (possibly) registry version and instance type
        private InstanceInfo m_instanceInfo;

        private Logger m_logger;

        private dynamic m_jsonAttachment;

        /// <summary>
        /// Initializes a new instance of the <see cref="EGInquirer"/> class.
        /// </summary>
        public EGInquirer() : this("http://" + IMDSHost + IMDS_ATTACHMENTS_URL, AIM_STATUS_URI) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="EGInquirer"/> class.
        /// </summary>
        /// <param name="attachmentsUri">IMDS attachment URI.</param>
        /// <param name="statusUri">AIM status URI.</param>
        internal EGInquirer(string attachmentsUri, string statusUri)
        {
            m_logger = LogManager.GetLogger("GUIEventLogger");
            m_httpClient = new HttpClient();
            m_attachmentsUri = attachmentsUri != null ? new Uri(attachmentsUri) : null;
            m_statusUri = statusUri != null ? new Uri(statusUri) : null;
            m_feedbackUri = new Uri($"http://{DEFAULT_GAM_HOST}{DEFAULT_GAM_FEEDBACK_URL}");
            m_instanceTypeUri = new Uri("http://" + IMDSHost + IMDS_INSTANCE_TYPE_URL);
            m_responseTimeout = DEFAULT_RESPONSE_TIMEOUT;
            m_instanceInfo = new InstanceInfo();

            m_logger.Info("Checking IMDS availability");
            if (UseIMDSOnly)
            {
                // First of all, try to get the actual attachment info from IMDS, if this fails (returns null) then
                // IMDS is not available and no IMDS-related communication will be possible at all
                m_jsonAttachment = GetIMDSContent();
                if (m_jsonAttachment != null)
                {
                    // Once we have the IMDS info, get and set information needed for connecting to GAS and EGs
                    m_instanceInfo.Id = m_jsonAttachment.elasticGpuId;
                    m_instanceInfo.GAType = m_jsonAttachment.elasticGpuType;
                    m_instanceInfo.AIType = GetInstanceType();
                    m_gasUri = new Uri(String.Format("http://{0}:{1}", m_jsonAttachment.connectionConfig.ipv4Address, m_jsonAttachment.connectionConfig.port));
                    m_logger.Debug("Instance Type : {0} ", m_instanceInfo.AIType);
                }
                else
                {
                    // No IMDS available, fall back to a local address
                    m_gasUri = new Uri("http://" + AIM_ENDPOINT_HOST + ":2007");
                }
            }
            else
            {
                // If we don't utilize IMDS, take the GAS connection info from the service app.config. If attempt unsuccessful, 
                // no IMDS-related communication will be possible, no need to set up anything else
                string gasHost = GetValue<string>(CONF_GAS_HOST, null);
                // Without a configured host m_gasUri stays null, and the proxy below is then built
                // from a null address.
                if (gasHost != null)
                {
                    m_logger.Debug("Got GAS host from service configuration");
                    m_gasUri = new Uri("http://" + gasHost);
                }
            }

            // The null-conditional keeps logging from throwing when no GAS URI was resolved.
            m_logger.Info("GAS URI set to {0}", m_gasUri?.ToString());

            // Note: Only IMDS - GAS intercation makes use of the re-connecting http client (all others are assumed constantly available)
            m_httpReconnectingClient = new HttpReconnectingClient();
            // Feedback goes to a fixed host name that is reached through this proxy, so the proxy
            // must point at the resolved GAS endpoint for SendFeedback to reach anything.
            m_httpReconnectingClient.SetProxy(new WebProxy(m_gasUri, false));
        }

        /// <summary>
        /// Checks whether the Elastic GPU is available (i.e. its settings are configured).
        /// </summary>
        /// <returns><c>true</c> if the Elastic GPU is available, <c>false</c> otherwise</returns>
        public bool IsEGAvailable()
        {
            // Availability is decided once, in the constructor; a later attach or detach is not
            // seen by this instance.
            return m_jsonAttachment != null;
        }

        /// <summary>
        /// Sends a feedback message to the Elastic GPU Manager.
        /// </summary>
        /// <param name="jsonMessage">Message in JSON format.</param>
        /// <returns></returns>
        public string SendFeedback(string jsonMessage)
        {
            // Feedback messages can only be transmitted via GAS, don't bother if this thing isn't connected
            string response = "";

            if (m_httpReconnectingClient != null)
            {
                // Only feedback uses the reconnecting client, reading its response; status and IMDS calls
                // go through the plain HttpClient with a single attempt.
                response = m_httpReconnectingClient.PostJson(m_feedbackUri, jsonMessage, m_responseTimeout, withResponse: true);
            }

            return response;
        }

        /// <summary>
        /// Requests the instance metadata from Elastic GPU Instance Meta-data Service (IMDS).
        /// </summary>
        /// <returns>JSON IMDS instance info</returns>
        private dynamic GetIMDSContent()
        {
            string s;
            try
            {
                // The content of the attachments (containing only the Elastic GPU UUID) is used to build the token info request
                s = GetImdsData(m_attachmentsUri).Result;

                // IMDS lists one association id per line; only the first is used, so with several
                // attached accelerators the rest are ignored. An empty listing yields an empty id
                // and the follow-up request goes to the associations URI with a trailing slash.
                string elasticGpuId = s.Split('\r', '\n')[0];
                // The per-association document is fetched from the listing URI plus the id, e.g.
                // ".../elastic-gpus/associations/abc" for id "abc"; its JSON carries the id, type
                // and connection config read by the constructor.
                s = GetImdsData(new Uri($"{m_attachmentsUri.AbsoluteUri}/{elasticGpuId}")).Result;

                return JsonConvert.DeserializeObject(s);
            }
            catch (HttpRequestException e)
            {
                m_logger.Error("Unable to retrieve attachments from uri {0}: {1}", m_attachmentsUri, e.Message);
            }
            catch (AggregateException ae)
            {
                // Sync-over-async via .Result wraps failures in AggregateException; the base
                // exception's inner message is logged because HttpRequestException usually carries
                // the socket or DNS cause there.
                Exception e = ae.GetBaseException();
                m_logger.Error("Unable to retrieve attachments from uri {0}: {1}", m_attachmentsUri, e.InnerException != null ? e.InnerException.Message : e.Message);
            }
            catch (JsonReaderException)
            {
                m_logger.Error("Invalid attachment info format retrieved from uri {0}, IMDS read failed", m_attachmentsUri);
            }
            catch (UriFormatException)
            {
                m_logger.Error("Attachment info retrieved from uri {0} does not contain required data, IMDS read failed", m_attachmentsUri);
            }
            catch (ObjectDisposedException)
            {
                m_logger.Info("HTTP client already disposed, communication with uri {0} cancelled", m_attachmentsUri);
            }

            return null;
        }
        /// <summary>
        /// Returns the IMDS instance type, or "N/A" when the request fails for any reason, so
        /// callers always get a displayable string.
        /// </summary>
        private string GetInstanceType()
        {   
            string instanceType = null;
            try
            {
                // A TimeoutException thrown by RequestContent while fetching the token is raised
                // synchronously inside the async method and surfaces here wrapped in the task's
                // AggregateException.
                instanceType = GetImdsData(m_instanceTypeUri).Result;
            }
            catch (Exception e)
            {
                m_logger.Error(e, "Failed to retrieve instance-type from IMDS {0}", m_attachmentsUri);
            }

            if (instanceType == null)
            {
                return "N/A";
            }
            return instanceType;
        }

        /// <summary>
        /// Gets the instance information.
        /// </summary>
        /// <returns></returns>
        public InstanceInfo GetInstanceInfo()
        {
            string mgrVersion = GetRegistryValue($"{EG_REGISTRY_SUBKEY}\\EC2ElasticGPUs_Manager", "Version");
            string oglVersion = GetRegistryValue($"{EG_REGISTRY_SUBKEY}\\EC2ElasticGPUs_OGL", "Version");
            string oglrdVersion = GetRegistryValue($"{EG_REGISTRY_SUBKEY}\\EC2ElasticGPUs_OGLRD", "Version");
            // Each component version falls back to "N/A" when its registry key or value is
            // missing, giving three newline-separated lines, e.g. "1.2 (Manager)\nN/A (OpenGL
            // Library)\nN/A (OpenGL Redirector)".
            m_instanceInfo.Version = $"{mgrVersion ?? "N/A"} (Manager)\n{oglVersion ?? "N/A"} (OpenGL Library)\n{oglrdVersion ?? "N/A"} (OpenGL Redirector)";

            return m_instanceInfo;
        }

        /// <summary>
        /// Gets the Elastic GPU status.
        /// </summary>
        /// <returns></returns>
        public EGStatus GetEGStatus()
        {
            try
            {
                m_logger.Debug("Retrieving status data from endpoint uri {0}...", m_statusUri);
                string json = PostJson(m_statusUri, "{}").Result;
                m_logger.Debug("Got content:\n{0}", json);

                // An empty or whitespace body falls through to UNKNOWN rather than reaching the
                // deserializer.
                if (!string.IsNullOrWhiteSpace(json))
                {
                    dynamic content = JsonConvert.DeserializeObject(json);
                    string status = content.status;
                    EGStatus egStatus;
                    // Status text is matched case-insensitively against EGStatus names; unknown or
                    // missing values map to UNKNOWN instead of throwing.
                    return Enum.TryParse(status, true, out egStatus) ? egStatus : EGStatus.UNKNOWN;
                }
            }
            catch (HttpRequestException e)
            {
                m_logger.Error("Unable to retrieve status data from endpoint uri {0}: {1}", m_statusUri, e.Message);
            }
            catch (AggregateException ae)
            {
                Exception e = ae.GetBaseException();
                m_logger.Error("Unable to retrieve status data from endpoint uri {0}: {1}", m_statusUri, e.InnerException != null ? e.InnerException.Message : e.Message);
            }
            catch (JsonReaderException)
            {
                m_logger.Error("Invalid status data format retrieved from uri {0}, endpoint read failed", m_statusUri);
            }
            catch (UriFormatException)
            {
                m_logger.Error("Data retrieved from uri {0} does not contain required info, endpoint read failed", m_statusUri);
            }
            catch (ObjectDisposedException)
            {
                m_logger.Info("HTTP client already disposed, communication with uri {0} cancelled", m_statusUri);
            }

            return EGStatus.UNKNOWN;
        }

        // Performs a token-based metadata request to the specified IMDS URI
        private async Task<string> GetImdsData(Uri uri)
        {
            // First fetch a token
            var resourceUri = new Uri("http://" + IMDSHost + "/latest/api/token");
            var additionalHeaders = new Dictionary<string, string>();
            // The token lives 30 seconds and a fresh one is fetched for every metadata read, so no
            // token caching or expiry handling is needed.
            additionalHeaders.Add("X-aws-ec2-metadata-token-ttl-seconds", "30");
            var tokenResponse = await RequestContent(resourceUri, HttpMethod.Put, null, HttpCompletionOption.ResponseContentRead, additionalHeaders).ReadAsStringAsync();

            // Request the content using the token
            additionalHeaders = new Dictionary<string, string>();
            // The token is the raw response body and is passed unchanged as the header value of
            // the data request.
            additionalHeaders.Add("X-aws-ec2-metadata-token", tokenResponse);
            return await RequestContent(uri, HttpMethod.Get, null, HttpCompletionOption.ResponseContentRead, additionalHeaders).ReadAsStringAsync();
        }

        // Posts the specified JSON to the given URI, returns the response
        private async Task<string> PostJson(Uri uri, string json)
        {
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
            return await PostContent(uri, content).ReadAsStringAsync();
        }

        // Posting of the given HTTP content
        private HttpContent PostContent(Uri uri, HttpContent content)
        {
            return RequestContent(uri, HttpMethod.Post, content, HttpCompletionOption.ResponseContentRead);
        }

        // Generic message exchange with endpoint using the given URI
        private HttpContent RequestContent(Uri uri, HttpMethod method, HttpContent content, HttpCompletionOption completionOption, Dictionary<string, string> additionalHeaders = null)
        {
            // The token only cancels the send after the timeout below; it is never disposed or
            // reused.
            var cts = new CancellationTokenSource();

            var request = new HttpRequestMessage(method, uri);

            request.Content = content;
            if (additionalHeaders != null)
            {
                foreach (var header in additionalHeaders)
                {
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            Task<HttpResponseMessage> task = m_httpClient.SendAsync(request, completionOption, cts.Token);

            // Wait blocks the calling thread for up to m_responseTimeout (5000 ms). On timeout the
            // send is cancelled and a TimeoutException is thrown, which GetEGStatus and
            // GetIMDSContent catch only as part of an AggregateException from .Result.
            task.Wait(m_responseTimeout);
            if (!task.IsCompleted)
            {
                cts.Cancel();
                throw new TimeoutException($"Unable to get response in {m_responseTimeout} ms");
            }

            HttpResponseMessage response = task.Result;
            m_logger.Debug("Response received:\n{0}", response.ToString());
            // Non-2xx responses throw HttpRequestException, so callers never see an error body as
            // content.
            response.EnsureSuccessStatusCode();

            return response.Content;
        }

        #region Configuration

        /// <summary>
        /// Gets a value indicating whether to use IMDS only.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use IMDS only]; otherwise, <c>false</c>.
        /// </value>
        public static bool UseIMDSOnly
        {
            get
            {
                // An absent, blank or unparsable setting leaves IMDS mode on, because
                // DEFAULT_USE_IMDS_ONLY is true.
                return GetValue<bool>(CONF_USE_IMDS_ONLY, DEFAULT_USE_IMDS_ONLY);
            }
        }

        /// <summary>
        /// Gets the host[:port] of the instance metadata service.
        /// </summary>
        public static string IMDSHost
        {
            get
            {
                return GetValue<string>(CONF_IMDS_HOST, IMDS_HOST);
            }
        }

        #endregion

        #region Helper

        // Retrieves the given configuration value, handles any exceptions
        private static T GetValue<T>(string paramName, object defaultValue)
        {
            try
            {
                string paramValue = ConfigurationManager.AppSettings[paramName];
                if (string.IsNullOrWhiteSpace(paramValue))
                {
                    // defaultValue must be assignable to T; a mismatched default makes the cast
                    // throw, and the catch would then throw the same cast again.
                    return (T)defaultValue;
                }

                TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
                // Conversion uses the invariant culture, so values such as "true" or "False" parse
                // regardless of the machine locale.
                return (T)converter.ConvertFromInvariantString(paramValue);
            }
            catch (Exception)
            {
                return (T)defaultValue;
            }
        }

        // Reads the given value from registry
        private static string GetRegistryValue(string subkeyName, string keyName)
        {
            try
            {
                // The 64-bit view is tried first, then the 32-bit view, so a value written by
                // either installer bitness is found.
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    var subkey = localMachine.OpenSubKey(subkeyName);
                    if (subkey == null)
                    {
                        using (var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            subkey = localMachine32.OpenSubKey(subkeyName);
                        }
                    }
                    // If neither view has the subkey, subkey is null and the call throws; the
                    // catch turns that into a null result, shown as "N/A" by GetInstanceInfo.
                    var value = (string)subkey.GetValue(keyName);
                    subkey.Close();
                    return value;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion
    }
}
