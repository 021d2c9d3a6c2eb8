/*
 * Tells the install tooling how to register the service. A process installer runs it under the
 * LocalSystem account, and a service installer sets it to start automatically. The service
 * installer reuses the name constants from ClientWindowsService, so the installed service and the
 * running one agree.
 */
namespace GalsaNia.Client.WindowsService
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    /// <summary>
    /// Marks the class so that installer tools run it.
    /// </summary>
    [RunInstaller(true)]
    public class ClientWindowsServiceInstaller : Installer
    {
        private readonly ServiceProcessInstaller serviceProcessInstaller;
        private readonly ServiceInstaller serviceInstaller;

        public ClientWindowsServiceInstaller()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem };

            this.serviceInstaller = new ServiceInstaller
            {
                StartType = ServiceStartMode.Automatic,
                ServiceName = ClientWindowsService.ServiceBaseServiceName,
                DisplayName = ClientWindowsService.InstallerDisplayName
            };

            Installers.Add(this.serviceProcessInstaller);
            Installers.Add(this.serviceInstaller);
        }
    }
}
