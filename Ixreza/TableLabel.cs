/*
 * Gray 12-point table cell label whose horizontal text alignment also sets a matching expanding
 * layout option.
 */
using Xamarin.Forms;

namespace Ixreza
{
    public class TableLabel : CustomLabel
    {
        public TableLabel(string text, TextAlignment hAligment = TextAlignment.Start)
        {
            // Start, Center and End each map to the expanding option on the same side, so the
            // label takes spare row space and places its text on that side.
            if (hAligment == TextAlignment.Start)
            {
                this.HorizontalOptions = LayoutOptions.StartAndExpand;
                this.HorizontalTextAlignment = hAligment;
            }
            else if (hAligment == TextAlignment.Center)
            {
                this.HorizontalOptions = LayoutOptions.CenterAndExpand;
                this.HorizontalTextAlignment = hAligment;
            }
            else if (hAligment == TextAlignment.End)
            {
                this.HorizontalOptions = LayoutOptions.EndAndExpand;
                this.HorizontalTextAlignment = hAligment;
            }

            // Centered vertically in the row whatever the horizontal choice.
            this.VerticalTextAlignment = TextAlignment.Center;
            this.VerticalOptions = LayoutOptions.CenterAndExpand;

            this.FontFamily = Base.s_defaultFontFamily;
            this.Text = text;
            this.TextColor = Color.Gray;
            this.FontSize = 12;
            this.ResizeGroup = Base.TextGroup.TableLabel;
            this.CheckSize = false;

            this.Margin = new Thickness(10, 0, 0, 0);
        }
    }
}
