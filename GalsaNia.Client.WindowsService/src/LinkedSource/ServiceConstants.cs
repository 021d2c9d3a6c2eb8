/*
 * Holds the default port numbers, 8110 through 8114, and the name of a ready mutex.
 */
namespace GalsaNia.LinkedSource
{
    using System.Globalization;

    internal static class ServiceConstants
    {
        public const int DefaultClientManagementPort = 8110;

        public const int DefaultStreamingDownloadPort = 8111;

        public const int DefaultServerCallbackPort = 8112;

        public const int DefaultManagementConsoleServicePort = 8113;
        public const int DefaultManagementConsoleCallbackPort = 8114;

        public static string ServiceReadyMutexName
        {
            get
            {
                // The Global\ prefix puts the mutex in the machine-wide namespace, so processes in
                // any session see it, and the invariant culture keeps the name the same on every
                // machine.
                return string.Format(
                    CultureInfo.InvariantCulture, 
                    "Global\\__GalsaNia.Server.WindowsService.{0}_READY", 
                    "9.7");
            }
        }
    }
}
