namespace GalsaNia.Shared
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Object that represents an upgrade event, subclasses Upgrade and also includes an EventType field.
    /// </summary>
    [DataContract]
    public class UpgradeEvent : Upgrade
    {
        /// <summary>
        /// Gets or sets the type of the event.
        /// </summary>
        /// <value>The type of the event.</value>
        [DataMember]
        public UpgradeEventType EventType
        {
            get;
            set;
        }
    }
}
