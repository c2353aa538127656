// Stands in for Java.Lang of Xamarin.Android (Mono.Android): the base object of every Android type, and Thread.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    // Named by a using alias in MainActivity; nothing is called on it.
    public class Thread : Object
    {
    }
}

namespace Android.Runtime
{
    // Stands in for Android.Runtime.ResourceIdManager: resource ids here are the constants of Resource.designer.cs.
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
