namespace GalsaNia.Shared
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Simple object to hold an information about a client.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ClientInfoWithIpAddress : ClientInfo
    {
        /// <summary>
        /// Gets or sets the client IP address.
        /// </summary>
        /// <value>The IP address.</value>
        [DataMember(IsRequired = false)]
        public string IpAddress
        {
            get;
            set;
        }
    }
}
