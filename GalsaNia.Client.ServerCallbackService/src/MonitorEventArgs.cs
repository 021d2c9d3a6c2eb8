/*
 * Event data for a monitor callback: the on/off flag and the product ids it applies to.
 */
using System;

namespace GalsaNia.Client.ServerCallbackService
{
  public class MonitorEventArgs : EventArgs
  {
    public bool Monitor { get; set; }
    public string [] ProductIds { get; set; }

    public MonitorEventArgs(bool monitor, string [] productIds)
    {
      Monitor = monitor;
      ProductIds = productIds;
    }
  }
}
