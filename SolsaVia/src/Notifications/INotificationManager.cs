/*
 * Contract for push notifications. It registers or unregisters a device token, takes a raw
 * notification dictionary, and exposes a NotificationReceived event.
 */
using System;
using System.Collections;
using System.Threading.Tasks;

namespace SolsaVia.Notifications
{
    public interface INotificationManager
    {
        void Notify(IDictionary notification);

        Task RegisterForNotificationsAsync(string deviceToken);

        Task UnregisterForNotificationsAsync();

        event EventHandler<NotificationReceivedEventArgs> NotificationReceived;
    }
}
