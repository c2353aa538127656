/*
 * A Frame with a shadow, no padding or margin and corner radius 5; the background defaults to
 * LightGray and the border to Transparent. When bLayout is true, the element fills an inner
 * AbsoluteLayout that GetLayout exposes. Otherwise the element is the Content itself with 5-unit
 * padding, and GetLayout returns null.
 */
using Xamarin.Forms;

namespace Ixreza
{
    public class FramedLayout : Frame
    {
        private AbsoluteLayout m_layout;
        public FramedLayout(View element, Color? color = null, Color? borderColor = null,bool bLayout=true)
        {
            HasShadow = true;
            BorderColor = borderColor ?? Color.Transparent;
            CornerRadius = 5;
            Padding = new Thickness(0, 0);
            Margin = new Thickness(0, 0);
            BackgroundColor = color ?? Color.LightGray;

            if (bLayout)
            {
                m_layout = new AbsoluteLayout
                {
                    Margin = new Thickness(0, 0, 0, 0)
                };
                Content = m_layout;
                m_layout.Children.Add(element, new Rectangle(.5, .5, 1, 1), AbsoluteLayoutFlags.All);
            }
            else
            {
                Padding = new Thickness(5, 5);
                Content = element;
            }
        }
        public AbsoluteLayout GetLayout()
        {
            return m_layout;
        }
    }

}
