using System;
using System.Linq;
using System.Text;

namespace GalsaNia.Shared.ManagedProducts
{
    /// <summary>
    /// Represents the definition of a managed product.  Instances of this class are
    /// serializable and can be passed by AppDomains.
    /// </summary>
    [Serializable]
    public class ManagedProductInfo
    {
        #region Properties

        /// <summary>
        /// Gets or sets the ProductId this instance represents.
        /// </summary>
        public string ProductId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is installed.
        /// </summary>
        public bool IsInstalled { get; set; }

        /// <summary>
        /// Gets or sets the installed version.
        /// </summary>
        public string InstalledVersion { get; set; }

        private string[] executables;

        /// <summary>
        /// Gets or sets the executables for this instance.
        /// </summary>
        public string[] Executables
        {
            get
            {
                if (this.executables == null)
                {
                    executables = new string[0];
                }

                return executables;
            }

            set
            {
                this.executables = value ?? new string[0];
            }
        }

        /// <summary>
        /// Gets or sets the supported version.
        /// </summary>
        public string SupportedVersion { get; set; }

        /// <summary>
        /// Gets or sets the address of the server to use for logging errors.
        /// </summary>
        public string ServerAddress { get; set; }

        /// <summary>
        /// Gets or sets the command line args to be sent to the Managed Product.
        /// </summary>
        /// <value>
        /// The command line args.
        /// </value>
        public string CommandLineArgs { get; set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagedProductInfo"/> class.
        /// </summary>
        /// <param name="product">The product.</param>
        public ManagedProductInfo(IManagedProduct product)
        {
            if (product == null)
            {
                CommandLineArgs = this.ServerAddress = this.SupportedVersion = this.InstalledVersion = this.ProductId = string.Empty;
                this.Executables = new string[0];
                this.IsInstalled = false;
            }
            else
            {
                CommandLineArgs = product.CommandLineArgs;
                this.ProductId = product.ProductName;
                this.InstalledVersion = product.InstalledVersion;
                this.Executables = product.Executables;
                this.SupportedVersion = product.SupportedVersion;
                this.ServerAddress = product.ServerAddress;
                this.IsInstalled = product.IsInstalled;
            }

            if (Executables == null)
            {
                Executables = new string[0];
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="other">Another object to compare to.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="T:System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object other)
        {
            bool result = false;

            if (other is ManagedProductInfo)
            {
                ManagedProductInfo compare = other as ManagedProductInfo;

                result = !this.IsInstalled && !compare.IsInstalled;
                if (result)
                {
                    //both are not installed so they are equal
                    return true;
                }

                result =
                    this.IsInstalled == compare.IsInstalled &&
                    string.Equals(this.ProductId, compare.ProductId) &&
                    string.Equals(this.InstalledVersion, compare.InstalledVersion) &&
                    this.Executables.Distinct().Count() == compare.Executables.Distinct().Count() &&
                    string.Equals(this.SupportedVersion, compare.SupportedVersion) &&
                    string.Equals(this.ServerAddress, compare.ServerAddress);
                if (result)
                {
                    for (int i = 0; i < this.Executables.Length; i++)
                    {
                        bool found = false;
                        for (int j = 0; j < compare.Executables.Length; j++)
                        {
                            if (string.Equals(this.Executables[i], compare.Executables[j]))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            // Equal instances hash alike: all that are not installed are equal, installed ones share their ProductId
            return this.IsInstalled && this.ProductId != null ? this.ProductId.GetHashCode() : 0;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("Product name: " + ProductId);
            builder.AppendLine(", IsInstalled: " + (IsInstalled ? "true" : "false"));
            builder.AppendLine(", Installed version: " + InstalledVersion);
            builder.AppendLine(", Supported version: " + SupportedVersion);
            if (Executables != null)
            {
                builder.Append("Executables: ");
                for (int i = 0; i < Executables.Length; i++)
                {
                    builder.Append(Executables[i] + (i < Executables.Length - 1 ? ", " : Environment.NewLine));
                }
            }
            builder.AppendLine("Server address: " + this.ServerAddress);

            return builder.ToString();
        }

        public string ToShortString()
        {
            return this.ProductId + "(" + this.InstalledVersion + ") " +
                (this.IsInstalled ? " is installed" : " is not installed"); 
        }
    }
}
