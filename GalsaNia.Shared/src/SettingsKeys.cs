/*
 * Settings key names kept as string constants whose values match their member names, so every
 * caller uses one spelling per key. Being const, the values are compiled into calling code, so
 * changing one means rebuilding whatever uses it.
 */
namespace GalsaNia.Shared
{
    public static class SettingsKeys
    {
        public const string AdminDomain = "AdminDomain";
        public const string AdminUserName = "AdminUserName";
        public const string AdminPassword = "AdminPassword";
        public const string AutoDownloads = "AutoDownloads";
        public const string DiscoveryInterval = "DiscoveryInterval";
        public const string MostRecentCheck = "MostRecentCheck";
        public const string CheckFoundUpdate = "CheckFoundUpdate";
        public const string CheckNoUpdate = "CheckNoUpdate";
        public const string SimServerUpdating = "SimServerUpdating";
        public const string SimServerUpdatedVersion = "SimServerUpdatedVersion";
        public const string SimServerUpdateId = "SimServerUpdateId";
        /// <summary>
        /// Inside this class the simple name LoggingLevel refers to this constant, not to the
        /// LoggingLevel enum of the same namespace.
        /// </summary>
        public const string LoggingLevel = "LoggingLevel";
        public const string ClientDownloadRetryLimit = "ClientDownloadRetryLimit";
        public const string ClientDownloadRetryInterval = "ClientDownloadRetryInterval";
        public const string ClientManagementPort = "ClientManagementPort";
        public const string MaxClientDownloadConnections = "MaxClientDownloadConnections";
        public const string PluginRetryInterval = "PluginRetryInterval";
        public const string QueryTestSimPackages = "QueryTestSimPackages";
        public const string EnableAddRemoveButtons = "EnableAddRemoveButtons";
    }
}
