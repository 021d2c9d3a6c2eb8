/*
 * Event data setting the version of a product that the server supports beside the version
 * installed on a client. Both versions stay strings, so nothing here parses or orders them.
 */
using System;

namespace GalsaNia.Shared
{
    public class InventoryResultEventArgs : EventArgs
    {
        public string ProductId { get; set; }
        public string ServerSupportedVersion { get; set; }
        public string ClientInstalledVersion { get; set; }

        public InventoryResultEventArgs(string productId, string serverSupportedVersion, string clientInstalledVersion)
        {
            ProductId = productId;
            ServerSupportedVersion = serverSupportedVersion;
            ClientInstalledVersion = clientInstalledVersion;
        }
    }
}
