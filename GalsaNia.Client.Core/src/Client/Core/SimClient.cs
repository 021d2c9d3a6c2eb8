/*
 * Runs an agent that talks to one or more management servers over net.tcp. It hosts a callback
 * endpoint that the servers call, two local named-pipe endpoints, and a plugin manager that finds
 * the managed products and the server each one belongs to. Start arms a one-shot timer whose
 * callback opens these services and refreshes the inventory; that refresh pings servers, and a
 * failed ping queues the server for timed retries. Required upgrades are downloaded one at a time,
 * then installed one at a time, with progress reported back. Every outgoing call shares one proxy
 * field, one per-instance lock and a watchdog timer.
 */
namespace GalsaNia.Client.Core
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security.AccessControl;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Text;
    using System.Threading;
    using Microsoft.Win32;
    using GalsaNia.Client.ServerCallbackService;
    using GalsaNia.ClientShared;
    using GalsaNia.DesktopNotification.Service;
    using GalsaNia.LinkedSource;
    using GalsaNia.Shared;
    using GalsaNia.Shared.Authentication;
    using GalsaNia.Shared.ManagedProductPluginManager;
    using GalsaNia.Shared.ManagedProducts;
    using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

    /// <summary>
    /// The public surface is Start, Stop, Dispose, the Started flag and six events. StatusReceived,
    /// NoUpgradeRequired, InstallationComplete and StartupComplete are always raised through
    /// creationContext.Send.
    /// </summary>
    public class SimClient : IDisposable
    {
        /// <summary>
        /// Delay in milliseconds before the startup callback runs. DoDisconnectedFromServer also
        /// uses it as the first delay of the retry timer after a failed send.
        /// </summary>
        private const int StartupDelay = 1000;
        /// <summary>
        /// Period in milliseconds between ping retries. When SendPing itself fails, this is also
        /// the first delay. So a failed ping waits 6 s before its first retry, while a failed
        /// inventory or status send waits only 1 s.
        /// </summary>
        private const int RetryInterval = 6000;
        /// <summary>
        /// Period in milliseconds of the running-state check. The first check after a monitor
        /// request runs at once, because CreateMonitorTimer uses a due time of zero.
        /// </summary>
        private const int MonitorInterval = 6000;

        // A minute: NetTcpBinding's own open and send timeouts, which Mono's net.tcp channel does not apply while it
        // waits for the server's preamble ack.
        private const int SendTimeout = 60000;
        /// <summary>
        /// Used when the ClientDownloadRetryLimit setting is missing, unparsable or unreadable.
        /// OnDownloadComplete compares each job's attempt count against the limit.
        /// </summary>
        private const int DefaultDownloadRetryLimit = 5;

        // Five minutes
        private const int DefaultDownloadRetryInterval = 300000;

        // Data folder keys for the SimClient
        private static readonly string SimAppDataFolder = Path.Combine("Sage", "SimClient");

        // Data folder keys for the SimClient
        private const string SettingsFolder = "SimClientSettings";

        // Data folder keys for the SimClient
        private const string UpgradesFolder = "Upgrades";

        // Sixty seconds
        private const int DefaultPluginRetryInterval = 60000;

        /// <summary>
        /// Held while Install checks whether an installer exists and, if one does, queues the job
        /// instead of starting it.
        /// </summary>
        private readonly object installerLock = new object();
        /// <summary>
        /// Installs waiting for the running installer. OnInstallComplete dequeues one each time an
        /// install finishes, and Install skips any job whose UpgradeId is already queued.
        /// </summary>
        private readonly Queue<UpgradeJob> installQueue = new Queue<UpgradeJob>();

        /// <summary>
        /// Downloads waiting for the running downloader, first in first out. The queue object also
        /// serves as the lock that pairs the downloader check in StartDownload with the
        /// downloader's disposal in OnDownloadComplete.
        /// </summary>
        private readonly Queue<DownloadJob> downloadQueue = new Queue<DownloadJob>();
        /// <summary>
        /// Server addresses still owed a ping, always locked on itself. RetryTimerCallback takes
        /// one from the front on each tick, and SendPing puts a failing address back at the end, so
        /// several unreachable servers are tried in turn.
        /// </summary>
        private readonly List<string> pingList = new List<string>();

        /// <summary>
        /// Set at the end of Dispose(bool), so a second Dispose only sets disposingNow and returns.
        /// Start clears it.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Serializes creating and disposing retryTimer. SendPing, DoDisconnectedFromServer,
        /// RetryTimerCallback and Dispose can all attempt this on different threads.
        /// </summary>
        private readonly object retryTimerLock = new object();

        /// <summary>
        /// Products a server asked to watch, keyed by product id. The value is the running state
        /// last reported; null means nothing has been reported yet, so the next monitor tick sends
        /// the state whatever it is.
        /// </summary>
        private readonly Dictionary<string, bool?> monitoredProducts = new Dictionary<string, bool?>();
        /// <summary>
        /// Ids of products whose plugin reported them as not installed. The plugin retry timer
        /// polls these until each one turns up installed. Locked on itself.
        /// </summary>
        private readonly HashSet<string> uninstalledProducts = new HashSet<string>();
        /// <summary>
        /// Sent to servers with every Ping and Acknowledge. It starts as Restarting when the
        /// persisted reboot flag is still set, otherwise Starting. It becomes Running once the
        /// first inventory refresh completes.
        /// </summary>
        private SimState state;
        /// <summary>
        /// Milliseconds between a failed download and its retry, read from configuration in Start.
        /// </summary>
        private int downloadRetryInterval;
        /// <summary>
        /// Milliseconds between polls for products that are not yet installed. It starts at the
        /// default so it has a usable value before Start reads configuration.
        /// </summary>
        private int pluginRetryInterval = DefaultPluginRetryInterval;
        private int downloadRetryLimit;
        private Timer downloadRetryTimer;
        private Timer startupTimer;
        private Timer retryTimer;
        private Timer monitorTimer;
        /// <summary>
        /// Periodic timer, due time and period both SendTimeout, that runs SendWatchdogCallback.
        /// </summary>
        private Timer sendWatchdogTimer;
        /// <summary>
        /// The proxy seen in flight at the watchdog's previous tick. It is compared by reference
        /// with the current proxy; this works because each Send method builds a new ChannelFactory.
        /// </summary>
        private ChannelFactory<IClientManagerService> watchedProxy;
        private ServerCallbackService serverCallbackService;
        private ServiceHost callbackServiceHost;
        private DesktopNotificationService notificationService;
        private ServiceHost notificationServiceHost;
        private CheckUpgradeAvailableService checkUpgradeAvailableService;
        private ServiceHost checkUpgradeAvailableServiceHost;
        private PluginManager pluginManager;
        private readonly SettingsManager settings;
        private Installer installer;
        private Downloader downloader;
        /// <summary>
        /// Timer callbacks read this and return at once while the client shuts down. Stop and
        /// Dispose set it; the startup callback clears it.
        /// </summary>
        private bool disposingNow;
        /// <summary>
        /// Single slot for the outgoing channel factory and, below, its channel. Each Send method
        /// fills it, makes one call and clears it in finally. A non-null value at entry means a
        /// send is still using it.
        /// </summary>
        private ChannelFactory<IClientManagerService> proxy;
        private IClientManagerService service;
        /// <summary>
        /// Context on which host-facing events are raised. It is captured on the constructing
        /// thread, or in Start on the calling thread, with a plain SynchronizationContext as the
        /// last fallback.
        /// </summary>
        private SynchronizationContext creationContext;
        private LoggingLevel loggingLevel;
        private string clientManagementPort;
        /// <summary>
        /// The download in progress or waiting for a retry. It is kept across failures so the retry
        /// timer can restart the same job with its attempt count intact.
        /// </summary>
        private DownloadJob currentDownloadJob;
        private Timer pluginRetryTimer;
        /// <summary>
        /// Makes StartupComplete fire once: on the first inventory refresh where the event has a
        /// subscriber and a context exists.
        /// </summary>
        private bool startupComplete;

        /// <summary>
        /// Reads the persisted reboot flag first. A client started after RestartHostComputer
        /// rebooted the machine therefore reports Restarting until its first inventory completes.
        /// </summary>
        public SimClient()
        {
            Trace.WriteLine("SimClient created: " + Thread.CurrentThread.GetHashCode());
            this.creationContext = SynchronizationContext.Current;
            this.settings = new SettingsManager(SimAppDataFolder, SettingsFolder);
            // SimState.Restarting.ToString() doubles as the settings key, so the flag is stored
            // under the enum member's name.
            this.state = this.settings.GetBool(SimState.Restarting.ToString()) ?
                SimState.Restarting : SimState.Starting;
        }

        /// <summary>
        /// Runs only if Dispose was never called. Dispose(false) sends the disconnect notice but
        /// skips the managed teardown.
        /// </summary>
        ~SimClient()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// ServiceStarted, and ServiceStopped on the Stop path, are raised directly on the calling
        /// or timer thread. ServiceStopped on a startup failure goes through creationContext.Send
        /// instead.
        /// </summary>
        public event EventHandler ServiceStarted;
        public event EventHandler ServiceStopped;
        public event EventHandler<StringEventArgs> StatusReceived;
        public event EventHandler<InventoryResultEventArgs> NoUpgradeRequired;
        public event EventHandler<InstallCompleteEventArgs> InstallationComplete;
        public event EventHandler<StartupCompleteEventArgs> StartupComplete;

        /// <summary>
        /// Returns a fixed folder under Program Files. Every read also makes sure the registry
        /// value under HKLM\SOFTWARE that points at this folder exists and matches. A failure, such
        /// as no write rights to HKLM, is reported, and the path is still returned.
        /// </summary>
        private string PluginFolder
        {
            get
            {
                string programFilesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string sageProgramFolder = Path.Combine(programFilesDirectory, "Sage", "Sim", "ManagedClientProductsPlugins");

                try
                {
                    // OpenSubKey returns null rather than throwing when the key is absent, hence
                    // the null checks below. The key is opened with write rights because a subkey
                    // may need creating.
                    RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey(
                         "SOFTWARE",
                         RegistryKeyPermissionCheck.ReadWriteSubTree,
                         RegistryRights.SetValue |
                         RegistryRights.CreateSubKey |
                         RegistryRights.EnumerateSubKeys |
                         RegistryRights.ReadPermissions);

                    if (softwareKey != null)
                    {
                        // When the subkey is missing, CreateSubKey creates it writable.
                        RegistryKey pluginFolderKey = softwareKey.OpenSubKey(Constants.ManagedProductsPluginFolderRegistryKey, true) ??
                                softwareKey.CreateSubKey(Constants.ManagedProductsPluginFolderRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

                        if (pluginFolderKey != null)
                        {
                            string registeredFolder = (string)pluginFolderKey.GetValue(Constants.ManagedProductsPluginFolderValueName);
                            // string.Equals is ordinal here, so a stored path that differs only in
                            // letter case is rewritten.
                            if (registeredFolder == null || !string.Equals(registeredFolder, sageProgramFolder))
                            {
                                pluginFolderKey.SetValue(Constants.ManagedProductsPluginFolderValueName, sageProgramFolder);
                            }

                            pluginFolderKey.Close();
                        }

                        softwareKey.Close();
                    }
                }
                catch (Exception e)
                {
                    string error = "SimClient.PluginFolder: failed to update plugin folder location in registry: " + e.Message;
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }

                return sageProgramFolder;
            }
        }

        /// <summary>
        /// True only when the callback service exists and its host is open. The two named-pipe
        /// services and the plugin manager have no bearing on it.
        /// </summary>
        public bool Started
        {
            get
            {
                return this.serverCallbackService != null && this.callbackServiceHost.State == CommunicationState.Opened;
            }
        }

        /// <summary>
        /// Reads all configuration, creates the disabled download retry timer and the send
        /// watchdog, then arms a one-shot startup timer. The actual startup runs later in
        /// StartupTimerCallback on a thread-pool thread, so Start returns before any service is
        /// open.
        /// </summary>
        public void Start()
        {
            // A plain SynchronizationContext's Send runs the delegate synchronously on the calling
            // thread. Without a UI context, host events therefore fire on whichever thread raises
            // them.
            if (this.creationContext == null)
                this.creationContext = SynchronizationContext.Current ?? new SynchronizationContext();

            // Settings are read before any timer exists, so every callback sees the configured
            // intervals and management port.
            this.InitializeDownloadRetryInterval();
            this.InitializeDownloadRetryLimit();
            this.InitializeLoggingLevel();
            this.InitializeClientManagementPort();
            this.InitializePluginRetryInterval();

            // Created disabled. OnDownloadComplete arms it only after a failed download.
            this.downloadRetryTimer = new Timer(this.DownloadRetryTimerCallback, null, Timeout.Infinite, Timeout.Infinite);  // disabled
            // Ticks with due time and period SendTimeout. A hung send is therefore aborted between
            // one and two periods after it began, that is between 60 and 120 seconds.
            this.sendWatchdogTimer = new Timer(this.SendWatchdogCallback, null, SimClient.SendTimeout, SimClient.SendTimeout);
                       
            // Replaces any startup timer left from an earlier Start, so two startup callbacks
            // cannot both run.
            if (this.startupTimer != null)
            {
                try
                {
                    this.DisposeStartupTimer();
                }
                catch (Exception e)
                {
                    var error = "SimClient.Start: failed to dispose existing startupTimer: " + e.Message;
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }
            }

            // Cleared so that Dispose(bool) will tear down the new timers.
            this.disposed = false;
            // Fires once after StartupDelay. The callback cancels the timer and then disposes it.
            this.startupTimer = new Timer(this.StartupTimerCallback, null, SimClient.StartupDelay, Timeout.Infinite);
        }

        /// <summary>
        /// Raises ServiceStopped directly on the calling thread, then disposes everything. Unlike
        /// Dispose() it does not suppress finalization.
        /// </summary>
        public void Stop()
        {
            if (this.ServiceStopped != null)
            {
                this.ServiceStopped(this, new EventArgs());
            }

            // Logged before disposal, while the context and event subscribers are still in place.
            this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.Stop: SimClient has been stopped.");
            this.disposingNow = true;
            this.Dispose(true);
        }

        /// <summary>
        /// Sends the HostTest notification defined in CreateNotificationService. Does nothing if
        /// that service failed to start.
        /// </summary>
        public void TestDesktopNotification()
        {
            if (this.notificationService != null)
            {
                this.notificationService.NotifySubscribers("HostTest", "Tested at: " + DateTime.Now);
            }
        }

        /// <summary>
        /// Opens the local services in a fixed order. The two named-pipe services and the plugin
        /// manager are best-effort, and a failure is only logged. The server callback host is
        /// required: if it fails, the others are undone and ServiceStopped is raised. The plugin
        /// manager comes before the callback host, so its inventory refresh may already be pinging
        /// servers.
        /// </summary>
        private void StartupTimerCallback(object stateInfo)
        {
            // The timer is stopped first so no second tick starts this work; finally disposes it.
            this.startupTimer.Change(Timeout.Infinite, Timeout.Infinite); // cancel
            // Cleared so the retry and monitor callbacks work again after an earlier Stop.
            this.disposingNow = false;

            // Startup stops here before anything is opened, so there is nothing to undo.
            if (!NetFrameworkVersionChecker.IsNet35Installed)
            {
                this.SendStatusToHost(LoggingLevel.Errors, "SimClient.StartupTimerCallback: SimClient cannot start - .NET3.5 is not installed.");
                if (this.ServiceStopped != null && this.creationContext != null)
                {
                    // Send runs ServiceStopped on the host's context and waits for it before this
                    // callback returns.
                    this.creationContext.Send((object e) => { this.ServiceStopped(this, new EventArgs()); }, null);
                }

                return;
            }

            try
            {
                string result;

                if (this.CreateNotificationService(out result))
                {
                    this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.StartupTimerCallback: NotificationService started.");
                }
                else
                {
                    var error = "SimClient.StartupTimerCallback: NotificationService failed to start: " + result;
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }

                if (this.CreateCheckUpgradeAvailableService(out result))
                {
                    this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.StartupTimerCallback: ClientRequestUpgradeCheckService started.");
                }
                else
                {
                    var error = "SimClient.StartupTimerCallback: CheckUpgradeAvailableService failed to start: " + result;
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }

                // CreatePluginManager reports failure through its return value. An exception from
                // it goes to the outer catch and stops the client.
                if (this.CreatePluginManager())
                {
                    this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.StartupTimerCallback: PluginManager started.");
                }
                else
                {
                    this.SendStatusToHost(LoggingLevel.Errors, "SimClient.StartupTimerCallback: PluginManager failed to start.");
                }

                if (this.CreateServerCallbackService(out result))
                {
                    this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.StartupTimerCallback: ServerCallbackService started.");
                }
                else
                {
                    this.SendStatusToHost(LoggingLevel.Errors, "SimClient.StartupTimerCallback: ServerCallbackService failed to start: " + result);

                    // Raised before teardown so the host learns of the failure while the other
                    // services are still being closed.
                    if (this.ServiceStopped != null && this.creationContext != null)
                    {
                        this.creationContext.Send((object e) => { this.ServiceStopped(this, new EventArgs()); }, null);
                    }

                    // The optional services are closed so nothing is left running once the client
                    // reports itself stopped.
                    if (this.pluginManager != null)
                    {
                        this.DisposePluginManager();
                    }

                    if (this.notificationService != null)
                    {
                        this.DisposeNotificationService();
                    }

                    if (this.checkUpgradeAvailableService != null)
                    {
                        this.DisposeCheckUpgradeAvailableService();
                    }

                    return;
                }

                // Raised directly on this timer thread, not through creationContext.
                if (this.ServiceStarted != null)
                {
                    this.ServiceStarted(this, new EventArgs());
                }
            }
            catch (Exception e)
            {
                this.SendStatusToHost(LoggingLevel.Errors, "SimClient.StartupTimerCallback - SimClient failed to start: " + e.Message);
                // An unexpected exception stops the client completely, including sending the
                // disconnect notice to known servers.
                this.Stop();
            }
            finally
            {
                // The startup timer is single-use. Disposing it here lets a later Start create a
                // fresh one.
                this.DisposeStartupTimer();
            }
        }

        /// <summary>
        /// The teardown order matters. disposingNow is set first so timer callbacks already queued
        /// return early. SendDisconnecting runs before DisposePluginManager because it reads the
        /// server list from the plugin manager. From the finalizer, only the disconnect notice is
        /// sent.
        /// </summary>
        private void Dispose(bool disposing)
        {
            this.disposingNow = true;
            if (!disposed)
            {
                this.SendDisconnecting();
                if (disposing)
                {
                    // Taken under the same lock that SendPing and DoDisconnectedFromServer use to
                    // create the timer, so a new retry timer cannot appear halfway through
                    // disposal.
                    lock (this.retryTimerLock)
                    {
                        this.DisposeRetryTimer();
                    }
                    
                    this.DisposeMonitorTimer();
                    this.DisposeDownloadRetryTimer();
                    this.DisposePluginRetryTimer();
                    if (this.sendWatchdogTimer != null)
                    {
                        this.sendWatchdogTimer.Dispose();
                    }

                    this.DisposeDownloader();
                    this.DisposeInstaller();
                    this.DisposeNotificationService();
                    this.DisposePluginManager();
                    this.DisposeServerCallbackService();
                    this.DisposeCheckUpgradeAvailableService();
                    // Settings are disposed after everything else that could still write the
                    // reboot flag.
                    this.settings.Dispose();

                    try
                    {
                        Trace.WriteLine("Dispose proxy");
                        // A proxy left by a send still running on another thread is closed only if
                        // it is open. A failure here is traced and ignored.
                        if (this.proxy != null && this.proxy.State == CommunicationState.Opened)
                        {
                            this.proxy.Close();
                        }

                        this.proxy = null;
                        this.service = null;
                    }
                    catch (Exception)
                    {
                        Trace.WriteLine("SimClient.Dispose() - proxy.Close() failed.");
                    }
                }
                else
                {
                    Trace.WriteLine(
                    "GalsaNia.ClientCore SimClient.Dispose() - called from finalizer - your bad.");
                }

                // Set only inside the guarded block, so a second call just sets disposingNow and
                // returns.
                disposed = true;
            }
        }

        private void DisposeStartupTimer()
        {
            if (this.startupTimer != null)
            {
                this.startupTimer.Dispose();
                this.startupTimer = null;
            }
        }

        /// <summary>
        /// Builds the callback service, subscribes its eleven request events and hosts it on
        /// net.tcp at localhost, under path SimClient plus the ServerCallbackService endpoint. On
        /// any failure it returns false, with the exception message in result.
        /// </summary>
        private bool CreateServerCallbackService(out string result)
        {
            var success = false;

            try
            {
                this.serverCallbackService = new ServerCallbackService();
                this.serverCallbackService.AcknowledgeReceived += this.OnAcknowledgeReceived;
                this.serverCallbackService.PingReceived += this.OnPingReceived;
                this.serverCallbackService.RefreshProductStatusRequestReceived += this.OnRefreshProductRequestReceived;
                this.serverCallbackService.RefreshRequestReceived += this.OnRefreshRequestReceived;
                this.serverCallbackService.RestartRequestReceived += this.OnRestartRequestReceived;
                this.serverCallbackService.UpgradePendingReceived +=
                    this.OnUpgradePendingReceived;
                this.serverCallbackService.UpgradeRequiredReceived +=
                    this.OnUpgradeRequiredReceived;
                this.serverCallbackService.MessageReceived += this.OnMessageReceived;
                this.serverCallbackService.NoUpgradeRequiredReceived +=
                    this.OnNoUpgradeRequiredReceived;
                this.serverCallbackService.MonitorReceived += this.OnMonitorReceived;
                this.serverCallbackService.CloseProductReceived += this.OnCloseProductReceived;
                string port;

                try
                {
                    // An empty or absent setting, or a configuration read that throws, falls back
                    // to the built-in default port and logs a warning.
                    port = ConfigurationManager.AppSettings["ServerCallbackPort"];
                    if (string.IsNullOrEmpty(port))
                    {
                        port = Convert.ToString(ServiceConstants.DefaultServerCallbackPort);
                        string e = "SimClient.CreateServerCallbackService: no ServerCallbackPort from config file. Defaulting to: " + port;
                        this.SendStatusToHost(LoggingLevel.ErrorsAndWarnings, e);
                    }
                }
                catch (Exception)
                {
                    port = Convert.ToString(ServiceConstants.DefaultServerCallbackPort);
                    string e = "SimClient.CreateServerCallbackService: no ServerCallbackPort from config file. Defaulting to: " + port;
                    this.SendStatusToHost(LoggingLevel.ErrorsAndWarnings, e);
                }

                // Note: no ports should be hardcoded in source except maybe this one so that there is a default in the event of config file corruption.
                var hostUri = "net.tcp://localhost:" + port + "/SimClient";
                // The service instance itself goes to ServiceHost, so this one object handles the
                // calls of every session.
                this.callbackServiceHost = new ServiceHost(this.serverCallbackService, new Uri(hostUri));
                this.callbackServiceHost.AddServiceEndpoint(typeof(IServerCallbackService), new NetTcpBinding(SecurityMode.None), "ServerCallbackService");

                // One server session at a time, as the single service instance takes one call at a time. Under Mono this
                // also keeps a new connection from being dropped while the last session closes, and the first two calls
                // from racing to open the instance context (one of them is lost).
                this.callbackServiceHost.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 1 });
                // Open binds the port. A port already in use throws here and is caught below.
                this.callbackServiceHost.Open();
                result = "Success";
                success = true;
            }
            catch (Exception e)
            {
                result = e.Message;
                Trace.WriteLine("SimClient.CreateServerCallbackService() failed: " + e.Message);
            }

            return success;
        }

        /// <summary>
        /// Closes the host only when it is open, then unhooks every handler added in
        /// CreateServerCallbackService so the service object stops calling into this client. Errors
        /// are traced and swallowed so Dispose can continue.
        /// </summary>
        private void DisposeServerCallbackService()
        {
            try
            {
                if (this.callbackServiceHost != null)
                {
                    if (this.callbackServiceHost.State == CommunicationState.Opened)
                    {
                        this.callbackServiceHost.Close();
                    }

                    this.callbackServiceHost = null;
                }

                if (this.serverCallbackService != null)
                {
                    this.serverCallbackService.AcknowledgeReceived -= this.OnAcknowledgeReceived;
                    this.serverCallbackService.PingReceived -= this.OnPingReceived;
                    this.serverCallbackService.RefreshProductStatusRequestReceived -= this.OnRefreshProductRequestReceived;
                    this.serverCallbackService.RefreshRequestReceived -= this.OnRefreshRequestReceived;
                    this.serverCallbackService.RestartRequestReceived -= this.OnRestartRequestReceived;
                    this.serverCallbackService.UpgradePendingReceived -= this.OnUpgradePendingReceived;
                    this.serverCallbackService.UpgradeRequiredReceived -= this.OnUpgradeRequiredReceived;
                    this.serverCallbackService.MessageReceived -= this.OnMessageReceived;
                    this.serverCallbackService.NoUpgradeRequiredReceived -= this.OnNoUpgradeRequiredReceived;
                    this.serverCallbackService.MonitorReceived -= this.OnMonitorReceived;
                    this.serverCallbackService.CloseProductReceived -= this.OnCloseProductReceived;

                    this.serverCallbackService = null;
                    Trace.WriteLine("SimClient - ServerCallbackService disposed.");
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("SimClient.DisposeServerCallbackService() failed: " + e.Message);
            }
        }

        /// <summary>
        /// Handles a server's order to upgrade a product. The request is ignored if that UpgradeId
        /// is already installing, and refused if required credentials are missing. Otherwise the
        /// plugin's extra command-line arguments are merged in, and the job goes to StartDownload
        /// if the plugin knows the product's server.
        /// </summary>
        private void OnUpgradeRequiredReceived(object sender, ClientDownloadInfoEventArgs e)
        {
            var serverAddress = this.pluginManager.GetServerAddress(e.Product.ProductId);
            // Matched on UpgradeId. Only an install already in progress is caught here; a download
            // that is running or queued is not.
            if (this.installer != null && this.installer.Installing && this.installer.CurrentInstall.UpgradeId == e.Product.UpgradeId)
            {
                // already upgrading that product
                return;
            }

            if (!this.HaveCredentialsToInstall(e.Product))
            {
                var error = "SimClient.OnUpgradeRequiredReceived for "
                    + e.Product.ProductId + " - failed to initiate download. The upgrading product does not match a known product.";
                this.SendStatusToHost(LoggingLevel.Errors, error);

                // The refusal is reported to the server only when the plugin manager knows an
                // address for the product.
                if (!string.IsNullOrEmpty(serverAddress))
                {
                    this.SendInstallStatus(serverAddress, e.Product.UpgradeId, ClientUpgradeState.InstallAbortedInsufficientCredentials);
                }

                return;
            }

            // The server's arguments come first and the plugin's follow after a space: "/a" from
            // the server and "/b" from the plugin give "/a /b". The product object itself is
            // changed, and it then travels inside the DownloadJob.
            var commandLineArgs = this.pluginManager.GetCommandLineArgs(e.Product.ProductId);
            if (!string.IsNullOrEmpty(commandLineArgs))
            {
                if (!string.IsNullOrEmpty(e.Product.CommandLineArgs))
                {
                    e.Product.CommandLineArgs += " " + commandLineArgs;
                }
                else
                {
                    e.Product.CommandLineArgs = commandLineArgs;
                }
            }

            if (serverAddress != null)
            {
                var message = "SimClient.OnUpgradeRequiredReceived - upgrade required for "
                    + e.Product.ProductId + ". Download started.";
                this.SendStatusToHost(LoggingLevel.VerboseTracing, message);
                this.StartDownload(new DownloadJob(e.Product));
            }
            else
            {
                this.SendInstallStatus(serverAddress, e.Product.UpgradeId, ClientUpgradeState.UpgradeFailedUnknownProduct);
                var error = "SimClient.OnUpgradeRequiredReceived for "
                    + e.Product.ProductId + " - failed to initiate download. The upgrading product does not match a known product.";
                this.SendStatusToHost(LoggingLevel.Errors, error);
            }
        }

        /// <summary>
        /// Passes a server's free-text message to desktop subscribers as the Message notification.
        /// </summary>
        private void OnMessageReceived(object sender, StringEventArgs e)
        {
            this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.OnMessageReceived - message received: " + e.Value);

            if (this.notificationService != null)
            {
                this.notificationService.NotifySubscribers("Message", e.Value);
            }
        }

        /// <summary>
        /// Raises NoUpgradeRequired on the host context, then records the server's supported
        /// version for the product through the plugin manager. That update's result and status text
        /// are ignored.
        /// </summary>
        private void OnNoUpgradeRequiredReceived(object sender, InventoryResultEventArgs e)
        {
            var message = "SimClient.OnNoUpgradeRequiredReceived - no upgrade required for: "
                + e.ProductId + ", " + e.ServerSupportedVersion;

            this.SendStatusToHost(LoggingLevel.VerboseTracing, message);

            if (this.NoUpgradeRequired != null && this.creationContext != null)
            {
                this.creationContext.Send((object s) => { this.NoUpgradeRequired(this, e); }, null);
            }

            string statusMessage;
            this.pluginManager.UpdateSupportedProductVersion(new Product(e.ProductId, e.ServerSupportedVersion, string.Empty), out statusMessage);
        }

        /// <summary>
        /// Records the version the server will support next. Only the plugin manager's bookkeeping
        /// changes; no download starts.
        /// </summary>
        private void OnUpgradePendingReceived(object sender, ProductEventArgs e)
        {
            string statusMessage;

            if (!this.pluginManager.UpdateSupportedProductVersion(e.Product, out statusMessage))
            {
                var message = "SimClient.OnUpgradePendingReceived() failed to update supported product info for: " + e.Product.ToShortString();
                this.SendStatusToHost(LoggingLevel.Errors, message);
                return;
            }

            var info = "SimClient.OnUpgradePendingReceived - - supported version of " + e.Product.ProductId + " updated to " + e.Product.ProductVersion + ".";
            this.SendStatusToHost(LoggingLevel.VerboseTracing, info);
        }

        /// <summary>
        /// Reboots the machine at the server's request.
        /// </summary>
        private void OnRestartRequestReceived(object sender, EventArgs e)
        {
            this.RestartHostComputer();
        }

        /// <summary>
        /// Also wired to the named-pipe service's RefreshProductInventory event. Both a server and
        /// a local process can therefore make the client send its inventory to the address carried
        /// in the event.
        /// </summary>
        private void OnRefreshRequestReceived(object sender, ServerRequestReceivedEventArgs e)
        {
            this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.OnRefreshRequestReceived - received.");
            this.SendInventory(e.ServerAddress);
        }

        /// <summary>
        /// Answers a per-product status request with the installed version and whether any of the
        /// product's executables is running. Unknown products, and products without an id, get no
        /// reply.
        /// </summary>
        private void OnRefreshProductRequestReceived(object sender, StringEventArgs e)
        {
            var productInfo = this.pluginManager.GetManagedProduct(e.Value);

            if (productInfo == null || string.IsNullOrEmpty(productInfo.ProductId))
            {
                return;
            }

            bool isRunning = false;

            // A product with no executables listed is reported as not running.
            if (productInfo.Executables != null && productInfo.Executables.Count() > 0)
            {
                isRunning = SimClient.IsManagedProductRunning(productInfo.Executables);
            }

            var product = new InstalledProduct
            {
                ProductId = productInfo.ProductId,
                ProductVersion = productInfo.InstalledVersion,
                IsRunning = isRunning
            };

            // The request carries only a product id, so the reply goes to the server recorded for
            // that product.
            this.SendProductStatusChanged(productInfo.ServerAddress, product);
        }

        private void OnPingReceived(object sender, ServerRequestReceivedEventArgs e)
        {
            var message = "SimClient.OnPingReceived - received from: " + e.ServerAddress;
            this.SendStatusToHost(LoggingLevel.VerboseTracing, message);
            // Acknowledge goes back to the address the ping came from.
            this.SendAcknowledge(e.ServerAddress);
        }

        private void OnAcknowledgeReceived(object sender, ServerRequestReceivedEventArgs e)
        {
            var message = "OnAcknowledgeReceived - received from: " + e.ServerAddress;
            this.SendStatusToHost(LoggingLevel.VerboseTracing, message);
        }

        /// <summary>
        /// Asks the plugin manager to close the named product and logs the plugin's description
        /// when it fails.
        /// </summary>
        private void OnCloseProductReceived(object sender, StringEventArgs e)
        {
            string description;
            if (this.pluginManager.CloseProduct(e.Value, out description))
            {
                this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.OnCloseProductReceived - closed: " + e.Value);
            }
            else
            {
                this.SendStatusToHost(LoggingLevel.Errors, "SimClient.OnCloseProductReceived - failed to close " + e.Value + ": " + description);
            }
        }

        /// <summary>
        /// A start request adds or resets each id to null, then recreates the monitor timer so a
        /// check runs at once. A stop request removes the ids and drops the timer when none remain.
        /// A start request with no ids still restarts the timer for products already watched.
        /// </summary>
        private void OnMonitorReceived(object sender, MonitorEventArgs e)
        {
            string message;

            if (e.Monitor)
            {
                if (e.ProductIds != null)
                {
                    foreach (var productId in e.ProductIds)
                    {
                        message = "SimClient.OnMonitorReceived - start monitoring: " + productId;
                        this.SendStatusToHost(LoggingLevel.VerboseTracing, message);
                        if (!this.monitoredProducts.ContainsKey(productId))
                        {
                            this.monitoredProducts.Add(productId, null);
                        }
                        else
                        {
                            this.monitoredProducts[productId] = null;
                        }
                    }
                }

                this.CreateMonitorTimer();
            }
            else
            {
                if (e.ProductIds != null)
                {
                    foreach (var productId in e.ProductIds)
                    {
                        message = "SimClient.OnMonitorReceived - stop monitoring: " + productId;
                        this.SendStatusToHost(LoggingLevel.VerboseTracing, message);

                        if (this.monitoredProducts.ContainsKey(productId))
                        {
                            this.monitoredProducts.Remove(productId);
                        }
                    }
                }

                if (this.monitoredProducts.Count == 0)
                {
                    this.DisposeMonitorTimer();
                }
            }
        }

        /// <summary>
        /// Hosts the upgrade-check service on a local named pipe. On failure both fields are
        /// nulled, so DisposeCheckUpgradeAvailableService has nothing to close.
        /// </summary>
        private bool CreateCheckUpgradeAvailableService(out string result)
        {
            var success = false;

            try
            {
                this.checkUpgradeAvailableService = new CheckUpgradeAvailableService();
                this.checkUpgradeAvailableService.RefreshProductInventory += this.OnRefreshRequestReceived;

                this.checkUpgradeAvailableServiceHost = new ServiceHost(this.checkUpgradeAvailableService);
                this.checkUpgradeAvailableServiceHost.AddServiceEndpoint(typeof(ICheckUpgradeAvailable), new NetNamedPipeBinding(), new Uri("net.pipe://localhost/SimCheckUpgrade"));
                this.checkUpgradeAvailableServiceHost.Open();

                result = "Success";
                success = true;
            }
            catch (Exception e)
            {
                result = e.Message;
                Trace.WriteLine("SimClient.CreateCheckUpgradeAvailableService() failed: " + e.Message);
                this.checkUpgradeAvailableService = null;
                this.checkUpgradeAvailableServiceHost = null;
            }

            return success;
        }

        private void DisposeCheckUpgradeAvailableService()
        {
            if (this.checkUpgradeAvailableServiceHost != null)
            {
                try
                {
                    this.checkUpgradeAvailableServiceHost.Close();
                    Trace.WriteLine("SimClient - ClientRequestUpgradeCheckService closed.");
                }
                catch (Exception e)
                {
                    Trace.WriteLine("SimClient.CloseClientRequestUpgradeCheckService() failed: " + e.Message);
                }
                finally
                {
                    // Nulled in finally so a failed Close is not attempted again by a later
                    // Dispose.
                    this.checkUpgradeAvailableServiceHost = null;
                }
            }

            this.checkUpgradeAvailableService = null;
        }

        /// <summary>
        /// Hosts the desktop notification service on a local named pipe with four notification
        /// types. The first argument of each Notification is the key later passed to
        /// NotifySubscribers.
        /// </summary>
        private bool CreateNotificationService(out string result)
        {
            var success = false;

            try
            {
                this.notificationService = new DesktopNotificationService
                {
                    SupportedNotifications = new[]
                                                    {
                                                        new
                                                            Notification(
                                                            "SuccessfulInstall",
                                                            "InstallUpgrade Successful", "The install was successful.",
                                                            ToolTipIcon.Info.ToString()),
                                                        new
                                                            Notification(
                                                            "Error",
                                                            "Error", "An error occurred.",
                                                            ToolTipIcon.Error.ToString()),
                                                        new
                                                            Notification(
                                                            "HostTest",
                                                            "This is a notification test.", "A host test.",
                                                            ToolTipIcon.Info.ToString()),
                                                        new
                                                            Notification(
                                                            "Message",
                                                            "Sage Update Alert", "A host test.",
                                                            ToolTipIcon.Info.ToString())
                                                    }
                };

                this.notificationServiceHost = new ServiceHost(this.notificationService);
                this.notificationServiceHost.AddServiceEndpoint(typeof(IDesktopNotificationService), new NetNamedPipeBinding(), new Uri("net.pipe://localhost/SimNotify"));
                this.notificationServiceHost.Open();

                result = "Success";
                success = true;
            }
            catch (Exception e)
            {
                result = e.Message;
                Trace.WriteLine("SimClient.CreateNotificationService() failed: " + e.Message);
                this.notificationService = null;
                this.notificationServiceHost = null;
            }

            return success;
        }

        private void DisposeNotificationService()
        {
            if (this.notificationServiceHost != null)
            {
                try
                {
                    this.notificationServiceHost.Close();
                    Trace.WriteLine("SimClient - NotificationService closed.");
                }
                catch (Exception e)
                {
                    Trace.WriteLine("SimClient.CloseNotificationService() failed: " + e.Message);
                }
                finally
                {
                    this.notificationServiceHost = null;
                }
            }

            this.notificationService = null;
        }

        /// <summary>
        /// Replaces any existing plugin manager, reads PluginFolder (which also updates the
        /// registry), and subscribes three events. It returns the result of the first inventory
        /// refresh. That refresh's completion event is handled by OnRefreshInventoryComplete, which
        /// pings servers and reports startup.
        /// </summary>
        private bool CreatePluginManager()
        {
            // Disposing the old manager first unhooks its handlers, so events are not delivered
            // twice.
            if (this.pluginManager != null)
            {
                this.DisposePluginManager();
            }

            this.pluginManager = new PluginManager(this.PluginFolder);
            
            // Handlers are attached before RefreshInventory so the events from the first refresh
            // reach this client.
            this.pluginManager.ProductUpdated += this.OnManagedProductInfoUpdate;
            this.pluginManager.RefreshInventoryComplete += this.OnRefreshInventoryComplete;
            this.pluginManager.PluginStatus += this.OnPluginStatus;

            return this.pluginManager.RefreshInventory();
        }

        private void DisposePluginManager()
        {
            if (this.pluginManager != null)
            {
                this.pluginManager.ProductUpdated -= this.OnManagedProductInfoUpdate;
                this.pluginManager.RefreshInventoryComplete -= this.OnRefreshInventoryComplete;
                this.pluginManager.PluginStatus -= this.OnPluginStatus;
                this.pluginManager.Dispose();
                this.pluginManager = null;
                Trace.WriteLine("SimClient PluginManager disposed.");
            }
        }

        /// <summary>
        /// Tells the product's server about a changed installed version. A failure queues that
        /// server for a ping retry. The product is also shown on the desktop.
        /// </summary>
        private void OnManagedProductInfoUpdate(object sender, ManagedProductInfoEventArgs args)
        {
            Trace.WriteLine(string.Empty);
            Trace.WriteLine(args.ManagedProductInfo.ToString());
            this.SendInventoryChanged(args.ManagedProductInfo.ServerAddress, args.ManagedProductInfo.ProductId, args.ManagedProductInfo.InstalledVersion);

            if (this.notificationService != null)
            {
                this.notificationService.NotifySubscribers("ManagedApplicationFound", args.ManagedProductInfo.ToString());
            }
        }

        /// <summary>
        /// Runs after each inventory refresh. It reports startup once, pings the server of each
        /// installed product, records products that are not installed, moves the client to Running
        /// and, when needed, re-arms the plugin retry timer.
        /// </summary>
        private void OnRefreshInventoryComplete(object sender, EventArgs args)
        {
            // The plugin retry timer is paused while this runs; it is re-armed at the end only if
            // some product is still not installed.
            if (this.pluginRetryTimer != null)
            {
                this.pluginRetryTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            // startupComplete is set only when the event can actually be raised. If the first
            // refresh has no subscriber, a later refresh raises it.
            if (!this.startupComplete && this.StartupComplete != null && this.creationContext != null)
            {
                this.startupComplete = true;
                this.creationContext.Send((object e) => { this.StartupComplete(this, new StartupCompleteEventArgs { ManagedProductsCount = this.pluginManager.ManagedProducts.Count() }); }, null);
            }

            // With no managed products, NoUpgradeRequired is still raised, with empty fields, so
            // the host hears that nothing needs upgrading.
            if (this.pluginManager.ManagedProducts.Count() == 0)
            {
                if (this.NoUpgradeRequired != null && this.creationContext != null)
                {
                    var info = new InventoryResultEventArgs(string.Empty, string.Empty, string.Empty);

                    this.creationContext.Send((object s) => { this.NoUpgradeRequired(this, info); }, null);
                }

                this.SendStatusToHost(LoggingLevel.ErrorsAndWarnings, "SimClient.OnRefreshInventoryComplete: no plugins found.");
            }

            // Used as a case-insensitive set, so a server shared by several products is pinged
            // once per refresh even when its address is written in different case.
            var pingedServers = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            
            foreach (ManagedProductInfo managedProduct in this.pluginManager.ManagedProducts)
            {
                Trace.WriteLine(string.Empty);
                Trace.WriteLine(managedProduct.ToString());

                if (this.notificationService != null)
                {
                    this.notificationService.NotifySubscribers("ManagedApplicationFound", managedProduct.ToString());
                }

                // Installed products get their server pinged. Products not installed go into
                // uninstalledProducts for the plugin retry timer, and their server is not pinged
                // now.
                if (managedProduct.IsInstalled)
                {
                    if (!string.IsNullOrEmpty(managedProduct.ServerAddress) &&
                        !pingedServers.Keys.Contains(managedProduct.ServerAddress))
                    {
                        // A failed ping is not fatal: the address goes onto pingList and the retry
                        // timer takes over.
                        this.SendPing(managedProduct.ServerAddress);
                        pingedServers.Add(managedProduct.ServerAddress, string.Empty);
                    }
                }
                else if (!string.IsNullOrEmpty(managedProduct.ProductId))
                {
                    lock (this.uninstalledProducts)
                    {
                        if (!this.uninstalledProducts.Contains(managedProduct.ProductId))
                        {
                            this.uninstalledProducts.Add(managedProduct.ProductId);
                        }
                    }

                    this.SendStatusToHost(
                        LoggingLevel.VerboseTracing,
                        "SimClient.OnRefreshInventoryComplete: Plugin reports " + managedProduct.ProductId +
                        " is not installed.");
                }
            }

            // Clears the persisted reboot flag now that the client is up again after the restart.
            if (this.state == SimState.Restarting)
            {
                this.settings.SetBool(SimState.Restarting.ToString(), false);
            }

            // From here on, Ping and Acknowledge report Running.
            this.state = SimState.Running;

            lock (this.uninstalledProducts)
            {
                if (this.uninstalledProducts.Count > 0)
                {
                    if (this.pluginRetryTimer == null)
                    {
                        this.CreatePluginRetryTimer();
                    }

                    if (this.pluginRetryTimer != null)
                    {
                        // The interval is both delay and period. With the default of 60000 ms, a
                        // product installed after startup is noticed within about a minute.
                        this.pluginRetryTimer.Change(this.pluginRetryInterval, this.pluginRetryInterval);
                        this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.OnRefreshInventoryComplete: PluginRetryTimer started.");
                    }
                }
            }
        }

        /// <summary>
        /// Traces and passes a plugin's status text to the host with the plugin's file name in
        /// front.
        /// </summary>
        private void OnPluginStatus(object sender, PluginStatusEventArgs e)
        {
            Trace.WriteLine(e.ErrorDescription);
            this.SendStatusToHost(LoggingLevel.VerboseTracing, e.FileName + " - " + e.ErrorDescription);
        }

        /// <summary>
        /// Opens a fresh channel to the server's ClientManagerService, calls Ping with the machine
        /// name and state, then closes it. Success removes the address from pingList; failure adds
        /// it and starts the retry timer if there is none. Returns whether the Ping call went
        /// through.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] // one call at a time through the shared proxy
        private bool SendPing(string ipAddress)
        {
            var success = false;

            // The Synchronized lock lets the same thread in again. A non-null proxy here therefore
            // means an outer send on this thread still owns it, and this ping returns false rather
            // than overwrite it.
            if (this.proxy != null)
            {
                Trace.WriteLine("SimClient ClientManagerService proxy is not null in SendPing().");
                return false;
            }

            try
            {
                Trace.WriteLine("SimClient.SendPing() : Pinging server " + ipAddress);
                var connectionString = "net.tcp://" + ipAddress + ":" + this.clientManagementPort
                                       + "/SimServer/ClientManagerService";
                this.proxy = new ChannelFactory<IClientManagerService>(
                    new NetTcpBinding(SecurityMode.None), connectionString);

                this.service = this.proxy.CreateChannel();
                // The channel opens on this first call, so an unreachable server throws here.
                this.service.Ping(Environment.MachineName, this.state);

                lock (this.pingList)
                {
                    if (this.pingList.Contains(ipAddress))
                    {
                        Trace.WriteLine(string.IsNullOrEmpty(ipAddress) ? "null address" : ipAddress
                            + " removed from ping list.");
                        this.pingList.Remove(ipAddress);
                    }
                }

                success = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("SimClient.SendPing() failed: " + e.Message);

                // add to ping list (if not already there)
                lock (this.pingList)
                {
                    if (!this.pingList.Contains(ipAddress))
                    {
                        Trace.WriteLine(string.IsNullOrEmpty(ipAddress) ? "null address" : ipAddress
                            + " added to ping list.");
                        this.pingList.Add(ipAddress);
                    }
                }

                // create retry-timer if not already created
                lock (this.retryTimerLock)
                {
                    // A retry timer created here ticks first after RetryInterval, not after
                    // StartupDelay.
                    if (this.retryTimer == null)
                    {
                        this.CreateRetryTimer(SimClient.RetryInterval);
                    }
                }
            }
            finally
            {
                try
                {
                    if (this.proxy != null && this.proxy.State == CommunicationState.Opened)
                    {
                        this.proxy.Close();
                    }
                }
                catch (Exception)
                {
                    var error = "SimClient.SendPing: could not contact SimServer(" + ipAddress + ")";
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }

                // Cleared in every case so the next send on this slot can run.
                this.proxy = null;
                this.service = null;
            }

            return success;
        }

        /// <summary>
        /// Answers a server's ping with Acknowledge. Unlike the other sends, a failure here is only
        /// traced and queues no retry.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] // one call at a time through the shared proxy
        private void SendAcknowledge(string ipAddress)
        {
            if (this.proxy != null)
            {
                Trace.WriteLine("SimClient ClientManagerService proxy is not null in SendAcknowledge().");
                return;
            }

            try
            {
                var connectionString = "net.tcp://" + ipAddress + ":" + this.clientManagementPort + "/SimServer/ClientManagerService";
                this.proxy = new ChannelFactory<IClientManagerService>(
                    new NetTcpBinding(SecurityMode.None),
                    connectionString);
                this.service = this.proxy.CreateChannel();
                this.service.Acknowledge(Environment.MachineName, this.state);
            }
            catch (Exception e)
            {
                Trace.WriteLine("SimClient.SendAcknowledge() failed: " + e.Message);
            }
            finally
            {
                try
                {
                    if (this.proxy != null && this.proxy.State == CommunicationState.Opened)
                    {
                        this.proxy.Close();
                    }
                }
                catch (Exception e)
                {
                    var error = "SimClient.SendAcknowledge - Proxy failed to close: " + e.Message;
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }

                this.proxy = null;
                this.service = null;
            }
        }

        /// <summary>
        /// Sends Disconnecting to every server the plugin manager knows, each through its own
        /// short-lived channel. A failure for one server is traced, and the loop continues. Dispose
        /// calls this before tearing down the plugin manager.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] // one call at a time through the shared proxy
        private void SendDisconnecting()
        {
            if (this.pluginManager == null || this.pluginManager.Servers == null ||
                this.pluginManager.Servers.Count() == 0)
            {
                return;
            }

            foreach (var server in this.pluginManager.Servers)
            {
                // A proxy already in use ends the whole loop, not just the current server.
                if (this.proxy != null)
                {
                    Trace.WriteLine("SimClient ClientManagerService proxy is not null in SendDisconnecting().");
                    return;
                }

                try
                {
                    Trace.WriteLine("SimClient.SendDisconnecting()");
                    var connectionString = "net.tcp://" + server + ":" + this.clientManagementPort + "/SimServer/ClientManagerService";
                    this.proxy = new ChannelFactory<IClientManagerService>(new NetTcpBinding(SecurityMode.None), connectionString);
                    this.service = this.proxy.CreateChannel();
                    this.service.Disconnecting(Environment.MachineName);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("SimClient.SendDisconnecting() failed: " + e.Message);
                }
                finally
                {
                    try
                    {
                        if (this.proxy != null && this.proxy.State == CommunicationState.Opened)
                        {
                            this.proxy.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        var error = "SimClient.SendDisconnecting - Proxy failed to close: " + e.Message;
                        this.SendStatusToHost(LoggingLevel.Errors, error);
                    }

                    this.proxy = null;
                    this.service = null;
                }
            }
        }

        /// <summary>
        /// Sends the full inventory. The first entry is this client itself, with the executing
        /// assembly's version and IsRunning true; after it come all installed products with
        /// IsRunning false. Products that are not installed appear only in the log line. A failed
        /// send marks the server disconnected.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] // one call at a time through the shared proxy
        private void SendInventory(string ipAddress)
        {
            if (this.proxy != null)
            {
                Trace.WriteLine("SimClient ClientManagerService proxy is not null in SendInventory().");
                return;
            }

            var sb = new StringBuilder();
            List<InstalledProduct> managedProductsCollection = new List<InstalledProduct>();
            var simClientVersion =
                Assembly.GetExecutingAssembly().GetName().Version.ToString();
            managedProductsCollection.Add(new InstalledProduct
            {
                FriendlyName = "Sim",
                IsRunning = true,
                ProductId = "Sim",
                ProductVersion = simClientVersion
            });

            if (this.pluginManager != null)
            {
                foreach (var pluginProductInfo in this.pluginManager.ManagedProducts)
                {
                    if (pluginProductInfo.IsInstalled)
                    {
                        managedProductsCollection.Add(new InstalledProduct
                        {
                            ProductId = pluginProductInfo.ProductId,
                            ProductVersion = pluginProductInfo.InstalledVersion,
                            IsRunning = false
                        });
                        sb.Append(pluginProductInfo.ProductId + " ");
                    }
                    else
                    {
                        sb.Append(pluginProductInfo.ProductId + "(not installed) ");
                    }
                }
                this.SendStatusToHost(LoggingLevel.VerboseTracing, "Sending inventory: " + sb);
            }

            try
            {
                var connectionString = "net.tcp://" + ipAddress + ":" + this.clientManagementPort
                    + "/SimServer/ClientManagerService";
                this.proxy = new ChannelFactory<IClientManagerService>(
                    new NetTcpBinding(SecurityMode.None),
                    connectionString);
                this.service = this.proxy.CreateChannel();
                // The whole inventory goes in one call, as an array.
                this.service.Inventory(Environment.MachineName, managedProductsCollection.ToArray());
            }
            catch (Exception e)
            {
                var error = "SimClient.SendInventory() failed: " + e.Message;
                this.SendStatusToHost(LoggingLevel.Errors, error);
                // Queues the server for a ping and stops the running-state checks.
                this.DoDisconnectedFromServer(ipAddress);
            }
            finally
            {
                try
                {
                    if (this.proxy != null && this.proxy.State == CommunicationState.Opened)
                    {
                        this.proxy.Close();
                    }
                }
                catch (Exception e)
                {
                    var error = "SimClient.SendInventory - Proxy failed to close: " + e.Message;
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }

                this.proxy = null;
                this.service = null;
            }
        }

        /// <summary>
        /// Reports one product's installed version, always with IsRunning false. A failure queues
        /// the server for a retry, just as in SendInventory.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] // one call at a time through the shared proxy
        private void SendInventoryChanged(string ipAddress, string productName, string productVersion)
        {
            if (this.proxy != null)
            {
                Trace.WriteLine("SimClient ClientManagerService proxy is not null in SendInventoryChanged(): " + Thread.CurrentThread.GetHashCode());
                return;
            }

            try
            {
                var connectionString = "net.tcp://" + ipAddress + ":" + this.clientManagementPort
                    + "/SimServer/ClientManagerService";
                this.proxy = new ChannelFactory<IClientManagerService>(new NetTcpBinding(SecurityMode.None), connectionString);
                this.service = this.proxy.CreateChannel();
                this.service.InventoryChanged(
                    Environment.MachineName,
                    new InstalledProduct { ProductId = productName, ProductVersion = productVersion, IsRunning = false });
            }
            catch (Exception e)
            {
                var error = "SimClient.SendInventoryChanged() failed: " + e.Message;
                this.SendStatusToHost(LoggingLevel.Errors, error);
                this.DoDisconnectedFromServer(ipAddress);
            }
            finally
            {
                try
                {
                    if (this.proxy != null && this.proxy.State == CommunicationState.Opened)
                    {
                        this.proxy.Close();
                    }
                }
                catch (Exception e)
                {
                    var error = "SimClient.SendInventoryChanged - Proxy failed to close: " + e.Message;
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }

                this.proxy = null;
                this.service = null;
            }
        }

        /// <summary>
        /// Reports one product's running state and version. A failure marks the server
        /// disconnected, which also ends monitoring.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] // one call at a time through the shared proxy
        private void SendProductStatusChanged(string ipAddress, InstalledProduct product)
        {
            if (this.proxy != null)
            {
                Trace.WriteLine("SimClient ClientManagerService proxy is not null in SendProductStatusChanged().");
                return;
            }

            try
            {
                var connectionString = "net.tcp://" + ipAddress + ":" + this.clientManagementPort
                    + "/SimServer/ClientManagerService";
                this.proxy = new ChannelFactory<IClientManagerService>(
                    new NetTcpBinding(SecurityMode.None),
                    connectionString);
                this.service = this.proxy.CreateChannel();
                this.service.ProductStatusChanged(Environment.MachineName, product);
            }
            catch (Exception e)
            {
                var error = "SimClient.SendProductStatusChanged() failed: " + e.Message;
                this.SendStatusToHost(LoggingLevel.Errors, error);
                this.DoDisconnectedFromServer(ipAddress);
            }
            finally
            {
                try
                {
                    if (this.proxy != null && this.proxy.State == CommunicationState.Opened)
                    {
                        this.proxy.Close();
                    }
                }
                catch (Exception e)
                {
                    var error = "SimClient.SendProductStatusChanged - Proxy failed to close: " + e.Message;
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }

                this.proxy = null;
                this.service = null;
            }
        }

        /// <summary>
        /// Reports progress of an upgrade, identified by its UpgradeId. progress defaults to 0, and
        /// the second ClientUpgradeInfo argument is always empty here.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] // one call at a time through the shared proxy
        private void SendInstallStatus(string ipAddress, Guid upgradeId, ClientUpgradeState installState, int progress = 0)
        {
            Trace.WriteLine(installState + ", " + progress);

            if (this.proxy != null)
            {
                Trace.WriteLine("SimClient ClientManagerService proxy is not null in SendInstallStatus(): " + Thread.CurrentThread.GetHashCode());
                return;
            }

            try
            {
                var connectionString = "net.tcp://" + ipAddress + ":" + this.clientManagementPort
                    + "/SimServer/ClientManagerService";
                this.proxy = new ChannelFactory<IClientManagerService>(
                    new NetTcpBinding(SecurityMode.None),
                    connectionString);
                this.service = this.proxy.CreateChannel();
                var clientUpgradeInfo = new ClientUpgradeInfo(
                    Environment.MachineName,
                    string.Empty,
                    upgradeId,
                    installState,
                    progress);
                this.service.InstallStatus(clientUpgradeInfo);
            }
            catch (Exception e)
            {
                var error = "SimClient.SendInstallStatus() failed: " + e.Message;
                this.SendStatusToHost(LoggingLevel.Errors, error);
                this.DoDisconnectedFromServer(ipAddress);
            }
            finally
            {
                try
                {
                    if (this.proxy != null && this.proxy.State == CommunicationState.Opened)
                    {
                        this.proxy.Close();
                    }
                }
                catch (Exception e)
                {
                    var error = "SimClient.SendInstallStatus - Proxy failed to close: " + e.Message;
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }

                this.proxy = null;
                this.service = null;
            }
        }

        /// <summary>
        /// Adds a line of free text to the server's log for this machine. A failure marks the
        /// server disconnected.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] // one call at a time through the shared proxy
        private void SendLogEvent(string ipAddress, string description)
        {
            if (this.proxy != null)
            {
                Trace.WriteLine("SimClient ClientManagerService proxy is not null in SendLogEvent().");
                return;
            }

            try
            {
                var connectionString = "net.tcp://" + ipAddress + ":" + this.clientManagementPort
                    + "/SimServer/ClientManagerService";
                this.proxy = new ChannelFactory<IClientManagerService>(
                    new NetTcpBinding(SecurityMode.None),
                    connectionString);
                this.service = this.proxy.CreateChannel();
                this.service.LogEvent(Environment.MachineName, description);
            }
            catch (Exception e)
            {
                var error = "SimClient.SendLogEvent() failed: " + e.Message;
                this.SendStatusToHost(LoggingLevel.Errors, error);
                this.DoDisconnectedFromServer(ipAddress);
            }
            finally
            {
                try
                {
                    if (this.proxy != null && this.proxy.State == CommunicationState.Opened)
                    {
                        this.proxy.Close();
                    }
                }
                catch (Exception e)
                {
                    var error = "SimClient.SendLogEvent - Proxy failed to close: " + e.Message;
                    this.SendStatusToHost(LoggingLevel.Errors, error);
                }

                this.proxy = null;
                this.service = null;
            }
        }

        /// <summary>
        /// Aborts a send that is still in flight at two ticks in a row, after SendTimeout at least: the Send* methods
        /// go one at a time, and one that is never answered would hold all the others for good.
        /// </summary>
        private void SendWatchdogCallback(object stateInfo)
        {
            // The field is read once, so the comparison and the Abort act on the same factory even
            // if the send finishes meanwhile. Example: a send begins at 10 s; the tick at 60 s
            // records it, and the tick at 120 s finds the same factory and aborts it. The blocked
            // call then fails, and its finally releases the lock.
            var inFlight = this.proxy;
            if (inFlight != null && inFlight == this.watchedProxy)
            {
                inFlight.Abort();
            }

            // Stores the current proxy, or null when idle, so a new send is never aborted the
            // first time it is seen.
            this.watchedProxy = inFlight;
        }

        /// <summary>
        /// Called after a failed send. It queues the address for a ping, stops the running-state
        /// checks and makes sure the retry timer runs: first after StartupDelay, then every
        /// RetryInterval. A later successful ping does not restart monitoring; only a new monitor
        /// request does.
        /// </summary>
        private void DoDisconnectedFromServer(string ipAddress)
        {
            var message = "SimClient.DoDisconnectedFromServer - disconnected from: " + ipAddress;
            this.SendStatusToHost(LoggingLevel.VerboseTracing, message);

            lock (this.pingList)
            {
                this.pingList.Add(ipAddress);
            }

            // Monitoring stops on the first failed send to any server, not just to the server that
            // failed.
            this.DisposeMonitorTimer();
            lock (this.retryTimerLock)
            {
                if (this.retryTimer == null)
                {
                    this.CreateRetryTimer(SimClient.StartupDelay);
                }
            }
        }

        /// <summary>
        /// Callers hold retryTimerLock. If creation fails, retryTimer stays null and the next
        /// failed send tries again.
        /// </summary>
        private void CreateRetryTimer(int firstDelay)
        {
            try
            {
                this.retryTimer = new Timer(this.RetryTimerCallback, null, firstDelay, SimClient.RetryInterval);
            }
            catch (Exception e)
            {
                var error = "SimClient.CreateRetryTimer() failed: " + e.Message;
                this.SendStatusToHost(LoggingLevel.VerboseTracing, error);
                this.retryTimer = null;
            }
        }

        private void DisposeRetryTimer()
        {
            if (this.retryTimer != null)
            {
                Trace.WriteLine("SimClient.DisposeRetryTimer - disposed.");
                this.retryTimer.Dispose();
                this.retryTimer = null;
            }
        }

        /// <summary>
        /// Each tick pauses the timer, takes the oldest address off pingList and pings it. After a
        /// success, with nothing left to ping, the timer is disposed; otherwise it is re-armed for
        /// RetryInterval.
        /// </summary>
        private void RetryTimerCallback(object stateInfo)
        {
            // Ticks during shutdown do nothing.
            if (this.disposingNow)
            {
                return;
            }

            if (this.retryTimer != null)
            {
                // Paused so a slow ping cannot overlap the next tick; it is re-armed at the end.
                this.retryTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            string address = null;

            lock (this.pingList)
            {
                if (this.pingList.Count > 0)
                {
                    address = this.pingList[0];
                    this.pingList.RemoveAt(0);
                    Trace.WriteLine(string.IsNullOrEmpty(address) ? "null address" : address
                          + " removed from ping list - callback.");
                }
            }

            if (this.SendPing(address))
            {
                var infoMessage = "SimClient.RetryTimerCallback - SendPing to server successful: " + address;
                this.SendStatusToHost(LoggingLevel.VerboseTracing, infoMessage);

                // Locks are taken in the order pingList, then retryTimerLock. Elsewhere the two
                // are only ever taken one after the other, never nested.
                lock (this.pingList)
                {
                    if (this.pingList.Count == 0)
                    {
                        lock (this.retryTimerLock)
                        {
                            this.DisposeRetryTimer();
                        }
                    }
                }
            }

            // Null once the timer has been disposed above, in which case it stays stopped.
            if (this.retryTimer != null)
            {
                this.retryTimer.Change(SimClient.RetryInterval, SimClient.RetryInterval);
            }
        }

        /// <summary>
        /// Replaces any existing monitor timer with one that is due immediately.
        /// </summary>
        private void CreateMonitorTimer()
        {
            try
            {
                this.DisposeMonitorTimer();
                this.monitorTimer = new Timer(this.MonitorTimerCallback, null, 0, SimClient.MonitorInterval);
            }
            catch (Exception e)
            {
                Trace.WriteLine("SimClient.CreateMonitorTimer failed: " + e.Message);
                this.monitorTimer = null;
            }
        }

        private void DisposeMonitorTimer()
        {
            if (this.monitorTimer != null)
            {
                Trace.WriteLine("SimClient.DisposeMonitorTimer - disposed.");
                this.monitorTimer.Dispose();
                this.monitorTimer = null;
            }
        }

        /// <summary>
        /// Checks each watched product's executables by process name and sends ProductStatusChanged
        /// only when the running state differs from the last one sent. Example: stored null and not
        /// running sends false and stores false. The next tick, still not running, sends nothing.
        /// Once the product runs, true is sent and stored.
        /// </summary>
        private void MonitorTimerCallback(object stateInfo)
        {
            if (this.disposingNow)
            {
                return;
            }

            if (this.monitorTimer != null)
            {
                this.monitorTimer.Change(Timeout.Infinite, Timeout.Infinite);  // cancel

                // Nothing to watch: the timer is disposed, and the null check at the end keeps it
                // from being re-armed.
                if (this.monitoredProducts.Count == 0)
                {
                    this.DisposeMonitorTimer();
                }
            }

            // ToList snapshots the keys because the loop writes values back into the dictionary,
            // which would break a live enumeration of Keys.
            foreach (var key in this.monitoredProducts.Keys.ToList())
            {
                // Products the plugin manager does not know are skipped and keep their stored
                // state.
                var productInfo = this.pluginManager.GetManagedProduct(key);
                if (productInfo == null)
                {
                    continue;
                }

                bool isRunning = false;

                if (productInfo.Executables != null)
                {
                    foreach (var processName in productInfo.Executables)
                    {
                        // GetProcessesByName matches the process name without its .exe extension,
                        // so executables must be listed that way.
                        if (Process.GetProcessesByName(processName).Count() > 0)
                        {
                            isRunning = true;
                            break;
                        }
                    }
                }

                if (this.monitoredProducts.ContainsKey(productInfo.ProductId))
                {

                    if (this.monitoredProducts[productInfo.ProductId].HasValue &&
                        this.monitoredProducts[productInfo.ProductId] == isRunning)
                    {
                        // do nothing, the status has not changed
                        continue;
                    }

                    var statusInfo = new InstalledProduct
                    {
                        ProductId = productInfo.ProductId,
                        ProductVersion = productInfo.InstalledVersion,
                        IsRunning = isRunning
                    };
                    this.SendProductStatusChanged(productInfo.ServerAddress, statusInfo);
                    // Stored even when the send failed. A failed send also disposes the monitor
                    // timer through DoDisconnectedFromServer, so monitoring stops until the next
                    // monitor request.
                    this.monitoredProducts[productInfo.ProductId] = isRunning;
                }
            }

            if (this.monitorTimer != null)
            {
                this.monitorTimer.Change(SimClient.MonitorInterval, SimClient.MonitorInterval);
            }
        }

        /// <summary>
        /// Takes one snapshot of all processes and looks for a ProcessName equal to one of the
        /// given names under ordinal, case-sensitive comparison. ProcessName has no .exe extension,
        /// so names must be given without one. Null names are skipped; a null or empty list gives
        /// false.
        /// </summary>
        private static bool IsManagedProductRunning(IEnumerable<string> executables)
        {
            if (executables == null)
            {
                return false;
            }

            bool isRunning = false;
            Process[] allProcesses = Process.GetProcesses();
            foreach (string executable in executables)
            {
                if (executable == null)
                {
                    continue;
                }

                var runningProcesses = allProcesses.Where(process => string.Equals(process.ProcessName, executable)).Select(process => process.ProcessName);

                if (runningProcesses.Count() > 0)
                {
                    isRunning = true;
                    break;
                }
            }
            return isRunning;
        }

        /// <summary>
        /// The Restarting flag is written before the shutdown command. After the reboot the
        /// constructor then reports Restarting, and OnRefreshInventoryComplete clears the flag.
        /// </summary>
        private void RestartHostComputer()
        {
            try
            {
                this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.RestartHostComputer - restarting.");
            }
            catch (Exception e)
            {
                Trace.WriteLine("SimClient.RestartHostComputer SendStatusToHost failed: " + e.Message);
            }

            this.settings.SetBool(SimState.Restarting.ToString(), true);
            // shutdown /r asks Windows to restart with its default delay. The started process is
            // neither checked nor awaited.
            Process.Start("shutdown", "/r");
        }

        /// <summary>
        /// Runs one download at a time: while a downloader exists, new jobs wait in downloadQueue.
        /// Otherwise the job becomes currentDownloadJob, Downloading is reported, and a Downloader
        /// starts saving into the Upgrades folder under the common application data path. A product
        /// without a known server address is dropped with a warning.
        /// </summary>
        private void StartDownload(DownloadJob downloadJob)
        {
            // The look at the downloader and its start are one step with the dispose and dequeue in OnDownloadComplete.
            lock (this.downloadQueue)
            {
                if (this.downloader != null)
                {
                    this.downloadQueue.Enqueue(downloadJob);
                }
                else
                {
                    var serverAddress = this.pluginManager.GetServerAddress(downloadJob.Download.ProductId);
                    if (serverAddress != null)
                    {
                        this.currentDownloadJob = downloadJob;
                        this.SendInstallStatus(serverAddress, downloadJob.Download.UpgradeId, ClientUpgradeState.Downloading);
                        var programDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        var sageAppData = Path.Combine(programDataFolder, SimClient.SimAppDataFolder);
                        var upgradesFolder = Path.Combine(sageAppData, SimClient.UpgradesFolder);
                        // The downloader receives creationContext. Its events are hooked up before
                        // Download is called so none are missed.
                        this.downloader = new Downloader(this.creationContext);
                        this.downloader.DownloadProgress += this.OnDownloadProgress;
                        this.downloader.DownloadComplete += this.OnDownloadComplete;
                        this.downloader.Download(serverAddress, downloadJob.Download, upgradesFolder);
                    }
                    else
                    {
                        this.SendStatusToHost(LoggingLevel.ErrorsAndWarnings, "SimClient.StartDownload() failed to initiate download. The ManagedProductPluginManager has no server address for the product.");
                    }
                }
            }
        }

        /// <summary>
        /// Logs each progress report and passes its percentage to the product's server, if one is
        /// known.
        /// </summary>
        private void OnDownloadProgress(object sender, DownloadProgressEventArgs args)
        {
            var message = "SimClient.OnDownloadProgress - downloading: " + args.Product.ToShortString()
                + " download progress: " + args.ProgressPercentage;
            this.SendStatusToHost(LoggingLevel.VerboseTracing, message);

            var serverAddress = this.pluginManager.GetServerAddress(args.Product.ProductId);
            if (serverAddress != null)
            {
                this.SendInstallStatus(serverAddress, args.Product.UpgradeId, ClientUpgradeState.Downloading, args.ProgressPercentage);
            }
        }

        /// <summary>
        /// Ends a download. It frees the downloader, then either schedules a retry of the same job,
        /// gives up after the retry limit, or installs the file. When the job is finished in either
        /// way, it starts the next queued download.
        /// </summary>
        private void OnDownloadComplete(object sender, DownloadCompleteEventArgs args)
        {
            bool startNextQueuedDownload = false;
            lock (this.downloadQueue)
            {
                // The downloader is released under the queue lock first. A StartDownload running
                // at the same time either has already queued its job, or finds no downloader and
                // starts its job at once.
                this.DisposeDownloader();
            }

            var serverAddress = this.pluginManager.GetServerAddress(args.Product.ProductId);

            if (args.Error != null)
            {
                // With a limit of 5, a job whose attempt count is below 5 is retried and its count
                // raised by one. Once the count reaches 5, the job is dropped and the next queued
                // download starts. The retry fires after downloadRetryInterval, five minutes by
                // default.
                if (this.currentDownloadJob != null && this.currentDownloadJob.DownloadAttemptCount < this.downloadRetryLimit)
                {
                    var error = "SimClient.OnDownloadComplete - download error: " + args.Product.UpgradeId
                        + ", (retry started): " + args.Error.Message;
                    this.SendStatusToHost(LoggingLevel.Errors, error);

                    if (serverAddress != null)
                    {
                        // The attempt count reported here is the value before the increment below.
                        this.SendInstallStatus(serverAddress, args.Product.UpgradeId, ClientUpgradeState.DownloadErrorRetry,
                            this.currentDownloadJob.DownloadAttemptCount);
                    }

                    ++this.currentDownloadJob.DownloadAttemptCount;
                    this.downloadRetryTimer.Change(this.downloadRetryInterval, this.downloadRetryInterval);
                }
                else if (this.currentDownloadJob != null)
                {
                    var error = "SimClient.OnDownloadComplete - download error: " + args.Product.UpgradeId
                        + ", (retry limit reached): " + args.Error.Message;
                    this.SendStatusToHost(LoggingLevel.Errors, error);

                    if (serverAddress != null)
                    {
                        this.SendInstallStatus(serverAddress, args.Product.UpgradeId, ClientUpgradeState.DownloadErrorRetryLimitReached, this.currentDownloadJob.DownloadAttemptCount);
                    }

                    // Clearing the job ends its retries; a retry tick that still arrives finds
                    // null and does nothing.
                    this.currentDownloadJob = null;
                    startNextQueuedDownload = true;
                }
            }
            else
            {
                var completeMessage = "SimClient.OnDownloadComplete - download completed successfully: " + args.Product.UpgradeId;
                this.SendStatusToHost(LoggingLevel.Errors, completeMessage);
                // Cleared before installing, so a stray retry tick cannot restart a finished
                // download.
                this.currentDownloadJob = null;

                if (serverAddress != null)
                {
                    this.SendInstallStatus(serverAddress, args.Product.UpgradeId, ClientUpgradeState.DownloadComplete, 100);
                }

                if (this.HaveCredentialsToInstall(args.Product))
                {
                    // Install either starts at once or queues behind the running installer. Either
                    // way the next download may begin now, so downloads and installs overlap.
                    this.Install(args.Product, args.InstallerFile);
                    startNextQueuedDownload = true; // cascade - i.e. start the next download
                }
                else
                {
                    var message = "SimClient.OnDownloadComplete - download complete, but insufficient credentials to install: " + args.Product.ToShortString();
                    this.SendStatusToHost(LoggingLevel.Errors, message);

                    this.SendInstallStatus(serverAddress, args.Product.UpgradeId, ClientUpgradeState.InstallAbortedInsufficientCredentials, 0);
                }
            }

            // Dequeued under the lock, but StartDownload is called after the lock is released;
            // StartDownload takes the lock again itself.
            if (startNextQueuedDownload)
            {
                DownloadJob nextDownloadJob = null;

                lock (this.downloadQueue)
                {
                    try
                    {
                        if (this.downloadQueue.Count > 0)
                        {
                            nextDownloadJob = this.downloadQueue.Dequeue();
                            var message = "SimClient.OnDownloadComplete() - next download ready to begin: "
                                + nextDownloadJob.Download.UpgradeId;
                            this.SendStatusToHost(LoggingLevel.VerboseTracing, message);
                        }
                    }
                    catch (Exception e)
                    {
                        var error = "SimClient.OnDownloadComplete() failed to dequeue the next download: " + e.Message;
                        this.SendStatusToHost(LoggingLevel.Errors, error);
                    }
                }

                if (nextDownloadJob != null)
                {
                    this.StartDownload(nextDownloadJob);
                }
            }
        }

        /// <summary>
        /// Stops the timer first, because it was armed with a period. The same job object, attempt
        /// count included, is then restarted.
        /// </summary>
        private void DownloadRetryTimerCallback(object args)
        {
            this.downloadRetryTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (this.currentDownloadJob != null)
            {
                this.StartDownload(this.currentDownloadJob);
            }
        }

        private void DisposeDownloadRetryTimer()
        {
            if (this.downloadRetryTimer != null)
            {
                this.downloadRetryTimer.Dispose();
                this.downloadRetryTimer = null;
            }
        }

        /// <summary>
        /// The one-argument Timer constructor creates a timer that never fires until Change is
        /// called, with the timer itself as its state.
        /// </summary>
        private void CreatePluginRetryTimer()
        {
            if (this.pluginRetryTimer == null)
            {
                this.pluginRetryTimer = new Timer(this.PluginRetryTimerCallback);
            }
        }

        /// <summary>
        /// Asks the plugin manager again about each product still marked not installed. The set is
        /// copied under its lock, and the slow plugin queries run outside it. Products now
        /// installed get their server pinged and are removed afterwards. With none left the timer
        /// is disposed; otherwise it is re-armed for pluginRetryInterval.
        /// </summary>
        private void PluginRetryTimerCallback(object timerCallbackState)
        {
            this.pluginRetryTimer.Change(Timeout.Infinite, Timeout.Infinite);

            var uninstalled = new List<string>();

            lock (this.uninstalledProducts)
            {
                uninstalled.AddRange(this.uninstalledProducts);
            }

            var newlyInstalledProducts = new List<string>();

            foreach (string productId in uninstalled)
            {
                // A null result leaves the product in the set for the next poll.
                var product = this.pluginManager.RefreshProductInfo(productId);

                if (product != null)
                {
                    if (product.IsInstalled)
                    {
                        newlyInstalledProducts.Add(product.ProductId);
                        this.SendPing(product.ServerAddress);
                    }

                    this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.PluginRetryTimerCallback: " + product.ToShortString());
                }
            }

            lock (this.uninstalledProducts)
            {
                foreach (string productId in newlyInstalledProducts)
                {
                    if (this.uninstalledProducts.Contains(productId))
                    {
                        this.uninstalledProducts.Remove(productId);
                    }
                }

                if (this.uninstalledProducts.Count == 0)
                {
                    this.SendStatusToHost(LoggingLevel.VerboseTracing, "SimClient.PluginRetryTimerCallback: all managed products are installed, plugin retry timer is disposed.");
                    this.DisposePluginRetryTimer();
                }
                else
                {
                    if (this.pluginRetryTimer == null)
                    {
                        this.CreatePluginRetryTimer();
                    }

                    if (this.pluginRetryTimer != null)
                    {
                        this.pluginRetryTimer.Change(this.pluginRetryInterval, this.pluginRetryInterval);
                    }
                }
            }
        }

        private void DisposePluginRetryTimer()
        {
            if (this.pluginRetryTimer != null)
            {
                this.pluginRetryTimer.Dispose();
                this.pluginRetryTimer = null;
            }
        }

        /// <summary>
        /// Only products flagged ImpersonationRequired need credentials, and then only a non-null
        /// user name and password; empty strings pass. The failure is logged here, so callers only
        /// add their own status report.
        /// </summary>
        private bool HaveCredentialsToInstall(ClientDownloadInfo downloadInfo)
        {
            var canInstall = true;

            if (downloadInfo.ImpersonationRequired)
            {
                if (downloadInfo.ImpersonateUserName == null || downloadInfo.ImpersonatePassword == null)
                {
                    var error = "SimClient.Install - installation of " + downloadInfo.ProductId + ", version: "
                        + downloadInfo.ProductVersion + " could not proceed without administrator credentials.";

                    this.SendStatusToHost(LoggingLevel.Errors, error);
                    canInstall = false;
                }
            }

            return canInstall;
        }

        /// <summary>
        /// Handlers are removed before Dispose, so a late event from the disposed downloader cannot
        /// reach this client.
        /// </summary>
        private void DisposeDownloader()
        {
            if (this.downloader != null)
            {
                this.downloader.DownloadProgress -= this.OnDownloadProgress;
                this.downloader.DownloadComplete -= this.OnDownloadComplete;
                this.downloader.Dispose();
                this.downloader = null;
            }
        }

        /// <summary>
        /// Unhooks the three installer events, then disposes the installer and clears the field so
        /// the next Install starts a new one.
        /// </summary>
        private void DisposeInstaller()
        {
            // Dispose the upgrader.
            if (this.installer != null)
            {
                this.installer.InstallProgress -= this.OnInstallProgress;
                this.installer.InstallComplete -= this.OnInstallComplete;
                this.installer.InstallError -= this.OnInstallError;
                this.installer.Dispose();
                this.installer = null;
            }
        }

        /// <summary>
        /// Starts an installer for a downloaded product, or queues the job when an installer is
        /// already running. Installing is sent before the start and again after a successful start.
        /// A start that fails reports InstallFailed and disposes the installer at once. A started
        /// install ends in OnInstallComplete or OnInstallError.
        /// </summary>
        private void Install(ClientDownloadInfo product, string filePathAndName)
        {
            Trace.WriteLine("SimClient.Install");

            lock (this.installerLock)
            {
                if (this.installer != null)
                {
                    // Queue the install job, skipping duplicates.
                    var addToInstallQueue = true;

                    lock (this.installQueue)
                    {
                        foreach (UpgradeJob job in this.installQueue)
                        {
                            // object.Equals compares the two Guid values, so the same upgrade
                            // delivered twice is queued only once.
                            if (object.Equals(job.Product.UpgradeId, product.UpgradeId))
                            {
                                addToInstallQueue = false;
                                break;
                            }
                        }

                        if (addToInstallQueue)
                        {
                            // The installer file path travels with the job, so the queued install
                            // runs from the same downloaded file.
                            this.installQueue.Enqueue(new UpgradeJob { Product = product, Installer = filePathAndName });
                        }
                    }

                    return;
                }
            }

            var serverAddress = this.pluginManager.GetServerAddress(product.ProductId);
            if (serverAddress != null)
            {
                this.SendInstallStatus(serverAddress, product.UpgradeId, ClientUpgradeState.Installing);
            }

            // Handlers are attached before InstallUpgrade so its progress, completion and error
            // events all reach this client.
            this.installer = new Installer();
            this.installer.InstallProgress += this.OnInstallProgress;
            this.installer.InstallComplete += this.OnInstallComplete;
            this.installer.InstallError += this.OnInstallError;

            string installerErrorDescription;
            if (!this.installer.InstallUpgrade(product, filePathAndName, out installerErrorDescription))
            {
                var error = "SimClient.Install - installation of " + product.ProductId + ", version: "
                    + product.ProductVersion + " failed: " + installerErrorDescription;

                this.SendStatusToHost(LoggingLevel.VerboseTracing, error);

                if (serverAddress != null)
                {
                    this.SendInstallStatus(serverAddress, product.UpgradeId, ClientUpgradeState.InstallFailed);
                }

                this.DisposeInstaller();
            }
            else
            {
                var message = "SimClient.Install - installation of " + product.ProductId + ", version: "
                    + product.ProductVersion + " started.";
                this.SendStatusToHost(LoggingLevel.VerboseTracing, message);

                if (serverAddress != null)
                {
                    this.SendInstallStatus(serverAddress, product.UpgradeId, ClientUpgradeState.Installing);
                }
            }
        }

        /// <summary>
        /// Reads CurrentInstall before the installer is disposed at the end. It reports
        /// InstallFailed to the product's server and raises InstallationComplete with the exception
        /// and Canceled false.
        /// </summary>
        private void OnInstallError(object sender, ErrorEventArgs e)
        {
            Trace.WriteLine("SimClient.OnInstallError");
            var installInfo = this.installer.CurrentInstall;

            if (installInfo != null)
            {
                var error = installInfo.ToShortString() + " installation failed: " + e.GetException().Message;
                this.SendStatusToHost(LoggingLevel.Errors, error);

                var serverAddress = this.pluginManager.GetServerAddress(installInfo.ProductId);
                if (serverAddress != null)
                {
                    this.SendInstallStatus(serverAddress, installInfo.UpgradeId, ClientUpgradeState.InstallFailed);
                }

                if (this.InstallationComplete != null && this.creationContext != null)
                {
                    this.creationContext.Send((object s) => { this.InstallationComplete(this, new InstallCompleteEventArgs { Error = e.GetException(), Product = installInfo, Canceled = false }); }, null);
                }
            }

            this.DisposeInstaller();
        }

        /// <summary>
        /// Logs each progress report and passes its percentage to the product's server, with the
        /// state Installing.
        /// </summary>
        private void OnInstallProgress(object s, InstallProgressEventArgs e)
        {
            Trace.WriteLine("SimClient.OnInstallProgress");

            var message = "SimClient.OnInstallProgress - progress: " + e.Product.ToShortString()
                + ", " + e.ProgressPercentage + "%";
            this.SendStatusToHost(LoggingLevel.VerboseTracing, message);

            var serverAddress = this.pluginManager.GetServerAddress(e.Product.ProductId);
            if (serverAddress != null)
            {
                this.SendInstallStatus(serverAddress, e.Product.UpgradeId, ClientUpgradeState.Installing, e.ProgressPercentage);
            }
        }

        /// <summary>
        /// Disposes the installer first, so the queued install started at the end finds none
        /// running. There are three outcomes: cancelled; finished without error and then checked
        /// against the version the plugin now sees; or failed with an error. InstallationComplete
        /// is raised in every case.
        /// </summary>
        private void OnInstallComplete(object s, InstallCompleteEventArgs e)
        {
            Trace.WriteLine("SimClient.OnInstallComplete");
            this.DisposeInstaller();
            var serverAddress = this.pluginManager.GetServerAddress(e.Product.ProductId);

            if (e.Canceled)
            {
                if (serverAddress != null)
                {
                    // Cancellation is sent with progress 100, followed by a log event describing
                    // this machine and product.
                    this.SendInstallStatus(serverAddress, e.Product.UpgradeId, ClientUpgradeState.InstallCanceled, 100);
                    var description = "Installation canceled - Workstation: " + Environment.MachineName + ", Product: "
                        + e.Product.ProductId + ", Version: " + e.Product.ProductVersion;
                    this.SendLogEvent(serverAddress, description);
                }

                Trace.WriteLine("Installation was canceled.");
                var cancelMessage = "SimClient.OnInstallComplete - installation was cancelled: "
                    + e.Product.ToShortString() + ", " + e.Product.UpgradeId;
                this.SendStatusToHost(LoggingLevel.VerboseTracing, cancelMessage);
            }
            else if (e.Error == null)
            {
                if (serverAddress != null && e.Product != null)
                {
                    // Re-reads the product from its plugin. A positive
                    // VersionComparer.Compare(expected, installed) is treated as the install not
                    // reaching the target version, and InstallFailed is reported even though the
                    // installer raised no error. If the plugin returns nothing, no status is sent
                    // at all.
                    var product = this.pluginManager.RefreshProductInfo(e.Product.ProductId);
                    if (product != null)
                    {
                        if (VersionComparer.Compare(e.Product.ProductVersion, product.InstalledVersion) > 0)
                        {
                            var error = "Update: " + e.Product.ToShortString()
                                + " completed but failed to produce the expected version";
                            var message = "SimClient.OnInstallComplete - install failed: " + error;
                            this.SendStatusToHost(LoggingLevel.VerboseTracing, message);
                            this.SendInstallStatus(serverAddress, e.Product.UpgradeId, ClientUpgradeState.InstallFailed, 0);

                            // Send log event to the server.
                            var description = "Installation failed - Workstation: " + Environment.MachineName
                                + ", " + error;
                            this.SendLogEvent(serverAddress, description);

                            // send desktop notification
                            var stringBuilder = new StringBuilder();
                            stringBuilder.AppendLine("A product upgrade failed - Product: " + e.Product.ProductId + ", Version: " + e.Product.ProductVersion);
                            stringBuilder.AppendLine("Your local Sage product administrator has been notified.");

                            if (this.notificationService != null)
                            {
                                this.notificationService.NotifySubscribers("Error", stringBuilder.ToString());
                            }
                        }
                        else
                        {
                            var message = "SimClient.OnInstallComplete - install completed successfully: "
                                + e.Product.ToShortString() + ", " + e.Product.UpgradeId;
                            this.SendStatusToHost(LoggingLevel.VerboseTracing, message);
                            this.SendInstallStatus(serverAddress, e.Product.UpgradeId, ClientUpgradeState.UpgradeSuccess, 100);

                            // Send log event to the server.
                            var description = "Installation successful - Workstation: " + Environment.MachineName
                                + ", Product: " + e.Product.ProductId + ", Version: " + e.Product.ProductVersion;
                            this.SendLogEvent(serverAddress, description);

                            if (this.notificationService != null)
                            {
                                this.notificationService.NotifySubscribers(
                                "SuccessfulInstall",
                                e.Product.ProductId + " was successfully upgraded to version " + e.Product.ProductVersion);
                            }

                            // Sent to the address in the refreshed product info, so the server
                            // records the version the plugin now reports.
                            this.SendInventoryChanged(product.ServerAddress, product.ProductId, product.InstalledVersion);
                        }
                    }
                }
            }
            else if (e.Error != null)
            {
                var error = e.Product.ToShortString() + " installation failed: " + e.Error.Message;

                if (serverAddress != null)
                {
                    // Error failures send InstallFailed and the error text as a log event, but
                    // only when the server address is known.
                    this.SendInstallStatus(serverAddress, e.Product.UpgradeId, ClientUpgradeState.InstallFailed);
                    this.SendLogEvent(serverAddress, error);
                }

                var message = "SimClient.OnInstallComplete - installation failed: " + error;
                this.SendStatusToHost(LoggingLevel.Errors, message);

                // send desktop notification
                var stringBuilder = new StringBuilder();
                stringBuilder.AppendLine("A product upgrade failed - Product: " + e.Product.ProductId + ", Version: " + e.Product.ProductVersion);
                stringBuilder.AppendLine("Your local Sage product administrator has been notified.");

                if (this.notificationService != null)
                {
                    this.notificationService.NotifySubscribers("Error", stringBuilder.ToString());
                }
            }

            if (this.InstallationComplete != null && this.creationContext != null)
            {
                // Raised after the server has been told, with the installer's own event args
                // passed through.
                this.creationContext.Send((object state) => { this.InstallationComplete(this, e); }, null);
            }

            // Starts at most one queued install. That install's own completion starts the next, so
            // the queue drains one job at a time.
            lock (this.installQueue)
            {
                if (this.installQueue.Count > 0)
                {
                    var dequeuedJob = this.installQueue.Dequeue();
                    this.Install(dequeuedJob.Product, dequeuedJob.Installer);
                }
            }
        }

        /// <summary>
        /// Sends status to the host through the StatusReceived event when the level
        /// is within the configured logging level.
        /// </summary>        
        private void SendStatusToHost(LoggingLevel level, string message)
        {
            // Traced whatever the level; only the host event is filtered.
            Trace.WriteLine(message);

            // The event fires when the level is at or below loggingLevel in the enum's order, so a
            // higher configured level lets more through. Send blocks this thread until the host's
            // handler has run.
            if ((level <= this.loggingLevel) && (this.StatusReceived != null && this.creationContext != null))
            {
                this.creationContext.Send((object s) => { this.StatusReceived(this, new StringEventArgs(message)); }, null);
            }
        }

        /// <summary>
        /// A missing, non-numeric or unreadable setting gives the default: "3" gives 3, "x" gives
        /// 5. A parsed number is used as is, without range checks.
        /// </summary>
        private void InitializeDownloadRetryLimit()
        {
            try
            {
                var limit = ConfigurationManager.AppSettings["ClientDownloadRetryLimit"];

                if (string.IsNullOrEmpty(limit))
                {
                    this.downloadRetryLimit = SimClient.DefaultDownloadRetryLimit;
                }
                else
                {
                    // TryParse writes 0 into the field on failure, hence the reassignment.
                    if (!int.TryParse(limit, out this.downloadRetryLimit))
                    {
                        this.downloadRetryLimit = SimClient.DefaultDownloadRetryLimit;
                    }
                }
            }
            catch (Exception)
            {
                this.downloadRetryLimit = SimClient.DefaultDownloadRetryLimit;
            }
        }

        /// <summary>
        /// Same pattern as the retry limit, with a default of 300000 ms. The value is used directly
        /// as the retry timer's due time and period.
        /// </summary>
        private void InitializeDownloadRetryInterval()
        {
            try
            {
                var retryInterval = ConfigurationManager.AppSettings["ClientDownloadRetryInterval"];
                if (string.IsNullOrEmpty(retryInterval))
                {
                    this.downloadRetryInterval = DefaultDownloadRetryInterval;
                }
                else
                {
                    if (!int.TryParse(retryInterval, out this.downloadRetryInterval))
                    {
                        this.downloadRetryInterval = DefaultDownloadRetryInterval;
                    }
                }
            }
            catch (Exception)
            {
                this.downloadRetryInterval = DefaultDownloadRetryInterval;
            }
        }

        /// <summary>
        /// Parsing is left to LoggingLevelHelper.FromIntString. Only an exception from it, or from
        /// reading configuration, gives Errors.
        /// </summary>
        private void InitializeLoggingLevel()
        {
            try
            {
                var level = ConfigurationManager.AppSettings["LoggingLevel"];
                this.loggingLevel = LoggingLevelHelper.FromIntString(level);
            }
            catch (Exception)
            {
                this.loggingLevel = LoggingLevel.Errors;
            }
        }

        /// <summary>
        /// The port stays a string because it is only spliced into each net.tcp address. An empty
        /// or missing value uses the built-in default and logs a warning.
        /// </summary>
        private void InitializeClientManagementPort()
        {
            try
            {
                this.clientManagementPort = ConfigurationManager.AppSettings["ClientManagementPort"];
                if (string.IsNullOrEmpty(this.clientManagementPort))
                {
                    this.clientManagementPort = Convert.ToString(ServiceConstants.DefaultClientManagementPort);
                    var error = "SimClient.Start: no ClientManagementPort setting from config file. Defaulting to: " + this.clientManagementPort;
                    this.SendStatusToHost(LoggingLevel.ErrorsAndWarnings, error);
                }
            }
            catch (Exception)
            {
                this.clientManagementPort = Convert.ToString(ServiceConstants.DefaultClientManagementPort);
                var error = "SimClient.Start: no ClientManagementPort setting from config file. Defaulting to: " + this.clientManagementPort;
                this.SendStatusToHost(LoggingLevel.ErrorsAndWarnings, error);
            }
        }

        /// <summary>
        /// Same pattern as the download settings, with a default of 60000 ms.
        /// </summary>
        private void InitializePluginRetryInterval()
        {
            try
            {
                var retryInterval = ConfigurationManager.AppSettings["PluginRetryInterval"];
                if (string.IsNullOrEmpty(retryInterval))
                {
                    this.pluginRetryInterval = SimClient.DefaultPluginRetryInterval;
                }
                else
                {
                    if (!int.TryParse(retryInterval, out this.pluginRetryInterval))
                    {
                        this.pluginRetryInterval = SimClient.DefaultPluginRetryInterval;
                    }
                }
            }
            catch (Exception)
            {
                this.pluginRetryInterval = SimClient.DefaultPluginRetryInterval;
            }
        }

        /// <summary>
        /// Runs the full teardown, including the disconnect notice to every known server, and tells
        /// the garbage collector not to run the finalizer.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
