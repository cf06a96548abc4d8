/*
 * Turns Firebase data messages that carry both a title and a body into local notifications, using
 * the manager fetched once in OnCreate. Bulk-email messages open the detail screen for that email
 * when tapped; other messages open the app's launch screen only if the app is in the background.
 */
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.OS;
using Android.Util;
using Firebase.Messaging;
using SolsaVia.TeeBooking.Mobile.UI.Notifications;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.Notifications
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseMessagingService : Firebase.Messaging.FirebaseMessagingService
    {
        private NotificationManager _notificationManager;

        public override void OnCreate()
        {
            base.OnCreate();

            _notificationManager = NotificationManager.FromContext(this);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            // Messages lacking either key are dropped silently and no notification is shown.
            if (!message.Data.TryGetValue("body", out var body) || !message.Data.TryGetValue("title", out var title))
                return;

            
            // Stays 0 unless a bulk-email id replaces it, so each such notification replaces the
            // last one posted with id 0.
            int notificationId = 0;

            var builder = new NotificationCompat.Builder(this, GetString(Resource.String.notification_channel_def_id))
                .SetAutoCancel(true)
                .SetColor(ContextCompat.GetColor(this, Resource.Color.primaryColor_Green))
                .SetContentText(body)
                .SetContentTitle(title)
                .SetSmallIcon(Resource.Drawable.ic_notification);

            // Below API 26, sound, vibration, lights and priority are set per notification; from
            // API 26 on they come from the notification channel.
            if ((int)Build.VERSION.SdkInt < 26)
            {
                builder.SetDefaults((int)(NotificationDefaults.Sound | NotificationDefaults.Vibrate))
                    .SetLights(ContextCompat.GetColor(this, Resource.Color.primaryColor_Green), 500, 500)
                    .SetPriority((int)NotificationPriority.Default);
            }

            if (message.Data.TryGetValue("type", out var messageType) && messageType == "bulkemail")
            {
                // A bulk-email message with a missing or non-integer emailId or emailCode is
                // dropped, even though its title and body are present.
                if (!message.Data.TryGetValue("emailId", out var emailId) || !int.TryParse(emailId, out var messageId) ||
                    !message.Data.TryGetValue("emailCode", out var emailCode) || !int.TryParse(emailCode, out var messageCode))
                    return;

                // Open notification details
                var intent = new Intent(this, typeof(NotificationDetailActivity))
                    .PutExtra(IntentConstants.IsBulkEmail, true)
                    .PutExtra(IntentConstants.EmailCode, messageCode)
                    .PutExtra(IntentConstants.EmailId, messageId);
                // The email id doubles as the PendingIntent request code, so different emails get
                // distinct pending intents while a repeat of the same email updates the existing
                // one's extras.
                builder.SetContentIntent(PendingIntent.GetActivity(this, messageId, intent, PendingIntentFlags.UpdateCurrent));

                notificationId = messageId;
            }
            else if (!Application.IsInForeground)
            {
                // Reached only in the background; in the foreground no content intent is set, so a
                // tap just dismisses the notification through auto-cancel.
                var intent = PackageManager.GetLaunchIntentForPackage(PackageName)
                    .AddFlags(ActivityFlags.ClearTop);
                builder.SetContentIntent(PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent));
            }

            _notificationManager.Notify(notificationId, builder.Build());
        }

        public new App Application
        {
            get { return base.Application as App; }
        }
    }
}
