/*
 * Firebase messaging service that passes each new token to AppManager and turns each received
 * message into a local notification. The notification opens MainActivity with the message's data
 * pairs as intent extras. It is posted on MainActivity's channel under its fixed notification id.
 * The file also registers CustomStackLayoutRenderer for CustomStackLayout.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using AndroidX.Core.App;
using Firebase.Messaging;
using Ixreza;
using Ixreza.Droid;
using System.Collections.Generic;
using Xamarin.Forms;
using Resource = Ixreza.Droid.Resource;

[assembly: ExportRenderer(typeof(CustomStackLayout), typeof(CustomStackLayoutRenderer))]
namespace Ixreza.Droid
{
    [Service(Exported = false, Name = "com.app.p7252IC.MyFirebaseMessagingService")]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {

        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);
            AppManager.GetInstance.UpdatePushConfig(token);
        }

        public override void OnMessageReceived(RemoteMessage remoteMessage)
        {
            base.OnMessageReceived(remoteMessage);

            // A data-only message has no notification part, so the body is null and the
            // notification shows no text.
            string messageBody = remoteMessage.GetNotification()?.Body;

            SendNotification(messageBody, remoteMessage.Data);
        }

        private void SendNotification(string messageBody, IDictionary<string, string> data)
        {
            var intent = new Intent(this, typeof(MainActivity));
            // ClearTop brings an existing MainActivity forward by clearing the activities above
            // it, instead of stacking another one.
            intent.AddFlags(ActivityFlags.ClearTop);
            // Each data pair becomes a string extra under the same key.
            foreach (var key in data.Keys)
            {
                intent.PutExtra(key, data[key]);
            }

            // OneShot lets the pending intent fire once; its request code is the notification id.
            var pendingIntent = PendingIntent.GetActivity(this, MainActivity.NOTIFICATION_ID, intent, PendingIntentFlags.OneShot);

            var notificationBuilder = new NotificationCompat.Builder(this, MainActivity.CHANNEL_ID)
                .SetSmallIcon(Resource.Drawable.logo_notification)
                .SetContentTitle("FCM Message")
                .SetContentText(messageBody)
                .SetAutoCancel(true)
                .SetContentIntent(pendingIntent);

            var notificationManager = NotificationManagerCompat.From(this);
            notificationManager.Notify(MainActivity.NOTIFICATION_ID, notificationBuilder.Build());
        }
    }
}
