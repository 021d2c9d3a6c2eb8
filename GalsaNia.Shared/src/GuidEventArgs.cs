/*
 * Event data carrying a single Guid set by the constructor.
 */
using System;

namespace GalsaNia.Shared
{
    public class GuidEventArgs : EventArgs
    {
        public Guid Guid { get; set; }

        public GuidEventArgs(Guid guid)
        {
            Guid = guid;
        }
    }
}
