using System;
using System.Threading;
using System.Timers;

namespace eg.gui
{
    class GuiManager : IDisposable
    {
        // timer interval for queries to EGManager in ms
        private const int QUERY_INTERVAL_DEFAULT = 1000;

        // used when status is transient or updating
        private const int QUERY_INTERVAL_QUICK = 3000;

        // used when status is static
        private const int QUERY_INTERVAL_STEADY = 5000;

        // used when status is unknown
        private const int QUERY_INTERVAL_SLOW = 10000;

        // used when status is out of service
        private const int QUERY_INTERVAL_VERY_SLOW = 20000;

        private readonly ProcessIcon m_icon;
        private readonly InfoDialog m_infoDialog;
        private readonly NotificationDialog m_notificationDialog;
        private readonly EGInquirer m_inquirer;
        private readonly SynchronizationContext m_syncContext;
        private System.Timers.Timer m_timer;

        // assume that dialog shows unknown at first
        private EGStatus m_lastStatus = EGStatus.UNKNOWN;

        public GuiManager(EGInquirer inquirer)
        {
            m_inquirer = inquirer;
            m_notificationDialog = new NotificationDialog();

            // Attach to info dialog
            m_infoDialog = new InfoDialog(inquirer);
            m_icon = new ProcessIcon(m_infoDialog);

            // Captured on the constructing thread so timer callbacks, which run on pool threads,
            // can post UI work back to it; this must be built on the UI thread.
            m_syncContext = SynchronizationContext.Current;
            m_timer = new System.Timers.Timer();
            m_timer.Elapsed += new ElapsedEventHandler(this.OnTimedEvent);
            m_timer.Interval = QUERY_INTERVAL_DEFAULT;
            // One-shot timer re-armed after each poll, so a slow query never overlaps the next one
            // and a new interval applies from the next cycle.
            m_timer.AutoReset = false;
        }

        public void Start()
        {
            // display static information immediately
            m_infoDialog.SetInstanceInfo(m_inquirer.GetInstanceInfo());
            m_icon.Display();

            m_timer.Start(); // set up for first callback
        }

        /// <summary>
        /// Runs on a thread-pool thread: only the query and timer work happen here, all control
        /// updates go through the sync context.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                EGStatus status = this.m_inquirer.GetEGStatus();

                // Interval is picked from the fresh status before re-arming, e.g. CONNECTING_EGPU
                // gives 3000 ms, ERROR_GA_HEALTH 20000 ms.
                this.UpdateQueryInterval(status);

                // we only update the UI if there are changes
                if (status != this.m_lastStatus)
                {
                    this.m_syncContext.Post(
                        o => this.UpdateStatus(status), null);

                    this.m_syncContext.Post(
                        o => this.m_infoDialog.SetInstanceInfo(this.m_inquirer.GetInstanceInfo()),
                        null);

                    // Recorded before the posted updates run, so a failed UI update is not retried
                    // until the status changes again.
                    this.m_lastStatus = status;
                }
            }
            finally
            {
                // Re-armed even when the query throws, otherwise polling would stop for good after
                // one failure.
                this.m_timer.Start();
            }
        }

        /// <summary>
        /// Runs on the UI thread; a failure in one view skips the views after it.
        /// </summary>
        private void UpdateStatus(EGStatus egstatus)
        {
            try
            {
                this.m_icon.SetStatus(egstatus);
                this.m_infoDialog.SetStatus(egstatus);
                this.m_notificationDialog.SetStatus(egstatus);
            }
            // ignore status change failure
            catch
            {

            }
        }

        /// <summary>
        /// Anything not listed, including UNKNOWN, falls back to the 10000 ms interval.
        /// </summary>
        private void UpdateQueryInterval(EGStatus egstatus)
        {
            switch (egstatus)
            {
                case EGStatus.UPDATING:
                case EGStatus.LOADING_DRIVER:
                case EGStatus.CONNECTING_EGPU:
                    this.m_timer.Interval = QUERY_INTERVAL_QUICK;
                    break;
                case EGStatus.OK:
                case EGStatus.ERROR_UPDATE_RETRY:
                case EGStatus.ERROR_EGPU_CONNECTIVITY:
                    this.m_timer.Interval = QUERY_INTERVAL_STEADY;
                    break;
                case EGStatus.NEEDS_REBOOT:
                case EGStatus.ERROR_UPDATE:
                case EGStatus.ERROR_LOAD_DRIVER:
                case EGStatus.ERROR_GA_HEALTH:
                    this.m_timer.Interval = QUERY_INTERVAL_VERY_SLOW;
                    break;
                default:
                    this.m_timer.Interval = QUERY_INTERVAL_SLOW;
                    break;
            }
        }

        /// <summary>
        /// Stops polling for good: a callback still running cannot re-arm the disposed timer. The
        /// icon and dialogs are not released here.
        /// </summary>
        public void Dispose()
        {
            if (this.m_timer != null)
            {
                this.m_timer.Stop();
                this.m_timer.Dispose();
            }
        }
    }
}
