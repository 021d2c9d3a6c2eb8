/*
 * Runs the client through ClientHost against ServerRig servers to check the jobs a management
 * server sends: pings, inventory refreshes, messages, upgrades with queued and retried downloads,
 * supported-version updates, product monitoring, closing product processes and restart.
 * StartClient is the common setup: it lays down product plugins, starts the client, waits for its
 * port and, when there is a server and at least one product, for the first ping. Tests then send
 * commands through server.Server and assert on the call lines ServerRig records, on the client's
 * event log, or on product state files. Timing relies on polling with WaitFor and Saw, plus fixed
 * sleeps where a test checks that nothing more arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using GalsaNia.Shared;
using Xunit;

namespace GalsaNia.Tests
{
    /// <summary>The jobs a management server starts, through the client as the service runs it and the stand-ins.</summary>
    public class ServerJobTests
    {
        private static ClientHost StartClient(ServerRig server, Dictionary<string, string> settings, params string[] products)
        {
            // A settings dictionary passed in replaces the default completely, so callers that
            // still want logging level 4 must include it themselves.
            var client = new ClientHost(settings ?? new Dictionary<string, string> { { "LoggingLevel", "4" } }, server: server);
            foreach (var product in products)
            {
                client.AddProduct(product, "1.0");
            }

            client.Start();
            Assert.True(ClientHost.WaitFor(ClientHost.PortOpen));
            // A ping is awaited only when there is a server and at least one product; with no
            // products the client has nothing to ping for.
            if (server != null && products.Length > 0)
            {
                Assert.True(server.Saw("Ping Starting"));
            }

            return client;
        }

        /// <summary>Starts a copy of a system program under another process name, in the client's folder.</summary>
        private static Process StartNamed(ClientHost client, string name, string program, string args)
        {
            // The copy takes the given name so the client, looking for a product's processes by
            // name, finds it.
            var copy = Path.Combine(client.Work, name);
            File.Copy(program, copy, true);
            // chmod +x makes sure the copy can be executed.
            Process.Start("chmod", "+x " + copy).WaitForExit();
            return Process.Start(new ProcessStartInfo(copy, args) { UseShellExecute = false });
        }

        [Fact]
        public void StartupPingsEachDistinctServerOfInstalledProductsAndLaterInstalledOnes()
        {
            using (var server = new ServerRig())
            using (var client = new ClientHost(new Dictionary<string, string> { { "PluginRetryInterval", "1000" }, { "LoggingLevel", "4" } }, server: server))
            {
                client.AddProduct("alpha", "1.0");
                client.AddProduct("beta", "1.0");
                // gamma names its server as localhost, so it counts as a second server even though
                // it reaches the same rig; alpha and beta share one, so two pings are expected.
                client.AddProduct("gamma", "1.0", "localhost");
                // An empty installed version leaves delta not installed, so it is not pinged at
                // startup.
                var later = client.AddProduct("delta", string.Empty);
                client.Start();
                Assert.True(ClientHost.WaitFor(() => server.Count("Ping Starting") == 2));
                // Two seconds of further plugin checks must not produce a duplicate ping.
                Thread.Sleep(2000);
                Assert.Equal(2, server.Count("Ping Starting"));

                // Filling in delta's installed version in its state file lets the next check treat
                // it as installed and ping its server, the third ping.
                File.WriteAllText(later, File.ReadAllText(later).Replace("InstalledVersion=", "InstalledVersion=1.0"));
                Assert.True(ClientHost.WaitFor(() => server.Calls.Count(c => c.StartsWith("Ping")) == 3));
                Assert.True(ClientHost.WaitFor(() => client.EventLogLines().Any(l => l.Contains("all managed products are installed"))));
                // Three more seconds, about three retry intervals, confirm the client stops
                // checking once every product is installed.
                Thread.Sleep(3000);
                Assert.Equal(3, server.Calls.Count(c => c.StartsWith("Ping")));
            }
        }

        [Fact]
        public void ServerThatIsDownIsPingedAgainUntilItAnswers()
        {
            // No server listens on 8130 yet, so the client's first ping fails.
            using (var client = StartClient(null, new Dictionary<string, string> { { "ClientManagementPort", "8130" } }, "alpha"))
            {
                Thread.Sleep(2000);
                // The rig opens its management port on 8130 and its download port on 8131, where
                // the client keeps pinging.
                using (var server = new ServerRig(8130, 8131))
                {
                    // The later, successful ping carries the Running status; the client has up to
                    // 15 seconds to retry.
                    Assert.True(server.Saw("Ping Running", 15000));
                }
            }
        }

        [Fact]
        public void CallThatIsNeverAnsweredIsAbortedAndLaterCallsGoOn()
        {
            // A server that takes the client's first connection and never answers it, then goes away.
            var silent = new TcpListener(IPAddress.Loopback, 8132);
            // The listener is started before the client, so the client's first connection lands on
            // it.
            silent.Start();
            using (var client = StartClient(null, new Dictionary<string, string> { { "ClientManagementPort", "8132" } }, "alpha"))
            {
                // Pending becomes true once the client has connected.
                Assert.True(ClientHost.WaitFor(silent.Pending));
                // The connection is accepted and held open but never written to, so the client's
                // call gets no answer.
                using (silent.AcceptTcpClient())
                {
                    // Stopping the listener frees the port for the rig opened next, while the
                    // accepted connection stays open.
                    silent.Stop();
                    using (var server = new ServerRig(8132, 8133))
                    {
                        // The 150 second window leaves time for the client to abort the unanswered
                        // call and for a later ping to reach the new rig.
                        Assert.True(server.Saw("Ping Running", 150000));
                    }
                }
            }
        }

        [Fact]
        public void PluginFolderAddedWhileRunningIsLoaded()
        {
            using (var server = new ServerRig())
            using (var client = StartClient(server, null, "alpha"))
            {
                // The product is built outside the plugin folder and then moved in with one
                // Directory.Move, so the client sees a complete folder at once.
                var staging = Path.Combine(client.Work, "staging");
                client.AddProduct("beta", "3.0", folder: staging);
                Directory.Move(staging, Path.Combine(client.PluginFolder, "beta"));
                Assert.True(ClientHost.WaitFor(() => client.EventLogLines().Any(l => l.EndsWith("beta plugin successfully loaded"))));
                server.Server.Command("refresh");
                Assert.True(server.Saw("Inventory sim:1.0.0.0 alpha:1.0 beta:3.0"));
            }
        }

        [Fact]
        public void PingRefreshRefreshProductAndMessageAreAnswered()
        {
            using (var server = new ServerRig())
            using (var client = StartClient(server, null, "alpha"))
            {
                // Added with an empty version, beta is not installed, so the refreshed inventory
                // below lists only alpha.
                client.AddProduct("beta", string.Empty);
                server.Server.Command("ping");
                Assert.True(server.Saw("Acknowledge Running"));
                server.Server.Command("refresh");
                Assert.True(server.Saw("Inventory sim:1.0.0.0 alpha:1.0"));
                server.Server.Command("refreshproduct alpha");
                // alpha has no running process, so refreshing it reports stopped.
                Assert.True(server.Saw("ProductStatusChanged alpha:1.0 stopped"));
                server.Server.Command("message Upgrade tonight");
                Assert.True(ClientHost.WaitFor(() => client.EventLogLines().Any(l => l.EndsWith("message received: Upgrade tonight"))));
            }
        }

        [Fact]
        public void UpgradeIsDownloadedInstalledCheckedAndReported()
        {
            using (var server = new ServerRig())
            using (var client = StartClient(server, null, "alpha"))
            {
                // Upgrade returns the upgrade's Guid, which the InstallStatus lines carry; the
                // installer's /version argument is the version it writes into the product's state
                // file.
                var id = server.Server.Upgrade("alpha", "2.0", ClientHost.Installer, "/version:2.0");
                // ServerRig drops the second word of each call, but this message's own text still
                // names the machine.
                Assert.True(server.Saw("LogEvent Installation successful - Workstation: " + Environment.MachineName + ", Product: alpha, Version: 2.0"));
                // A single snapshot of the calls, taken after the final log event, serves all the
                // checks below.
                var calls = server.Calls;
                Assert.Contains(ServerRig.Status(id, ClientUpgradeState.UpgradeSuccess, 100), calls);
                // The progress number of the download status varies, so only its prefix is
                // matched.
                Assert.Contains(calls, c => c.StartsWith("InstallStatus " + id + " Downloading"));
                Assert.Contains(ServerRig.Status(id, ClientUpgradeState.Installing, 50), calls);
                Assert.Contains("InventoryChanged alpha:2.0", calls);
                Assert.Contains("InstalledVersion=2.0", File.ReadAllText(Path.Combine(client.PluginFolder, "alpha", "product.txt")));
            }
        }

        [Fact]
        public void UpgradesThatCannotBeInstalledAreRefusedOrReportedFailed()
        {
            using (var server = new ServerRig())
            using (var client = StartClient(server, null, "alpha"))
            {
                // An xUnit assembly, copied under an installer name, is not signed with this
                // build's key, so the client refuses it before installing and no Installing 25
                // status is sent.
                var foreign = Path.Combine(client.Work, "Foreign.exe");
                File.Copy(typeof(Xunit.Abstractions.ITestOutputHelper).Assembly.Location, foreign);
                var id = server.Server.Upgrade("alpha", "2.0", foreign, "/version:2.0");
                Assert.True(server.Saw(ServerRig.Status(id, ClientUpgradeState.InstallFailed, 0)));
                Assert.DoesNotContain(server.Calls, c => c.StartsWith("InstallStatus " + id + " Installing 25"));

                // The installer writes version 2.5 while 3.0 was asked for, so the version check
                // after the install reports InstallFailed and logs a failure instead of success.
                id = server.Server.Upgrade("alpha", "3.0", ClientHost.Installer, "/version:2.5");
                Assert.True(server.Saw(ServerRig.Status(id, ClientUpgradeState.InstallFailed, 0)));
                Assert.True(ClientHost.WaitFor(() => server.Calls.Any(c => c.StartsWith("LogEvent Installation failed"))));
                Assert.DoesNotContain(ServerRig.Status(id, ClientUpgradeState.UpgradeSuccess, 100), server.Calls);

                // The last argument sets ImpersonationRequired on the upgrade, which the client
                // aborts for insufficient credentials.
                id = server.Server.Upgrade("alpha", "4.0", ClientHost.Installer, "/version:4.0", i => i.ImpersonationRequired = true);
                Assert.True(server.Saw(ServerRig.Status(id, ClientUpgradeState.InstallAbortedInsufficientCredentials, 0)));
                // The state file still holds 2.5 from the previous upgrade, showing the 4.0
                // installer never ran.
                Assert.Contains("InstalledVersion=2.5", File.ReadAllText(Path.Combine(client.PluginFolder, "alpha", "product.txt")));

                // The client knows no server for an unknown product: it only logs the refusal.
                server.Server.Upgrade("nosuchproduct", "2.0", ClientHost.Installer, "/version:2.0");
                // The refusal for an unknown product shows up only in the client's event log.
                Assert.True(ClientHost.WaitFor(() => client.EventLogLines().Any(l => l.Contains("nosuchproduct - failed to initiate download"))));
                Assert.DoesNotContain(server.Calls, c => c.StartsWith("InstallStatus " + id + " Downloading"));
            }
        }

        [Fact]
        public void FailedDownloadIsRetriedUpToTheLimit()
        {
            // A retry limit of 1 with a 500 ms interval keeps the retry path short.
            var settings = new Dictionary<string, string> { { "LoggingLevel", "4" }, { "ClientDownloadRetryLimit", "1" }, { "ClientDownloadRetryInterval", "500" } };
            using (var server = new ServerRig())
            using (var client = StartClient(server, settings, "alpha", "beta"))
            {
                // The failing download waits in the queue behind a long one.
                var big = Path.Combine(client.Work, "Big.exe");
                // 16 << 20 is 16,777,216 zero bytes, a file large enough to keep the first
                // download busy while the next one waits in the queue.
                File.WriteAllBytes(big, new byte[16 << 20]);
                var first = server.Server.Upgrade("beta", "2.0", big, string.Empty);
                var gone = Path.Combine(client.Work, "Gone.exe");
                File.Copy(ClientHost.Installer, gone);
                // The last argument is run with the upgrade's info; it deletes the installer, so
                // when the queued download reaches it the file is gone.
                var id = server.Server.Upgrade("alpha", "2.0", gone, "/version:2.0", i => File.Delete(gone));
                // With a limit of 1, the number field reads 0 on the retry and 1 when the limit is
                // reached.
                Assert.True(server.Saw(ServerRig.Status(id, ClientUpgradeState.DownloadErrorRetryLimitReached, 1)));
                Assert.Contains(ServerRig.Status(id, ClientUpgradeState.DownloadErrorRetry, 0), server.Calls);
                // The large download in front of it still completes in full.
                Assert.Contains(ServerRig.Status(first, ClientUpgradeState.DownloadComplete, 100), server.Calls);
            }
        }

        [Fact]
        public void SecondUpgradeWhileOneRunsIsQueuedThenRun()
        {
            using (var server = new ServerRig())
            using (var client = StartClient(server, null, "alpha", "beta"))
            {
                var first = server.Server.Upgrade("alpha", "2.0", ClientHost.Installer, "/version:2.0");
                // The second upgrade gets its own copy of the installer, so the two upgrades do
                // not share a file.
                var other = Path.Combine(client.Work, "BetaInstaller.exe");
                File.Copy(ClientHost.Installer, other);
                var second = server.Server.Upgrade("beta", "4.0", other, "/version:4.0");
                Assert.True(server.Saw(ServerRig.Status(first, ClientUpgradeState.UpgradeSuccess, 100)));
                // The second upgrade has to wait for the first to finish, then runs through to
                // success as well.
                Assert.True(server.Saw(ServerRig.Status(second, ClientUpgradeState.UpgradeSuccess, 100)));
            }
        }

        [Fact]
        public void PendingAndNoUpgradeSetTheSupportedVersion()
        {
            using (var server = new ServerRig())
            using (var client = StartClient(server, null, "alpha"))
            {
                var state = Path.Combine(client.PluginFolder, "alpha", "product.txt");
                server.Server.Command("pending alpha 2.5");
                // The state file is polled until the supported version appears.
                Assert.True(ClientHost.WaitFor(() => File.ReadAllText(state).Contains("SupportedVersion=2.5")));
                server.Server.Command("noupgrade alpha 3.0");
                Assert.True(ClientHost.WaitFor(() => File.ReadAllText(state).Contains("SupportedVersion=3.0")));
            }
        }

        [Fact]
        public void MonitoredProductReportsEachStartAndEndOnceUntilUnmonitored()
        {
            const string Stopped = "ProductStatusChanged alpha:1.0 stopped", Running = "ProductStatusChanged alpha:1.0 running";
            using (var server = new ServerRig())
            using (var client = StartClient(server, null))
            {
                client.AddProduct("alpha", "1.0", executables: "demoapp");
                // The restart makes the client load the product added after it started.
                client.Stop();
                client.Start();
                Assert.True(server.Saw("Ping Starting"));
                server.Server.Command("monitor alpha");
                Assert.True(server.Saw(Stopped));
                // A copy of /bin/sleep named demoapp stands for the product's executable for 60
                // seconds.
                var app = StartNamed(client, "demoapp", "/bin/sleep", "60");
                Assert.True(server.Saw(Running));
                // Letting the process run six and a half seconds covers several monitoring checks,
                // which must still report Running only once.
                Thread.Sleep(6500);
                app.Kill();
                app.WaitForExit();
                // The end of the process is the second Stopped, the first being the status
                // reported when monitoring began.
                Assert.True(ClientHost.WaitFor(() => server.Count(Stopped) == 2));
                Assert.Equal(1, server.Count(Running));
                server.Server.Command("unmonitor alpha");
                // After half a second for pending calls, the count is taken and must not change
                // during the next seven seconds.
                Thread.Sleep(500);
                var count = server.Calls.Length;
                Thread.Sleep(7000);
                Assert.Equal(count, server.Calls.Length);
            }
        }

        [Fact]
        public void CloseProductEndsItsProcessesAndReportsWhatItCouldNotClose()
        {
            using (var server = new ServerRig())
            using (var client = new ClientHost(new Dictionary<string, string> { { "LoggingLevel", "4" } }, server: server))
            {
                client.AddProduct("beta", "1.0", executables: "demoapp");
                client.AddProduct("gamma", "1.0", executables: "stubborn");
                client.Start();
                var app = StartNamed(client, "demoapp", "/bin/sleep", "60");
                // The shell ignores TERM and loops forever, so the client's close cannot end it.
                var stubborn = StartNamed(client, "stubborn", "/bin/sh", "-c \"trap '' TERM; while :; do sleep 1; done\"");
                try
                {
                    Assert.True(server.Saw("Ping Starting"));
                    server.Server.Command("close beta");
                    // The sleep copy has to exit within 15 seconds of the close command.
                    Assert.True(app.WaitForExit(15000));
                    Assert.True(ClientHost.WaitFor(() => client.EventLogLines().Any(l => l.EndsWith("closed: beta"))));

                    server.Server.Command("close gamma");
                    Assert.True(ClientHost.WaitFor(() => client.EventLogLines().Any(l => l.Contains("failed to close gamma: Could not close stubborn"))));
                    // The stubborn process is left running, and the failure is only logged.
                    Assert.False(stubborn.HasExited);
                }
                finally
                {
                    // Killed in finally so the looping shell never outlives the test.
                    stubborn.Kill();
                }
            }
        }

        [Fact]
        public void RestartCallsShutdownAndNextStartPingsRestarting()
        {
            using (var server = new ServerRig())
            {
                using (var client = StartClient(server, null, "alpha"))
                {
                    server.Server.Command("restart");
                    // The client's shutdown call is written to ShutdownLog, which is polled until
                    // it shows a restart.
                    Assert.True(ClientHost.WaitFor(() => File.Exists(client.ShutdownLog) && File.ReadAllText(client.ShutdownLog).Contains("shutdown /r")));
                    client.Stop();
                    // Stopping the client sends Disconnecting to the server.
                    Assert.True(server.Saw("Disconnecting"));

                    client.Start();
                    // After a restart command, the next start pings with the Restarting status
                    // instead of Starting.
                    Assert.True(server.Saw("Ping Restarting"));
                    server.Server.Command("ping");
                    Assert.True(server.Saw("Acknowledge Running"));
                }
            }
        }
    }
}
