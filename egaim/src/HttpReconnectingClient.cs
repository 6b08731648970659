using System;
using System.IO;
using System.Net;
using System.Text;

namespace eg.aim
{
    /// <summary>
    /// Utility to send GET and POST requests via Http
    /// </summary>
    public class HttpReconnectingClient
    {
        /// <summary>
        /// Defaults Proxy to the defined system web proxy.
        /// </summary>
        public HttpReconnectingClient()
        {
            // Callers can replace Proxy after construction; each request reads the current value
            // when it is created.
            Proxy = WebRequest.DefaultWebProxy;
        }

        /// <summary>
        /// Create an http request object to the given url and timeout, without keep alives and copying the http client's proxy.
        /// </summary>
        /// <param name="url">The url of the resource we want to connect to.</param>
        /// <param name="timeout">The timeout (in milliseconds) to wait for the request to respond.</param>
        /// <returns>A <see cref="HttpWebRequest"/> object to the url with the given timeout.</returns>
        private HttpWebRequest CreateRequest(Uri url, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Each call opens a new connection, with no keep-alive and HTTP/1.0, so no pooled
            // connection is reused across retries.
            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version10;
            request.Proxy = Proxy;
            // Timeout covers getting the request stream and the response, but not reading the
            // response body.
            request.Timeout = timeout;
            return request;
        }

        /// <summary>
        /// Returns the proxy used to create this client.
        /// </summary>
        public IWebProxy Proxy { get; set; }

        /// <summary>
        /// Send an Http request to the given url with the given timeout using POST method, Json content-type
        /// and the given json object as the request message.
        /// </summary>
        /// <param name="url">The url we want to reach out to</param>
        /// <param name="json">The json string to embed in the message</param>
        /// <param name="timeout">The timeout (in milliseconds) to wait for the request to respond.</param>
        /// <returns></returns>
        public string PostJson(Uri url, string json, int timeout)
        {
            HttpWebRequest request = CreateRequest(url, timeout);
            request.Method = "POST";
            request.ContentType = "application/json";
            
            using (Stream s = request.GetRequestStream())
            {
                using (StreamWriter sw = new StreamWriter(s, Encoding.UTF8))
                {
                    // WriteLine appends a newline after the JSON, and the UTF-8 writer may prepend
                    // a byte order mark.
                    sw.WriteLine(json);
                }
            }

            // Non-success status codes make GetResponse throw a WebException, so this method
            // returns only successful bodies.
            using (HttpWebResponse r = (HttpWebResponse)request.GetResponse())
            {
                using (StreamReader sr = new StreamReader(r.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
