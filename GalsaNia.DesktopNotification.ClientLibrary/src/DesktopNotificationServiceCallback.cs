using System;
using GalsaNia.DesktopNotification.ClientLibrary.DesktopNotificationServiceReference;
using System.Diagnostics;
using System.Windows.Forms;

namespace GalsaNia.DesktopNotification.ClientLibrary
{
    public class DesktopNotificationServiceCallback : IDesktopNotificationServiceCallback
    {
        /// <summary>
        /// Raised when the event names supported by 
        /// this client has been refreshed. 
        /// </summary>
        public event EventHandler<SupportedEventsChangedEventArgs> OnSupportedEventsChanged;

        /// <summary>
        /// Raised when a notification received for subscribed event names.
        /// </summary>
        public event EventHandler<NotificationReceivedEventArgs> OnNotificationReceived;

        /// <summary>
        /// Method called by server when the event names supported by also be handled 
        /// or when initial subscription list is sent to UI client. 
        /// Will be triggered in response to Subscribe() call.
        /// </summary>
        /// <param name="eventNames"></param>
        public void SupportedEvents( string[] eventNames)
        {
            if( OnSupportedEventsChanged != null )
            {
                OnSupportedEventsChanged( this, new SupportedEventsChangedEventArgs() { SupportedEvents = eventNames } );
            }
        }

        /// <summary>
        /// Method called by server when a subscribed notification 
        /// </summary>
        /// <param name="message">Message received from server.</param>
        public void Notification(string eventName, string title, string message, string toolTipIconName)
        {
            Trace.WriteLine( "Notification received: " + message );

            ToolTipIcon icon;
            try
            {
                icon = (ToolTipIcon)Enum.Parse( typeof( ToolTipIcon ), toolTipIconName );
            }
            catch( Exception ex )
            {
                Trace.WriteLine( "DesktopNotificationCallback.Notification() failed: " + ex.Message );
                icon = ToolTipIcon.None;
            }
            NotificationReceivedEventArgs args = new NotificationReceivedEventArgs()
            {
                EventName = eventName,
                Title = title,
                Message = message,
                Icon = icon
            };

            EventHandler<NotificationReceivedEventArgs> handler = OnNotificationReceived;
            if( handler != null )
            {
                handler( this, args );
            }
        }
    }
}
