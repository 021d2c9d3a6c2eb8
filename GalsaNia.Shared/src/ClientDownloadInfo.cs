namespace GalsaNia.Shared
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Object that contains information about the download properties
    /// </summary>
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public class ClientDownloadInfo : Product
    {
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
        /// Gets or sets the name of the installer file.
        /// </summary>
        /// <value>The name of the file.</value>
        [DataMember]
        public string InstallerFileName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the size of the file.
        /// </summary>
        /// <value>The size of the file.</value>
        [DataMember]
        public long FileSize
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the command line args for launching the installer.
        /// </summary>
        /// <value>The command line args.</value>
        [DataMember]
        public string CommandLineArgs
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether impersonation is required to launch the upgrade installer on the client.
        /// </summary>
        /// <value>
        ///     <c>true</c> if impersonation is required; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool ImpersonationRequired
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the domain.
        /// </summary>
        /// <value>The domain.</value>
        [DataMember]
        public string ImpersonationDomain
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the impersonate user.
        /// </summary>
        /// <value>The name of the impersonate user.</value>
        [DataMember]
        public string ImpersonateUserName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the impersonate password.
        /// </summary>
        /// <value>The impersonate password.</value>
        [DataMember]
        public string ImpersonatePassword
        {
            get;
            set;
        }
    }
}
