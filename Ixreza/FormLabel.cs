/*
 * A CustomLabel preset for form rows: black 12-point text, vertically centered and left-aligned,
 * in the PopupItem resize group with CheckSize off and no margin.
 */
using Xamarin.Forms;

namespace Ixreza
{
    public class FormLabel : CustomLabel
    {
        public FormLabel()
        {
            VerticalTextAlignment = TextAlignment.Center;
            HorizontalTextAlignment = TextAlignment.Start;
            FontSize = 12;
            TextColor = Color.Black;
            FontFamily = Base.s_defaultFontFamily;
            ResizeGroup = Base.TextGroup.PopupItem;
            CheckSize = false;
            Margin = new Thickness(0, 0, 0, 0);
        }
    }
}
