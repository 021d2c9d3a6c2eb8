/*
 * Data-contract enum naming an action for a client: unknown, restart or close.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    public enum ClientActionType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Restart = 1,
        [EnumMember]
        Close = 2,
    }
}
