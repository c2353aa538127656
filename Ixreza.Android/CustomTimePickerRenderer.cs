/*
 * Renderer for CustomTimePicker that removes the native time field's margins, padding and default
 * background, and always centres its text vertically.
 */
using Android.Graphics.Drawables;
using Android.Views;
using Ixreza;
using Ixreza.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Android.Icu.Text.Transliterator;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(CustomTimePicker), typeof(CustomTimePickerRenderer))]
namespace Ixreza.Droid
{
    class CustomTimePickerRenderer : TimePickerRenderer
    {
        public CustomTimePickerRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TimePicker> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                // The margins are zeroed on a copy of the control's layout parameters. That copy
                // is then applied to both the renderer and the control.
                ViewGroup.MarginLayoutParams marglayout = new ViewGroup.MarginLayoutParams(Control.LayoutParameters);
                marglayout.SetMargins(0, 0, 0, 0);
                LayoutParameters = marglayout;
                Control.LayoutParameters = marglayout;
                Control.SetPadding(0, 0, 0, 0);
                SetPadding(0, 0, 0, 0);

                // A zero-width transparent stroke drawable replaces the control's default
                // background.
                GradientDrawable gd = new GradientDrawable();
                gd.SetStroke(0, Color.Transparent);
                Control.SetBackground(gd);

                Control.Gravity = GravityFlags.CenterVertical;
            }
        }
    }
}
