/*
 * Status values polled from EGInquirer; GuiManager starts at UNKNOWN and sets its polling speed
 * from them.
 */
namespace eg.gui
{
    enum EGStatus
    {
        OK,
        UPDATING,
        NEEDS_REBOOT,
        LOADING_DRIVER,
        CONNECTING_EGPU,
        ERROR_UPDATE_RETRY,
        ERROR_UPDATE,
        ERROR_LOAD_DRIVER,
        ERROR_EGPU_CONNECTIVITY,
        ERROR_GA_HEALTH,
        UNKNOWN,
    }
}
