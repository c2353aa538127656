/*
 * Android side of IPhotoPickerService, registered through the Xamarin.Forms Dependency attribute.
 * It launches an image document picker and returns a task that completes only when MainActivity
 * sets a result on the source it was given.
 */
using System.Threading.Tasks;
using Android.Content;
using Xamarin.Forms;

[assembly: Dependency(typeof(Ixreza.Droid.PhotoPickerService))]
namespace Ixreza.Droid
{
    // Opens the gallery; MainActivity.OnActivityResult answers PickImageTaskCompletionSource with the picked file's path.
    public class PhotoPickerService : IPhotoPickerService
    {
        public Task<string> GetImagePathAsync()
        {
            Intent intent = new Intent(Intent.ActionOpenDocument);
            intent.SetType("image/*");
            // This is set before the picker starts; a second call replaces the source, so the
            // earlier caller's task is no longer answered.
            MainActivity.Instance.PickImageTaskCompletionSource = new TaskCompletionSource<string>();
            MainActivity.Instance.StartActivityForResult(intent, MainActivity.PickImageId);
            return MainActivity.Instance.PickImageTaskCompletionSource.Task;
        }
    }
}
