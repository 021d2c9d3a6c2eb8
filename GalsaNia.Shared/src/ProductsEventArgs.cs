namespace GalsaNia.Shared
{
    using System;

    /// <summary>
    /// Used for event argument to notify that product version information was received.
    /// </summary>
    public class ProductsEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the products.
        /// </summary>
        /// <value>The products.</value>
        public Product[] Products
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductsEventArgs"/> class.
        /// </summary>
        /// <param name="products">Product information.</param>
        public ProductsEventArgs(Product[] products)
        {
            this.Products = products;
        }
    }
}
