/*
 * Extends ClientInfo with the upgrade status of one client: its IP address, upgrade id, state and
 * progress.
 */
using System;
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    public class ClientUpgradeInfo : ClientInfo
    {
        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public Guid UpgradeId { get; set; }

        [DataMember]
        public ClientUpgradeState State { get; set; }

        [DataMember]
        public int Progress { get; set; }

        /// <summary>
        /// Upgrade info
        /// </summary>
        public ClientUpgradeInfo(string machineName, string ipAddress, Guid upgradeId, ClientUpgradeState state, int progress)
        {
            // The base constructor has already run, so IsOnline is false and Inventory is an empty
            // array here.
            MachineName = machineName;
            IpAddress = ipAddress;
            UpgradeId = upgradeId;
            State = state;
            Progress = progress;
        }

        /// <summary>
        /// Copies only the base fields, and Inventory refers to the same array as the source.
        /// IpAddress, UpgradeId, State and Progress keep their defaults: null, Guid.Empty, the
        /// enum's default and 0.
        /// </summary>
        public ClientUpgradeInfo(ClientInfo clientInfo)
        {
            MachineName = clientInfo.MachineName;
            IsOnline = clientInfo.IsOnline;
            Inventory = clientInfo.Inventory;
        }
    }
}
