/*
 * Event data pairing a ClientAction with a machine name, both set after construction.
 */
using System;

namespace GalsaNia.Shared
{
    public class ClientActionEventArgs : EventArgs
    {
        public ClientAction ClientAction { get; set; }
        public string MachineName { get; set; }
    }
}
