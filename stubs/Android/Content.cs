// Stands in for Xamarin.Android's Android.Content (Context, Intent, ContentResolver), Android.Content.Res (assets),
// Android.Content.PM, Android.Database, Android.Net.Uri and Android.Provider (device id, documents, media store).
// Assets are read from the output's Assets/ folder; a picked image is a document id "image:<path>" whose path is the file itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Android.App;
using Android.Content.Res;
using Android.Database;
using Uri = Android.Net.Uri;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";

        private static readonly AssetManager s_assets = new AssetManager();
        private static readonly ContentResolver s_contentResolver = new ContentResolver();

        public AssetManager Assets { get { return s_assets; } }
        public ContentResolver ContentResolver { get { return s_contentResolver; } }

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            return name == NotificationService ? new NotificationManager() : null;
        }
    }

    [Flags]
    public enum ActivityFlags { ClearTop = 0x4000000 }

    public enum DialogButtonType { Neutral = -3, Negative = -2, Positive = -1 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; private set; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// The context and type are ignored in this stub. Android's constructor sets the intent's
        /// component to that class.
        /// </summary>
        public Intent(Context context, System.Type type)
        {
        }

        public string Action { get; set; }
        public string Type { get; private set; }
        public Uri Data { get; set; }
        public ActivityFlags Flags { get; private set; }
        public Dictionary<string, string> Extras { get; } = new Dictionary<string, string>();

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            Extras[name] = value;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }
    }

    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Uri uri)
        {
            return File.OpenRead(DocumentPath(Provider.DocumentsContract.GetDocumentId(uri)));
        }

        // The media store row of a document id: here the id is the file's path, and so is its Data column.
        public ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            // This stub ignores the uri, selection and sort order and gives the path for any
            // column. Android queries the provider behind the uri.
            return new MediaCursor(projection, selectionArgs[0]);
        }

        private static string DocumentPath(string documentId)
        {
            return documentId.Substring(documentId.IndexOf(':') + 1);
        }

        private class MediaCursor : Java.Lang.Object, ICursor
        {
            private readonly string[] m_columns;
            private readonly string m_path;

            public MediaCursor(string[] columns, string path)
            {
                m_columns = columns;
                m_path = path;
            }

            public int GetColumnIndex(string columnName)
            {
                return Array.IndexOf(m_columns, columnName);
            }

            public bool MoveToFirst()
            {
                return true;
            }

            public string GetString(int columnIndex)
            {
                return m_path;
            }
        }
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Asset not found: " + fileName, fileName);
            }
            return File.OpenRead(path);
        }
    }

    public class Configuration : Java.Lang.Object
    {
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    public enum ScreenOrientation { Portrait = 1 }

    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int GetColumnIndex(string columnName);
        bool MoveToFirst();
        string GetString(int columnIndex);
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string m_text;

        private Uri(string text)
        {
            m_text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return m_text;
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            // A fixed id per machine, 16 hex digits as Android gives.
            public static string GetString(Content.ContentResolver resolver, string name)
            {
                // The name is ignored in this stub, so every setting gives this id. Android
                // returns the value stored under the name.
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName));
                return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
            }
        }
    }

    public static class DocumentsContract
    {
        public static Uri BuildDocumentUri(string authority, string documentId)
        {
            return Uri.Parse("content://" + authority + "/document/" + System.Uri.EscapeDataString(documentId));
        }

        public static bool IsDocumentUri(Content.Context context, Uri uri)
        {
            return uri != null && uri.ToString().Contains("/document/");
        }

        public static string GetDocumentId(Uri documentUri)
        {
            string text = documentUri.ToString();
            int index = text.IndexOf("/document/");
            if (index < 0)
            {
                throw new ArgumentException("Invalid URI: " + text);
            }
            return System.Uri.UnescapeDataString(text.Substring(index + "/document/".Length));
        }
    }

    public static class MediaStore
    {
        public static class Images
        {
            public static class Media
            {
                public static Uri ExternalContentUri { get; } = Uri.Parse("content://media/external/images/media");

                public static class InterfaceConsts
                {
                    public const string Data = "_data";
                    public const string Id = "_id";
                }
            }
        }
    }
}
