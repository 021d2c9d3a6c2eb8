/*
 * Carries a download progress report: the download it belongs to and how far it has come, as a
 * whole percentage.
 */
namespace GalsaNia.Client.Core
{
    #region Usings

    using System;

    using GalsaNia.Shared;

    #endregion

    /// <summary>
    /// EventArgs for DownloadProgress event.
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        #region Properties

        public int ProgressPercentage { get; set; }

        public ClientDownloadInfo Product { get; set; }

        #endregion
    }
}
