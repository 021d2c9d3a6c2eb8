/*
 * Serializable install status in the GalsaNia.2.0 contract namespace; Ready is zero, so an unset
 * value reads as Ready, not Error.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public enum InstallStatus
    {
        [EnumMember]
        Ready = 0,       // Default State
        [EnumMember]
        Installing = 1,
        [EnumMember]
        Success = 2,
        [EnumMember]
        Error = 3,
        [EnumMember]
        Cancelled = 4
    }
}
