namespace GalsaNia.LinkedSource
{
    #region Usings

    using System.Globalization;

    #endregion

    internal static class ServiceConstants
    {
        #region Constants and Fields

        /// <summary>
        /// The default port number for the Client Management Service.
        /// </summary>
        public const int DefaultClientManagementPort = 8110;

        /// <summary>
        /// The default port number for the Client Streaming Download Service; can be overridden in App.config.
        /// </summary>
        public const int DefaultStreamingDownloadPort = 8111;

        /// <summary>
        /// The default port number for the Server Callback Service.
        /// </summary>
        public const int DefaultServerCallbackPort = 8112;

        /// <summary>
        /// The default port number for the ManagementConsoleService.
        /// </summary>
        public const int DefaultManagementConsoleServicePort = 8113;

        /// <summary>
        /// The default port number for the ManagementConsoleCallbackService.
        /// </summary>
        public const int DefaultManagementConsoleCallbackPort = 8114;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the ServiceReadyMutexName.
        /// </summary>
        public static string ServiceReadyMutexName
        {
            get
            {
                return string.Format(
                    CultureInfo.InvariantCulture, 
                    @"Global\__GalsaNia.Server.WindowsService.{0}_READY", 
                    "9.7");
            }
        }

        #endregion
    }
}
