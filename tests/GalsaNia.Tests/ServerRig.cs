using System;
using System.Collections.Generic;
using System.Linq;
using SimServer;

namespace GalsaNia.Tests
{
    /// <summary>The SimServer stand-in hosted in the test, with the calls it received.</summary>
    /// <remarks>
    /// Mono's net.tcp listener, closed and opened again on the same port in one process, now and then
    /// leaves a new connection without its preamble ack: the tests share one server on the client's ports.
    /// </remarks>
    public sealed class ServerRig : IDisposable
    {
        private static readonly Lazy<ServerRig> SharedRig = new Lazy<ServerRig>(() => new ServerRig(8110, 8111));
        private readonly List<string> calls = new List<string>();
        private readonly bool shared;

        /// <summary>The shared server on the client's default ports, with no calls received yet.</summary>
        public ServerRig()
        {
            Server = SharedRig.Value.Server;
            calls = SharedRig.Value.calls;
            lock (calls)
            {
                calls.Clear();
            }

            shared = true;
        }

        /// <summary>A server of its own on other ports, closed when disposed.</summary>
        public ServerRig(int managementPort, int downloadPort)
        {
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

        public int Count(string call)
        {
            return Calls.Count(c => c == call);
        }

        public void Dispose()
        {
            if (!shared)
            {
                Server.Dispose();
            }
        }
    }
}
