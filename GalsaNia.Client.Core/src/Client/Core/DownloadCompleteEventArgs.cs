namespace GalsaNia.Client.Core
{
    #region Usings

    using System;

    using GalsaNia.Shared;

    #endregion

    /// <summary>
    /// EventArgs for DownloadComplete event.
    /// </summary>
    public class DownloadCompleteEventArgs : EventArgs
    {
        #region Properties

        public ClientDownloadInfo Product { get; set; }

        /// <summary>
        /// Gets or sets the fully qualified pathname for the downloaded installer.
        /// </summary>
        public string InstallerFile { get; set; }

        public bool Canceled { get; set; }

        public Exception Error { get; set; }

        #endregion
    }
}
