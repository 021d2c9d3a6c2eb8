/*
 * Event data naming an upgrade, a machine and the upgrade event type.
 */
using System;

namespace GalsaNia.Shared
{
    public class ClientUpgradeActionEventArgs : EventArgs
    {
        public Guid UpgradeId { get; set; }
        public string MachineName { get; set; }
        public ClientUpgradeEventType Action { get; set; }

        public ClientUpgradeActionEventArgs(Guid upgradeId, string machineName, ClientUpgradeEventType action)
        {
            UpgradeId = upgradeId;
            Action = action;
            MachineName = machineName;
        }

        /// <summary>
        /// Without arguments the properties start as Guid.Empty, an empty name and Unknown, so an
        /// instance that was never filled in can be told apart by those values.
        /// </summary>
        public ClientUpgradeActionEventArgs()
        {
            UpgradeId = Guid.Empty;
            MachineName = string.Empty;
            Action = ClientUpgradeEventType.Unknown;
        }
    }
}
