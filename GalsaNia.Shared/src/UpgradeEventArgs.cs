namespace GalsaNia.Shared
{
    using System;

    /// <summary>
    /// Upgrade event arguments.
    /// </summary>
    public class UpgradeEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the upgrade.
        /// </summary>
        /// <value>The upgrade.</value>
        public Upgrade Upgrade
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of the event.
        /// </summary>
        /// <value>The type of the event.</value>
        public UpgradeEventType EventType
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeEventArgs"/> class.
        /// </summary>
        /// <param name="upgrade">The upgrade.</param>
        public UpgradeEventArgs(Upgrade upgrade)
        {
            this.Upgrade = upgrade;

            this.EventType = UpgradeEventType.Unknown;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeEventArgs"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="upgrade">The upgrade.</param>
        public UpgradeEventArgs(UpgradeEventType type, Upgrade upgrade)
        {
            this.EventType = type;

            this.Upgrade = upgrade;
        }
    }
}
