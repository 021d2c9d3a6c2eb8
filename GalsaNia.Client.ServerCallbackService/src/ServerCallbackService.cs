/*
 * Receives callbacks from the server over WCF and turns each one into a .NET event for the client
 * to handle. Each operation first checks whether its event has a subscriber and does nothing
 * otherwise. If there is one, it raises the event on the calling thread, with the call's arguments
 * wrapped in an EventArgs type. Ping, Acknowledge and Refresh also report which server called,
 * found through the current operation context.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using GalsaNia.ClientShared;
using GalsaNia.Shared;

namespace GalsaNia.Client.ServerCallbackService
{
  /// <summary>
  /// With InstanceContextMode.Single one object serves every incoming call, so handlers attached to
  /// that object see all server callbacks.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
  public class ServerCallbackService : IServerCallbackService
  {
    public event EventHandler<ServerRequestReceivedEventArgs> PingReceived;
    public event EventHandler<ServerRequestReceivedEventArgs> AcknowledgeReceived;
    public event EventHandler<ServerRequestReceivedEventArgs> RefreshRequestReceived;
    public event EventHandler<StringEventArgs> RefreshProductStatusRequestReceived;
    public event EventHandler<ProductEventArgs> UpgradePendingReceived;
    public event EventHandler<ClientDownloadInfoEventArgs> UpgradeRequiredReceived;
    public event EventHandler RestartRequestReceived;
    public event EventHandler<StringEventArgs> MessageReceived;
    public event EventHandler<InventoryResultEventArgs> NoUpgradeRequiredReceived;
    public event EventHandler<MonitorEventArgs> MonitorReceived;
    public event EventHandler<StringEventArgs> CloseProductReceived;

    /// <summary>
    /// The address lookup runs only when a handler is attached, and it must run inside the service
    /// call because it reads OperationContext.Current.
    /// </summary>
    public void Ping(string comment)
    {
      if (PingReceived != null)
      {
        var address = GetIpAddressFromOperationContext();
        PingReceived(this, new ServerRequestReceivedEventArgs { ServerAddress = address });
      }
    }

    public void Acknowledge(string comment)
    {
      if (AcknowledgeReceived != null)
      {
        var address = GetIpAddressFromOperationContext();
        AcknowledgeReceived(this, new ServerRequestReceivedEventArgs { ServerAddress = address });
      }
    }

    public void Refresh()
    {
      if (RefreshRequestReceived != null)
      {
        var address = GetIpAddressFromOperationContext();
        RefreshRequestReceived(this, new ServerRequestReceivedEventArgs { ServerAddress = address });
      }
    }

    /// <summary>
    /// Message, RefreshProduct, UpgradePending and UpgradeRequired pass their payload through
    /// unchanged, and no caller address is resolved for them.
    /// </summary>
    public void Message(string message)
    {
      if (MessageReceived != null)
      {
        MessageReceived(this, new StringEventArgs(message));
      }
    }

    public void RefreshProduct(string productName)
    {
      if (RefreshProductStatusRequestReceived != null)
      {
        RefreshProductStatusRequestReceived(this, new StringEventArgs(productName));
      }
    }

    public void UpgradePending(Product product)
    {
      if (UpgradePendingReceived != null)
      {
        UpgradePendingReceived(this, new ProductEventArgs(product));
      }
    }

    public void UpgradeRequired(ClientDownloadInfo product)
    {
      if (UpgradeRequiredReceived != null)
      {
        UpgradeRequiredReceived(this, new ClientDownloadInfoEventArgs(product));
      }
    }

    public void NoUpgradeRequired(string productId, string serverSupportedVersion, string clientInstalledVersion)
    {
      if (NoUpgradeRequiredReceived != null)
      {
        NoUpgradeRequiredReceived(this, new InventoryResultEventArgs(productId, serverSupportedVersion, clientInstalledVersion));
      }
    }

    /// <summary>
    /// Handlers get a bare EventArgs, so a restart request carries no data.
    /// </summary>
    public void Restart()
    {
      if (RestartRequestReceived != null)
      {
        RestartRequestReceived(this, new EventArgs());
      }
    }

    public void CloseProduct(string productId)
    {
      if (CloseProductReceived != null)
      {
        CloseProductReceived(this, new StringEventArgs(productId));
      }
    }

    /// <summary>
    /// The parameter order is swapped when building the event data: the flag goes first in
    /// MonitorEventArgs, then the ids.
    /// </summary>
    public void Monitor(string [] productIds, bool monitorProducts)
    {
      if (MonitorReceived != null)
      {
        MonitorReceived(this, new MonitorEventArgs(monitorProducts, productIds));
      }
    }

    /// <summary>
    /// Returns the caller's host as text, preferring the remote endpoint property and falling back
    /// to the channel's remote URI.
    /// </summary>
    static string GetIpAddressFromOperationContext()
    {
      var operationContext = OperationContext.Current;
      var properties = operationContext.IncomingMessageProperties;
      if (!properties.ContainsKey(RemoteEndpointMessageProperty.Name))
      {
        // The host's net.tcp sets no remote endpoint property: take the peer from the channel's remote address.
        return operationContext.Channel.RemoteAddress.Uri.Host;
      }

      var endpointProperty =
          (RemoteEndpointMessageProperty)properties[RemoteEndpointMessageProperty.Name];

      if (endpointProperty.Address != "::1")
      {
        return endpointProperty.Address;
      }

      // Use the "local" name instead of the IPv6 loopback address
      return "localhost";
    }
  }
}
