/*
 * Serializable enum of Sim states: unknown, starting, restarting or running.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    public enum SimState
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Starting = 1,

        [EnumMember]
        Restarting = 2,

        [EnumMember]
        Running = 3,
    }
}
