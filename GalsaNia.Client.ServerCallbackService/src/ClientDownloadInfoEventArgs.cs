/*
 * Wraps the ClientDownloadInfo sent with an upgrade-required callback so event handlers can read
 * it.
 */
using System;
using GalsaNia.Shared;

namespace GalsaNia.Client.ServerCallbackService
{
  public class ClientDownloadInfoEventArgs : EventArgs
  {
    public ClientDownloadInfo Product { get; set; }

    public ClientDownloadInfoEventArgs(ClientDownloadInfo product)
    {
      Product = product;
    }
  }
}
