namespace GalsaNia.Shared
{
    using System;

    /// <summary>
    /// Event args with an upgrade collection in it.
    /// </summary>
    public class UpgradeCollectionEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeCollectionEventArgs"/> class.
        /// </summary>
        public UpgradeCollectionEventArgs()
        {
            this.Upgrades = new Upgrade[0];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeCollectionEventArgs"/> class.
        /// </summary>
        /// <param name="upgrades">The upgrades.</param>
        public UpgradeCollectionEventArgs(Upgrade[] upgrades)
        {
            this.Upgrades = upgrades;
        }

        /// <summary>
        /// Gets or sets the upgrades.
        /// </summary>
        /// <value>The upgrades collection.</value>
        public Upgrade[] Upgrades
        {
            get;
            set;
        }
    }
}
