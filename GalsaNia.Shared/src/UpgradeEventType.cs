/*
 * Serializable enum of upgrade events: requests to add, remove, check, install, publish, close,
 * cancel, retry or restore, plus notices of added, removed, download and status.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    public enum UpgradeEventType
    {
        /// <summary>
        /// The data contract serializer writes member names, so renaming a member breaks exchange
        /// with the other end.
        /// </summary>
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        AddRequest = 1,
        [EnumMember]
        Added = 2,
        [EnumMember]
        Download = 3,
        [EnumMember]
        RemoveRequest = 4,
        [EnumMember]
        Removed = 5,
        [EnumMember]
        Status = 6,
        [EnumMember]
        CheckRequest = 7,
        [EnumMember]
        ServerInstallRequest = 8,
        [EnumMember]
        ClientPublishRequest = 9,
        [EnumMember]
        RevokeClientPublish = 10,
        [EnumMember]
        ClientCloseProductRequest = 11,
        [EnumMember]
        CancelDownload = 12,
        [EnumMember]
        RetryDownload = 13,
        [EnumMember]
        Restore = 14
    }
}
