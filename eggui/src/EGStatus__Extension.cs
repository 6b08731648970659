/*
 * Translates each back-end status into the GUI's two indicators: the status icon and the
 * notification bubble. Each translation is a single switch with a default branch, so a status with
 * no case falls to OUTOFSERVICE for the icon and UNNEEDED for the bubble. For example,
 * ERROR_UPDATE has no icon case, so it shows as out of service while still raising UPDATE_FAILED
 * as a bubble.
 */
namespace eg.gui
{
    internal static class EGStatus__Extension
    {
        /// <summary>
        /// Translate a egpu status into a GUI status indicator icon
        /// </summary>
        public static GuiStatus AsGuiStatus(this EGStatus status)
        {
            switch (status)
            {
                case EGStatus.OK:
                    return GuiStatus.HEALTHY;
                case EGStatus.UPDATING:
                // The three in-progress states share one icon and have no bubble of their own.
                case EGStatus.LOADING_DRIVER:
                case EGStatus.CONNECTING_EGPU:
                    return GuiStatus.UPDATING;
                // Both statuses get the same warning icon but different bubbles, so a reboot and a
                // retryable update failure are told apart only in the notification.
                case EGStatus.NEEDS_REBOOT:
                case EGStatus.ERROR_UPDATE_RETRY:
                    return GuiStatus.WARNING;
                case EGStatus.ERROR_EGPU_CONNECTIVITY:
                    return GuiStatus.CONNECTIVITY_ERROR;
                case EGStatus.UNKNOWN:
                default:
                    return GuiStatus.OUTOFSERVICE;
            }
        }
        
        /// <summary>
        /// Translate a egpu status into notification bubble to display in the GUI
        /// </summary>
        public static NotificationStatus AsNotificationStatus(this EGStatus status) 
        {
            switch (status)
            {
                case EGStatus.NEEDS_REBOOT:
                    return NotificationStatus.REBOOT_NEEDED;
                case EGStatus.ERROR_UPDATE_RETRY:
                    return  NotificationStatus.UPDATE_FAILED_RETRY;
                case EGStatus.ERROR_UPDATE:
                    return  NotificationStatus.UPDATE_FAILED;
                case EGStatus.ERROR_EGPU_CONNECTIVITY:
                    return NotificationStatus.CONNECTIVITY_ERROR;
                // OK and UNKNOWN are listed only for clarity, since the default already returns
                // UNNEEDED for them.
                case EGStatus.OK: 
                case EGStatus.UNKNOWN:
                default:                
                    return NotificationStatus.UNNEEDED;
            }
        }
        
    }
}
