/*
 * Serves the local status endpoints over HTTP on a dedicated thread. The constructor turns each
 * value from Endpoint.Values into a listener prefix. Start builds an HttpListener from those
 * prefixes and launches HttpListen, which accepts requests one at a time until Stop aborts the
 * listener. ManageRequest maps each request's raw URL to an Endpoint and accepts only POST. For
 * /status it replies with Status.Current serialized through JsonStatusResponse.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Text;
using NLog;
using Newtonsoft.Json;

namespace eg.aim
{
    /// <summary>
    /// Create an HTTP server that listens for certain endpoints on the configured HTTP address and listens for
    /// POST requests to those endpoints. Currently, it answers to the following endpoints, whose path is defined
    /// in the Endpoint enum:
    /// /status: indicates in JSON format the overall status of AIM.
    /// </summary>
    internal sealed class EndpointListener
    {
        /// <summary>
        /// Replaced by a new instance on each Start that finds no active listener; shared with the
        /// listening thread.
        /// </summary>
        private HttpListener m_listener;
        private IList<string> m_endpoints;
        private Logger m_logger;

        public EndpointListener(Logger logger)
            : this(Configuration.EndpointListenerHost, Configuration.EndpointListenerPort, logger)
        {
        }

        internal EndpointListener(string host, int port, Logger logger)
        {
            m_logger = logger;
            m_endpoints = new List<string>();
            foreach(Endpoint endpoint in Endpoint.Values())
            {
                m_endpoints.Add(String.Format("http://{0}:{1}{2}/", host, port, endpoint.Path));
            }
        }

        public void Start()
        {
            // A listener that is still listening is left alone, so repeated Start calls do not
            // open a second thread.
            if (m_listener == null || !m_listener.IsListening)
            {
                m_listener = new HttpListener();
                foreach (string endpoint in m_endpoints)
                {
                    m_listener.Prefixes.Add(endpoint);
                }

                Thread listenerThread = new Thread(new ThreadStart(HttpListen));
                listenerThread.Name = "EndpointListener";
                // A foreground thread keeps the process alive until the loop below ends after
                // Stop.
                listenerThread.IsBackground = false;
                listenerThread.Start();
            }
        }

        public void Stop()
        {
            if (m_listener != null && m_listener.IsListening)
            {
                // Abort makes the blocked GetContext call throw, and IsListening turns false,
                // which ends the loop in HttpListen.
                m_listener.Abort();
            }
        }

        /// <summary>
        /// Listen on AIM's configured endpoints and process incoming requests until the listener is stopped.
        /// If the listener cannot be started, the error is logged and listening is abandoned.
        /// </summary>
        private void HttpListen()
        {
            try
            {
                m_listener.Start();
                foreach (string endpoint in m_listener.Prefixes.ToList())
                {
                    m_logger.Info("Listening on endpoint {0}", endpoint);
                }
            }
            catch (Exception e)
            {
                m_logger.Error("Error starting endpoint listener: {0}\n{1}", e.Message, e.StackTrace);
                return;
            }


            // Requests are handled one at a time on this thread, so a slow request delays the
            // next.
            while (m_listener.IsListening)
            {
                HttpListenerContext context = null;

                try
                {
                    context = m_listener.GetContext();
                    ManageRequest(context);
                }
                catch (ObjectDisposedException)
                {
                    m_logger.Info("Endpoint listener closed");
                }
                catch (HttpListenerException e)
                {
                    // The listener treats this error code as being shut down rather than as a
                    // request failure.
                    if (e.ErrorCode == 995)
                    {
                        m_logger.Info("Endpoint listener closed");
                    }
                    else
                    {
                        m_logger.Error("Unable to correctly process request: {0}", e.ErrorCode, e.Message);
                        if (context != null)
                        {
                            context.Response.StatusCode = 500;
                        }
                    }
                }
                catch (Exception e)
                {
                    m_logger.Error("Error managing request: {0}\n{1}", e.Message, e.StackTrace);
                    if (context != null)
                    {
                        context.Response.StatusCode = 500;
                    }
                }
                finally
                {
                    if (context != null)
                    {
                        // Runs after every accepted request, including failed ones, so a status
                        // code set in a catch block is sent before the connection closes.
                        context.Response.Close();
                    }
                }
            }
        }

        private void ManageRequest(HttpListenerContext context)
        {
            var remoteEndpoint = context.Request.RemoteEndPoint;
            var response = context.Response;

            Endpoint endpoint;
            try
            {
                // The raw URL must match exactly, so "/status/" or "/status?x=1" raise
                // ArgumentException and are answered with 405, like any non-POST method.
                endpoint = Endpoint.ValueOf(context.Request.RawUrl);
                if (context.Request.HttpMethod != "POST")
                {
                    throw new ArgumentException("Not allowed method " + context.Request.HttpMethod);
                }
            }
            catch (ArgumentException e)
            {
                m_logger.Warn("Dropped invalid request: {0}", e.Message);
                response.StatusCode = 405;
                response.Close();

                return;
            }

            m_logger.Debug("Got request from {0}:{1} on endpoint {2}", remoteEndpoint.Address, remoteEndpoint.Port, endpoint.Path);
            
            if (endpoint == Endpoint.STATUS)
            {
                // An exception raised while building or sending the reply reaches HttpListen,
                // which answers 500.
                JsonStatusResponse jsonResponse = new JsonStatusResponse(Status.Current.Value);
                string jsonMessage = JsonConvert.SerializeObject(jsonResponse, Formatting.Indented);
                SendContent(response, jsonMessage);
                
                m_logger.Debug("Sent response to {0}:{1}, content:\n{2}", remoteEndpoint.Address, remoteEndpoint.Port, jsonMessage);
                return;
            }
        }

        private void SendContent(HttpListenerResponse response, string content)
        {
            var output = System.Text.Encoding.UTF8.GetBytes(content);
            // The length is set before the body is written, so the client receives exactly these
            // UTF-8 bytes.
            response.ContentLength64 = output.Length;
            Stream outputStream = response.OutputStream;
            outputStream.Write(output, 0, output.Length);
            outputStream.Close();
        }
    }
}
