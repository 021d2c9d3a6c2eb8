namespace GalsaNia.Client.Core
{
    #region Usings

    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.ServiceModel;
    using System.Threading;

    using GalsaNia.ClientShared;
    using GalsaNia.LinkedSource;
    using GalsaNia.Shared;

    #endregion

    internal class DownloadData
    {
        #region Properties

        public Guid UpgradeId { get; set; }

        public long FileSize { get; set; }

        public string ServerAddress { get; set; }

        public string Destination { get; set; }

        #endregion
    }

    public class Downloader : IDisposable
    {
        #region Events

        public event EventHandler<DownloadProgressEventArgs> DownloadProgress;

        public event EventHandler<DownloadCompleteEventArgs> DownloadComplete;

        #endregion

        #region Fields

        private BackgroundWorker downloadWorker;
        private bool disposed;

        /// <summary>
        /// used to suppress events; indicates that Dispose() was called.
        /// </summary>
        private bool disposingNow;

        /// <summary>
        /// used to suppress progress events while the download worker is being disposed.
        /// </summary>
        private bool disposingDownloadWorkerNow;

        private ClientDownloadInfo product;
        private string filePathAndName;
        private readonly SynchronizationContext creationContext;
        private bool complete;

        #endregion

        #region Constructors and Destructors

        public Downloader(SynchronizationContext creationContext)
        {
            this.creationContext = creationContext;
        }

        ~Downloader()
        {
            this.disposingNow = true;
            this.Dispose(false);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// This will prevent me from firing any more status events or dealing with either of the background workers
        /// until the next time Download() is called.
        /// </summary>
        public void Dispose()
        {
            this.disposingNow = true;
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This is the main entry point for the class to download the installer.
        /// </summary>
        /// <param name="serverAddress"></param>
        /// <param name="upgrade"></param>
        /// <param name="destination"></param>
        /// <returns></returns>
        public bool Download(string serverAddress, ClientDownloadInfo upgrade, string destination)
        {
            this.disposingNow = false;
            this.disposingDownloadWorkerNow = false;

            this.complete = false;

            if (!Directory.Exists(destination))
            {
                // Catch any exceptions from create directory, we don't want the client to blow up
                try
                {
                    Directory.CreateDirectory(destination);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("SimClient Downloader.Download() failed to create directory for downloaded file: " + e.Message);
                    return false;
                }
            }

            this.product = upgrade;
            this.filePathAndName = Path.Combine(destination, upgrade.InstallerFileName);

            // Create a background thread to download the installer
            this.downloadWorker = new BackgroundWorker
                                      {
                                          WorkerSupportsCancellation = true, WorkerReportsProgress = true 
                                      };
            this.downloadWorker.DoWork += RunDownloader;
            this.downloadWorker.ProgressChanged += this.DownloadProgressHandler;
            this.downloadWorker.RunWorkerCompleted += this.DownloadCompletedHandler;

            this.downloadWorker.RunWorkerAsync(
                new DownloadData
                    {
                        ServerAddress = serverAddress, 
                        Destination = this.filePathAndName, 
                        UpgradeId = upgrade.UpgradeId, 
                        FileSize = upgrade.FileSize
                    });

            return true;
        }

        public void Cancel()
        {
            // If the background worker is running, send a Cancel to it
            if (this.downloadWorker != null && this.downloadWorker.IsBusy)
            {
                this.downloadWorker.CancelAsync();
            }

            // In case this is called while the bgworker is disposing
            this.complete = true;
        }

        #endregion

        /// <summary>
        /// Perform the actual download of the file.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private static void RunDownloader(object sender, DoWorkEventArgs args)
        {
            var data = (DownloadData)args.Argument;
            var worker = sender as BackgroundWorker;

            if (worker == null)
            {
                return;
            }

            ChannelFactory<IStreamingDownload> fileTransferFactory = null;
            Stream stream = null;
            FileStream destination = null;

            try
            {
                string serverPort;
                try
                {
                    // First try to read the port number from the config file, use default port number if the key is missing
                    serverPort = ConfigurationManager.AppSettings[@"StreamingDownloadPort"];
                    if (string.IsNullOrEmpty(serverPort))
                    {
                        serverPort = Convert.ToString(ServiceConstants.DefaultStreamingDownloadPort);
                    }
                }
                catch (Exception)
                {
                    // Use default port number if the ConfigurationManager key isn't found in the service host's config file
                    serverPort = Convert.ToString(ServiceConstants.DefaultStreamingDownloadPort);
                }

                // NetTcpBinding endpoint
                var serverAddress = "net.tcp://" + data.ServerAddress + @":" + serverPort + @"/SimServer/ClientDownloadService";

                var binding = new NetTcpBinding(SecurityMode.None)
                {
                    MaxReceivedMessageSize = data.FileSize + 1000000, 
                    TransferMode = TransferMode.Streamed,

                    // Mono's reader counts the streamed file as string content
                    ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max
                };

                // create a channel for file transfer
                fileTransferFactory = new ChannelFactory<IStreamingDownload>(binding, serverAddress);

                var streamingDownload = fileTransferFactory.CreateChannel();

                // Open the file to write on the client
                stream = streamingDownload.Download(data.UpgradeId);
                destination = new FileStream(data.Destination, FileMode.Create, FileAccess.Write);

                int nextByte;

                // Initialize progress tracking items
                var progress = 0;
                long bytesRead = 0;
                var groupSize = data.FileSize / 5;

                do
                {
                    nextByte = stream.ReadByte();

                    // Don't write the end-of-stream marker to the file
                    if (nextByte != -1)
                    {
                        destination.WriteByte((byte)nextByte);
                    }

                    // Update the progress meter
                    progress += 1;
                    bytesRead += 1;

                    // about five progress events per download
                    if (progress >= groupSize)
                    {
                        progress = 0;
                        int percentComplete = 0;
                        if (data.FileSize > 0)
                        {
                            percentComplete = (int)((float)bytesRead / data.FileSize * 100);
                        }

                        worker.ReportProgress(percentComplete);
                    }
                }
                while (nextByte != -1 && !worker.CancellationPending);

                // The loop ends before the end of the stream only when the download is canceled
                args.Cancel = nextByte != -1;
            }
            catch (Exception e)
            {
                Trace.WriteLine(@"GalsaNia.Client Downloader.RunDownloader() failed: " + e.Message);
                args.Result = e;
            }
            finally
            {
                // Close the sockets on the client
                if (stream != null)
                {
                    stream.Close();
                }

                if (destination != null)
                {
                    destination.Close();
                }

                if (fileTransferFactory != null)
                {
                    // Close the channel on the client
                    try
                    {
                        fileTransferFactory.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Handles the download completed event from the background thread and initiates the installer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void DownloadCompletedHandler(object sender, RunWorkerCompletedEventArgs args)
        {
            this.complete = true;

            if (this.DownloadComplete != null && this.creationContext != null)
            {
                Exception exceptionEncountered = null;
                if (args.Error != null)
                {
                    exceptionEncountered = args.Error;
                }
                else if (!args.Cancelled && args.Result is Exception)
                {
                    exceptionEncountered = args.Result as Exception;
                }

                var eventArgs = new DownloadCompleteEventArgs
                                    {
                                        Product = this.product, 
                                        InstallerFile = this.filePathAndName, 
                                        Canceled = args.Cancelled, 
                                        Error = exceptionEncountered
                                    };
                this.DownloadComplete(this, eventArgs);
            }

            this.disposingDownloadWorkerNow = true;

            this.DisposeDownloadWorker();
        }

        /// <summary>
        /// Handles the download progress event raised by the background thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void DownloadProgressHandler(object sender, ProgressChangedEventArgs args)
        {
            if (this.disposingNow || this.disposingDownloadWorkerNow || this.complete || this.DownloadProgress == null)
            {
                return;
            }

            var eventArgs = new DownloadProgressEventArgs
                                {
                                    Product = this.product, 
                                    ProgressPercentage = args.ProgressPercentage
                                };
            this.DownloadProgress(this, eventArgs);
        }

        #region Cleanup

        /// <summary>
        /// Internal Dispose() method for worker thread.
        /// This will prevent me from firing any more events or dealing with downloadWorker.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.DisposeDownloadWorker();
                }

                this.disposed = true;
            }
        }

        private void DisposeDownloadWorker()
        {
            if (this.downloadWorker != null)
            {
                try
                {
                    this.downloadWorker.DoWork -= RunDownloader;
                    this.downloadWorker.ProgressChanged -= this.DownloadProgressHandler;
                    this.downloadWorker.RunWorkerCompleted -= this.DownloadCompletedHandler;
                    this.downloadWorker.Dispose();
                    this.downloadWorker = null;

                    Trace.WriteLine(@"SimClient.Downloader - downloadWorker disposed.");
                }
                catch (Exception e)
                {
                    Trace.WriteLine(@"SimClient.Downloader.DisposeDownloadWorker() exception: " + e.Message);
                }
            }
        }

        #endregion
    }
}
