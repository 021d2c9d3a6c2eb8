/*
 * Serializable client upgrade event kind; besides Unknown, only retrying a client install exists.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    public enum ClientUpgradeEventType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        RetryClientInstall = 1
    }
}
