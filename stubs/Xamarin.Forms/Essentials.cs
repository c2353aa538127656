// Stands in for Xamarin.Essentials (Launcher). Plain code written from the repo's calls; it opens nothing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        // Every URI the app asked to open, in order.
        public static List<Uri> OpenedUris { get; } = new List<Uri>();

        public static Task OpenAsync(Uri uri)
        {
            lock (OpenedUris)
            {
                OpenedUris.Add(uri);
            }
            return Task.CompletedTask;
        }

        public static Task OpenAsync(string uri)
        {
            return OpenAsync(new Uri(uri));
        }
    }
}
