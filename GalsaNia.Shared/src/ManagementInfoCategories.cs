/*
 * Flag set of management information categories; each is a distinct bit, so categories combine
 * with bitwise OR.
 */
using System;
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    [Flags]
    public enum ManagementInfoCategories
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Clients = 1,
        [EnumMember]
        Upgrades = 2,
        [EnumMember]
        History = 4,
        [EnumMember]
        Settings = 8,
        [EnumMember]
        Products = 16,
        /// <summary>
        /// All sets the low sixteen bits, covering the five defined flags with spare bits also set.
        /// </summary>
        [EnumMember]
        All = 0xFFFF
    }
}
