namespace eg.gui
{
    using System;
    using System.IO;
    using System.Net;
    using NLog;

    /// <summary>
    /// Implements a webclient that always reconnects. It
    /// does not support any other operation other than POST. Used
    /// internally by this package to send requests to the back-end
    /// servers.
    /// </summary>
    /// <remarks>N.B. For details see:
    ///
    /// http://stackoverflow.com/questions/3224350/sharing-a-single-webclient-instance
    ///
    /// </remarks>
    public class HttpReconnectingClient
    {
        private WebProxy m_webProxy;

        private NLog.Logger m_logger = LogManager.GetLogger("GUIEventLogger");

        /// <summary>
        /// Create an always reconnecting client
        /// </summary>
        public HttpReconnectingClient()
        {
        }

        /// <summary>
        /// Each call builds a fresh request, so no connection state is shared between posts.
        /// </summary>
        private HttpWebRequest CreateRequest(System.Uri url, int timeout)
        {
            // see: http://stackoverflow.com/questions/3224350/sharing-a-single-webclient-instance
            HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(url);

            // To disable keep-alive, set the KeepAlive property to false.
            request.KeepAlive = false;

            // To control the HTTP protocol version, set the ProtocolVersion property to HttpVersion.Version10.
            request.ProtocolVersion = HttpVersion.Version10;

            // Left unset, the field stays null, which makes the request bypass any proxy,
            // including the system default.
            request.Proxy = m_webProxy;

            // Set Timeouts
            request.Timeout = timeout;

            return request;
        }

        /// <summary>
        /// HTTP POST a JSON object to the specified url
        /// </summary>
        ///
        public string PostJson(Uri url, String json, int timeout, bool withResponse)
        {
            // Never throws for transport errors; callers cannot tell a failed post from an empty
            // reply.
            var request = this.CreateRequest(url, timeout);

            // Unfortunately WebClient doesn't support a ConnectionClose flag, so we need to do our own implementation.
            request.Method = "POST";
            request.ContentType = "application/json";

            // Stays empty when withResponse is false or when any step below throws.
            string response = "";
            try
            {
                // The request is sent by writing to the stream and disposing it; the writers must
                // be closed before GetResponse is called.
                using (System.IO.Stream stream = request.GetRequestStream())
                {
                    using (System.IO.StreamWriter streamWriter = new StreamWriter(stream))
                    {
                        // WriteLine appends a newline after the JSON body.
                        streamWriter.WriteLine(json);
                    }
                }

                // Without withResponse the reply is not read, but the response is still obtained and
                // closed: that sends the post and frees the connection, and an error status throws.
                if (withResponse)
                {
                    using (System.Net.HttpWebResponse webResponse = (HttpWebResponse)(request.GetResponse()))
                    {
                        using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            response = streamReader.ReadToEnd();
                        }
                    }
                }
                else
                {
                    request.GetResponse().Close();
                }
            }
            catch (Exception exception)
            {
                m_logger.Warn("Exception {0} caught when sending feedback ", exception.Message);
            }

            return response;
        }

        /// <summary>
        /// Affects only requests created after this call.
        /// </summary>
        public void SetProxy(WebProxy webProxy)
        {
            m_webProxy = webProxy;
        }
    }
}
