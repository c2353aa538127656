/*
 * Renderer registered for Xamarin.Forms StackLayout that, when an element is attached, sets the
 * view's outline shadow colours to white and its elevation to zero.
 */
using Android.Widget;
using Ixreza.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using static Android.Icu.Text.Transliterator;
using Color = Android.Graphics.Color;


[assembly: ExportRenderer(typeof(StackLayout), typeof(CustomStackLayoutRenderer))]
namespace Ixreza.Droid
{
    class CustomStackLayoutRenderer : VisualElementRenderer<StackLayout>
    {
        public CustomStackLayoutRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<StackLayout> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                // Any exception from the shadow colour setters is swallowed by the empty catch,
                // and elevation is still set to zero.
                try
                {
                    this.SetOutlineAmbientShadowColor(Color.White);
                    this.SetOutlineSpotShadowColor(Color.White);
                }
                catch { }

                this.Elevation = 0;
            }
        }
    }
}
