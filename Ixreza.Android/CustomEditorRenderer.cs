/*
 * Renderer for CustomEditor that picks the native editor background. It uses the edittext drawable
 * when the element asks for an underline, and a borderless transparent drawable otherwise.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Graphics.Drawables;
using Color = Android.Graphics.Color;
using Ixreza;
using Ixreza.Droid;

[assembly: ExportRenderer(typeof(CustomEditor), typeof(CustomEditorRenderer))]
namespace Ixreza.Droid
{
    /// <summary>
    /// Quitar linea del Entry
    /// </summary>
    class CustomEditorRenderer : EditorRenderer
    {
        public CustomEditorRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            // Styling runs only when both the native control and a new element exist, so a detach
            // event changes nothing.
            if (Control != null && e.NewElement != null)
            {
                CustomEditor editor = e.NewElement as CustomEditor;
                // A plain Editor that is not a CustomEditor fails the cast and takes the
                // borderless branch.
                if(editor != null && editor.UnderLine)
                {
                    Control.SetBackgroundResource(Resource.Drawable.edittext);
                }
                else
                {
                    GradientDrawable gd = new GradientDrawable();
                    gd.SetStroke(0, Color.Transparent);
                    Control.SetBackground(gd);
                }
            }
        }
    }
}
