using Xamarin.Forms;

namespace Ixreza
{
    // Editor without the platform underline unless UnderLine; Completed moves the focus to NextField
    public class CustomEditor : Editor
    {
        public bool UnderLine { get; set; } = true;
        public View NextField { get; set; }

        public CustomEditor()
        {
            Completed += (sender, e) => NextField?.Focus();
        }
    }
}
