/*
 * Carries a received notification's raw key/value payload to event handlers; the dictionary
 * reference is stored as passed.
 */
using System;
using System.Collections;

namespace SolsaVia.Notifications
{
    public class NotificationReceivedEventArgs : EventArgs
    {
        public NotificationReceivedEventArgs(IDictionary notification)
        {
            Notification = notification;
        }

        public IDictionary Notification { get; }
    }
}
