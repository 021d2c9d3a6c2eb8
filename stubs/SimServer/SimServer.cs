// Stand-in for the management server, not part of the client: it hosts the services the client calls
// (ClientManagerService, and the streamed ClientDownloadService that serves registered files) and prints
// each call it receives; typed commands call the client's IServerCallbackService.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using GalsaNia.ClientShared;
using GalsaNia.Shared;

namespace SimServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ClientManagerService : IClientManagerService
    {
        public event Action<string> Received;

        public void Ping(string machineName, SimState state) { Report("Ping " + machineName + " " + state); }

        public void Acknowledge(string machineName, SimState state) { Report("Acknowledge " + machineName + " " + state); }

        public void Disconnecting(string machineName) { Report("Disconnecting " + machineName); }

        public void Inventory(string machineName, InstalledProduct[] inventory)
        {
            Report("Inventory " + machineName + string.Concat(inventory.Select(p => " " + p.ProductId + ":" + p.ProductVersion)));
        }

        public void InventoryChanged(string machineName, InstalledProduct product) { Report("InventoryChanged " + machineName + " " + product.ProductId + ":" + product.ProductVersion); }

        public void ProductStatusChanged(string machineName, InstalledProduct product)
        {
            Report("ProductStatusChanged " + machineName + " " + product.ProductId + ":" + product.ProductVersion + (product.IsRunning ? " running" : " stopped"));
        }

        public void InstallStatus(ClientUpgradeInfo clientInfo) { Report("InstallStatus " + clientInfo.MachineName + " " + clientInfo.UpgradeId + " " + clientInfo.State + " " + clientInfo.Progress); }

        public void LogEvent(string machineName, string description) { Report("LogEvent " + machineName + " " + description); }

        public IAsyncResult BeginPing(string machineName, SimState state, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public void EndPing(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginAcknowledge(string machineName, SimState state, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public void EndAcknowledge(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginDisconnecting(string machineName, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public void EndDisconnecting(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginInventory(string machineName, InstalledProduct[] inventory, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public void EndInventory(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginInventoryChanged(string machineName, InstalledProduct product, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public void EndInventoryChanged(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginProductStatusChanged(string machineName, InstalledProduct product, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public void EndProductStatusChanged(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginInstallStatus(ClientUpgradeInfo clientInfo, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public void EndInstallStatus(IAsyncResult result) { throw new NotSupportedException(); }
        public IAsyncResult BeginLogEvent(string machineName, string description, AsyncCallback callback, object asyncState) { throw new NotSupportedException(); }
        public void EndLogEvent(IAsyncResult result) { throw new NotSupportedException(); }

        private void Report(string line)
        {
            var handler = Received;
            if (handler != null)
            {
                handler(line);
            }
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class StreamingDownloadService : IStreamingDownload
    {
        private readonly ConcurrentDictionary<Guid, string> files = new ConcurrentDictionary<Guid, string>();

        public Guid Register(string file)
        {
            var id = Guid.NewGuid();
            files[id] = file;
            return id;
        }

        public Stream Download(Guid upgradeId)
        {
            string file;
            if (!files.TryGetValue(upgradeId, out file))
            {
                throw new FaultException("Unknown upgrade " + upgradeId);
            }

            return File.OpenRead(file);
        }
    }

    public sealed class Server : IDisposable
    {
        private readonly ServiceHost managerHost;
        private readonly ServiceHost downloadHost;
        private readonly string clientUri;

        public Server(int managementPort, int downloadPort, string clientAddress, int callbackPort)
        {
            Manager = new ClientManagerService();
            Downloads = new StreamingDownloadService();
            managerHost = new ServiceHost(Manager);
            managerHost.AddServiceEndpoint(typeof(IClientManagerService), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + managementPort + "/SimServer/ClientManagerService");
            downloadHost = new ServiceHost(Downloads);
            var streamed = new NetTcpBinding(SecurityMode.None) { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = long.MaxValue };
            downloadHost.AddServiceEndpoint(typeof(IStreamingDownload), streamed, "net.tcp://localhost:" + downloadPort + "/SimServer/ClientDownloadService");
            clientUri = "net.tcp://" + clientAddress + ":" + callbackPort + "/SimClient/ServerCallbackService";
            // One session at a time on the manager's port. Mono's listener compares each new connection's peer with
            // those of its open sessions; a session that closes meanwhile throws there, and the new connection is
            // dropped unanswered (its caller waits for the preamble ack for good). The next session is taken only
            // once the last one is closed and gone from that list.
            managerHost.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 1 });
            downloadHost.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 1000, MaxConcurrentCalls = 1000, MaxConcurrentInstances = 1000 });
            foreach (var host in new[] { managerHost, downloadHost })
            {
                host.Open();
            }
        }

        public ClientManagerService Manager { get; private set; }

        public StreamingDownloadService Downloads { get; private set; }

        /// <summary>Calls the client's callback service once.</summary>
        public void Call(Action<IServerCallbackService> call)
        {
            var factory = new ChannelFactory<IServerCallbackService>(new NetTcpBinding(SecurityMode.None), clientUri);
            try
            {
                var channel = factory.CreateChannel();
                call(channel);
                ((IClientChannel)channel).Close();
            }
            finally
            {
                factory.Abort();
            }
        }

        /// <summary>Sends an upgrade of FILE to the client; returns the upgrade id the file is served under.</summary>
        public Guid Upgrade(string productId, string version, string file, string args, Action<ClientDownloadInfo> amend = null)
        {
            var info = new ClientDownloadInfo
            {
                ProductId = productId,
                ProductVersion = version,
                UpgradeId = Downloads.Register(file),
                InstallerFileName = Path.GetFileName(file),
                FileSize = new FileInfo(file).Length,
                CommandLineArgs = args
            };
            if (amend != null)
            {
                amend(info);
            }

            Call(c => c.UpgradeRequired(info));
            return info.UpgradeId;
        }

        /// <summary>Runs one typed command; returns false when it is not known.</summary>
        public bool Command(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }

            var rest = words.Skip(1).ToArray();
            switch (words[0])
            {
                case "ping": Call(c => c.Ping("ping")); break;
                case "refresh": Call(c => c.Refresh()); break;
                case "message": Call(c => c.Message(string.Join(" ", rest))); break;
                case "refreshproduct": Call(c => c.RefreshProduct(rest[0])); break;
                case "upgrade": Console.WriteLine("upgrade id " + Upgrade(rest[0], rest[1], rest[2], string.Join(" ", rest.Skip(3)))); break;
                case "pending": Call(c => c.UpgradePending(new Product(rest[0], rest[1], rest[0]))); break;
                case "noupgrade": Call(c => c.NoUpgradeRequired(rest[0], rest[1], string.Empty)); break;
                case "monitor": Call(c => c.Monitor(rest, true)); break;
                case "unmonitor": Call(c => c.Monitor(rest, false)); break;
                case "restart": Call(c => c.Restart()); break;
                case "close": Call(c => c.CloseProduct(rest[0])); break;
                default: return false;
            }

            return true;
        }

        public void Dispose()
        {
            foreach (var host in new[] { managerHost, downloadHost })
            {
                try
                {
                    host.Close();
                }
                catch (CommunicationException)
                {
                    host.Abort();
                }
            }
        }
    }

    internal static class Program
    {
        private static int Setting(string key, int fallback)
        {
            int value;
            return int.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : fallback;
        }

        private static void Main()
        {
            using (var server = new Server(Setting("ClientManagementPort", 8110), Setting("StreamingDownloadPort", 8111), ConfigurationManager.AppSettings["ClientAddress"] ?? "localhost", Setting("ServerCallbackPort", 8112)))
            {
                server.Manager.Received += Console.WriteLine;
                Console.WriteLine("SimServer ready. Commands: ping, refresh, message TEXT, refreshproduct ID, upgrade ID VERSION FILE [ARGS], pending ID VERSION, noupgrade ID VERSION, monitor ID..., unmonitor ID..., restart, close ID, quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        if (!server.Command(line))
                        {
                            Console.WriteLine("unknown command: " + line);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("failed: " + e.Message);
                    }
                }
            }
        }
    }
}
