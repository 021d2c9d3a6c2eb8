/*
 * Receives refresh requests on a single-instance service and passes each caller's server address
 * on to subscribers of RefreshProductInventory. Because one instance serves every call, handlers
 * attached once see all requests; with no handler attached a call is ignored.
 */
namespace GalsaNia.ClientShared
{
    #region Usings

    using System;
    using System.ServiceModel;

    using GalsaNia.Client.ServerCallbackService;
    using GalsaNia.LinkedSource;
    using GalsaNia.Shared;

    #endregion

    /// <summary>
    /// Check for upgrade service.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CheckUpgradeAvailableService : ICheckUpgradeAvailable
    {
        #region Events

        /// <summary>
        /// Raised once for each Refresh call while a handler is attached; the args carry only the
        /// address the caller sent.
        /// </summary>
        public event EventHandler<ServerRequestReceivedEventArgs> RefreshProductInventory;

        #endregion

        #region Implemented Interfaces

        #region ICheckUpgradeAvailable

        public void Refresh(string serverAddress)
        {
            if (this.RefreshProductInventory != null)
            {
                var eventArgs = new ServerRequestReceivedEventArgs
                                    {
                                        ServerAddress = serverAddress
                                    };

                this.RefreshProductInventory(this, eventArgs);
            }
        }

        #endregion

        #endregion
    }
}
