/*
 * Serializable enum of the stages of a download job, from queued through connecting and
 * transferring to transferred, acknowledged, cancelled, or an error.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    public enum DownloadJobState
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Queued = 1,
        [EnumMember]
        Connecting = 2,
        [EnumMember]
        Transferring = 3,
        [EnumMember]
        Suspended = 4,
        [EnumMember]
        Error = 5,
        [EnumMember]
        TransientError = 6,
        [EnumMember]
        Transferred = 7,
        [EnumMember]
        Acknowledged = 8,
        [EnumMember]
        Cancelled = 9
    }
}
