namespace GalsaNia.Client.Core
{
    using GalsaNia.Shared;

    /// <summary>
    /// a download job for the downloader queue
    /// </summary>
    public class DownloadJob
    {
        #region Properties

        public ClientDownloadInfo Download { get; set; }

        public int DownloadAttemptCount { get; set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadJob"/> class.
        /// </summary>
        /// <param name="downloadInfo">The download's info.</param>
        public DownloadJob(ClientDownloadInfo downloadInfo)
        {
            this.Download = downloadInfo;
            this.DownloadAttemptCount = 0;
        }
    }
}
