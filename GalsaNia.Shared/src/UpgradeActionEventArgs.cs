namespace GalsaNia.Shared
{
    using System;

    /// <summary>
    /// Event args for an action requested on an upgrade.
    /// </summary>
    public class UpgradeActionEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the upgrade id.
        /// </summary>
        /// <value>The upgrade id.</value>
        public Guid UpgradeId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the action.
        /// </summary>
        /// <value>The action.</value>
        public UpgradeEventType Action
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeActionEventArgs"/> class.
        /// </summary>
        /// <param name="upgradeId">The upgrade id.</param>
        /// <param name="action">The action.</param>
        public UpgradeActionEventArgs(Guid upgradeId, UpgradeEventType action)
        {
            this.UpgradeId = upgradeId;
            this.Action = action;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeActionEventArgs"/> class.
        /// </summary>
        public UpgradeActionEventArgs()
        {
            this.UpgradeId = Guid.Empty;
            this.Action = UpgradeEventType.Unknown;
        }
    }
}
