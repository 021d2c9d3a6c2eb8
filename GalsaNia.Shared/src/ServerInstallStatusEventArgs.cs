/*
 * Event data for a server install: upgrade id, install status, description and a progress number,
 * all set after construction.
 */
using System;

namespace GalsaNia.Shared
{
    public class ServerInstallStatusEventArgs : EventArgs
    {
        public Guid UpgradeId { get; set; }
        public InstallStatus Status { get; set; }
        public string Description { get; set; }
        public int Progress { get; set; }
    }
}
