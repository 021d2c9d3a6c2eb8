/*
 * Lists the one-way operations the service calls on a client: delivering the supported event names
 * and delivering each notification's fields.
 */
using System.ServiceModel;

namespace GalsaNia.DesktopNotification.Service
{
    public interface IDesktopNotificationServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void SupportedEvents(string[] eventNames);

        [OperationContract(IsOneWay = true)]
        void Notification(string eventName, string title, string message, string toolTipIconName);
    }
}
