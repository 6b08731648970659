/*
 * Used to wrap popup info for notifications
 * 
 * */


namespace eg.gui
{
    /// <summary>
    /// Kinds of popup notification; UNNEEDED means no popup is shown.
    /// </summary>
    enum NotificationStatus
    {
        REBOOT_NEEDED,
        UPDATE_FAILED_RETRY,
        UPDATE_FAILED,
        CONNECTIVITY_ERROR,
        UNNEEDED,
    }
}
