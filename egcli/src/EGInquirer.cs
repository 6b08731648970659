/*
 * Queries the local instance metadata service and a local status endpoint about an elastic GPU
 * attachment, then reports its identity, the installed component versions and its health. When
 * useIMDSOnly allows it, the constructor reads the first attachment through GetIMDSContent and
 * caches the parsed JSON; IsEGAvailable and GetInstanceInfo then rely on that cache. Every HTTP
 * call goes through RequestContent, which blocks for at most the response timeout. Metadata reads
 * first fetch a session token with a PUT. Caught failures are printed to the console and become
 * null, UNKNOWN or "N/A" values. Settings come from appSettings, and versions come from the 64-bit
 * or 32-bit registry view.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Net.Http;
using Microsoft.Win32;
using System.Text;
using System.Threading.Tasks;
using NLog;

namespace eg.cli
{
    class EGInquirer
    {
        const string AIM_ENDPOINT_HOST = "127.0.0.1";
        const string AIM_ENDPOINT_PORT = "2017";
        const string AIM_ENDPOINT_STATUS_URL = "/status";

        /// <summary>
        /// Link-local metadata address, the default of the imdsHost setting; the token request and
        /// both attachment reads go to that host.
        /// </summary>
        const string IMDS_HOST = "169.254.169.254";
        /// <summary>
        /// Listing path: its response holds attachment ids one per line, and appending
        /// "/&lt;id&gt;" gives the JSON for that one attachment.
        /// </summary>
        const string IMDS_ATTACHMENTS_URL = "/latest/meta-data/elastic-gpus/associations";
        const string AIM_STATUS_URI = "http://" + AIM_ENDPOINT_HOST + ":" + AIM_ENDPOINT_PORT + AIM_ENDPOINT_STATUS_URL;

        // Configuration 'flags'
        const string CONF_USE_IMDS_ONLY = "useIMDSOnly";
        const string CONF_IMDS_HOST = "imdsHost";
        /// <summary>
        /// With no useIMDSOnly setting, or one that does not parse, the constructor queries the
        /// metadata service.
        /// </summary>
        const bool DEFAULT_USE_IMDS_ONLY = true;
        /// <summary>
        /// Upper bound on how long each RequestContent call blocks on a single HTTP send; it is
        /// assigned in the constructor.
        /// </summary>
        const int DEFAULT_RESPONSE_TIMEOUT = 5000; // 5 secs

        /// <summary>
        /// Root registry subkey; GetInstanceInfo appends one component subkey per version and reads
        /// its "Version" value.
        /// </summary>
        const string EG_REGISTRY_SUBKEY = "SOFTWARE\\Amazon\\EC2ElasticGPUs";

        HttpClient m_httpClient;

        Uri m_attachmentsUri;
        Uri m_statusUri;

        int m_responseTimeout;
        InstanceInfo m_instanceInfo;
        Logger m_logger;

        /// <summary>
        /// Parsed JSON of the first attachment, or null when the metadata read was skipped or
        /// failed; IsEGAvailable reports whether it is non-null.
        /// </summary>
        dynamic m_jsonAttachment;

        /// <summary>
        /// Builds the attachment URI from the imdsHost setting as read at construction, and uses
        /// the fixed local status address.
        /// </summary>
        public EGInquirer()
            : this("http://" + IMDSHost + IMDS_ATTACHMENTS_URL, AIM_STATUS_URI)
        {
        }

        /// <summary>
        /// Either URI may be null, which leaves the matching field null. When UseIMDSOnly is true,
        /// metadata is read synchronously here: two GetImdsData calls of two requests each, so
        /// construction can block for up to 4 x 5000 ms = 20 s.
        /// </summary>
        internal EGInquirer(string attachmentsUri, string statusUri)
        {
            m_logger = LogManager.GetCurrentClassLogger();
            m_httpClient = new HttpClient();

            m_attachmentsUri =
                attachmentsUri != null ? new Uri(attachmentsUri) : null;
            m_statusUri =
                statusUri != null ? new Uri(statusUri) : null;

            m_responseTimeout = DEFAULT_RESPONSE_TIMEOUT;
            // Starts every field at "N/A", so callers get placeholders when no attachment is read.
            m_instanceInfo = new InstanceInfo();
            if (UseIMDSOnly)
            {
                m_jsonAttachment = GetIMDSContent();
                if (m_jsonAttachment != null)
                {
                    m_instanceInfo.Id = m_jsonAttachment.elasticGpuId;
                    m_instanceInfo.Type = m_jsonAttachment.elasticGpuType;
                }
            }
        }

        /// <summary>
        /// True only when the constructor read and parsed attachment JSON; it is also false when
        /// useIMDSOnly is off.
        /// </summary>
        public bool IsEGAvailable()
        {
            return (m_jsonAttachment != null);
        }

        /// <summary>
        /// Reads the listing, then the first listed attachment. For example, the listing
        /// "abc\r\nxyz" splits into "abc", "" and "xyz", so the second request goes to
        /// ".../associations/abc". Each caught error type is reported and yields null.
        /// </summary>
        private dynamic GetIMDSContent()
        {
            try
            {
                string atts, attachmentId;

                // .Result blocks on the async read, so exceptions thrown inside GetImdsData,
                // including the TimeoutException from RequestContent, arrive wrapped in an
                // AggregateException.
                atts = GetImdsData(m_attachmentsUri).Result;
                attachmentId = atts.Split(new char[] { '\r', '\n' })[0];
                atts = GetImdsData(
                    new Uri(string.Format("{0}/{1}", m_attachmentsUri.AbsoluteUri, attachmentId))).Result;
                return JsonConvert.DeserializeObject(atts);
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine(
                    "Unable to retrieve attachments from uri {0}: {1}", m_attachmentsUri, e.Message);
            }
            catch (AggregateException e)
            {
                // GetBaseException reaches the innermost exception, such as that TimeoutException;
                // its own message is printed when it has no inner exception.
                var ex = e.GetBaseException();
                Console.WriteLine(
                    "Unable to retrieve attachments from uri {0}: {1}",
                    m_attachmentsUri,
                    ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            catch (JsonReaderException)
            {
                Console.WriteLine(
                    "Invalid attachment info format retrieved from uri {0}, IMDS read failed", m_attachmentsUri);
            }
            catch (UriFormatException)
            {
                Console.WriteLine(
                    "Attachment info retrieved from uri {0} does not contain required data, IMDS read failed", m_attachmentsUri);
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine(
                    "HTTP client already disposed, communication with uri {0} cancelled", m_attachmentsUri);
            }
            return null;
        }

        /// <summary>
        /// Reads the three component versions on each call and writes the combined string into the
        /// shared InstanceInfo it returns, leaving Id and Type from the constructor intact. For
        /// example, finding only the manager version "1.2" gives "1.2 (Manager) / N/A (OpenGL
        /// Library) / N/A (OpenGL Redirector)".
        /// </summary>
        public InstanceInfo GetInstanceInfo()
        {
            // Reading from registry
            string svcVer = GetRegistryValue(string.Format("{0}\\{1}", EG_REGISTRY_SUBKEY, "EC2ElasticGPUs_Manager"), "Version");
            string oglVer = GetRegistryValue(string.Format("{0}\\{1}", EG_REGISTRY_SUBKEY, "EC2ElasticGPUs_OGL"), "Version");
            string rdtVer = GetRegistryValue(string.Format("{0}\\{1}", EG_REGISTRY_SUBKEY, "EC2ElasticGPUs_OGLRD"), "Version");

            m_instanceInfo.Version =
                string.Format(
                    "{0} (Manager) / {1} (OpenGL Library) / {2} (OpenGL Redirector)",
                    svcVer != null ? svcVer : "N/A",
                    oglVer != null ? oglVer : "N/A",
                    rdtVer != null ? rdtVer : "N/A");

            return m_instanceInfo;
        }

        /// <summary>
        /// Posts an empty JSON object to the status endpoint and maps its "status" field to
        /// EGStatus ignoring case, so "ok" becomes OK. A blank body, a missing or unknown status,
        /// or a caught error gives UNKNOWN. content receives the raw body before parsing, so it is
        /// set even when the JSON is invalid; otherwise it stays "".
        /// </summary>
        public EGStatus GetEGStatus(out string content)
        {
            content = "";
            try
            {
                var cont = PostJson(m_statusUri, "{}").Result;
                if (! string.IsNullOrWhiteSpace(cont))
                {
                    content = cont;
                    dynamic jsonCont = JsonConvert.DeserializeObject(cont);
                    string statusStr = jsonCont.status;
                    EGStatus status;
                    return
                        Enum.TryParse(
                                statusStr,
                                ignoreCase: true,
                                result: out status) ? status : EGStatus.UNKNOWN;
                }
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine(
                      "Unable to retrieve status data from endpoint uri {0}: {1}", m_statusUri, e.Message);
            }
            catch (AggregateException e)
            {
                var ex = e.GetBaseException();
                Console.WriteLine(
                    "Unable to retrieve status data from endpoint uri {0}: {1}",
                    m_statusUri,
                    ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            catch (JsonReaderException)
            {
                Console.WriteLine(
                    "Invalid status data format retrieved from uri {0}, endpoint read failed", m_statusUri);
            }
            catch (UriFormatException)
            {
                Console.WriteLine(
                    "Data retrieved from uri {0} does not contain required info, endpoint read failed", m_statusUri);
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine(
                    "HTTP client already disposed, communication with uri {0} cancelled", m_statusUri);
            }
            return EGStatus.UNKNOWN;
        }

        private async Task<string> PostJson(Uri uri, string json)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The body is read only after RequestContent has returned a successful response within
            // the timeout.
            return await PostContent(uri, content).ReadAsStringAsync();
        }

        private HttpContent PostContent(Uri uri, HttpContent content)
        {
            return RequestContent(uri, HttpMethod.Post, content, HttpCompletionOption.ResponseContentRead);
        }

        /// <summary>
        /// Each call makes two requests: a PUT for a session token with a 30-second lifetime, then
        /// the GET carrying that token as a header. The token URL uses the configured IMDSHost, not
        /// the host of uri, so both requests reach the same host only when uri was built from
        /// IMDSHost.
        /// </summary>
        private async Task<string> GetImdsData(Uri uri)
        {
            // Session Oriented Tokens are required only for an http PUT call
            // to retrieve the required token
            string imdsV2TokenUrl = "http://" + IMDSHost + "/latest/api/token";
            var tokenExtraHeaders = new Dictionary<string, string>
                {
                    { "X-aws-ec2-metadata-token-ttl-seconds", "30" }
                };

            var tkn = await RequestContent(
                new Uri(imdsV2TokenUrl), HttpMethod.Put, null, HttpCompletionOption.ResponseContentRead, tokenExtraHeaders).ReadAsStringAsync();
            
            // Token is delivered as a MIME encoded header
            var extraHeaders = new Dictionary<string, string>
                {
                    { "X-aws-ec2-metadata-token", tkn }
                };
            return await RequestContent(
                uri, HttpMethod.Get, null, HttpCompletionOption.ResponseContentRead, extraHeaders).ReadAsStringAsync();
        }

        /// <summary>
        /// Sends synchronously, waiting up to m_responseTimeout ms. On expiry it cancels the send
        /// and throws TimeoutException. A non-success status code throws HttpRequestException
        /// through EnsureSuccessStatusCode. Extra headers go on the request headers, not the
        /// content headers.
        /// </summary>
        private HttpContent RequestContent(
            Uri uri,
            HttpMethod method,
            HttpContent content,
            HttpCompletionOption completionOption,
            Dictionary<string, string> additionalHeaders = null)
        {
            var tokenSource = new System.Threading.CancellationTokenSource();
            HttpRequestMessage req = new HttpRequestMessage(method, uri);
            req.Content = content;

            if (additionalHeaders != null)
            {
                foreach (KeyValuePair<string, string> entry in additionalHeaders)
                {
                    req.Headers.Add(entry.Key, entry.Value);
                }
            }
            var reqTask = m_httpClient.SendAsync(req, completionOption, tokenSource.Token);
            // Wait returns false on timeout rather than throwing, so the following check of
            // IsCompleted decides the outcome.
            reqTask.Wait(m_responseTimeout);
            if (!reqTask.IsCompleted)
            {
                tokenSource.Cancel();
                throw new System.TimeoutException(string.Format("Unable to get response in {0} ms", m_responseTimeout));
            }
            var resp = reqTask.Result;
            resp.EnsureSuccessStatusCode();
            return resp.Content;
        }

        /// <summary>
        /// Read from appSettings on every access, as is IMDSHost below.
        /// </summary>
        public static bool UseIMDSOnly
        {
            get { return GetValue<bool>(CONF_USE_IMDS_ONLY, DEFAULT_USE_IMDS_ONLY); }
        }

        /// <summary>
        /// host[:port] of the instance metadata service.
        /// </summary>
        public static string IMDSHost
        {
            get { return GetValue<string>(CONF_IMDS_HOST, IMDS_HOST); }
        }

        /// <summary>
        /// A blank or missing setting, a failed conversion and a failed cast all return
        /// defaultValue, which must be a T. For example, useIMDSOnly="false" converts to false,
        /// while "maybe" makes the converter throw and yields true.
        /// </summary>
        private static T GetValue<T>(string paramName, object defaultValue)
        {
            try
            {
                var paramValue = ConfigurationManager.AppSettings[paramName];
                if (string.IsNullOrWhiteSpace(paramValue))
                {
                    return (T)defaultValue;
                }
                var converter = TypeDescriptor.GetConverter(typeof(T));
                return (T)converter.ConvertFromInvariantString(paramValue);
            }
            catch (Exception)
            {
                return (T)defaultValue;
            }
        }

        /// <summary>
        /// Tries the 64-bit registry view and falls back to the 32-bit view when the subkey is
        /// absent there. Any exception yields null, including the one raised when neither view has
        /// the subkey and the one from casting a value that is not a string.
        /// </summary>
        private static string GetRegistryValue(string subkeyName, string keyName)
        {
            try
            {
                using (RegistryKey localMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    RegistryKey key = localMachine64.OpenSubKey(subkeyName);
                    if (key == null)
                    {
                        // if not found try 32 bits
                        using (RegistryKey localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            key = localMachine32.OpenSubKey(subkeyName);
                        }
                    }
                    var value = (string)key.GetValue(keyName, null);
                    key.Close();
                    return value;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
