using System.ServiceModel;

namespace GalsaNia.DesktopNotification.ClientLibrary.DesktopNotificationServiceReference
{
[System.ServiceModel.ServiceContractAttribute(Namespace="http://GalsaNia.2.0", ConfigurationName="DesktopNotificationServiceReference.IDesktopNotificationService", CallbackContract=typeof(GalsaNia.DesktopNotification.ClientLibrary.DesktopNotificationServiceReference.IDesktopNotificationServiceCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public interface IDesktopNotificationService {
    
    [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://GalsaNia.2.0/IDesktopNotificationService/Ping")]
    void Ping();
    
    [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://GalsaNia.2.0/IDesktopNotificationService/QueryEvents")]
    void QueryEvents();
    
    [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://GalsaNia.2.0/IDesktopNotificationService/Subscribe")]
    void Subscribe(string[] eventNames);
    
    [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://GalsaNia.2.0/IDesktopNotificationService/Unsubscribe")]
    void Unsubscribe(string[] events);
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public interface IDesktopNotificationServiceCallback {
    
    [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://GalsaNia.2.0/IDesktopNotificationService/SupportedEvents")]
    void SupportedEvents(string[] eventNames);
    
    [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://GalsaNia.2.0/IDesktopNotificationService/Notification")]
    void Notification(string eventName, string title, string message, string toolTipIconName);
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public partial class DesktopNotificationServiceClient : System.ServiceModel.DuplexClientBase<GalsaNia.DesktopNotification.ClientLibrary.DesktopNotificationServiceReference.IDesktopNotificationService>, GalsaNia.DesktopNotification.ClientLibrary.DesktopNotificationServiceReference.IDesktopNotificationService {
    
    public DesktopNotificationServiceClient(System.ServiceModel.InstanceContext callbackInstance) : 
            base(callbackInstance) {
    }
    
    public void Ping() {
        base.Channel.Ping();
    }
    
    public void QueryEvents() {
        base.Channel.QueryEvents();
    }
    
    public void Subscribe(string[] eventNames) {
        base.Channel.Subscribe(eventNames);
    }
    
    public void Unsubscribe(string[] events) {
        base.Channel.Unsubscribe(events);
    }
}
}
