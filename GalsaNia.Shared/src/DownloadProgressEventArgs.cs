/*
 * Event data wrapping one DownloadProgress snapshot, passed to the constructor and stored
 * unchanged.
 */
using System;

namespace GalsaNia.Shared
{
    public class DownloadProgressEventArgs : EventArgs
    {
        public DownloadProgress Progress { get; set; }

        public DownloadProgressEventArgs(DownloadProgress progress)
        {
            Progress = progress;
        }
    }
}
