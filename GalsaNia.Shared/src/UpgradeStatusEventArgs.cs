namespace GalsaNia.Shared
{
    using System;

    /// <summary>
    /// Event arguments used to handle upgrade status.
    /// </summary>
    public class UpgradeStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeStatusEventArgs"/> class.
        /// </summary>
        /// <param name="upgradeId">The upgrade id.</param>
        /// <param name="status">The status.</param>
        /// <param name="progress">The progress.</param>
        public UpgradeStatusEventArgs(Guid upgradeId, UpgradeState status, int progress)
        {
            this.UpgradeId = upgradeId;

            this.Status = status;

            this.Progress = progress;
        }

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
        /// Gets or sets the upgrade status.
        /// </summary>
        /// <value>The status.</value>
        public UpgradeState Status
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the upgrade progress.
        /// </summary>
        /// <value>The progress.</value>
        public int Progress
        {
            get;
            set;
        }
    }
}
