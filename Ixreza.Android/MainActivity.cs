/*
 * Main Forms activity, locked to portrait. OnCreate runs a fixed start-up sequence: it registers
 * the assets service, initialises Forms, sets up the page callbacks, languages and page
 * configuration, and initialises AppManager with the device's Android ID. It then checks Play
 * Services, initialises Firebase and a notification channel, makes the status bar transparent, and
 * finally loads the App. OnStart requests location permission when coarse location is missing. A
 * picked image returns through OnActivityResult, which completes PickImageTaskCompletionSource
 * with a media store file path, or with null.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Ixreza.Droid;
using Xamarin.Forms;
using Android.Gms.Common;
using System.Threading.Tasks;
using Android.Net;
using Android.Gms.Extensions;
using System.IO;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.Database;
using Android.Provider;
using Resource = Ixreza.Droid.Resource;
using Thread = Java.Lang.Thread;
using Android;

namespace Ixreza.Droid
{ 
    [Activity(Label = "Ixreza", Icon = "@drawable/icon", RoundIcon = "@mipmap/ic_launcher", Theme = "@style/MainTheme", MainLauncher = false, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Channel id that the messaging service also uses when posting notifications.
        /// </summary>
        internal static readonly string CHANNEL_ID = "Channel_ID";
        /// <summary>
        /// Used by the messaging service as both notification id and pending intent request code.
        /// Notifying again with the same id replaces the earlier notification.
        /// </summary>
        internal static readonly int NOTIFICATION_ID = 100;
        /// <summary>
        /// Request code that OnActivityResult matches to route the result into
        /// PickImageTaskCompletionSource.
        /// </summary>
        public static readonly int PickImageId = 1000;

        /// <summary>
        /// Assigned in OnCreate, so it refers to the most recently created instance.
        /// </summary>
        internal static MainActivity Instance { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            // The tab bar and toolbar layouts are set before base.OnCreate, which inflates them.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;
            base.OnCreate(bundle);
            Instance = this;
            DependencyService.Register<AssetsManager_Android>();

            // Forms.Init runs before the page factory, localisation and page configuration are set
            // up, and before LoadApplication at the end.
            global::Xamarin.Forms.Forms.Init(this, bundle);
            PageFactory.GetInstance.m_callbacksManager = new PageCallbacksManager();
            LocalizationManager.GetInstance.LoadLanguages();
            PageFactory.GetInstance.LoadPagesConfiguration("PagesConfig");
            PageFactory.GetInstance.SetMainActivity(this);

            Ixreza.Base.TextScaleFactor = 0.9f;

            // The device's Android ID is read from secure settings and passed to AppManager with
            // the platform name.
            String android_id = global::Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, global::Android.Provider.Settings.Secure.AndroidId);

            AppManager.GetInstance.Init(android_id, "android");

            // The return value is not used. An error the user cannot resolve finishes the activity
            // inside this call.
            IsPlayServicesAvailable();
            // Create new FirebaseApp from the current context.
            var app = Firebase.FirebaseApp.InitializeApp(Android.App.Application.Context);
            CreateNotificationChannel(app);

            // From API 19 the window draws the system bar background. From API 30 (R) the decor
            // view stops fitting system windows; below that, layout-fullscreen and
            // light-status-bar flags are set. Both paths then make the status bar transparent.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 19)
            {

                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);

                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.R)
                {
                    Window.DecorView.SetFitsSystemWindows(false);
                }
                else
                {
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.LayoutFullscreen | SystemUiFlags.LightStatusBar);
                }
         
                Window.SetStatusBarColor(Android.Graphics.Color.Transparent);
            }

            if(Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
            {
                // From API 28 (P) the display cutout mode is set to Default.
                Window.Attributes.LayoutInDisplayCutoutMode = LayoutInDisplayCutoutMode.Default;
            }

            LoadApplication(new App());
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Only coarse location is checked, but when it is missing both coarse and fine
            // location are requested, with request code 0.
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessCoarseLocation)
                != Android.Content.PM.Permission.Granted)
            {
                ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation }, 0);
            }
        }

        protected void CreateNotificationChannel(Firebase.FirebaseApp app)
        {
            if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.O)
            {
                // Notification channels are new in API 26 (and not a part of the
                // support library). There is no need to create a notification
                // channel on older versions of Android.
                return;
            }

            var channel = new NotificationChannel(CHANNEL_ID,
                                                  "FCM Notifications",
                                                  NotificationImportance.Default)
            {
                Description = "Ixreza Notifications"
            };

            var notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
            notificationManager.CreateNotificationChannel(channel);
            // Once the channel exists, the device subscribes to the news topic.
            Firebase.Messaging.FirebaseMessaging.Instance.SubscribeToTopic("news");
        }

        /// <summary>
        /// Returns true only when Play Services reports Success. Any other code returns false, and
        /// an error the user cannot resolve also finishes the activity.
        /// </summary>
        public bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != ConnectionResult.Success)
            {
                if (!GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                {
                    Finish();
                }
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Whoever starts the image pick must set this before the result arrives, because
        /// OnActivityResult completes it.
        /// </summary>
        public TaskCompletionSource<string> PickImageTaskCompletionSource { get; set; }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent intent)
        {
            base.OnActivityResult(requestCode, resultCode, intent);

            // Cancelled or empty results complete the task with null, so the awaiting caller still
            // gets an answer.
            if (requestCode == PickImageId)
            {
                if ((resultCode == Result.Ok) && (intent != null))
                {
                    Android.Net.Uri uri = intent.Data;
                    // The stream is opened and disposed at once; only the URI feeds the result.
                    Stream stream = ContentResolver.OpenInputStream(uri);
                    stream.Dispose();
                    PickImageTaskCompletionSource.SetResult(GetFilePath(uri));
                }
                else
                    PickImageTaskCompletionSource.SetResult(null);
            }
        }

        /// <summary>
        /// Resolves a documents-provider URI to a file path. The document id is split on ':' and
        /// its second part is looked up as an image id in the external images table. For example,
        /// the id image:42 queries _ID = 42 and returns that row's data column. Non-document URIs,
        /// ids without ':' and queries with no row give an empty string.
        /// </summary>
        private string GetFilePath(Android.Net.Uri uri)
        {
            string result = "";
            string wholeID = DocumentsContract.IsDocumentUri(this, uri) ? DocumentsContract.GetDocumentId(uri) : "";
            if (!wholeID.Contains(":"))
            {
                return result;
            }
            string id = wholeID.Split(':')[1];
            string[] column = { MediaStore.Images.Media.InterfaceConsts.Data };
            string sel = MediaStore.Images.Media.InterfaceConsts.Id + "=?";
            using (ICursor cursor = ContentResolver.Query(MediaStore.Images.Media.ExternalContentUri, column, sel, new string[] { id }, null))
            {
                int columnIndex = cursor.GetColumnIndex(column[0]);
                if (cursor.MoveToFirst())
                    result = cursor.GetString(columnIndex);
            }

            return result;
        }
    }
}
