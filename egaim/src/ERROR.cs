namespace eg.aim
{
    /// <summary>
    /// Windows system error codes that msiexec returns as its exit code.
    /// </summary>
    internal static class ERROR
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_INSTALL_ALREADY_RUNNING = 1618;
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
    }
}
