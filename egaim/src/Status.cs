namespace eg.aim
{
    /// <summary>
    /// Define the possible global AIM status. Status is represented as a set of constant strings for forward compatibility purposes. The current status
    /// is defined by the first status from the list below that is true:
    /// * ERROR_EGPU_CONNECTIVITY: A certain amount of consecutive heartbeats not responding from GPUs
    /// * ERROR_GA_HEALTH: GAM heartbeat response reported an EG downtime
    /// * ERROR_UPDATE: A certain amount of retries for updating has been reached.
    /// * ERROR_UPDATE_RETRY: An error was encountered when updating GAM or GAD.
    /// * NEEDS_REBOOT: GAM, GAD, or a GPU has been updated and we need to restart to complete the process
    /// * UPDATING: An update in GAM or GAD is being performed
    /// * NEEDS_UPDATE: A newer GAD or GAM is available in S3
    /// * LOADING_DRIVER: The driver for GPU is being attached
    /// * CONNECTING_EGPU: A GPU has been assigned and we are iterating until we can connect to it
    /// * OK: A GPU has been assigned and we have successfully connected to it
    /// </summary>
    internal sealed class Status
    {
        private const string STATUS_OK = "OK";
        private const string STATUS_UPDATING = "UPDATING";
        private const string STATUS_LOADING_DRIVER = "LOADING_DRIVER";
        private const string STATUS_CONNECTING_EGPU = "CONNECTING_EGPU";
        private const string STATUS_NEEDS_REBOOT = "NEEDS_REBOOT";
        private const string STATUS_NEEDS_UPDATE = "NEEDS_UPDATE";
        private const string STATUS_ERROR_UPDATE_RETRY = "ERROR_UPDATE_RETRY";
        private const string STATUS_ERROR_UPDATE = "ERROR_UPDATE";
        private const string STATUS_ERROR_LOAD_DRIVER = "ERROR_LOAD_DRIVER";
        private const string STATUS_ERROR_EGPU_CONNECTIVITY = "ERROR_EGPU_CONNECTIVITY";
        private const string STATUS_ERROR_GA_HEALTH = "ERROR_GA_HEALTH";

        /// <summary>
        /// Gets the string version of this status
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Gets or sets the current AIM status
        /// </summary>
        public static Status Current { get; set; }

        private Status(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Instances are fixed singletons with a private constructor, so identity comparison is
        /// enough to tell statuses apart.
        /// </summary>
        public static readonly Status OK = new Status(STATUS_OK);
        public static readonly Status UPDATING = new Status(STATUS_UPDATING);
        public static readonly Status LOADING_DRIVER = new Status(STATUS_LOADING_DRIVER);
        public static readonly Status CONNECTING_EGPU = new Status(STATUS_CONNECTING_EGPU);
        public static readonly Status NEEDS_REBOOT = new Status(STATUS_NEEDS_REBOOT);
        public static readonly Status NEEDS_UPDATE = new Status(STATUS_NEEDS_UPDATE);
        public static readonly Status ERROR_UPDATE_RETRY = new Status(STATUS_ERROR_UPDATE_RETRY);
        public static readonly Status ERROR_UPDATE = new Status(STATUS_ERROR_UPDATE);
        /// <summary>
        /// ERROR_LOAD_DRIVER has no place in the priority list above, so its precedence is set only
        /// by whoever assigns Current.
        /// </summary>
        public static readonly Status ERROR_LOAD_DRIVER = new Status(STATUS_ERROR_LOAD_DRIVER);
        public static readonly Status ERROR_EGPU_CONNECTIVITY = new Status(STATUS_ERROR_EGPU_CONNECTIVITY);
        public static readonly Status ERROR_GA_HEALTH = new Status(STATUS_ERROR_GA_HEALTH);
    }
}
