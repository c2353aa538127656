/*
 * Registers a renderer for CustomLabel that only passes the context to LabelRenderer, so labels
 * keep the default Android rendering.
 */
using Android.Graphics.Drawables;
using Ixreza;
using Ixreza.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(CustomLabel), typeof(CustomLabelRenderer))]
namespace Ixreza.Droid
{
    class CustomLabelRenderer : LabelRenderer
    {
        public CustomLabelRenderer(Android.Content.Context context) : base(context)
        {
        }
    }
}
