namespace GalsaNia.Shared
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a product with registration information.
    /// </summary>
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public class RegisteredProduct : Product
    {
        /// <summary>
        /// Gets or sets the registration id.
        /// </summary>
        /// <value>The registration id.</value>
        [DataMember]
        public string RegistrationId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the customer id.
        /// </summary>
        /// <value>The customer id.</value>
        [DataMember]
        public string CustomerId
        {
            get;
            set;
        }
    }
}
