/*
 * Defines the session-based contract that clients call; every operation is one-way, so results
 * such as the event list come back through the IDesktopNotificationServiceCallback contract named
 * as its callback.
 */
using System.ServiceModel;

namespace GalsaNia.DesktopNotification.Service
{
    [ServiceContract(CallbackContract = typeof(IDesktopNotificationServiceCallback), Namespace = "http://GalsaNia.2.0", SessionMode = SessionMode.Required)]
    public interface IDesktopNotificationService
    {
        [OperationContract(IsOneWay = true)]
        void Ping();

        [OperationContract(IsOneWay = true)]
        void QueryEvents();

        [OperationContract(IsOneWay = true)]
        void Subscribe(string[] eventNames);

        [OperationContract(IsOneWay = true)]
        void Unsubscribe(string[] events);
    }
}
