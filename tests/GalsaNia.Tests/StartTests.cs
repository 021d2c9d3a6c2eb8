/*
 * Starts the client service through ClientHost with different settings and polls with
 * ClientHost.WaitFor for the callback port and the event log lines. At logging level 4 a line
 * ending "ServerCallbackService started." must appear. At level 1 no line may contain "started.".
 * Without the seeded registry the service must log that .NET 3.5 is missing and leave the port
 * closed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace GalsaNia.Tests
{
    public class StartTests
    {
        [Fact]
        public void ServiceOpensCallbackPortAndLogsStartLinesAtVerboseLevel()
        {
            using (var client = new ClientHost(new Dictionary<string, string> { { "LoggingLevel", "4" } }))
            {
                client.Start();
                Assert.True(ClientHost.WaitFor(ClientHost.PortOpen));
                Assert.True(ClientHost.WaitFor(() => client.EventLogLines().Any(l => l.EndsWith("ServerCallbackService started."))));
            }
        }

        [Fact]
        public void ServiceLogsNoStartLinesAtErrorsLevel()
        {
            using (var client = new ClientHost(new Dictionary<string, string> { { "LoggingLevel", "1" } }))
            {
                client.Start();
                Assert.True(ClientHost.WaitFor(ClientHost.PortOpen));
                // WaitFor can only show that something appears, not that it never does, so the
                // test pauses before checking that no start line was written.
                Thread.Sleep(1000);
                Assert.DoesNotContain(client.EventLogLines(), l => l.Contains("started."));
            }
        }

        [Fact]
        public void ServiceRefusesToStartWithoutNet35()
        {
            using (var client = new ClientHost(seedRegistry: false))
            {
                client.Start();
                Assert.True(ClientHost.WaitFor(() => client.EventLogLines().Any(l => l.Contains(".NET3.5 is not installed"))));
                // The pause gives a port that might open after the refusal line is logged time to
                // do so before the port is checked.
                Thread.Sleep(1000);
                Assert.False(ClientHost.PortOpen());
            }
        }
    }
}
