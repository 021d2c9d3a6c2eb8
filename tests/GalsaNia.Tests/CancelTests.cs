using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalsaNia.Client.Core;
using GalsaNia.Shared;
using Xunit;

namespace GalsaNia.Tests
{
    /// <summary>Canceling a download or an install through the client's Downloader and Installer.</summary>
    public class CancelTests
    {
        [Fact]
        public async Task CanceledDownloadIsReportedCanceled()
        {
            // This program's config names no StreamingDownloadPort: the Downloader calls the default one, 8111.
            using (var server = new ServerRig(8110, 8111))
            {
                var file = Path.GetTempFileName();
                File.WriteAllBytes(file, new byte[4 << 20]);
                var info = new ClientDownloadInfo { ProductId = "alpha", UpgradeId = server.Server.Downloads.Register(file), InstallerFileName = "Big.exe", FileSize = 4 << 20 };
                var done = new TaskCompletionSource<DownloadCompleteEventArgs>();
                var downloader = new Downloader(new SynchronizationContext());
                downloader.DownloadComplete += (s, e) => done.TrySetResult(e);
                Assert.True(downloader.Download("127.0.0.1", info, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
                downloader.Cancel();
                Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(60000)));
                Assert.True((await done.Task).Canceled);
                Assert.Null((await done.Task).Error);
            }
        }

        [Fact]
        public async Task CanceledInstallIsReportedCanceled()
        {
            var done = new TaskCompletionSource<InstallCompleteEventArgs>();
            var installer = new Installer();
            installer.InstallComplete += (s, e) => done.TrySetResult(e);
            string result;
            Assert.True(installer.InstallUpgrade(new ClientDownloadInfo { ProductId = "alpha" }, ClientHost.Installer, out result), result);
            installer.Cancel();
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(60000)));
            Assert.True((await done.Task).Canceled);
            Assert.Null((await done.Task).Error);
        }
    }
}
