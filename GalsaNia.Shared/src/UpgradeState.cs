/*
 * Serializable lifecycle of an upgrade: it is discovered and approved, downloads its client and
 * server parts, installs on the server, is published to clients that then install, and ends
 * complete, in an error state, or removed.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    /// <summary>
    /// Shares the GalsaNia.2.0 contract namespace with ClientUpgradeState and InstallStatus.
    /// </summary>
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public enum UpgradeState
    {
        /// <summary>
        /// Values go over the wire by member name, so renaming a member breaks deserialization on
        /// the other end.
        /// </summary>
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Discovered = 1,
        [EnumMember]
        ApprovedForDownload = 2,
        [EnumMember]
        DownloadingClient = 3,
        [EnumMember]
        DownloadingServer = 4,
        [EnumMember]
        ServerDownloadError = 5,
        [EnumMember]
        ClientDownloadError = 6,
        [EnumMember]
        DownloadedSuccess = 7,
        [EnumMember]
        HaveServerInstaller = 8,
        [EnumMember]
        HaveClientInstaller = 9,
        [EnumMember]
        ReadyForServerInstall = 10,
        [EnumMember]
        ServerInstalling = 11,
        [EnumMember]
        ServerInstallCancelled = 12,
        [EnumMember]
        ServerInstallComplete = 13,
        [EnumMember]
        ServerInstallError = 14,
        [EnumMember]
        ReadyForPublish = 15,
        [EnumMember]
        PublishRequested = 16,
        [EnumMember]
        PublishErrorNoAdminCredentials = 17,
        [EnumMember]
        Published = 18,
        [EnumMember]
        ClientsInstalling = 19,
        [EnumMember]
        ClientsInstalledErrors = 20,
        [EnumMember]
        ClientsInstalledSuccess = 21,
        [EnumMember]
        Complete = 22,
        /// <summary>
        /// The Removed states that follow record the stage an upgrade had reached when it was
        /// removed, e.g. RemovedPublished versus RemovedDiscovered.
        /// </summary>
        [EnumMember]
        Removed = 23,
        [EnumMember]
        RemovedFailedServerInstall = 24,
        [EnumMember]
        FailedClientInstallerAuthentication = 25,
        [EnumMember]
        InvalidClientDownload = 26,
        [EnumMember]
        ClientPublishRevoked = 27,
        [EnumMember]
        RemovedDiscovered = 28,
        [EnumMember]
        RemovedDownloadError = 29,
        [EnumMember]
        RemovedPublished = 30,
        [EnumMember]
        RemovedReadyToInstallServer = 31,
        [EnumMember]
        RemovedReadyToPublish = 32,
    }
}
