using Xamarin.Forms;

namespace Ixreza
{
    // Entry without the platform underline unless UnderLine; Completed moves the focus to NextField
    public class CustomEntry : Entry
    {
        public bool UnderLine { get; set; } = true;
        public bool ResetPadding { get; set; }
        public View NextField { get; set; }

        public CustomEntry()
        {
            Completed += (sender, e) => NextField?.Focus();
        }
    }
}
