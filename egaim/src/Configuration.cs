using System;
using System.IO;
using System.Linq;
using System.Configuration;
using System.ComponentModel;
using Microsoft.Win32;

namespace eg.aim
{
    /// <summary>
    /// Encodes the configuration options available in {appname}.exe.config
    /// </summary>
    internal static class Configuration
    {
        private const string CONF_HEARTBEAT_INTERVAL = "heartbeatInterval";
        private const string CONF_RESPONSE_TIMEOUT = "responseTimeout";
        private const string CONF_USE_IMDS_ONLY = "useIMDSOnly";

        private const string CONF_GAS_HOST = "gasHost";
        private const string CONF_IMDS_HOST = "imdsHost";
        private const string CONF_IMDS_METADATA_URL = "imdsMetadataUrl";
        private const string CONF_IMDS_ATTACHMENTS_URL = "imdsAttachmentsUrl";

        private const string CONF_GAM_HOST = "gamHost";
        private const string CONF_GAM_VERSIONS_URL = "gamVersionsUrl";
        private const string CONF_GAM_HEARTBEAT_URL = "gamHeartbeatUrl";

        private const string CONF_NETWORK_RETRY_TIMEOUT = "networkRetryTimeout";
        private const string CONF_NETWORK_MAX_RETRIES = "networkMaxRetries";

        private const string CONF_INSTALL_RETRY_TIMEOUT = "installRetryTimeout";
        private const string CONF_INSTALL_MAX_RETRIES = "installMaxRetries";

        /// <summary>
        /// The time values are milliseconds; a heartbeat of 30000 is thirty seconds.
        /// </summary>
        private const int DEFAULT_HEARTBEAT_INTERVAL = 30000;
        private const int DEFAULT_RESPONSE_TIMEOUT = 5000;
        private const bool DEFAULT_SKIP_UPDATE = false;

        private const bool DEFAULT_USE_IMDS_ONLY = true;

        private const string DEFAULT_IMDS_HOST = "169.254.169.254";
        private const string DEFAULT_IMDS_METADATA_URL = "/latest/meta-data";
        private const string DEFAULT_IMDS_ATTACHMENTS_URL = "/latest/meta-data/elastic-gpus/associations";

        private const string DEFAULT_GAM_HOST = "gam:8080";
        private const string DEFAULT_GAM_VERSIONS_URL = "/gam/rest/versions";
        private const string DEFAULT_GAM_HEARTBEAT_URL = "/gam/rest/heartbeat";

        private const int DEFAULT_NETWORK_RETRY_TIMEOUT = 30000;
        private const int DEFAULT_NETWORK_MAX_RETRIES = 10;

        private const int DEFAULT_INSTALL_RETRY_TIMEOUT = 30000;
        private const int DEFAULT_INSTALL_MAX_RETRIES = 5;

        private const int MINIMUM_HEARTBEAT_INTERVAL = 500;
        /// <summary>
        /// A minimum of -1 accepts -1 as a configured value, the value HttpWebRequest treats as an
        /// infinite timeout.
        /// </summary>
        private const int MINIMUM_RESPONSE_TIMEOUT = -1;

        private const string EG_REGISTRY_SUBKEY = @"SOFTWARE\Amazon\EC2ElasticGPUs";
        private const string AIM_AGENT_SERVICE_NAME = "EC2ElasticGPUs_ManagerAgent";

        private const string ENDPOINT_LISTENER_HOST = "127.0.0.1";
        private const int ENDPOINT_LISTENER_PORT = 2017;

        private const string DOWNLOAD_DIR = "download";

        /// <summary>
        /// Unused: the settings are read from app config and the registry instead.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue,
            System.Text.StringBuilder value, int size, string fileName);

        /// <summary>
        /// The number of milliseconds to wait between heartbeats
        /// </summary>
        public static int HeartbeatInterval
        {
            get
            {
                // Values below 500 ms fall back to the 30000 default instead of being clamped; for
                // example, 200 gives 30000.
                return GetIntValue(CONF_HEARTBEAT_INTERVAL, DEFAULT_HEARTBEAT_INTERVAL, MINIMUM_HEARTBEAT_INTERVAL);
            }
        }

