/*
 * Event data holding an array of machine names, assigned after construction.
 */
using System;

namespace GalsaNia.Shared
{
    public class ClientsCollectionEventArgs : EventArgs
    {
        public string[] MachineNames { get; set; }
    }
}
