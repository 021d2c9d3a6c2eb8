/*
 * Reports the end of an install: the download that was installed, whether it was canceled, and any
 * error that stopped it.
 */
namespace GalsaNia.Client.Core
{
    #region Usings

    using System;

    using GalsaNia.Shared;

    #endregion

    /// <summary>
    /// EventArgs for InstallComplete event.
    /// </summary>
    public class InstallCompleteEventArgs : EventArgs
    {
        #region Properties

        public ClientDownloadInfo Product { get; set; }

        public bool Canceled { get; set; }

        public Exception Error { get; set; }

        #endregion
    }
}
