/*
 * Serializable enum marking the client side, the server side, or an unknown side.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    public enum ClientServer
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Client = 1,
        [EnumMember]
        Server = 2
    }
}
