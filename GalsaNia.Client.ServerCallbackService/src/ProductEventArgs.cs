/*
 * Wraps the Product sent with an upgrade-pending callback for event handlers.
 */
using System;
using GalsaNia.Shared;

namespace GalsaNia.Client.ServerCallbackService
{
  public class ProductEventArgs : EventArgs
  {
    public Product Product { get; set; }

    public ProductEventArgs(Product product)
    {
      Product = product;
    }
  }
}
