/*
 * Flag set of administrative events: upgrade available, download complete, install success and
 * install error, each a separate bit.
 */
using System;
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [Flags]
    [DataContract]
    public enum SimAdministrativeEvent
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        UpgradeAvailable = 1,
        [EnumMember]
        DownloadComplete = 2,
        [EnumMember]
        InstallSuccess = 4,
        [EnumMember]
        InstallError = 8
    }
}
