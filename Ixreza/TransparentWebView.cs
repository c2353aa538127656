/*
 * WebView subclass that adds no behavior of its own.
 */
using Xamarin.Forms;

namespace Ixreza
{
    public class TransparentWebView : WebView
    {
        public TransparentWebView()
        {
        }
    }
}