        /// <summary>
        /// The number of milliseconds to wait for a response to the heartbeat before marking the attachment as unhealthy.
        /// </summary>
        public static int ResponseTimeout
        {
            get
            {
                return GetIntValue(CONF_RESPONSE_TIMEOUT, DEFAULT_RESPONSE_TIMEOUT, MINIMUM_RESPONSE_TIMEOUT);
            }
        }

        /// <summary>
        /// Whether to use IMDS as the source for data on the Elastic GPU Accelerator. If set to false, AIM will use the
        /// GAS defined in the config to retrieve downtime information, for the rare occasion where IMDS is unavailable
        /// </summary>
        public static bool UseIMDSOnly
        {
            get
            {
                return GetValue<bool>(CONF_USE_IMDS_ONLY, DEFAULT_USE_IMDS_ONLY);
            }
        }

        /// <summary>
        /// The host of GAS
        /// </summary>
        public static string GASHost
        {
            get
            {
                // There is no default, so callers receive null when gasHost is not configured.
                return GetValue<string>(CONF_GAS_HOST, null);
            }
        }

        /// <summary>
        /// The host of IMDS
        /// </summary>
        public static string IMDSHost
        {
            get
            {
                return GetValue<string>(CONF_IMDS_HOST, DEFAULT_IMDS_HOST);
            }
        }

        /// <summary>
        /// The metadata URL prefix for IMDS. This URL should correspond to the metadata endpoint in IMDS, and
        /// should be the URL which returns a list of all subkeys in the EG metadata.
        /// </summary>
        public static string IMDSMetadataUrl
        {
            get
            {
                return GetValue<string>(CONF_IMDS_METADATA_URL, DEFAULT_IMDS_METADATA_URL);
            }
        }

        /// <summary>
        /// The EG attachments URL for IMDS. This URL should correspond to the location in IMDS containing
        /// attachment details.
        /// </summary>
        public static string IMDSAttachmentsUrl
        {
            get
            {
                return GetValue<string>(CONF_IMDS_ATTACHMENTS_URL, DEFAULT_IMDS_ATTACHMENTS_URL);
            }
        }

        /// <summary>
        /// The host of GAM
        /// </summary>
        public static string GAMHost
        {
            get
            {
                return GetValue<string>(CONF_GAM_HOST, DEFAULT_GAM_HOST);
            }
        }

        /// <summary>
        /// The url of GAM's versions endpoint
        /// </summary>
        public static string GAMVersionsUrl
        {
            get
            {
                return GetValue<string>(CONF_GAM_VERSIONS_URL, DEFAULT_GAM_VERSIONS_URL);
            }
        }

        /// <summary>
        /// The url of GAM's heartbeat endpoint
        /// </summary>
        public static string GAMHeartbeatUrl
        {
            get
            {
                return GetValue<string>(CONF_GAM_HEARTBEAT_URL, DEFAULT_GAM_HEARTBEAT_URL);
            }
        }

        /// <summary>
        /// The timeout to wait after a failed HTTP request before retrying.
        /// </summary>
        public static int NetworkRetryTimeout
        {
            get
            {
                // Unlike the heartbeat settings, these are not range-checked, so zero or negative
                // values are passed through as configured.
                return GetValue<int>(CONF_NETWORK_RETRY_TIMEOUT, DEFAULT_NETWORK_RETRY_TIMEOUT);
            }
        }

        /// <summary>
        /// The number of attempts for a network operation to be retried. After this amount of attempts, the operation will be failed.
        /// </summary>
        public static int NetworkMaxRetries
        {
            get
            {
                return GetValue<int>(CONF_NETWORK_MAX_RETRIES, DEFAULT_NETWORK_MAX_RETRIES);
            }
        }

        /// <summary>
        /// The timeout for a call to msiexec to wait before retry.
        /// MSI can only have one instance at the time, and must be retried a few times before failing definitively.
        /// </summary>
        public static int InstallRetryTimeout
        {
            get
            {
                return GetValue<int>(CONF_INSTALL_RETRY_TIMEOUT, DEFAULT_INSTALL_RETRY_TIMEOUT);
            }
        }

        /// <summary>
        /// The number attapts for an installation operation to be retried. After this amount of attemps, the operation will be failed.
        /// </summary>
        public static int InstallMaxRetries
        {
            get
            {
                return GetValue<int>(CONF_INSTALL_MAX_RETRIES, DEFAULT_INSTALL_MAX_RETRIES);
            }
        }

