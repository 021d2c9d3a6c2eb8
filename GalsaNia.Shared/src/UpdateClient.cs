namespace GalsaNia.Shared
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Simple object to hold an information about a client.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public class UpdateClient
    {
        /// <summary>
        /// Gets or sets the name of the machine.
        /// </summary>
        /// <value>The name of the machine.</value>
        [DataMember]
        public string MachineName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the current client status.
        /// </summary>
        /// <value>The status.</value>
        [DataMember]
        public ClientUpgradeState Status
        {
            get;
            set;
        }
    }
}
