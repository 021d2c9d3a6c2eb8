namespace GalsaNia.Shared
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Information about a product and its version.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public class Product
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Product"/> class.
        /// </summary>
        public Product()
        {
            this.ProductId = string.Empty;
            this.ProductVersion = string.Empty;
            this.FriendlyName = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Product"/> class.
        /// </summary>
        /// <param name="productId">Product id.</param>
        /// <param name="version">Product version.</param>
        /// <param name="friendlyName">Friendly name.</param>
        public Product(string productId, string version, string friendlyName)
        {
            this.ProductId = productId;
            this.ProductVersion = version;
            this.FriendlyName = friendlyName;
        }

        /// <summary>
        /// Gets or sets the product id.
        /// </summary>
        /// <value>The product id.</value>
        [DataMember]
        public string ProductId
        {
            get
            {
                return this.productId;
            }

            set
            {
                this.productId = value == null ? string.Empty : value.ToLower();
            }
        }

        /// <summary>
        /// Gets or sets the product friendly name.
        /// </summary>
        /// <value>The name of the friendly.</value>
        [DataMember]
        public string FriendlyName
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

        private string productId;

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            string result;

            if (string.IsNullOrEmpty(this.FriendlyName))
            {
                result = string.IsNullOrEmpty(this.ProductId) ? "Unknown Product" : this.ProductId;
            }
            else
            {
                result = this.FriendlyName;
            }

            return result;
        }

        /// <summary>
        /// Strings the short representation of this object.
        /// </summary>
        /// <returns>Returns a string with the ProductId followed by the product version in parentheses.</returns>
        public string ToShortString()
        {
            return this.ProductId + "(" + this.ProductVersion + ")";
        }
    }
}
