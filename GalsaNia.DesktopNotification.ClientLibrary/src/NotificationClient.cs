/*
 * Shows a tray icon with an Exit menu, keeps a duplex WCF proxy to the notification service alive,
 * and turns server callbacks into balloon tips. A connection attempt sends QueryEvents. The server
 * answers through the shared callback handler's SupportedEvents, and this client then subscribes
 * to every event it reports and remembers that list. A threading timer retries the connection
 * every CheckInterval until a proxy exists. A faulted channel drops the proxy and restarts that
 * timer, and Exit unsubscribes the remembered events before ending the application.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using GalsaNia.DesktopNotification.ClientLibrary.DesktopNotificationServiceReference;

namespace GalsaNia.DesktopNotification.ClientLibrary
{
    public class NotificationClient : IDisposable
    {
        /// <summary>
        /// Milliseconds, used as both due time and period whenever the retry timer is armed.
        /// </summary>
        private const int CheckInterval = 5 * 1000; // poll for service availability every 5 seconds.
        private readonly DesktopNotificationServiceCallback callbackHandler;
        private System.Threading.Timer findServiceTimer;
        private NotifyIcon notifyIcon;
        private DesktopNotificationServiceClient notifyServiceProxy;
        /// <summary>
        /// The last event list reported by the server; Exit uses it to unsubscribe.
        /// </summary>
        private string[] subscribedEvents;
        private bool disposed;

        public NotificationClient()
        {
            notifyIcon = new NotifyIcon
            {
                Icon = Properties.Resources.software_update_all_sizes,
                ContextMenu = new ContextMenu(new []{ new MenuItem(Properties.Resources.Exit, (sender, args) => OnExitMenuItemSelected(args)), } ),
                Visible = true,
                Text = Properties.Resources.NotificationClientName
            };

            callbackHandler = new DesktopNotificationServiceCallback();
            callbackHandler.OnSupportedEventsChanged += CallbackHandler_OnSupportedEventsChanged;
            callbackHandler.OnNotificationReceived += CallbackHandler_OnNotificationReceived;

            // The first tick comes after 1000 ms and then every 5000 ms, until
            // FindServiceTimerCallback disposes the timer once a proxy exists.
            findServiceTimer = new System.Threading.Timer( FindServiceTimerCallback, null, 1000, CheckInterval );
        }

        ~NotificationClient()
        {
            Dispose( false );
        }

        public void Initialize()
        {
            // A null proxy means the attempt threw; the retry timer then takes over.
            notifyServiceProxy = ConnectToNotifyService( callbackHandler );

            if( notifyServiceProxy == null )
            {
                StartCheckTimer();
            }
        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// The disposed flag is set first, so a repeated call returns at once and a later timer
        /// tick stops early. Managed members are released only on the Dispose() path, not from the
        /// finalizer.
        /// </summary>
        private void Dispose( bool disposing )
        {
            if( !disposed )
            {
                disposed = true;

                if( disposing )
                {
                    if( callbackHandler != null )
                    {
                        callbackHandler.OnSupportedEventsChanged -= CallbackHandler_OnSupportedEventsChanged;
                        callbackHandler.OnNotificationReceived -= CallbackHandler_OnNotificationReceived;
                    }

                    if( findServiceTimer != null )
                    {
                        // Stops further ticks from being scheduled before the timer is disposed.
                        findServiceTimer.Change( Timeout.Infinite, Timeout.Infinite );
                        findServiceTimer.Dispose();
                        findServiceTimer = null;
                    }

                    if( notifyServiceProxy != null )
                    {
                        // Abort tears the channel down at once, without a graceful close exchange
                        // with the server.
                        notifyServiceProxy.Abort();
                        notifyServiceProxy = null;
                    }

                    if( notifyIcon != null )
                    {
                        notifyIcon.Visible = false;
                        notifyIcon.Dispose();
                        notifyIcon = null;
                    }
                }
            }
        }

        private void CallbackHandler_OnNotificationReceived( object sender, NotificationReceivedEventArgs e )
        {
            ShowBalloon( e );
        }

        /// <summary>
        /// Subscribes to all reported events. A failed Subscribe is only traced, and the list is
        /// stored either way.
        /// </summary>
        private void CallbackHandler_OnSupportedEventsChanged( object sender, SupportedEventsChangedEventArgs e )
        {
            if( notifyServiceProxy != null )
            {
                try
                {
                    notifyServiceProxy.Subscribe( e.SupportedEvents );
                }
                catch( Exception ex )
                {
                    Trace.WriteLine( "NotificationClient.CallbackHandler_OnSupportedEventsChanged() failed: " + ex.Message );
                }
            }

            subscribedEvents = e.SupportedEvents;
        }

        private void FindServiceTimerCallback( object state )
        {
            if( disposed ) return;
            if( findServiceTimer != null )
            {
                // Pauses the timer during the attempt, so a slow connection can't overlap the next
                // tick.
                findServiceTimer.Change( Timeout.Infinite, Timeout.Infinite );
                // Short-circuits when a proxy already exists, for example after Initialize
                // succeeded; otherwise it connects and stores the result in one step.
                if( notifyServiceProxy != null || ( notifyServiceProxy = ConnectToNotifyService( callbackHandler ) ) != null )
                {
                    Trace.WriteLine( "NotificationClient.FindServiceTimerCallback() - connected to DesktopNotificationService." );
                    findServiceTimer.Dispose();
                    findServiceTimer = null;
                }
                else
                {
                    Trace.WriteLine( "NotificationClient.FindServiceTimerCallback() - failed to locate DesktopNotificationService." );

                    // Service not found, schedule another attempt to find.
                    findServiceTimer.Change( CheckInterval, CheckInterval );
                }
            }
        }

        private void OnExitMenuItemSelected( EventArgs e )
        {
            // Unsubscribes only when a proxy exists and at least one event was subscribed.
            if( notifyServiceProxy != null && subscribedEvents != null && subscribedEvents.Length > 0 )
            {
                notifyServiceProxy.Unsubscribe( subscribedEvents );
            }

            Application.Exit();
        }

        /// <summary>
        /// Success is judged only by whether QueryEvents throws. Its answer arrives later through
        /// the callback. On failure an opened proxy is closed, one past Created is aborted, and
        /// null is returned.
        /// </summary>
        private DesktopNotificationServiceClient ConnectToNotifyService( DesktopNotificationServiceCallback handler )
        {
            DesktopNotificationServiceClient proxy = null;

            var context = new InstanceContext( handler );

            try
            {
                proxy = new DesktopNotificationServiceClient( context );
                proxy.InnerChannel.Faulted += InnerChannel_Faulted;
                proxy.QueryEvents();
            }
            catch( Exception ex )
            {
                Trace.WriteLine( "NotificationClient.Program.ConnectToNotificationService() failed: " + ex.Message );
                if( proxy != null )
                {
                    if( proxy.State == CommunicationState.Opened )
                    {
                        proxy.Close();
                    }
                    else if( proxy.State != CommunicationState.Created )
                    {
                        proxy.Abort();
                    }
                    proxy = null;
                }
            }

            return proxy;
        }

        private void StartCheckTimer()
        {
            // Recreated without a schedule if the timer was disposed after an earlier connection;
            // Change then starts it.
            if( findServiceTimer == null )
            {
                findServiceTimer = new System.Threading.Timer( FindServiceTimerCallback );
            }
            findServiceTimer.Change( CheckInterval, CheckInterval );
        }

        /// <summary>
        /// Detaching the handler and clearing the proxy makes the next timer tick build a fresh
        /// connection.
        /// </summary>
        private void InnerChannel_Faulted( object sender, EventArgs e )
        {
            Trace.WriteLine( "InnerChannel faulted." );
            if( notifyServiceProxy != null )
            {
                notifyServiceProxy.InnerChannel.Faulted -= InnerChannel_Faulted;
                notifyServiceProxy = null;
            }
            StartCheckTimer();
        }

        private void ShowBalloon( NotificationReceivedEventArgs e )
        {
            if( notifyIcon != null )
            {
                // Asks for a 1000 ms balloon with the title, message and icon parsed by the
                // callback handler.
                notifyIcon.ShowBalloonTip( 1000, e.Title, e.Message, e.Icon );
            }
        }
    }
}
