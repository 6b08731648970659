/*
 * Maps each agent status both to the CLI exit code and to a coarser output status.
 */
namespace eg.cli
{
    static class EGStatus__Extension
    {
        /// <summary>
        /// Only OK counts as success; every other value, including any unlisted one through
        /// default, gives the error exit code.
        /// </summary>
        public static CliExitCode AsCliExitCode(this EGStatus status)
        {
            switch (status)
            {
                case EGStatus.OK:
                    return CliExitCode.EG_OK;
                case EGStatus.UPDATING:
                case EGStatus.LOADING_DRIVER:
                case EGStatus.CONNECTING_EGPU:
                case EGStatus.NEEDS_REBOOT:
                case EGStatus.ERROR_UPDATE_RETRY:
                case EGStatus.ERROR_LOAD_DRIVER:
                case EGStatus.ERROR_EGPU_CONNECTIVITY:
                case EGStatus.ERROR_GA_HEALTH:
                case EGStatus.UNKNOWN:
                default:
                    return CliExitCode.EG_ERROR;
            }
        }
        /// <summary>
        /// OK is healthy and the three in-progress states are updating. Reboot, error and unknown
        /// states, plus any unlisted value, are out of service.
        /// </summary>
        public static OutputStatus AsOutputStatus(this EGStatus status)
        {
            switch (status)
            {
                case EGStatus.OK:
                    return OutputStatus.HEALTHY;
                case EGStatus.UPDATING:
                case EGStatus.LOADING_DRIVER:
                case EGStatus.CONNECTING_EGPU:
                    return OutputStatus.UPDATING;
                case EGStatus.NEEDS_REBOOT:
                case EGStatus.ERROR_UPDATE_RETRY:
                case EGStatus.ERROR_LOAD_DRIVER:
                case EGStatus.ERROR_EGPU_CONNECTIVITY:
                case EGStatus.ERROR_GA_HEALTH:
                case EGStatus.UNKNOWN:
                default:
                    return OutputStatus.OUTOFSERVICE;
            }
        }
    }
}
