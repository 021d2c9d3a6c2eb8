/*
 * Entry point for a Windows service executable that can also install and uninstall itself. Main
 * first reads the service's current status by name, then uses the first argument to choose an
 * action: install through a transacted installer, uninstall, or hand control to the service
 * runtime. Install and Uninstall set up the same installer context, which points at this
 * executable's own path. The status check guards each action, so install runs only when no service
 * with that name exists and uninstall only when one does.
 */
namespace GalsaNia.Client.WindowsService
{
    using System;
    using System.Collections;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.Reflection;
    using System.ServiceProcess;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Stays 0 on every path except a failed install, which sets it to -1.
            int errorCode = 0;
            if (args != null && args.Length > 0)
            {
                // The status is read once before the command is chosen, so every branch works from
                // the same snapshot.
                ServiceStatus serviceStatus = GetServiceStatus(ClientWindowsService.ServiceBaseServiceName);
                if (IsInstallCommand(args))
                {
                    // Skipping install when the service already exists makes a repeated /install
                    // do nothing and return 0.
                    if ((serviceStatus & ServiceStatus.Installed) == 0)
                    {
                        string message;
                        if (Install(out message))
                        {
                            Trace.WriteLine(message);
                        }
                        else
                        {
                            Trace.WriteLine(message);
                            errorCode = -1;
                        }
                    }
                }
                else if (IsUninstallCommand(args))
                {
                    if ((serviceStatus & ServiceStatus.Installed) != 0)
                    {
                        Uninstall();
                    }
                }
                else if ((serviceStatus & ServiceStatus.Installed) != 0 && 
                         (serviceStatus & ServiceStatus.Running) == 0)
                {
                    // Any other argument runs the service only if it is installed and not running;
                    // for example, status Installed|Running (3) skips this and Main returns 0.
                    RunService();
                }
            }
            else
            {
                RunService();
            }

            return errorCode;
        }

        internal static void RunService()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] { new ClientWindowsService() };
            // ServiceBase.Run blocks until the hosted services stop.
            ServiceBase.Run(servicesToRun);
        }

        internal static bool IsInstallCommand(string[] commandLineArgs)
        {
            // Only the first argument is checked, after lowercasing, so "/INSTALL" matches but
            // "-install" or "install" do not.
            return commandLineArgs != null && commandLineArgs.Length > 0 && commandLineArgs[0].ToLower().Equals("/install");
        }

        internal static bool IsUninstallCommand(string[] commandLineArgs)
        {
            return commandLineArgs != null && commandLineArgs.Length > 0 && commandLineArgs[0].ToLower().Equals("/uninstall");
        }

        /// <summary>
        /// Returns true with result "Success", or false with result holding the exception message
        /// when the install step throws.
        /// </summary>
        internal static bool Install(out string result)
        {
            bool success = false;
            var installer = new TransactedInstaller();
            ClientWindowsServiceInstaller installerFromClientWindowsService = new ClientWindowsServiceInstaller();
            installer.Installers.Add(installerFromClientWindowsService);
            string exeFilename = Assembly.GetExecutingAssembly().Location;
            // The /assemblypath parameter tells the installer which executable the service
            // registration refers to; here it is the running assembly.
            string[] commandLine = new[] { string.Format("/assemblypath={0}", exeFilename) };
            try
            {
                var installContext = new InstallContext(null, commandLine);
                installer.Context = installContext;
                // The empty Hashtable receives saved installer state; TransactedInstaller rolls
                // back completed steps if a later one fails.
                installer.Install(new Hashtable());
                result = "Success";
                success = true;
            }
            catch (Exception exception)
            {
                result = "Failed to install the service: " + exception.Message;
            }

            return success;
        }

        internal static void Uninstall()
        {
            var installer = new TransactedInstaller();
            ClientWindowsServiceInstaller installerFromClientWindowsService = new ClientWindowsServiceInstaller();
            installer.Installers.Add(installerFromClientWindowsService);
            string exeFilename = Assembly.GetExecutingAssembly().Location;
            string[] commandLine = new[] { string.Format("/assemblypath={0}", exeFilename) };
            var installContext = new InstallContext(null, commandLine);
            installer.Context = installContext;
            // There is no try block here, so any exception from uninstalling propagates out of
            // Main.
            installer.Uninstall(null);
        }

        internal static ServiceStatus GetServiceStatus(string serviceName)
        {
            ServiceStatus serviceStatus = ServiceStatus.Unknown;
            // Every installed service is scanned, and the name comparison is exact and
            // case-sensitive.
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName == serviceName)
                {
                    serviceStatus |= ServiceStatus.Installed;
                    // A stopped or paused service yields Installed (1) alone, without the Running
                    // flag.
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        serviceStatus |= ServiceStatus.Running;
                    }
                }
            }

            return serviceStatus;
        }

        /// <summary>
        /// Flags let the values combine: installed and running gives 3, while Unknown (0) means no
        /// service with that name was found.
        /// </summary>
        [Flags]
        internal enum ServiceStatus
        {
            Unknown = 0,
            Installed = 1,
            Running = 2,
        }
    }
}
