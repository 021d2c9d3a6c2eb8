namespace GalsaNia.Shared.ManagedProducts
{
    /// <summary>
    /// Represents a plugin that can be loaded and used in the GalsaNia client.
    /// </summary>
    public interface IManagedProduct
    {
        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        string ProductName { get; }

        /// <summary>
        /// Gets a value indicating whether this managed product is installed.
        /// </summary>
        bool IsInstalled { get; }

        /// <summary>
        /// Gets the installed version of this product.
        /// </summary>
        string InstalledVersion { get; }

        /// <summary>
        /// Gets the supported version of this product.
        /// </summary>
        string SupportedVersion { get; set; }

        /// <summary>
        /// Gets the filenames of the executables that comprise this product.
        /// </summary>
        string[] Executables { get; }

        /// <summary>
        /// Gets the address of the server to use for logging errors.
        /// </summary>
        string ServerAddress { get; }

        /// <summary>
        /// Closes the product returning an error message if there was a problem.
        /// </summary>
        /// <returns>An error message or null or empty string if there was no error.</returns>
        string CloseProduct();

        /// <summary>
        /// Command line arguments to include when starting the Managed Product.
        /// </summary>
        /// <value>
        /// The command line args.
        /// </value>
        string CommandLineArgs { get; }
    }
}
