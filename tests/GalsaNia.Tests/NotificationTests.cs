/*
 * Tests the desktop notification service against the client library's callback, joined by a
 * net.tcp duplex channel on loopback. One service is hosted lazily for the whole class with two
 * supported notifications. Each test builds Subscriber objects that ask the service for its
 * events, subscribe when the answer arrives, and collect what is delivered on callback threads.
 * Results arrive asynchronously, so tests poll with ClientHost.WaitFor or sleep instead of
 * checking right after a call. The last test starts the tray example as its own process under
 * xvfb-run and mono and checks it is still alive after a wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using GalsaNia.DesktopNotification.ClientLibrary;
using IDesktopNotificationService = GalsaNia.DesktopNotification.ClientLibrary.DesktopNotificationServiceReference.IDesktopNotificationService;
using GalsaNia.DesktopNotification.Service;
using Xunit;
using Notification = GalsaNia.DesktopNotification.Service.Notification;

namespace GalsaNia.Tests
{
    /// <summary>
    /// The notification service and the tray library's callback, joined over net.tcp duplex on 127.0.0.1
    /// (the client hosts it on a named pipe, which Mono cannot connect to).
    /// </summary>
    public sealed class NotificationTests
    {
        /// <summary>
        /// Port 8120 lies outside the ports the server tests use (8130 to 8133, and ServerRig's
        /// count from 8140), so this host does not collide with them.
        /// </summary>
        private const string Address = "net.tcp://127.0.0.1:8120/SimNotify";

        // One service for all the tests (see ServerRig on reopening a port under Mono).
        private static readonly Lazy<DesktopNotificationService> SharedService = new Lazy<DesktopNotificationService>(() =>
        {
            // Each Notification holds an event name, a title, a default message and an icon name
            // as text. The first test expects the icon text to come back as a ToolTipIcon, and the
            // default message to be used when NotifySubscribers is given null.
            var notifications = new DesktopNotificationService
            {
                SupportedNotifications = new[]
                {
                    new Notification("Message", "Sage Update Alert", "A host test.", ToolTipIcon.Info.ToString()),
                    new Notification("Error", "Error", "An error occurred.", ToolTipIcon.Error.ToString())
                }
            };
            // Hosting the instance itself makes the object the tests call NotifySubscribers on the
            // same one that holds the subscriptions made over the wire.
            var host = new ServiceHost(notifications);
            // The contract is the service-side interface, not the client reference type aliased
            // above, and SecurityMode.None must match the binding each Subscriber uses.
            host.AddServiceEndpoint(typeof(GalsaNia.DesktopNotification.Service.IDesktopNotificationService), new NetTcpBinding(SecurityMode.None), Address);
            // The host is opened once, inside the Lazy factory, and is never closed, so it stays
            // up for the rest of the test process.
            host.Open();
            return notifications;
        });

        /// <summary>
        /// xUnit makes a new instance for each test; the first one to read Value hosts the service,
        /// and later ones get the same service.
        /// </summary>
        private readonly DesktopNotificationService service = SharedService.Value;

        /// <summary>A tray subscriber as NotificationClient joins it: it queries the events and subscribes to those it is told of.</summary>
        private sealed class Subscriber
        {
            /// <summary>
            /// Callbacks add to this list from WCF threads, so every access locks on the list
            /// itself.
            /// </summary>
            public readonly List<NotificationReceivedEventArgs> Received = new List<NotificationReceivedEventArgs>();
            /// <summary>
            /// Kept so a test can abort the factory and leave the service holding a callback that
            /// can no longer be reached.
            /// </summary>
            public readonly DuplexChannelFactory<IDesktopNotificationService> Factory;
            public readonly IDesktopNotificationService Channel;
            /// <summary>
            /// Stays null until the supported-events callback has sent its Subscribe, so the
            /// constructor can wait for it to be set.
            /// </summary>
            public string[] Supported;

            /// <summary>
            /// extraEvents are appended to the names the service reports, letting a test subscribe
            /// to names the service does not support.
            /// </summary>
            public Subscriber(params string[] extraEvents)
            {
                var callback = new DesktopNotificationServiceCallback();
                Factory = new DuplexChannelFactory<IDesktopNotificationService>(new InstanceContext(callback), new NetTcpBinding(SecurityMode.None), Address);
                Channel = Factory.CreateChannel();
                // The handler is attached before QueryEvents so that the reply cannot arrive
                // unhandled.
                callback.OnSupportedEventsChanged += (s, e) =>
                {
                    Channel.Subscribe(Concat(e.SupportedEvents, extraEvents));
                    // Assigned after Subscribe was sent, so once WaitFor sees it set, the
                    // subscription request has gone out.
                    Supported = e.SupportedEvents;
                };
                callback.OnNotificationReceived += (s, e) => { lock (Received) { Received.Add(e); } };
                // The service answers this on the callback, which runs the
                // OnSupportedEventsChanged handler above.
                Channel.QueryEvents();
                Assert.True(ClientHost.WaitFor(() => Supported != null, 10000));
                // The wait above only shows that Subscribe was sent, so Settle gives the service
                // time to record it before a test notifies.
                Settle();
            }

            /// <summary>One-way calls return before the service ran them: give it time.</summary>
            public static void Settle()
            {
                Thread.Sleep(1000);
            }

            public int Count
            {
                get { lock (Received) { return Received.Count; } }
            }

            private static string[] Concat(string[] a, string[] b)
            {
                var all = new List<string>(a);
                all.AddRange(b);
                return all.ToArray();
            }
        }

        [Fact]
        public void SubscriberGetsSupportedEventsAndNotificationsWithMessageOrDefault()
        {
            var subscriber = new Subscriber();
            // The order matches the SupportedNotifications array the service was built with.
            Assert.Equal(new[] { "Message", "Error" }, subscriber.Supported);
            service.NotifySubscribers("Message", "Upgrade tonight");
            // A null message makes the service fall back to the notification's default text,
            // checked below.
            service.NotifySubscribers("Error", null);
            Assert.True(ClientHost.WaitFor(() => subscriber.Count == 2, 10000));
            // Read by index without the lock; once the count reaches 2 nothing more is added, and
            // the order follows the order of the two notify calls.
            Assert.Equal("Sage Update Alert", subscriber.Received[0].Title);
            Assert.Equal("Upgrade tonight", subscriber.Received[0].Message);
            Assert.Equal(ToolTipIcon.Info, subscriber.Received[0].Icon);
            Assert.Equal("An error occurred.", subscriber.Received[1].Message);
            Assert.Equal(ToolTipIcon.Error, subscriber.Received[1].Icon);
        }

        [Fact]
        public void UnsupportedEventNamesAreIgnored()
        {
            // Subscribes to the unsupported name "Bogus" as well as the reported ones.
            var subscriber = new Subscriber("Bogus");
            service.NotifySubscribers("Bogus", "x");
            service.NotifySubscribers("Error", "still here");
            Assert.True(ClientHost.WaitFor(() => subscriber.Count == 1, 10000));
            // The extra half second gives a late "Bogus" delivery time to arrive before the count
            // is checked again.
            Thread.Sleep(500);
            Assert.Equal(1, subscriber.Count);
            Assert.Equal("still here", subscriber.Received[0].Message);
        }

        [Fact]
        public void SubscriberWhoseChannelIsGoneIsDroppedAndOthersStillNotified()
        {
            var gone = new Subscriber();
            var other = new Subscriber();
            // Abort tears the channel down without unsubscribing, so the service still holds the
            // dead callback when it notifies.
            gone.Factory.Abort();
            service.NotifySubscribers("Message", "first");
            service.NotifySubscribers("Message", "second");
            // The wait is twice that of the other tests, leaving time for the service to fail on
            // the dead callback and still reach the other subscriber twice.
            Assert.True(ClientHost.WaitFor(() => other.Count == 2, 20000));
            Assert.Equal(0, gone.Count);
        }

        /// <summary>The tray example, with its own config's named pipe and no service it can reach, keeps looking for it.</summary>
        [Fact]
        public void TrayExampleWithNoServiceToReachKeepsRunning()
        {
            var exe = Path.Combine(ClientHost.Root, "examples", "TrayHost", "bin", "Debug", "net48", "TrayHost.exe");
            // xvfb-run -a gives mono a virtual display on a free server number, since the Windows
            // Forms tray app needs a display.
            using (var tray = Process.Start(new ProcessStartInfo("xvfb-run", "-a mono \"" + exe + "\"") { UseShellExecute = false }))
            {
                // WaitForExit returns false if the process is still running after 8 seconds, which
                // is what the test asserts.
                var exited = tray.WaitForExit(8000);
                // tray.Id is the xvfb-run process; pkill -P sends TERM to its child matching
                // TrayHost.exe, so the app is ended before the Process is disposed.
                Process.Start("pkill", "-TERM -P " + tray.Id + " -f TrayHost.exe").WaitForExit();
                tray.WaitForExit(10000);
                // Asserted only after cleanup, so a failing run does not leave the tray app
                // running.
                Assert.False(exited);
            }
        }
    }
}
