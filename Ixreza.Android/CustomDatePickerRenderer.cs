/*
 * Renderer for CustomDatePicker that removes the native date field's margins, padding and default
 * background, so it sits flush inside its Forms layout.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Ixreza;
using Ixreza.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Android.Icu.Text.Transliterator;
using Color = Android.Graphics.Color;
using Orientation = Android.Widget.Orientation;

[assembly: ExportRenderer(typeof(CustomDatePicker), typeof(CustomDatePickerRenderer))]
namespace Ixreza.Droid
{
    class CustomDatePickerRenderer : DatePickerRenderer
    {
        /// <summary>
        /// Holds the element from the latest OnElementChanged; it is null when the renderer is
        /// being detached.
        /// </summary>
        Xamarin.Forms.DatePicker m_picker;

        public CustomDatePickerRenderer(Android.Content.Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.DatePicker> e)
        {
            base.OnElementChanged(e);

            m_picker = e.NewElement;
            if (Control != null)
            {
                // The margins are zeroed on a copy of the control's current layout parameters.
                // That copy is then applied to both the renderer and the native control, so
                // neither adds spacing.
                ViewGroup.MarginLayoutParams marglayout = new ViewGroup.MarginLayoutParams(Control.LayoutParameters);
                marglayout.SetMargins(0, 0, 0, 0);
                LayoutParameters = marglayout;
                Control.LayoutParameters = marglayout;
                Control.SetPadding(0, 0, 0, 0);
                SetPadding(0, 0, 0, 0);

                // A drawable with a zero-width transparent stroke replaces the control's default
                // background.
                GradientDrawable gd = new GradientDrawable();
                gd.SetStroke(0, Color.Transparent);
                Control.SetBackground(gd);

                // m_picker was just taken from e.NewElement. With an attached element the text is
                // centred vertically; otherwise it is centred both ways.
                if (m_picker != null)
                    Control.Gravity = GravityFlags.CenterVertical;
                else
                    Control.Gravity = GravityFlags.Center;
            }
        }
    }
}
