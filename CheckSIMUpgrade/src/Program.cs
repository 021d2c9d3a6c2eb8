/*
 * Reads an optional update server address from the command line and hands it, through a single
 * Refresh call, to a service listening on a local named pipe. Any exception during connection or
 * the call is traced and not retried, and the channel factory is closed afterwards only if it
 * reached the Opened state.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using GalsaNia.ClientShared;

namespace CheckSIMUpgrade
{
    class Program
    {
        /// <summary>
        /// Starts upgrade of SIM Client if one is available
        /// </summary>
        /// <param name="args">Arguments: "/serverAddress:a"</param>
        static void Main(string[] args)
        {
            var updateServer = "";
            // A later matching argument overwrites an earlier one; with no match, an empty string
            // is sent.
            foreach (string commandArg in args)
            {
                if (commandArg.StartsWith("/serverAddress:", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Cuts at the first colon only, so "/serverAddress:srv:8080" yields
                    // "srv:8080".
                    updateServer = commandArg.Substring(commandArg.IndexOf(':') + 1);
                }
            }
            
            ChannelFactory<ICheckUpgradeAvailable> factory = null;
            try
            {
                factory = new ChannelFactory<ICheckUpgradeAvailable>(new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport), new EndpointAddress("net.pipe://localhost/SimCheckUpgrade"));
                ICheckUpgradeAvailable proxy = factory.CreateChannel();   
                proxy.Refresh(updateServer);
            }
            catch (Exception)
            {
                Trace.WriteLine("Unable to open connection to SIM Client via CheckUpgradeAvailableService");
                //don't try again
            }
            finally
            {
                // Close is skipped for a factory that never opened or has faulted, and its own
                // failure is only traced.
                if (factory != null && factory.State == CommunicationState.Opened)
                {
                    try
                    {
                        factory.Close();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("CheckSIMUpgrade failed: " + ex.Message);
                    }
                }
            }
        }
    }
}
