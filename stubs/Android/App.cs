// Stands in for Xamarin.Android's Android.App (Activity lifecycle, Application.Context, notifications, AlertDialog),
// Android.OS (Bundle, Build) and Android.Manifest. Android calls the lifecycle; here the device stand-in does,
// through the public Perform* entry points. A shown AlertDialog waits in AlertDialog.Current for the device to answer.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public class Activity : Context
    {
        public Window Window { get; } = new Window();

        // The request started with StartActivityForResult and not yet answered (-1: none).
        public int PendingRequestCode { get; private set; } = -1;
        public Intent PendingRequest { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            PendingRequest = intent;
            PendingRequestCode = requestCode;
        }

        /// <summary>
        /// Empty here; on Android, Finish closes the activity.
        /// </summary>
        public void Finish()
        {
        }

        // Device side: what Android calls, on the thread that then runs the UI queue (it gets the UI SyncContext).
        public void PerformCreate(Bundle savedInstanceState)
        {
            SynchronizationContext.SetSynchronizationContext(new SyncContext());
            OnCreate(savedInstanceState);
        }

        public void PerformStart()
        {
            OnStart();
        }

        public void PerformActivityResult(int requestCode, Result resultCode, Intent data)
        {
            PendingRequestCode = -1;
            PendingRequest = null;
            OnActivityResult(requestCode, resultCode, data);
        }
    }

    // The UI thread's context: what follows an await comes back through Xamarin.Forms.Device's UI queue.
    public class SyncContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            d(state);
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Service : Context
    {
    }

    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string RoundIcon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
        }
    }

    public enum NotificationImportance { Default = 3 }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// The importance argument is ignored and not kept, unlike Android, which stores it on the
        /// channel.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; set; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        // Every channel created, for the device stand-in.
        public static List<NotificationChannel> Channels { get; } = new List<NotificationChannel>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            Channels.Add(channel);
        }
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; internal set; }
        public int SmallIcon { get; internal set; }
        public string ContentTitle { get; internal set; }
        public string ContentText { get; internal set; }
        public bool AutoCancel { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
    }

    [Flags]
    public enum PendingIntentFlags { OneShot = 0x40000000 }

    public class PendingIntent : Java.Lang.Object
    {
        public Intent Intent { get; private set; }

        /// <summary>
        /// Context, request code and flags are ignored; only the intent is kept.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent { Intent = intent };
        }
    }

    public class AlertDialog : Java.Lang.Object
    {
        // The dialog on screen, answered by the device stand-in.
        public static AlertDialog Current { get; private set; }

        private readonly List<DialogButtonType> m_which = new List<DialogButtonType>();
        private readonly List<EventHandler<DialogClickEventArgs>> m_handlers = new List<EventHandler<DialogClickEventArgs>>();
        private readonly List<Button> m_buttons = new List<Button>();

        public string Title { get; private set; }
        public View View { get; private set; }
        public List<string> ButtonTexts { get; } = new List<string>();

        public event EventHandler DismissEvent;

        public void Show()
        {
            Current = this;
        }

        public void Dismiss()
        {
            if (Current == this)
            {
                Current = null;
            }
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }

        public Button GetButton(int whichButton)
        {
            int index = m_which.IndexOf((DialogButtonType)whichButton);
            return index >= 0 ? m_buttons[index] : null;
        }

        // Device side: a tap on the button at this index of ButtonTexts.
        public void Answer(int index)
        {
            m_handlers[index]?.Invoke(this, new DialogClickEventArgs((int)m_which[index]));
            Dismiss();
        }

        public void Answer(DialogButtonType which)
        {
            Answer(m_which.IndexOf(which));
        }

        public class Builder : Java.Lang.Object
        {
            private readonly AlertDialog m_dialog = new AlertDialog();
            private readonly Context m_context;

            public Builder(Context context)
            {
                m_context = context;
            }

            public Builder SetTitle(string title)
            {
                m_dialog.Title = title;
                return this;
            }

            public Builder SetView(View view)
            {
                m_dialog.View = view;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                return AddButton(DialogButtonType.Positive, text, handler);
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                return AddButton(DialogButtonType.Negative, text, handler);
            }

            public AlertDialog Create()
            {
                return m_dialog;
            }

            private Builder AddButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                m_dialog.m_which.Add(which);
                m_dialog.m_handlers.Add(handler);
                m_dialog.m_buttons.Add(new Button(m_context) { Text = text });
                m_dialog.ButtonTexts.Add(text);
                return this;
            }
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes { O = 26, P = 28, Q = 29, R = 30 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always reports API level 30 (R), whereas on a device this is the device's own level,
            /// so only code paths for R and later are taken.
            /// </summary>
            public static BuildVersionCodes SdkInt { get { return BuildVersionCodes.R; } }
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}
