/*
 * Keeps one shared registry of notifications that can be published, and of the client callback
 * channels subscribed to each one, and pushes notifications to those callbacks. The host fills
 * SupportedNotifications first, which creates one empty subscriber list per event name. Clients
 * then call Subscribe and Unsubscribe over their session. NotifySubscribers sends the stored
 * title, message and icon name to every callback in an event's list. A callback whose send throws
 * is collected and removed from every event after the send loop, and all subscription changes and
 * sends share the one subscriptionsLock.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Diagnostics;

namespace GalsaNia.DesktopNotification.Service
{

    /// <summary>
    /// One instance serves all clients, and Multiple concurrency lets their calls run at the same
    /// time, which is why the subscriber lists are changed and read under subscriptionsLock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, AutomaticSessionShutdown = false)]
    public class DesktopNotificationService : IDesktopNotificationService
    {
        /// <summary>
        /// Maps each event name to its subscribed callbacks; keys are added only by the
        /// SupportedNotifications setter, together with the matching notifications entry, so names
        /// never set there have no list.
        /// </summary>
        private readonly Dictionary<string, List<IDesktopNotificationServiceCallback>> subscriptions = new Dictionary<string, List<IDesktopNotificationServiceCallback>>();
        private readonly Dictionary<string, Notification> notifications = new Dictionary<string, Notification>();
        private readonly object subscriptionsLock = new object();

        public IEnumerable<Notification> SupportedNotifications
        {
            get
            {
                // Returns the dictionary's live Values view, not a copy.
                return notifications.Values;
            }
            set
            {
                // Entries with a null or empty EventName are skipped; a repeated event name,
                // within one value or across two sets, makes Dictionary.Add throw
                // ArgumentException, and entries added before it stay in place.
                if (value != null)
                {
                    foreach (var notification in value)
                    {
                        if (!String.IsNullOrEmpty(notification.EventName))
                        {
                            notifications.Add(notification.EventName, notification);
                            subscriptions.Add(notification.EventName, new List<IDesktopNotificationServiceCallback>());
                        }
                    }
                }
            }
        }

        public void NotifySubscribers(string eventName)
        {
            // Null would make ContainsKey throw and empty names are never stored, so both return
            // before taking the lock.
            if (String.IsNullOrEmpty(eventName)) return;

            lock (subscriptionsLock)
            {
                List<IDesktopNotificationServiceCallback> deadSubscribers;
                if (subscriptions.ContainsKey(eventName) && notifications.ContainsKey(eventName))
                {
                    // Failed callbacks are gathered here and removed only after the loop, because
                    // removing from the list being enumerated would throw
                    // InvalidOperationException.
                    deadSubscribers = new List<IDesktopNotificationServiceCallback>();
                    foreach (var subscriber in subscriptions[eventName])
                    {
                        try
                        {
                            var notification = notifications[eventName];
                            subscriber.Notification(notification.EventName, notification.Title, notification.Message, notification.ToolTipIconName);
                        }
                        catch (Exception ex)
                        {
                            // Any exception from a send, such as one from a closed client channel,
                            // marks that callback dead while the loop goes on with the rest.
                            Trace.WriteLine(String.Concat("DesktopNotificationService.NotifySubscribers() failed: ", ex.Message));
                            deadSubscribers.Add(subscriber);
                        }
                    }
                    foreach (var deadSubscriber in deadSubscribers)
                    {
                        // UnsubscribeAllEvents takes subscriptionsLock again; the lock is
                        // re-entrant on the same thread, so this does not block, and it drops the
                        // callback from every event, not only this one.
                        UnsubscribeAllEvents(deadSubscriber);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the one-argument overload except for the message: a null or empty message falls
        /// back to the stored Message, so ("x", "") sends the configured text while ("x", "Disk
        /// full") sends "Disk full".
        /// </summary>
        public void NotifySubscribers(string eventName, string message)
        {
            if (String.IsNullOrEmpty(eventName)) return;

            lock (subscriptionsLock)
            {
                List<IDesktopNotificationServiceCallback> deadSubscribers;
                if (subscriptions.ContainsKey(eventName) && notifications.ContainsKey(eventName))
                {
                    deadSubscribers = new List<IDesktopNotificationServiceCallback>();
                    foreach (var subscriber in subscriptions[eventName])
                    {
                        try
                        {
                            var notification = notifications[eventName];
                            subscriber.Notification(notification.EventName, notification.Title,
                                                    String.IsNullOrEmpty(message) ? notification.Message : message,
                                                    notification.ToolTipIconName);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(String.Concat("DesktopNotificationService.NotifySubscribers() failed: ", ex.Message));
                            deadSubscribers.Add(subscriber);
                        }
                    }
                    foreach (var deadSubscriber in deadSubscribers)
                    {
                        UnsubscribeAllEvents(deadSubscriber);
                    }
                }
            }
        }

        /// <summary>
        /// Has no body; the one-way call completes without touching any state.
        /// </summary>
        public void Ping()
        {
        }

        public void QueryEvents()
        {
            // The reply goes back through the caller's callback channel because every operation is
            // one-way; the names come from the notifications keys, read without subscriptionsLock.
            var callback = OperationContext.Current.GetCallbackChannel<IDesktopNotificationServiceCallback>();
            var supportedEvents = new List<string>();
            if (notifications != null)
            {
                foreach (var notificationKey in notifications.Keys)
                {
                    supportedEvents.Add(notificationKey);
                }
            }
            if (callback != null)
            {
                callback.SupportedEvents(supportedEvents.ToArray());
            }
        }

        public void Subscribe(string[] eventNames)
        {
            // Null or empty input is only traced, and no subscription changes.
            if (eventNames == null)
            {
                Trace.WriteLine("NotificationService.Subscribe() eventNames cannot be null.");
                return;
            }
            if (eventNames.Length == 0)
            {
                Trace.WriteLine("NotificationService.Subscribe() eventNames cannot be empty.");
                return;
            }
            lock (subscriptionsLock)
            {
                // The callback is the caller's session channel; it is added to each listed event
                // that exists, and is not added again where it is already present.
                var callback = OperationContext.Current.GetCallbackChannel<IDesktopNotificationServiceCallback>();
                foreach (var eventName in eventNames)
                {
                    var success = AddEventSubscription(eventName, callback);
                    if (success)
                    {
                        Trace.WriteLine(String.Concat(eventName, " notification subscription added."));
                    }
                }
            }
        }

        public void Unsubscribe(string[] eventNames)
        {
            lock (subscriptionsLock)
            {
                var callback = OperationContext.Current.GetCallbackChannel<IDesktopNotificationServiceCallback>();
                // A null or empty array removes the caller from every event.
                if (eventNames == null || eventNames.Length == 0)
                {
                    UnsubscribeAllEvents(callback);
                }
                else
                {
                    foreach (var eventName in eventNames)
                    {
                        var success = RemoveEventSubscription(eventName, callback);
                        if (success)
                        {
                            Trace.WriteLine(String.Concat(eventName, " notification unsubscribed."));
                        }
                    }
                }
            }
        }

        private void UnsubscribeAllEvents(IDesktopNotificationServiceCallback subscriber)
        {
            bool success;
            lock (subscriptionsLock)
            {
                // Only the lists are changed, never the dictionary, so enumerating Keys stays
                // valid while entries are removed.
                foreach (var key in subscriptions.Keys)
                {
                    success = RemoveEventSubscription(key, subscriber);
                    if (success)
                    {
                        Trace.WriteLine(String.Concat(key, " removed."));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true in every case, including unknown event names and callbacks already
        /// subscribed, so the caller's success check always passes.
        /// </summary>
        private bool AddEventSubscription(string eventName, IDesktopNotificationServiceCallback subscriber)
        {
            if (subscriptions.ContainsKey(eventName) && !subscriptions[eventName].Contains(subscriber))
            {
                subscriptions[eventName].Add(subscriber);
            }
            return true;
        }

        /// <summary>
        /// Also returns true in every case; List.Remove on a callback not in the list leaves the
        /// list unchanged.
        /// </summary>
        private bool RemoveEventSubscription(string eventName, IDesktopNotificationServiceCallback subscriber)
        {
            if (subscriptions.ContainsKey(eventName))
            {
                subscriptions[eventName].Remove(subscriber);
            }
            return true;
        }
    }
}
