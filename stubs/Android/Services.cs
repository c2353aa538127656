// Stands in for AndroidX.Core (NotificationCompat, NotificationManagerCompat, ActivityCompat, ContextCompat), Firebase
// (FirebaseApp, FirebaseMessaging, FirebaseMessagingService, RemoteMessage) and Google Play services (Android.Gms.Common).
// What the app posts or subscribes to is kept in public static lists for the device stand-in to show.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            private readonly Notification m_notification = new Notification();

            public Builder(Context context, string channelId)
            {
                m_notification.ChannelId = channelId;
            }

            public Builder SetSmallIcon(int icon)
            {
                m_notification.SmallIcon = icon;
                return this;
            }

            public Builder SetContentTitle(string title)
            {
                m_notification.ContentTitle = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                m_notification.ContentText = text;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                m_notification.AutoCancel = autoCancel;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                m_notification.ContentIntent = intent;
                return this;
            }

            public Notification Build()
            {
                return m_notification;
            }
        }
    }

    public class NotificationManagerCompat : Java.Lang.Object
    {
        // Every notification posted, with its id, for the device stand-in.
        public static List<(int Id, Notification Notification)> Posted { get; } = new List<(int Id, Notification Notification)>();

        public static NotificationManagerCompat From(Context context)
        {
            return new NotificationManagerCompat();
        }

        public void Notify(int id, Notification notification)
        {
            // Entries are only appended: a repeated id adds a second entry, while Android replaces
            // the notification already shown under that id.
            Posted.Add((id, notification));
        }
    }

    public static class ActivityCompat
    {
        /// <summary>
        /// Empty here; Android shows the permission dialog and reports the answer to the activity's
        /// permission-result callback.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        // The device's user has granted every permission.
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return Permission.Granted;
        }
    }
}

namespace Firebase
{
    public class FirebaseApp : Java.Lang.Object
    {
        public static FirebaseApp InitializeApp(Context context)
        {
            return new FirebaseApp();
        }
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessaging : Java.Lang.Object
    {
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        // Every topic subscribed to, for the device stand-in.
        public static List<string> Topics { get; } = new List<string>();

        public void SubscribeToTopic(string topic)
        {
            Topics.Add(topic);
        }
    }

    public class FirebaseMessagingService : Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }

    public class RemoteMessage : Java.Lang.Object
    {
        private readonly Notification m_notification;

        // Device side: an FCM message with a notification body and its data (no body: a data-only message, without a notification part).
        public RemoteMessage(string body, IDictionary<string, string> data)
        {
            m_notification = body == null ? null : new Notification(body);
            Data = data;
        }

        public IDictionary<string, string> Data { get; private set; }

        public Notification GetNotification()
        {
            return m_notification;
        }

        public class Notification : Java.Lang.Object
        {
            public Notification(string body)
            {
                Body = body;
            }

            public string Body { get; private set; }
        }
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context)
        {
            // Always Success here; the real check returns an error code when Google Play services
            // is missing, disabled or out of date.
            return ConnectionResult.Success;
        }

        public bool IsUserResolvableError(int errorCode)
        {
            // Always false here; the real call is true for errors the user can fix, such as Google
            // Play services needing an update.
            return false;
        }
    }
}
