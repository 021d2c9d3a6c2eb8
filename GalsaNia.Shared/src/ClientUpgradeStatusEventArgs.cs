/*
 * Event data wrapping one ClientUpgradeInfo, given to the constructor and stored as is.
 */
using System;

namespace GalsaNia.Shared
{
    public class ClientUpgradeStatusEventArgs : EventArgs
    {
        public ClientUpgradeInfo Client { get; set; }

        public ClientUpgradeStatusEventArgs(ClientUpgradeInfo client)
        {
            Client = client;
        }
    }
}
