namespace GalsaNia.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Information about a product upgrade
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public class Upgrade : Product
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Upgrade"/> class.
        /// </summary>
        public Upgrade()
        {
            this.HaveServerFile = false;

            this.HaveClientFile = false;

            this.AdminUserName = string.Empty;

            this.AdminUserPassword = string.Empty;

            this.Domain = string.Empty;

            this.CredentialsRequired = false;

            this.CommandLineArgs = string.Empty;

            this.Status = UpgradeState.Unknown;

            this.DownloadUrl = string.Empty;

            this.ClientUpgradeFileName = string.Empty;

            this.ServerUpgradeFileName = string.Empty;

            this.InstallerFilePath = string.Empty;

            this.UseCommonInstall = false;

            this.UpdateType = UpdateType.Unknown;

            this.Urgency = UpdateUrgency.None;

            this.UpgradeId = Guid.Empty;

            this.EmailSubject = string.Empty;

            this.Description = string.Empty;

            this.UpgradeName = string.Empty;

            this.ServerInstallComplete = false;

            this.ServerInstallPendingComplete = false;

            this.Progress = 0;

            this.AutoClientInstall = false;

            this.Evaluation = false;

            this.Clients = new UpdateClient[0];
        }

        /// <summary>
        /// Sets the state of the client.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="state">The state.</param>
        public void SetClientState(string machineName, ClientUpgradeState state)
        {
            bool added = false;

            if (this.Clients != null)
            {
                foreach (var client in this.Clients)
                {
                    if (string.Compare(client.MachineName, machineName, false) == 0)
                    {
                        client.Status = state;

                        added = true;

                        break;
                    }
                }
            }

            if (!added)
            {
                List<UpdateClient> clients = new List<UpdateClient>();

                if (this.Clients != null)
                {
                    clients.AddRange(this.Clients);
                }

                clients.Add(new UpdateClient() { MachineName = machineName, Status = state });

                this.Clients = clients.ToArray();
            }
        }

        /// <summary>
        /// Gets the state of the client.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <returns>State</returns>
        public ClientUpgradeState GetClientState(string machineName)
        {
            ClientUpgradeState state = ClientUpgradeState.Unknown;

            if (this.Clients != null)
            {
                foreach (var client in this.Clients)
                {
                    if (string.Compare(client.MachineName, machineName, false) == 0)
                    {
                        state = client.Status;

                        break;
                    }
                }
            }

            return state;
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
        /// Gets or sets the name of the upgrade.
        /// </summary>
        /// <value>The name of the upgrade.</value>
        [DataMember]
        public string UpgradeName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the email subject.
        /// </summary>
        /// <value>The email subject.</value>
        [DataMember]
        public string EmailSubject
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
        /// Gets or sets the type of the update (security, non-security, critical)
        /// </summary>
        /// <value>The type of the update.</value>
        [DataMember]
        public UpdateType UpdateType 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Gets or sets the urgency.
        /// </summary>
        /// <value>The urgency.</value>
        [DataMember]
        public UpdateUrgency Urgency 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use common install].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [use common install]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool UseCommonInstall
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the upgrade file for the SIM Client.
        /// </summary>
        /// <value>The name of the client upgrade file.</value>
        [DataMember]
        public string ClientUpgradeFileName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the upgrade file for the SIM Server.
        /// </summary>
        /// <value>The name of the sim server upgrade file.</value>
        [DataMember]
        public string ServerUpgradeFileName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the download URL.
        /// </summary>
        /// <value>The download URL.</value>
        [DataMember]
        public string DownloadUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
        [DataMember]
        public UpgradeState Status
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the command line args.
        /// </summary>
        /// <value>The command line args.</value>
        [DataMember]
        public string CommandLineArgs
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [credentials required].
        /// </summary>
        /// <value><c>true</c> if [credentials required]; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool CredentialsRequired
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the admin user.
        /// </summary>
        /// <value>The name of the admin user.</value>
        [DataMember]
        public string AdminUserName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        /// <value>The domain.</value>
        [DataMember]
        public string Domain
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the admin user password.
        /// </summary>
        /// <value>The admin user password.</value>
        [DataMember]
        public string AdminUserPassword
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [have client file].
        /// </summary>
        /// <value><c>true</c> if [have client file]; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool HaveClientFile
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [have server file].
        /// </summary>
        /// <value><c>true</c> if [have server file]; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool HaveServerFile
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [server install pending complete].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [server install pending complete]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool ServerInstallPendingComplete
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [server install complete].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [server install complete]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool ServerInstallComplete
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the progress.
        /// </summary>
        /// <value>The progress.</value>
        [DataMember]
        public int Progress
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the installer file path.
        /// </summary>
        /// <value>The installer file path.</value>
        [DataMember]
        public string InstallerFilePath
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether client should auto-install.
        /// </summary>
        /// <value>
        ///     <c>true</c> if want client auto-install; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool AutoClientInstall
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Upgrade"/> is evaluation.
        /// </summary>
        /// <value><c>true</c> if evaluation; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool Evaluation
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the clients.
        /// </summary>
        /// <value>The clients.</value>
        [DataMember]
        public UpdateClient[] Clients
        {
            get;
            set;
        }
    }
}
