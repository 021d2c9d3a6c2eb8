/*
 * Flag set of urgency levels; distinct bits let one value carry several levels, and zero is None.
 */
using System;
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [Flags]
    [DataContract]
    public enum UpdateUrgency
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Low = 1,
        [EnumMember]
        Normal = 2,
        [EnumMember]
        Critical = 4,
        [EnumMember]
        Compliance = 8
    }
}
