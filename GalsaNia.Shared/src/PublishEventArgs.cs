namespace GalsaNia.Shared
{
    using System;

    /// <summary>
    /// Event args for publish events.
    /// </summary>
    public class PublishEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the id of the upgrade.
        /// </summary>
        /// <value>The upgrade id.</value>
        public Guid UpgradeId
        {
            get;
            set;
        }
    }
}
