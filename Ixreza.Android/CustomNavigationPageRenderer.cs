/*
 * AppCompat navigation page renderer registered for CustomNavigationPage. Its disposal,
 * configuration, child view and layout overrides only forward to the base class. The one addition
 * is that when the page's transition type property changes, the renderer copies the new value into
 * a private field.
 */
using System.ComponentModel;
using Android.Content;
using Ixreza;
using Ixreza.Droid;
using Xamarin.Forms.Platform.Android.AppCompat;
using Xamarin.Forms;
using NavigationPageRenderer = Xamarin.Forms.Platform.Android.AppCompat.NavigationPageRenderer;
using static Android.Icu.Text.Transliterator;
using Android.Animation;
using Color = Android.Graphics.Color;
using Java.Lang;
using Android.Content.Res;
using Android.Views;
using Android.Views.Animations;
using AndroidX.AppCompat.Widget;
using Android.Graphics.Drawables;
using Xamarin.Essentials;

[assembly: ExportRenderer(typeof(CustomNavigationPage), typeof(CustomNavigationPageRenderer))]
namespace Ixreza.Droid
{
    public class CustomNavigationPageRenderer : NavigationPageRenderer
    {
        /// <summary>
        /// Last transition type copied from the element; it stays none until the property first
        /// changes.
        /// </summary>
        CustomNavigationPage.TransitionType _transitionType;
        public CustomNavigationPageRenderer(Android.Content.Context context) : base(context)
        {
            _transitionType = CustomNavigationPage.TransitionType.none;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
        }

        public override void OnViewRemoved(Android.Views.View child)
        {
            base.OnViewRemoved(child);
        }

        public override void OnViewAdded(Android.Views.View child)
        {
            base.OnViewAdded(child);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // The base call above has already handled the change. Only the transition type
            // property gets extra handling here.
            if(e.PropertyName == CustomNavigationPage.TransitionTypeProperty.PropertyName)
            {
                UpdateTransitionType();
            }
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
        }

        private void UpdateTransitionType()
        {
            // The cast relies on the element being a CustomNavigationPage, the type this renderer
            // is registered for. Any other page type would throw InvalidCastException.
            CustomNavigationPage navpage = (CustomNavigationPage)this.Element;
            _transitionType = navpage.NavigationTransitionType;
        }
    }
}
