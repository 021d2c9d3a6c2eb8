using System;

namespace GalsaNia.Shared
{
    public class DownloadCompletionEventArgs : EventArgs
    {
        /// <summary>
        /// Don't allow empty ctor because those PODs have to have a
        /// default for upgradeId, clientOrServer, status so always downstream
        /// it is known if the upgrade data is valid
        /// </summary>
        public DownloadCompletionEventArgs()
        {
            UpgradeId = Guid.Empty;
            ClientOrServer = ClientServer.Unknown;
            Status = DownloadCompletionType.Unknown;
        }

        public DownloadCompletionEventArgs(Guid upgradeId, ClientServer clientOrServer, 
            DownloadCompletionType status)
        {
            UpgradeId = upgradeId;
            ClientOrServer = clientOrServer;
            Status = status;
        }

        public Guid UpgradeId { get; set; }
        public ClientServer ClientOrServer { get; set; }
        public DownloadCompletionType Status { get; set; }
    }
}
