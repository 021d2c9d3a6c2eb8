namespace GalsaNia.Shared
{
    using System;

    /// <summary>
    /// Event args for handling notifications of the client endpoint being initialized.
    /// </summary>
    public class InitializeEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the categories.
        /// </summary>
        /// <value>The categories.</value>
        public ManagementInfoCategories Categories
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the client IP address.
        /// </summary>
        /// <value>The IP address.</value>
        public string IpAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InitializeEventArgs"/> class.
        /// </summary>
        /// <param name="ipAddress">IP address of the client.</param>
        /// <param name="categories">Supported information categories.</param>
        public InitializeEventArgs(string ipAddress, ManagementInfoCategories categories)
        {
            this.IpAddress = ipAddress;
            this.Categories = categories;
        }
    }
}
