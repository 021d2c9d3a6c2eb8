/*
 * Serializable states of a client's upgrade, running from downloading through installing to
 * success, a reboot, or one of several failure states.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    /// <summary>
    /// The explicit contract namespace is part of the serialized name, so both ends must use the
    /// same value.
    /// </summary>
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public enum ClientUpgradeState
    {
        /// <summary>
        /// Zero is the value an unset field of this type holds.
        /// </summary>
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Downloading = 1,
        [EnumMember]
        DownloadComplete = 2,
        [EnumMember]
        DownloadErrorRetry = 3,
        [EnumMember]
        DownloadErrorRetryLimitReached = 4,
        [EnumMember]
        UpgradeFailedUnknownProduct = 5,
        [EnumMember]
        InstallAbortedInsufficientCredentials = 6,
        [EnumMember]
        Installing = 7,
        [EnumMember]
        InstallCanceled = 8,
        [EnumMember]
        InstallFailed = 9,
        [EnumMember]
        UpgradeSuccess = 10,
        [EnumMember]
        SystemRebooting = 11,
        [EnumMember]
        Error = 12,
    }
}
