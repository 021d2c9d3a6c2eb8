using System;
using System.IO;

namespace GalsaNia.Shared
{
    public class DownloadErrorEventArgs : ErrorEventArgs
    {
        /// <summary>
        /// Don't allow empty ctor because those PODs have to have a
        /// default for upgradeId, clientOrServer, status so always downstream
        /// it is known if the upgrade data is valid
        /// </summary>
        public DownloadErrorEventArgs(Exception ex) : base(ex)
        {
            UpgradeId = Guid.Empty;
            ClientOrServer = ClientServer.Unknown;
        }

        public Guid UpgradeId { get; set; }
        public ClientServer ClientOrServer { get; set; }
    }
}
