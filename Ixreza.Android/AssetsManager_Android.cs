/*
 * Android side of the assets interface, registered with the Xamarin.Forms dependency service. It
 * sets the asset path prefix to an empty string and reads bundled asset files whole as text.
 */
using System.IO;
using Android.App;
using Android.Content.Res;
using Xamarin.Forms;

[assembly: Dependency(typeof(Ixreza.Droid.AssetsManager_Android))]
namespace Ixreza.Droid
{
    public class AssetsManager_Android : IAssetsManager
    {
        public void InitBasePath()
        {
           Base.SetAssetsPrefix("");
        }

        public string LoadTextFile(string sFilename)
        {
            AssetManager assets = Android.App.Application.Context.Assets;
            // Disposing the reader at the end of the using block also closes the asset stream,
            // after the full text has been read.
            using (StreamReader input = new StreamReader(assets.Open(sFilename)))
            {
                return input.ReadToEnd();
            }
        }
    }
}
