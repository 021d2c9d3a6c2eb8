/*
 * Event data carrying one ClientInfo, passed to the constructor and kept as given.
 */
using System;

namespace GalsaNia.Shared
{
    public class ClientInfoEventArgs : EventArgs
    {
        public ClientInfo Client { get; set; }

        public ClientInfoEventArgs(ClientInfo client)
        {
            Client = client;
        }
    }
}
