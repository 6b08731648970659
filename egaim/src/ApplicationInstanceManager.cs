/*
 * Runs a Windows service that finds a proxy host address (from configuration or from a metadata
 * service), brings locally installed components up to the versions a remote server asks for, loads
 * a filter driver, and then posts periodic heartbeats. OnStart moves all the work to a background
 * thread running ServiceWork, which calls Init, the discovery methods, the SynchronizeVersions
 * retry loop and the driver action in that fixed order before it starts the heartbeat timer. The
 * HTTP helpers share m_httpClient and m_responseTimeout. Privileged work (driver load/unload,
 * package install) goes through RunSystemExecutorAction, which starts another service and reads
 * back an exit code from a file. Progress and failures are published through Status.Current.
 */
using eg.aim.agent;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.ComponentModel.Design;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace eg.aim
{
    /// <summary>
    /// Service host whose lifetime is driven by the service control manager or, in console mode, by
    /// RunConsole and Ctrl+C.
    /// </summary>
    internal sealed class ApplicationInstanceManager : ServiceBase
    {
        /// <summary>
        /// Used for metadata requests first, then replaced in ServiceWork by a client that routes
        /// through m_gasUri as a proxy.
        /// </summary>
        HttpClient m_httpClient = null;
        HttpReconnectingClient m_httpReconnectingClient = null;
        EndpointListener m_endpointListener = null;
        NLog.Logger m_logger = null;
        NLog.Logger m_epLogger = null;

        /// <summary>
        /// Kept as a field so the timer stays referenced while it runs and can be disposed in
        /// OnStop.
        /// </summary>
        Timer m_heartbeatTimer = null;

        /// <summary>
        /// Stays null until ServiceWork resolves it, and every later server request is proxied
        /// through it.
        /// </summary>
        Uri m_gasUri = null;
        Uri m_attachmentsUri = null;
        Uri m_versionsUri = null;
        Uri m_heartbeatUri = null;
        /// <summary>
        /// All three values are in milliseconds and come from Configuration in Init.
        /// </summary>
        int m_heartbeatInterval = 0;
        /// <summary>
        /// Bounds how long RequestContent waits for SendAsync, and is passed to the reconnecting
        /// client for heartbeats.
        /// </summary>
        int m_responseTimeout = 0;
        /// <summary>
        /// 0 means no heartbeat is in flight and 1 means one is running, switched atomically in
        /// SendHeartbeat.
        /// </summary>
        int m_heartbeatSyncPoint = 0;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Parsed case-insensitively from the status field of a heartbeat response, where only OK
        /// counts as healthy.
        /// </summary>
        internal enum Health
        {
            OK = 0,
            IMPAIRED = 1,
            UNKNOWN = 2
        };

        /// <summary>
        /// Result of one SynchronizeVersions call, which tells ServiceWork whether to continue,
        /// stop, or sleep and retry.
        /// </summary>
        internal enum SynchronizationStatus
        {
            OK = 0,
            UPDATESELF = 1,
            REBOOT = 2,
            FAILED_RETRY = 3,
            INSTALL_RUNNING_RETRY = 4,
            FAILED = 5,
        };

        /// <summary>
        /// Gives the process a console window, which a service process doesn't have, so RunConsole
        /// can write to it and read keys.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AllocConsole();

        /// <summary>
        /// Used when running as a service, and Init later fills every field.
        /// </summary>
        public ApplicationInstanceManager()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lets a caller supply the client, URIs, timeout and logger directly without calling Init,
        /// so m_versionsUri, m_gasUri and the endpoint listener stay null unless set elsewhere.
        /// </summary>
        internal ApplicationInstanceManager(HttpClient httpClient, Uri attachmentsUri, Uri heartbeatUri, int responseTimeout, NLog.Logger logger)
        {
            m_httpClient = httpClient;
            m_httpReconnectingClient = new HttpReconnectingClient();
            m_attachmentsUri = attachmentsUri;
            m_heartbeatUri = heartbeatUri;
            m_responseTimeout = responseTimeout;
            m_logger = logger;
        }

        /// <summary>
        /// Runs the same startup as the service but interactively, and it never returns.
        /// </summary>
        public void RunConsole()
        {
            AllocConsole();
            // The loggers are set before OnStart because Init only assigns the event loggers when
            // these fields are still null.
            m_logger = NLog.LogManager.GetLogger("AIMConsoleLogger");
            m_epLogger = NLog.LogManager.GetLogger("AIMEndpointConsoleLogger");
            // The handler doesn't set args.Cancel, so after OnStop runs the Ctrl+C press still
            // ends the process.
            Console.CancelKeyPress += new ConsoleCancelEventHandler(CtrlCHandler);
            Console.WriteLine("Press Ctrl+C to exit...\n");
            OnStart(null);
            // The work thread is a background thread, so this endless key loop is what keeps the
            // process alive.
            while (true)
            {
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Returns straight away so the service control manager sees a quick start, while the long
        /// startup sequence runs on the new thread.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Thread serviceWorkThread = new Thread(ServiceWork);
            serviceWorkThread.Name = "AIMServiceWork";
            // A background thread doesn't keep the process alive once the service stops.
            serviceWorkThread.IsBackground = true;
            serviceWorkThread.Start();
        }

        /// <summary>
        /// Stops incoming connections and heartbeats first; any request still running on the
        /// disposed client then fails with ObjectDisposedException, which the callers log and give
        /// up on.
        /// </summary>
        protected override void OnStop()
        {
            m_endpointListener.Stop();
            if (m_heartbeatTimer != null)
            {
                m_heartbeatTimer.Dispose();
            }
            m_httpClient.Dispose();
            m_logger.Debug("Service stopped successfully");
        }

        /// <summary>
        /// Must run before any request, because it builds the clients, the listener and every
        /// server URI except m_gasUri.
        /// </summary>
        void Init()
        {
            if (m_logger == null)
            {
                m_logger = NLog.LogManager.GetLogger("AIMEventLogger");
            }
            if(m_epLogger == null)
            {
                m_epLogger = NLog.LogManager.GetLogger("AIMEndpointEventLogger");
            }

            // This client has no proxy and reaches the metadata host directly, which is why
            // discovery has to finish before ServiceWork replaces it.
            m_httpClient = new HttpClient();
            m_httpReconnectingClient = new HttpReconnectingClient();
            m_endpointListener = new EndpointListener(m_epLogger);

            m_attachmentsUri = new Uri(string.Format("http://{0}{1}", Configuration.IMDSHost, Configuration.IMDSAttachmentsUrl));
            m_versionsUri = new Uri(string.Format("http://{0}{1}", Configuration.GAMHost, Configuration.GAMVersionsUrl));
            m_heartbeatUri = new Uri(string.Format("http://{0}{1}", Configuration.GAMHost, Configuration.GAMHeartbeatUrl));
            m_heartbeatInterval = Configuration.HeartbeatInterval;
            m_responseTimeout = Configuration.ResponseTimeout;
        }

        /// <summary>
        /// Startup sequence: clear downloads, unload any driver, resolve the proxy, synchronize
        /// components, load the driver, then start heartbeats. Any failure logs and returns early,
        /// leaving Status.Current at the matching error value.
        /// </summary>
        void ServiceWork()
        {
            Init();
            m_logger.Info("Init phase finished, starting service work");

            // Removes leftover installers from an earlier run before new downloads land in the
            // same folder.
            CleanupDirectory(Configuration.DownloadPath);

            //Unload filter driver if already loaded
            try
            {
                // An unload failure only produces a warning, so startup goes on even if no driver
                // was loaded.
                RunSystemExecutorAction(AgentAction.UNLOAD_REDIRECTOR, null, true);
            }
            catch (Exception e)
            {
                m_logger.Warn("Error executing action {0}: {1}\n{2}", AgentAction.UNLOAD_REDIRECTOR, e.Message, e.StackTrace);
            }
            // Deletes the exit code file so that a later read of that path can't pick up this
            // run's code.
            RemoveFile(AgentAction.UNLOAD_REDIRECTOR.ExitCodeFile);

            //Use service configuration or IMDS to retrieve GAS address
            if (!Configuration.UseIMDSOnly)
            {
                // A configured host skips the metadata lookup entirely, unless UseIMDSOnly forces
                // it.
                string gasHost = Configuration.GASHost;
                if (gasHost != null)
                {
                    m_logger.Debug("Got GAS host from service configuration");
                    m_gasUri = new Uri("http://" + gasHost);
                }
            }

            if (m_gasUri == null)
            {
                // Waits until the metadata service answers before the attachment lookup, because
                // that lookup makes no retries of its own.
                if (!WaitForIMDS())
                {
                    m_logger.Error("Unable to find IMDS, stopping service execution");
                    Stop();
                    return;
                }
                m_gasUri = GetGASUriFromIMDS();
            }

            // GetGASUriFromIMDS returns null on every failure it catches, so this check covers all
            // of them.
            if (m_gasUri == null)
            {
                m_logger.Error("Unable to retrieve GAS address, stopping service execution");
                Stop();
                return;
            }

            m_logger.Debug("Using GAS host {0}:{1}\nUsing GAM versions uri {2}\nUsing GAM heartbeat uri {3}\nHeartbeat interval: {4} ms\nResponse timeout: {5} ms",
                m_gasUri.Host, m_gasUri.Port, m_versionsUri, m_heartbeatUri, m_heartbeatInterval, m_responseTimeout);

            // The direct client is no longer needed; from here on, requests from both clients use
            // m_gasUri as an HTTP proxy.
            m_httpClient.Dispose();

            var handler = new WebRequestHandler
            {
                Proxy = new WebProxy(m_gasUri, false),
                UseProxy = true
            };
            // The true argument makes this client dispose the handler along with itself.
            m_httpClient = new HttpClient(handler, true);

            m_httpReconnectingClient.Proxy = new WebProxy(m_gasUri, false);

            Status.Current = Status.UPDATING;

            //Start listening for endpoint connections
            m_endpointListener.Start();

            //Synchronize components versions from GAM
            //In case of network issue or installer busy, keep on retrying
            int netRetries = 0;
            // Network and install retries are counted separately, so each failure type has its own
            // limit. With NetworkMaxRetries = 3, repeated network failures give four sync attempts
            // with three sleeps, and the fourth failure sets ERROR_UPDATE.
            int installRetries = 0;
            SynchronizationStatus syncStatus;
            do
            {
                // SynchronizeVersions already loops over every pending component, so this outer
                // loop only repeats after a retryable failure.
                syncStatus = SynchronizeVersions();
                switch (syncStatus)
                {
                    case SynchronizationStatus.OK:
                        m_logger.Info("Components versions synchronized");
                        break;
                    case SynchronizationStatus.UPDATESELF:
                        m_logger.Info("Self update detected, waiting to be stopped by the installer");
                        return;
                    case SynchronizationStatus.REBOOT:
                        Status.Current = Status.NEEDS_REBOOT;
                        m_logger.Info("Versions synchronization needs host reboot");
                        return;
                    case SynchronizationStatus.FAILED_RETRY:
                        // The check runs before the sleep, so the limit counts retries and not
                        // attempts.
                        if (netRetries == Configuration.NetworkMaxRetries)
                        {
                            Status.Current = Status.ERROR_UPDATE;
                            m_logger.Error("Max retries ({0}) reached trying to download component(s)", Configuration.NetworkMaxRetries);
                            return;
                        }
                        Status.Current = Status.ERROR_UPDATE_RETRY;
                        m_logger.Warn("Failed to update component(s) because of network issues, retrying in {0} ms", Configuration.NetworkRetryTimeout);
                        Thread.Sleep(Configuration.NetworkRetryTimeout);
                        netRetries++;
                        break;
                    case SynchronizationStatus.INSTALL_RUNNING_RETRY:
                        if (installRetries == Configuration.InstallMaxRetries)
                        {
                            Status.Current = Status.ERROR_UPDATE;
                            m_logger.Error("Max retries ({0}) reached trying to update component(s)", Configuration.InstallMaxRetries);
                            return;
                        }
                        Status.Current = Status.ERROR_UPDATE_RETRY;
                        m_logger.Warn("Failed to update component(s) because of installation issues, retrying in {0} ms", Configuration.InstallRetryTimeout);
                        Thread.Sleep(Configuration.InstallRetryTimeout);
                        installRetries++;
                        break;
                    case SynchronizationStatus.FAILED:
                        Status.Current = Status.ERROR_UPDATE;
                        m_logger.Error("Error updating component(s)");
                        return;
                }
            } while (syncStatus != SynchronizationStatus.OK);

            //Load filter driver
            Status.Current = Status.LOADING_DRIVER;
            // The driver is loaded only after every component update has succeeded, so it always
            // comes from the synchronized versions.
            try
            {
                // Blocks until the executor service stops, then reads the exit code it wrote.
                int action_exit_code = RunSystemExecutorAction(AgentAction.LOAD_REDIRECTOR, null, true);
                RemoveFile(AgentAction.LOAD_REDIRECTOR.ExitCodeFile);
                if(action_exit_code != ERROR.ERROR_SUCCESS)
                {
                    Status.Current = Status.ERROR_LOAD_DRIVER;
                    m_logger.Error("Unable to load Filter Driver: exit code {0}", action_exit_code);
                    return;
                }
            }
            catch(Exception e)
            {
                Status.Current = Status.ERROR_LOAD_DRIVER;
                m_logger.Error("Error executing action {0}: {1}\n{2}", AgentAction.LOAD_REDIRECTOR, e.Message, e.StackTrace);
                return;
            }

            //Start heartbeat on timer elasped
            Status.Current = Status.CONNECTING_EGPU;
            // A due time of 0 sends the first heartbeat at once, and later ones follow every
            // m_heartbeatInterval ms on thread-pool threads.
            m_heartbeatTimer = new Timer((obj) => { SendHeartbeat(); }, null, 0, m_heartbeatInterval);
        }

        /// <summary>
        /// Check for metadata existence at the IMDS metadata URI
        /// </summary>
        /// <returns>True if metadata has been retrieved, false otherwise</returns>
        internal bool WaitForIMDS()
        {
            // Polls a metadata path until it returns any non-blank content, which counts as the
            // metadata service being reachable.
            Uri uri = new Uri(string.Format("http://{0}{1}", Configuration.IMDSHost, Configuration.IMDSMetadataUrl));
            // Attempts are capped at NetworkMaxRetries + 1, for example 4 attempts and 3 sleeps
            // when the setting is 3.
            int retries = 0;
            while (true)
            {
                try
                {
                    m_logger.Debug("Checking for metadata existence on IMDS uri {0}", uri);
                    // Result blocks on the async call and wraps failures in AggregateException,
                    // including the TimeoutException thrown by RequestContent.
                    string data = GetImdsData(uri).Result;
                    m_logger.Debug("Got content:\n{0}", data);

                    // A blank answer counts as not found and is retried like a failure.
                    if (!string.IsNullOrWhiteSpace(data))
                    {
                        m_logger.Debug("IMDS metadata found");
                        return true;
                    }
                }
                catch (HttpRequestException e)
                {
                    m_logger.Error("Unable to retrieve metadata from uri {0}: {1}", uri, e.Message);
                }
                catch (AggregateException e)
                {
                    // The base exception's inner message is logged when present, because transport
                    // errors often carry the useful detail one level down.
                    Exception ex = e.GetBaseException();
                    m_logger.Error("Unable to retrieve metadata from uri {0}: {1}", uri, ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                }
                catch (ObjectDisposedException)
                {
                    // A disposed client means the service is stopping, so it gives up without
                    // retrying.
                    m_logger.Info("HTTP client already disposed, communication with uri {0} cancelled", uri);
                    return false;
                }

                m_logger.Warn("IMDS metadata not found, retrying in {0} ms", Configuration.NetworkRetryTimeout);
                if (retries == Configuration.NetworkMaxRetries)
                {
                    m_logger.Error("Max retries ({0}) reached searching for IMDS", Configuration.NetworkMaxRetries);
                    return false;
                }
                Thread.Sleep(Configuration.NetworkRetryTimeout);
                retries++;
            }
        }

        /// <summary>
        /// Reads the first attachment id from the metadata listing, fetches that attachment's JSON
        /// and builds the proxy URI from connectionConfig.ipv4Address and connectionConfig.port.
        /// Any failure is logged and gives null.
        /// </summary>
        internal Uri GetGASUriFromIMDS()
        {
            Uri gasUri = null;
            try
            {
                m_logger.Debug("Retrieving attachment data from IMDS uri {0}", m_attachmentsUri);
                var content_attachmentInfoList = GetImdsData(m_attachmentsUri).Result;
                m_logger.Debug("Got content:\n{0}", content_attachmentInfoList);

                if (!string.IsNullOrWhiteSpace(content_attachmentInfoList))
                {
                    // The listing has one id per line, so for "id1\r\nid2" only "id1" is used.
                    string id = content_attachmentInfoList.Split('\r', '\n')[0];
                    
                    m_logger.Debug("Using attachment id {0} to retrieve GA connection data", id);
                    var content_attachmentInfo = GetImdsData(new Uri(string.Format("{0}/{1}", m_attachmentsUri.AbsoluteUri, id))).Result;

                    m_logger.Debug("Got content:\n{0}", content_attachmentInfo);
                    // Dynamic parsing means a missing connectionConfig, ipv4Address or port shows
                    // up as a RuntimeBinderException or UriFormatException, and both are handled
                    // below.
                    dynamic attachmentInfo = JsonConvert.DeserializeObject(content_attachmentInfo);
                    gasUri = new Uri(string.Format("http://{0}:{1}", attachmentInfo.connectionConfig.ipv4Address, attachmentInfo.connectionConfig.port));
                }
            }
            catch (HttpRequestException e)
            {
                m_logger.Error("Unable to retrieve attachments from uri {0}: {1}", m_attachmentsUri, e.Message);
            }
            catch (AggregateException e)
            {
                Exception ex = e.GetBaseException();
                m_logger.Error("Unable to retrieve attachments from uri {0}: {1}", m_attachmentsUri, ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            catch (JsonReaderException)
            {
                m_logger.Error("Invalid attachment info format retrieved from uri {0}, IMDS read failed", m_attachmentsUri);
            }
            catch (UriFormatException)
            {
                m_logger.Error("Attachment info retrieved from uri {0} does not contain required data, IMDS read failed", m_attachmentsUri);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                m_logger.Error("Attachment info retrieved from uri {0} does not contain required data, IMDS read failed", m_attachmentsUri);
            }
            catch (ObjectDisposedException)
            {
                m_logger.Info("HTTP client already disposed, communication with uri {0} cancelled", m_attachmentsUri);
            }
            // Null tells ServiceWork that discovery failed, which it treats as fatal.
            return gasUri;
        }

        /// <summary>
        /// Reports installed versions and gets back the components that need updating, then
        /// installs only the first one and reports again. It repeats until the server returns an
        /// empty list, so N outdated components take N + 1 posts.
        /// </summary>
        internal SynchronizationStatus SynchronizeVersions()
        {
            bool retry;
            bool rebootRequired = false;
            // rebootRequired lives outside the loop so that a reboot request from any earlier
            // install still changes the final empty-list result to REBOOT.
            do
            {
                retry = false;

                try
                {
                    JsonComponentsContainer cc = new JsonComponentsContainer();
                    // Components whose GetInstalledVersion returns null are left out of the
                    // report.
                    foreach(Component c in Component.Values())
                    {
                        string v = null;
                        if ((v = c.GetInstalledVersion()) != null)
                        {
                            cc.components.Add(new JsonComponent(c.Id, v));
                        }
                    }
                    string content_compsVersInfo = JsonConvert.SerializeObject(cc, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    m_logger.Debug("Components retrieved:\n{0}", content_compsVersInfo);

                    m_logger.Debug("Posting components to {0}", m_versionsUri);
                    var content_uriInfo = PostJson(m_versionsUri, content_compsVersInfo).Result;
                    m_logger.Debug("Got content:\n{0}", content_uriInfo);

                    // The reply uses the same container shape as the request, with a path for each
                    // component.
                    cc = JsonConvert.DeserializeObject<JsonComponentsContainer>(content_uriInfo);
                    // An empty list means everything is current, and this is the only way to
                    // return OK or REBOOT.
                    if (cc.components.Count == 0)
                    {
                        return rebootRequired ? SynchronizationStatus.REBOOT : SynchronizationStatus.OK;
                    }
                    JsonComponent comp = cc.components[0];
                    // The download path is relative to GAMHost and, like every other request on
                    // this client, goes through the proxy.
                    var compUri = new Uri(string.Format("http://{0}{1}", Configuration.GAMHost, comp.path));

                    m_logger.Info("Update needed: downloading component {0} installer, version {1} from {2} through {3}", comp.id, comp.version, compUri, m_gasUri);
                    // Exceptions from the download arrive here wrapped in AggregateException and
                    // end up as FAILED_RETRY.
                    var downloadedFile = DownloadFile(compUri).Result;
                    m_logger.Debug("Component installer downloaded successfully");

                    m_logger.Info("Performing component update through Manager Agent service");
                    // The manager updating itself is installed without waiting, because the
                    // installer will stop this service.
                    if (comp.id == Component.AIM.Id)
                    {
                        // Don't wait for Driver Agent service to exit because we will be stopped by the installer
                        RunSystemExecutorAction(AgentAction.INSTALL_PACKAGE, new[] { downloadedFile.FullName, bool.FalseString }, false);
                        return SynchronizationStatus.UPDATESELF;
                    }
                    // The second argument is "True" here and "False" for the self-update above.
                    int exitCode = RunSystemExecutorAction(AgentAction.INSTALL_PACKAGE, new[] { downloadedFile.FullName, bool.TrueString }, true);
                    CleanupDirectory(Configuration.DownloadPath);

                    // Success and reboot-required both loop back for another report. Any other
                    // unlisted code leaves retry false, so the loop ends and the method returns
                    // FAILED.
                    switch (exitCode)
                    {
                        case ERROR.ERROR_SUCCESS:
                            m_logger.Info("Component {0} updated successfully", comp.id);
                            retry = true;
                            break;
                        case ERROR.ERROR_INSTALL_ALREADY_RUNNING:
                            m_logger.Warn("Component {0} installation failed because another installation is in progress on this machine (ERROR_INSTALL_ALREADY_RUNNING)", comp.id);
                            return SynchronizationStatus.INSTALL_RUNNING_RETRY;
                        case ERROR.ERROR_SUCCESS_REBOOT_REQUIRED:
                            m_logger.Info("Component {0} installed successfully but host reboot has been requested", comp.id);
                            retry = true;
                            rebootRequired = true;
                            break;
                        default:
                            m_logger.Error("Component {0} installation failed with exit code {1}", comp.id, exitCode);
                            break;
                    }
                }
                catch (HttpRequestException e)
                {
                    m_logger.Error("Unable to complete versions synchronization with host {0} through {1}: {2}", Configuration.GAMHost, m_gasUri, e.Message);
                    // HTTP and transport failures, timeouts included, are the only errors that
                    // make ServiceWork sleep and retry.
                    return SynchronizationStatus.FAILED_RETRY;
                }
                catch (AggregateException e)
                {
                    Exception ex = e.GetBaseException();
                    m_logger.Error("Unable to complete versions synchronization with host {0} through {1}: {2}", Configuration.GAMHost, m_gasUri, ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                    return SynchronizationStatus.FAILED_RETRY;
                }
                catch (JsonReaderException)
                {
                    // JSON, URI, file, disposal and unexpected errors leave retry false, so they
                    // end the loop and return FAILED.
                    m_logger.Error("Invalid versions info format retrieved from uri {0} through {1}, versions synchronization failed", m_versionsUri, m_gasUri);
                }
                catch (UriFormatException)
                {
                    m_logger.Error("Invalid download uri provided from uri {0} through {1}, versions synchronization failed", m_attachmentsUri, m_gasUri);
                }
                catch (IOException e)
                {
                    m_logger.Error("Unable to write file to be downloaded from host {0} through {1}: {2}", Configuration.GAMHost, m_gasUri, e.Message);
                }
                catch (ObjectDisposedException)
                {
                    m_logger.Info("HTTP client already disposed, communication with host {0} through {1} cancelled", Configuration.GAMHost, m_gasUri);
                }
                catch(Exception e)
                {
                    m_logger.Error("Error occurred during versions synchronization: {0}\n{1}", e.Message, e.StackTrace);
                }

            } while (retry);
            // Reached only when an iteration ends without retry being set, after an error or an
            // unlisted exit code.
            return SynchronizationStatus.FAILED;
        }

        /// <summary>
        /// Posts a health request and maps the outcome to a code: 0 healthy, 1 timeout, 2 other
        /// connectivity failure, 3 unhealthy or unreadable reply, 4 skipped. A timer tick that
        /// fires while another heartbeat is still running gets 4 and leaves Status.Current as it
        /// is.
        /// </summary>
        internal int SendHeartbeat()
        {
            //Make sure heartbeats are not sent in parallel
            if (Interlocked.CompareExchange(ref m_heartbeatSyncPoint, 1, 0) == 0)
            {
                // Every path below assigns statusCode before the switch reads it.
                int statusCode;
                try
                {
                    m_logger.Debug("Sending heartbeat to uri {0}", m_heartbeatUri);
                    string content_gamQuery = JsonConvert.SerializeObject(new JsonHealth(), Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    string content_gamResponse = m_httpReconnectingClient.PostJson(m_heartbeatUri, content_gamQuery, m_responseTimeout);
                    m_logger.Debug("Got content:\n{0}", content_gamResponse);

                    JsonHealth jsonHealth = JsonConvert.DeserializeObject<JsonHealth>(content_gamResponse);
                    Health health;
                    // Parsing ignores case, so "ok" or "OK" gives 0 and "IMPAIRED" or "unknown"
                    // give 3. A null reply or an unrecognized status also gives 3.
                    if (jsonHealth != null && Enum.TryParse(jsonHealth.status, true, out health))
                    {
                        statusCode = health == Health.OK ? 0 : 3;
                    }
                    else
                    {
                        statusCode = 3;
                    }
                    m_logger.Debug("Hearbeat successfully sent to uri {0} through {1}", m_heartbeatUri, m_gasUri);
                }
                catch (WebException e)
                {
                    // Only timeouts get code 1, but both 1 and 2 map to the same connectivity
                    // status below.
                    if (e.Status == WebExceptionStatus.Timeout)
                    {
                        m_logger.Error("Heartbeat timed-out while connecting to uri {0} through {1}", m_heartbeatUri, m_gasUri);
                        statusCode = 1;
                    }
                    else
                    {
                        m_logger.Error(e, "Heartbeat failed to uri {0} through {1}: {2}", m_heartbeatUri, m_gasUri, e.Status);
                        statusCode = 2;
                    }
                }
                catch (JsonReaderException)
                {
                    m_logger.Error("Invalid data retrieved from uri {0} through {1}, heartbeat failed", m_heartbeatUri, m_gasUri);
                    statusCode = 3;
                }
                catch (ObjectDisposedException)
                {
                    m_logger.Info("HTTP client already disposed, heartbeat to uri {0} through {1} cancelled", m_heartbeatUri, m_gasUri);
                    statusCode = 2;
                }
                catch (Exception e)
                {
                    m_logger.Error(e, "Unexpected exception while sending heartbeat to uri {0} through {1}", m_heartbeatUri, m_gasUri);
                    statusCode = 2;
                }
                switch(statusCode)
                {
                    case 0:
                        Status.Current = Status.OK;
                        break;
                    case 3:
                        Status.Current = Status.ERROR_GA_HEALTH;
                        break;
                    default:
                        Status.Current = Status.ERROR_EGPU_CONNECTIVITY;
                        break;
                }
                // Releases the flag only after Status.Current is set, so the next tick can't
                // overlap this update.
                m_heartbeatSyncPoint = 0;
                return statusCode;
            }
            m_logger.Debug("Waiting for the last heartbeat to complete...");
            // Code 4 means a heartbeat was skipped, not that it failed.
            return 4;
        }

        /// <summary>
        /// Streams the response body into DownloadPath under the URI's last segment; for example,
        /// /a/b/pkg.exe is saved as DownloadPath\pkg.exe.
        /// </summary>
        async Task<FileInfo> DownloadFile(Uri uri)
        {
            var segments = uri.Segments;
            string filepath = Path.Combine(Configuration.DownloadPath, segments[segments.Length - 1]);

            m_logger.Debug("Downloading file in {0}", filepath);
            var content = GetContent(uri, HttpCompletionOption.ResponseHeadersRead);
            // FileMode.Create overwrites any earlier file with the same name.
            FileStream stream = new FileStream(filepath, FileMode.Create, FileAccess.Write, FileShare.None);
            // The continuation closes the file whether the copy succeeded or failed, and Wait then
            // rethrows any copy failure so the caller still sees it.
            await content.CopyToAsync(stream).ContinueWith((task) => { stream.Close(); task.Wait(); });
            return new FileInfo(filepath);
        }

        /// <summary>
        /// Sends the JSON as a UTF-8 body and returns the whole response body as text.
        /// </summary>
        async Task<string> PostJson(Uri uri, string json)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return await PostContent(uri, content).ReadAsStringAsync();
        }

        /// <summary>
        /// Gets a short-lived session token with a PUT and then sends it in a header on the GET. A
        /// fresh token is fetched on every call, so its 30-second lifetime never has to be tracked.
        /// </summary>
        async Task<string> GetImdsData(Uri uri)
        {
            var additionalHeaders_forToken = new Dictionary<string, string>();
            additionalHeaders_forToken.Add("X-aws-ec2-metadata-token-ttl-seconds", "30");

            Uri uri_forToken = new Uri(string.Format("http://{0}/latest/api/token", Configuration.IMDSHost));

            // The token request goes through RequestContent, so it has the same timeout and
            // success-status checks as the data request.
            var content_forToken = RequestContent(uri_forToken, HttpMethod.Put, null, HttpCompletionOption.ResponseContentRead, additionalHeaders_forToken);
            string token = await content_forToken.ReadAsStringAsync();

            var additionalHeaders_forData = new Dictionary<string, string>();
            additionalHeaders_forData.Add("X-aws-ec2-metadata-token", token);

            var content_forData = RequestContent(uri, HttpMethod.Get, null, HttpCompletionOption.ResponseContentRead, additionalHeaders_forData);
            return await content_forData.ReadAsStringAsync();
        }
        
        //Do not use HttpResponseMessage because using blocks are not supported by generated C++/CLR code

        HttpContent GetContent(Uri uri, HttpCompletionOption completionOption)
        {
            // Callers that pass ResponseHeadersRead get content whose body is still streaming, and
            // the timeout then covers only the headers.
            return RequestContent(uri, HttpMethod.Get, null, completionOption);
        }

        /// <summary>
        /// Always reads the full response before returning, so the timeout covers the whole body.
        /// </summary>
        HttpContent PostContent(Uri uri, HttpContent content)
        {
            return RequestContent(uri, HttpMethod.Post, content, HttpCompletionOption.ResponseContentRead);
        }

        /// <summary>
        /// Send http request to uri and get the response content
        /// </summary>
        /// <param name="uri">The uri to send the http request to</param>
        /// <param name="method">The request type</param>
        /// <param name="content">The request content</param>
        /// <param name="completionOption">The request completion option</param>
        /// <param name="additionalHeaders">The additional headers of the reuest</param>
        /// <returns>HttpContent containing the http response content</returns>
        /// <exception cref="AggregateException">Thrown when an http request errro occurred</exception>
        /// <exception cref="HttpRequestException">Thrown when an error http response is received</exception>
        /// <exception cref="TimeoutException">Thrown when the server hasn't responded after a certain amount of time</exception>
        /// <exception cref="ObjectDisposedException">Thrown when HttpClient has been disposed</exception>
        /// <exception cref="Exception">Any other exception</exception>
        HttpContent RequestContent(Uri uri, HttpMethod method, HttpContent content, HttpCompletionOption completionOption, Dictionary<string, string> additionalHeaders=null)
        {
            // The token lets the pending send be cancelled when the wait below runs out.
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            var httpRequest = new HttpRequestMessage(method, uri);
            httpRequest.Content = content;
            if (additionalHeaders != null)
            {
                foreach (KeyValuePair<string, string> header in additionalHeaders)
                {
                    httpRequest.Headers.Add(header.Key, header.Value);
                }
            }
            
            // Uses the current m_httpClient, so requests made after ServiceWork swaps clients go
            // through the proxy.
            Task<HttpResponseMessage> taskSendAsync = m_httpClient.SendAsync(httpRequest, completionOption, cancellationTokenSource.Token);
            // Blocks for at most m_responseTimeout ms; if the send has already faulted, Wait
            // throws its AggregateException here.
            taskSendAsync.Wait(m_responseTimeout);
            if (!taskSendAsync.IsCompleted)
            {
                cancellationTokenSource.Cancel();
                // Thrown synchronously here, but inside an async caller it reaches .Result as an
                // AggregateException.
                throw new System.TimeoutException(string.Format("Unable to get response in {0} ms", m_responseTimeout));
            }

            HttpResponseMessage response = taskSendAsync.Result;
            m_logger.Debug("Response received:\n{0}", response.ToString());

            // Any non-2xx status throws HttpRequestException before the content is returned.
            response.EnsureSuccessStatusCode();
            return response.Content;
        }

        /// <summary>
        /// Launch EC2ElasticGPUs_ManagerAgent service with an installation package path argument,
        /// then wait for the service to install the package by monitoring its status.
        /// When the service stops, check for file existence and try to read the exit code of the agent,
        /// returned by the Eg.Aim.Executor system process.
        /// </summary>
        /// <param name="action">The action to be executed by the agent, whose name will be passed as an argument too</param>
        /// <param name="args">The optional arguments to be passed to the action</param>
        /// <param name="waitForExit">If true, block until the service exit, otherwise return immediatly</param>
        /// <returns>The agent exit code, or 0 if waitForExit is false</returns>
        /// <exception cref="InvalidOperationException">Thrown when the Manager Agent service is not stopped and cannot be launched</exception>
        /// <exception cref="Exception">Thrown when the agent service killed itself for an unknown reason, or if it failed to write its exit code on disk</exception>
        int RunSystemExecutorAction(AgentAction action, string[] args, bool waitForExit)
        {
            // The using declaration disposes the controller when the method returns, on every
            // path.
            using var service = new ServiceController(Configuration.ExecutorServiceName);
            // The executor runs one action per start, so it has to be fully stopped before it can
            // take a new one.
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException(string.Format("Unable to launch service {0} since it is not stopped", Configuration.ExecutorServiceName));
            }

            // The executor receives the action name first and then the action's own arguments in
            // order.
            List<string> svcArgs = new List<string>(3);
            svcArgs.Add(action.ToString());
            if (args != null)
            {
                foreach(string arg in args)
                {
                    svcArgs.Add(arg);
                }
            }
            // Only starts the service; the result comes back later through the service stopping
            // and the exit code file.
            service.Start(svcArgs.ToArray());

            int exitCode;
            if (waitForExit)
            {
                // Polls once a second and refreshes the status each time, because
                // ServiceController caches it.
                do
                {
                    Thread.Sleep(1000);
                    service.Refresh();
                } while (service.Status != ServiceControllerStatus.Stopped);

                try
                {
                    // The file is expected to hold only the decimal exit code.
                    exitCode = Convert.ToInt32(File.ReadAllText(action.ExitCodeFile));
                }
                catch (Exception e)
                {
                    // A missing file or unparseable text becomes a plain Exception, which callers
                    // handle as a failed action.
                    throw new Exception(string.Format("Unable to read exit code written by Manager Agent service: {0}", e.Message));
                }
            }
            else
            {
                // Without waiting, the outcome is unknown and success is reported.
                return ERROR.ERROR_SUCCESS;
            }
            return exitCode;
        }

        /// <summary>
        /// Deletion failures are logged as warnings and not thrown, and a file that is already gone
        /// isn't an error for File.Delete.
        /// </summary>
        void RemoveFile(string filename)
        {
            try
            {
                File.Delete(filename);
            }
            catch (Exception e)
            {
                m_logger.Warn("Unable to remove file {0}: {1}", filename, e.Message);
            }
        }

        /// <summary>
        /// Deletes only the files directly in the folder, not its subfolders.
        /// </summary>
        void CleanupDirectory(string directory)
        {
            // The listing itself isn't guarded, so a missing directory throws to the caller.
            foreach(string f in Directory.GetFiles(directory))
            {
                RemoveFile(f);
            }
        }

        /// <summary>
        /// Shares the service stop path so that console mode releases the same resources.
        /// </summary>
        void CtrlCHandler(object sender, ConsoleCancelEventArgs args) => OnStop();

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here, and the HTTP clients and timer are
            // released in OnStop.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "EC2ElasticGPUs_Manager";
        }

        #endregion
    }
}
