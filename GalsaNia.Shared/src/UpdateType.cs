/*
 * Flag set of update kinds, hotfix, update and install, as distinct bits; zero means Unknown.
 */
using System;
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    [Flags]
    public enum UpdateType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Hotfix = 1,
        [EnumMember]
        Update = 2,
        [EnumMember]
        Install = 4
    }
}
