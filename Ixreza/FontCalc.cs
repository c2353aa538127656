/*
 * Measures how tall a label's text renders at a given font size within a fixed width. The
 * constructor also leaves that font size set on the label.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace Ixreza
{
    class FontCalc
    {
        public FontCalc(Label label, double fontSize, double containerWidth)
        {
            this.FontSize = fontSize;
            label.FontSize = fontSize;
            // An unbounded height lets the text wrap freely, so the requested height covers every
            // line.
            var size = label.Measure(containerWidth, double.PositiveInfinity);
            this.TextHeight = size.Request.Height;
        }

        public double FontSize { get; private set; }
        public double TextHeight { get; private set; }
    }
}
