/*
 * Renderer for CustomEntry that turns off keyboard suggestions. Depending on the element's
 * UnderLine and ResetPadding flags, it shows the edittext underline aligned to the bottom, or a
 * borderless background with optional zero padding.
 */
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Widget;
using Ixreza;
using Ixreza.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(CustomEntry), typeof(CustomEntryRenderer))]
namespace Ixreza.Droid
{
    /// <summary>
    /// Quitar linea del Entry
    /// </summary>
    class CustomEntryRenderer : EntryRenderer
    {
        /// <summary>
        /// The element cast to CustomEntry; it is null when the element is a plain Entry.
        /// </summary>
        protected CustomEntry m_entry;

        public CustomEntryRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (Control != null && e.NewElement != null)
            {
                m_entry = e.NewElement as CustomEntry;

                // The |= keeps the existing input type flags and adds only the no-suggestions
                // flag.
                Control.InputType |= InputTypes.TextFlagNoSuggestions; // Fix para que el borde se quede pequeño
                // A null m_entry counts as underlined, so plain Entry elements also get the
                // underline background and bottom gravity.
                if (m_entry == null || m_entry.UnderLine)
                {
                    Control.SetBackgroundResource(Resource.Drawable.edittext);
                    Control.Gravity = GravityFlags.Bottom;
                }
                else
                {
                    // Padding is zeroed only when the element's ResetPadding flag is set.
                    if(m_entry == null || m_entry.ResetPadding)
                        Control.SetPadding(0, 0, 0, 0);

                    GradientDrawable gd = new GradientDrawable();
                    gd.SetStroke(0, Color.Transparent);
                    Control.SetBackground(gd);
                }
            }
        }
    }
}
