/*
 * Holds the event name, title, message and tool-tip icon name that the service stores under
 * EventName and sends to subscribers.
 */
namespace GalsaNia.DesktopNotification.Service
{
	public class Notification
	{
		public Notification(string eventName, string title, string message, string toolTipIconName)
		{
			EventName = eventName;
			Title = title;
			Message = message;
            ToolTipIconName = toolTipIconName;
		}

		public string EventName { get; set; }
		public string Title { get; set; }
		public string Message { get; set; }
        public string ToolTipIconName { get; set; }
	}
}
