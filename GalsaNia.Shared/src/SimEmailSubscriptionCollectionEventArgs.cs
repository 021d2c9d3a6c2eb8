/*
 * Event data carrying an array of SimEmailSubscription entries, kept as the caller's own array.
 */
using System;

namespace GalsaNia.Shared
{
    public class SimEmailSubscriptionCollectionEventArgs : EventArgs
    {
        public SimEmailSubscription[] Subscriptions { get; set; }
        public SimEmailSubscriptionCollectionEventArgs(SimEmailSubscription[] subscriptions)
        {
            Subscriptions = subscriptions;
        }
    }
}
