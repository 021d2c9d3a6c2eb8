namespace GalsaNia.Shared
{
    using System.Net.NetworkInformation;
    using System.Runtime.Serialization;

    /// <summary>
    /// Information about a product installed on a machine.
    /// </summary>
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public class InstalledProduct : Product
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is running.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsRunning
        {
            get;
            set;
        }

    }
}
