namespace GalsaNia.Shared
{
    using System;

    /// <summary>
    /// Event args that contain information about specific versions of a product that are present on a machine.
    /// </summary>
    public class InstalledProductEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the product.
        /// </summary>
        /// <value>The product.</value>
        public InstalledProduct Product
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets machine name.
        /// </summary>
        /// <value>The machine name.</value>
        public string MachineName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the IP address.
        /// </summary>
        /// <value>The IP address.</value>
        public string IpAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstalledProductEventArgs"/> class.
        /// </summary>
        /// <param name="machineName">Machine name.</param>
        /// <param name="ipAddress">IP address.</param>
        /// <param name="product">product.</param>
        public InstalledProductEventArgs(string machineName, string ipAddress, InstalledProduct product)
        {
            this.MachineName = machineName;

            this.IpAddress = ipAddress;

            this.Product = product;
        }
    }
}
