/*
 * Pairs a subscriber address with the administrative events it subscribes to, and can be
 * serialized both by data contract and by the classic serializer.
 */
using System;
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [Serializable]
    [DataContract]
    public class SimEmailSubscription
    {
        [DataMember]
        public string EmailAddress { get; set; }
        [DataMember]
        public SimAdministrativeEvent SimAdmininstrativeEvents { get; set; }

        /// <summary>
        /// Defaults to an empty address and None, so a new subscription selects no events.
        /// </summary>
        public SimEmailSubscription()
        {
            EmailAddress = String.Empty;
            SimAdmininstrativeEvents = SimAdministrativeEvent.None;
        }

        public SimEmailSubscription(string subscriberAddress, SimAdministrativeEvent simEvents)
        {
            EmailAddress = subscriberAddress;
            SimAdmininstrativeEvents = simEvents;
        }
    }
}
