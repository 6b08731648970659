/*
 * Declares the internal status values returned by the inquirer, the process exit codes, and the
 * three categories that the CLI output groups statuses into.
 */
namespace eg.cli
{
    enum EGStatus
    {
        OK = 0,
        UPDATING,
        NEEDS_REBOOT,
        LOADING_DRIVER,
        CONNECTING_EGPU,
        ERROR_UPDATE_RETRY,
        ERROR_UPDATE,
        ERROR_LOAD_DRIVER,
        ERROR_EGPU_CONNECTIVITY,
        ERROR_GA_HEALTH,
        UNKNOWN
    };

    public enum CliExitCode
    {
        EG_OK = 0,
        EG_ERROR = 1,
        NO_EG_INSTANCE = 2
    }

    public enum OutputStatus
    {
        HEALTHY = 0,
        UPDATING,
        OUTOFSERVICE
    }

}
