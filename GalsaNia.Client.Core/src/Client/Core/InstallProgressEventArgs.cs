/*
 * Carries one install progress report: the download being installed and a percentage read from the
 * installer's output.
 */
namespace GalsaNia.Client.Core
{
    using System;

    using GalsaNia.Shared;

    /// <summary>
    /// EventArgs for InstallProgress event.
    /// </summary>
    public class InstallProgressEventArgs : EventArgs
    {
        #region Properties

        public ClientDownloadInfo Product { get; set; }

        public int ProgressPercentage { get; set; }

        #endregion
    }
}
