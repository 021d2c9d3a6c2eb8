/*
 * Hosts the client as a Windows service: the constructor prepares a dedicated event log, and
 * OnStart creates a SimClient, routes each status it raises into that log and starts it. OnStop
 * disposes the client and clears the field. The event log object is created by
 * InitializeComponent, so that call must run before the constructor configures the log.
 */
namespace GalsaNia.Client.WindowsService
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.ServiceProcess;

    using GalsaNia.Client.Core;
    using GalsaNia.Shared;

    public class ClientWindowsService : ServiceBase
    {
        public const string InstallerDisplayName = "Sage Installation Manager Client";
        public const string ServiceBaseServiceName = "SageInstMgrClient";

        private SimClient simClient;
        private IContainer components;
        private EventLog eventLog;

        public ClientWindowsService()
        {
            // Must come first: it creates the event log object and sets a placeholder service name
            // that the next line overwrites.
            this.InitializeComponent();

            this.ServiceName = ServiceBaseServiceName;

            const string ClientLogName = "Sim Client";
            const string SourceName = "SimClient";
            // Limits the permissions of this frame to event-log administration on the local
            // machine before the source is checked and created.
            EventLogPermission eventLogPermission = new EventLogPermission(EventLogPermissionAccess.Administer, ".");
            eventLogPermission.PermitOnly();
            if (!EventLog.SourceExists(SourceName))
            {
                EventLog.CreateEventSource(SourceName, ClientLogName);
            }

            this.eventLog.Source = SourceName;
            this.eventLog.Log = ClientLogName;
            try
            {
                // Lets the log overwrite old entries once it reaches its cap of 10240 KB, which is
                // 10 MB.
                this.eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 7);
                this.eventLog.MaximumKilobytes = 10240;
            }
            catch (NotSupportedException exception)
            {
                // The host's event log keeps its own size and overflow policy.
                Trace.WriteLine("ClientWindowsService: event log settings not supported: " + exception.Message);
            }
        }

        protected override void OnStart(string[] args)
        {
            this.simClient = new SimClient();
            this.simClient.StatusReceived += (s, e) =>
            {
                try
                {
                    // Writing needs a source, so the write is skipped if none has been set.
                    if (this.eventLog != null && !string.IsNullOrEmpty(this.eventLog.Source))
                    {
                        this.eventLog.WriteEntry(e.Value);
                    }
                }
                catch (Win32Exception exception)
                {
                    // A failed write, such as on a full log, is traced and swallowed so the error
                    // never reaches the client code that raised the status.
                    Trace.WriteLine("The Sim Client event log is full --  " + exception.ToString());
                }
            };
            this.simClient.Start();
        }

        protected override void OnStop()
        {
            // Errors from Dispose are only traced, and the field is cleared either way, so a
            // repeated stop does nothing.
            if (this.simClient != null)
            {
                try
                {
                    this.simClient.Dispose();
                }
                catch (Exception exception)
                {
                    Trace.WriteLine("ClientWindowsService.OnStop() failed: " + exception.Message);
                }

                this.simClient = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.eventLog = new EventLog();
            ((ISupportInitialize)(this.eventLog)).BeginInit();
            this.ServiceName = "Service1";
            ((ISupportInitialize)(this.eventLog)).EndInit();
        }

        #endregion
    }
}
