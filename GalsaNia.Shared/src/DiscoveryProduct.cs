/*
 * Data-contract record of one product's ids and its server, client and base version strings. All
 * members are plain settable strings with no defaults, so unset ones serialize as null.
 */
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public class DiscoveryProduct
    {
        [DataMember]
        public string ProductId { get; set; }

        [DataMember]
        public string RegistrationId { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string ServerVersion { get; set; }

        [DataMember]
        public string ClientVersion { get; set; }

        [DataMember]
        public string BaseVersion { get; set; }
    }
}
