using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SimServer;

namespace GalsaNia.Tests
{
    /// <summary>The SimServer stand-in hosted in the test, with the calls it received.</summary>
    /// <remarks>Each test has a server of its own on ports of its own.</remarks>
    public sealed class ServerRig : IDisposable
    {
        private static int nextPort = 8140;
        private readonly List<string> calls = new List<string>();

        /// <summary>A server on the next two free ports of the tests.</summary>
        public ServerRig() : this(Interlocked.Add(ref nextPort, 2) - 2)
        {
        }

        private ServerRig(int managementPort) : this(managementPort, managementPort + 1)
        {
        }

        public ServerRig(int managementPort, int downloadPort)
        {
            ManagementPort = managementPort;
            DownloadPort = downloadPort;
            Server = new Server(managementPort, downloadPort, "127.0.0.1", ClientHost.CallbackPort);
            Server.Manager.Received += line =>
            {
                // Each call names the client's machine second: leave it out.
                var words = line.Split(new[] { ' ' }, 3);
                lock (calls)
                {
                    calls.Add(words[0] + (words.Length > 2 ? " " + words[2] : string.Empty));
                }
            };
        }

        public Server Server { get; private set; }

        public int ManagementPort { get; private set; }

        public int DownloadPort { get; private set; }

        public string[] Calls
        {
            get { lock (calls) { return calls.ToArray(); } }
        }

        public bool Saw(string call, int milliseconds = 90000)
        {
            if (!ClientHost.WaitFor(() => Calls.Contains(call), milliseconds))
            {
                throw new TimeoutException("not received: " + call + "; received:\n" + string.Join("\n", Calls));
            }

            return true;
        }

        /// <summary>The InstallStatus call the client makes for an upgrade.</summary>
        public static string Status(Guid upgrade, GalsaNia.Shared.ClientUpgradeState state, int progress)
        {
            return "InstallStatus " + upgrade + " " + state + " " + progress;
        }

        public int Count(string call)
        {
            return Calls.Count(c => c == call);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
