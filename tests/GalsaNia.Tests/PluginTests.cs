/*
 * Checks two plugin pieces directly, without a running client: Wrapper keeps a supported version
 * in memory, in its ProductInfo and in the product's state file, and PluginManager still finishes
 * an inventory when its plugin folder cannot be created.
 */
using System.IO;
using System.Threading;
using GalsaNia.Shared.ManagedProductPluginManager;
using GalsaNia.Shared.ManagedProductPluginWrapper;
using Xunit;

namespace GalsaNia.Tests
{
    public class PluginTests
    {
        [Fact]
        public void WrapperReportsTheSupportedVersionItSet()
        {
            using (var host = new ClientHost())
            {
                // AddProduct returns the path of the product's state file, and the plugin DLL sits
                // beside it.
                var state = host.AddProduct("alpha", "1.0");
                var wrapper = new Wrapper();
                string description;
                Assert.Equal(Wrapper.LoadPluginResult.Success, wrapper.LoadPlugin(Path.Combine(Path.GetDirectoryName(state), "DemoProduct.dll"), out description));
                wrapper.SupportedVersion = "3.0";
                Assert.Equal("3.0", wrapper.SupportedVersion);
                Assert.Equal("3.0", wrapper.ProductInfo.SupportedVersion);
                // The setter also writes the value to the state file.
                Assert.Contains("SupportedVersion=3.0", File.ReadAllText(state));
            }
        }

        [Fact]
        public void InventoryOfAPluginFolderThatCannotBeMadeStillCompletes()
        {
            // GetTempFileName creates an empty file, so the path given as the plugin folder names
            // a file and cannot become a directory.
            using (var manager = new PluginManager(Path.GetTempFileName()))
            using (var done = new ManualResetEventSlim())
            {
                manager.RefreshInventoryComplete += (s, e) => done.Set();
                // RefreshInventory returns once the inventory is started; completion is signalled
                // by the event, awaited for up to 20 seconds.
                Assert.True(manager.RefreshInventory());
                Assert.True(done.Wait(20000));
                Assert.Empty(manager.ManagedProducts);
            }
        }
    }
}
