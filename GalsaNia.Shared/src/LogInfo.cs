namespace GalsaNia.Shared
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Object used for passing log information from the Client to the Server.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public class LogInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogInfo"/> class.
        /// </summary>
        public LogInfo()
        {
            this.MachineName = string.Empty;

            this.ProductName = string.Empty;

            this.ProductVersion = string.Empty;

            this.State = ClientUpgradeState.Unknown;

            this.Description = string.Empty;

            this.UpgradeId = Guid.Empty;

            this.TimeStamp = DateTime.MinValue;
        }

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
        /// Gets or sets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        [DataMember]
        public string ProductName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the product version.
        /// </summary>
        /// <value>The product version.</value>
        [DataMember]
        public string ProductVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>The state.</value>
        [DataMember]
        public ClientUpgradeState State
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        [DataMember]
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the upgrade id.
        /// </summary>
        /// <value>The upgrade id.</value>
        [DataMember]
        public Guid UpgradeId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        /// <value>The time stamp.</value>
        [DataMember]
        public DateTime TimeStamp
        {
            get;
            set;
        }
    }
}
