using System;

namespace GalsaNia.DesktopNotification.ClientLibrary
{
    /// <summary>
    /// Contains the event names that the remote notification service handles
    /// and can raise notifications.
    /// </summary>
    public class SupportedEventsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// String of event names that are supported.
        /// </summary>
        public string[] SupportedEvents { get; set; }
    }
}
