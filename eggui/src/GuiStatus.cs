/*
 * Coarse states that ProcessIcon maps EGStatus onto to choose its tray icon and tooltip.
 */
namespace eg.gui
{
    enum GuiStatus
    {
        HEALTHY,
        UPDATING,
        WARNING,
        CONNECTIVITY_ERROR,
        OUTOFSERVICE,
    }
}
