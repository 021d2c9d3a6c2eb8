/*
 * Holds the caller address resolved for ping, acknowledge and refresh callbacks.
 */
using System;

namespace GalsaNia.Client.ServerCallbackService
{
  public class ServerRequestReceivedEventArgs : EventArgs
  {
    public string ServerAddress { get; set; }
  }
}
