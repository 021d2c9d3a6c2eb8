using System;

namespace GalsaNia.Shared.ManagedProducts
{
    /// <summary>
    /// Event arguments used by any ManagedClientProduct indicating the latest managed product information.
    /// </summary>
    public class ManagedProductInfoEventArgs : EventArgs
    {
        public ManagedProductInfo ManagedProductInfo { get; set; }
    }
}
