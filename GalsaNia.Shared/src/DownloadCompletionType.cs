/*
 * Serializable enum of how a download ended: transferred, failed with an error, cancelled, or
 * unknown.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    public enum DownloadCompletionType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Transferred = 1,
        [EnumMember]
        Error = 2,
        [EnumMember]
        Cancelled = 3
    }
}
