using System;
using System.Windows.Forms;

namespace GalsaNia.DesktopNotification.ClientLibrary
{
    /// <summary>
    /// Notification information to display on desktop.
    /// </summary>
    public class NotificationReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Name of 'event'
        /// </summary>
        public string EventName { get; set; }

        /// <summary>
        /// Title to display on the desktop.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Message to display on the desktop
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Icon to display on the desktop with message.
        /// </summary>
        public ToolTipIcon Icon { get; set; }
    }
}
