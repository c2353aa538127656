using Xamarin.Forms;

namespace Ixreza
{
    // Entry without the platform underline unless UnderLine; NextField is the field that follows
    public class CustomEntry : Entry
    {
        /// <summary>
        /// Defaults to true, so the underline stays unless this is set to false.
        /// </summary>
        public bool UnderLine { get; set; } = true;
        public bool ResetPadding { get; set; }
        public View NextField { get; set; }
    }
}
