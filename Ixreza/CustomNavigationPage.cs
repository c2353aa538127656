using Xamarin.Forms;

namespace Ixreza
{
    // The app's navigation page; the platform renderer reads the transition type
    public class CustomNavigationPage : NavigationPage
    {
        public enum TransitionType
        {
            /// <summary>
            /// This is the only value and also the property default, so pages that never set it get
            /// none.
            /// </summary>
            none
        }

        /// <summary>
        /// Bindable, so it can be set from XAML or styles and is stored per page instance.
        /// </summary>
        public static readonly BindableProperty TransitionTypeProperty =
            BindableProperty.Create(nameof(NavigationTransitionType), typeof(TransitionType), typeof(CustomNavigationPage), TransitionType.none);

        public TransitionType NavigationTransitionType
        {
            get { return (TransitionType)GetValue(TransitionTypeProperty); }
            set { SetValue(TransitionTypeProperty, value); }
        }

        public CustomNavigationPage(Page root) : base(root)
        {
        }
    }
}
