using System;
using System.Collections.Generic;
using System.Linq;
using SimServer;

namespace GalsaNia.Tests
{
    /// <summary>The SimServer stand-in hosted in the test, with the calls it received.</summary>
    public sealed class ServerRig : IDisposable
    {
        private readonly List<string> calls = new List<string>();

        public ServerRig()
        {
            Server = new Server(8110, 8111, "127.0.0.1", ClientHost.CallbackPort);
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
            Server.Dispose();
        }
    }
}