        /// <summary>
        /// The service name of the AIM executor.
        /// </summary>
        public static string ExecutorServiceName
        {
            get
            {
                return AIM_AGENT_SERVICE_NAME;
            }
        }

        /// <summary>
        /// The endpoint listener host.
        /// </summary>
        public static string EndpointListenerHost
        {
            get
            {
                return ENDPOINT_LISTENER_HOST;
            }
        }

        /// <summary>
        /// The endpoint listener port.
        /// </summary>
        public static int EndpointListenerPort
        {
            get
            {
                return ENDPOINT_LISTENER_PORT;
            }
        }

        /// <summary>
        /// The path where to download installers.
        /// </summary>
        public static string DownloadPath
        {
            get
            {
                // Resolved against the executable's directory rather than the working directory,
                // which for a service is usually the system folder.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DOWNLOAD_DIR);
            }
        }

        /// <summary>
        /// Gets the version of an EG component installed in this instance.
        /// </summary>
        public static string GetComponentVersion(Component component)
        {
            // Returns null when the component key or its Version value is missing, or when the
            // value is not a string.
            return GetRegistryValue(String.Format(@"{0}\{1}", EG_REGISTRY_SUBKEY, component.Id), "Version");
        }

        /// <summary>
        /// Return the integer value of the configuration parameter with the given name, or the default value if 
        /// the configuration parameter does not exist or is empty. 
        /// If the value in app.config is lower than the minimumValue, the defaultValue will be used.
        /// </summary>
        /// <param name="paramName">The name of the parameter to look up in app.config</param>
        /// <param name="defaultValue">The default value to return in the case that this parameter is not configured.</param>
        /// <param name="minimumValue">The minimum number that this method returns.</param>
        /// <returns>The parsed integer value from configuration if it is defined and not lower than minimumValue, or the defaultValue if not.</returns>
        private static int GetIntValue(string paramName, int defaultValue, int minimumValue)
        {
            // An unparsable value also falls back to the default through GetValue.
            int val = GetValue<int>(paramName, defaultValue);

            // Return the default value if the value is undefined or below the minimum value
            return val >= minimumValue ? val : defaultValue;
        }

        /// <summary>
        /// Retrieve a configuration value from the AIM App.config file.
        /// Example: The "foo" value from "foo=bar" would be retrieved with GetValue<string>("foo", "default"). The foo = bar pair is expected to be inside the <appSettings> tag
        /// of App.config
        /// </summary>
        /// <typeparam name="T">The type of the value to retrieve from App.config</typeparam>
        /// <param name="paramName">The name of the configuration parameter to retrieve.</param>
        /// <param name="defaultValue">The value to return if configuration parameter cannot be found.</param>
        /// <returns>A parameter from App.config in the desired type, or defaultValue if the parameter cannot be found</returns>
        private static T GetValue<T>(string paramName, object defaultValue)
        {
            try
            {
                string rawValue = ConfigurationManager.AppSettings[paramName];
                if (string.IsNullOrWhiteSpace(rawValue))
                {
                    // The default is boxed as object, so it must match T exactly, or this cast
                    // throws and the catch returns the same failing cast.
                    return (T)defaultValue;
                }

                // Note: If the configured parameter cannot be converted, this method will return the default.
                // Note: We use InvariantCulture to ensure no matter what the culture is related to machine/thread running AIM, we always get the same values.
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
                // The invariant culture means numbers and booleans parse the same way whatever the
                // machine's culture; for example, "30000" always gives 30000.
                return (T)converter.ConvertFromInvariantString(rawValue);
            }
            catch (Exception)
            {
                return (T)defaultValue;
            }
        }

        private static string GetRegistryValue(string subkeyName, string keyName)
        {
            try
            {
                using (RegistryKey baseMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // The 64-bit view is tried first, then the 32-bit view, so a key written by
                    // either a 32-bit or a 64-bit installer is found.
                    RegistryKey subkey = baseMachineKey.OpenSubKey(subkeyName);
                    if (subkey == null)
                    {
                        using (RegistryKey wowKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            subkey = wowKey.OpenSubKey(subkeyName);
                        }
                    }
                    // A key missing from both views leaves subkey null; the exception here is
                    // caught and null is returned.
                    string value = (string)subkey.GetValue(keyName);
                    subkey.Close();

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
