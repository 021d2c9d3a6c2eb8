/*
 * Event data carrying one SimEmailSubscription.
 */
using System;

namespace GalsaNia.Shared
{
    public class SimEmailSubscriptionEventArgs : EventArgs
    {
        public SimEmailSubscription Subscription { get; set; }

        public SimEmailSubscriptionEventArgs(SimEmailSubscription subscription)
        {
            Subscription = subscription;
        }

        /// <summary>
        /// Given only an address, builds a subscription with SimAdministrativeEvent.None, so it
        /// names a subscriber without any events.
        /// </summary>
        public SimEmailSubscriptionEventArgs(string subscriber)
        {
            Subscription = new SimEmailSubscription(subscriber, SimAdministrativeEvent.None);
        }
    }
}
