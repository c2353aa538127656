using Xamarin.Forms;

namespace Ixreza
{
    // Editor without the platform underline unless UnderLine; NextField is the field that follows
    public class CustomEditor : Editor
    {
        /// <summary>
        /// Defaults to true, so the underline stays unless this is turned off.
        /// </summary>
        public bool UnderLine { get; set; } = true;
        public View NextField { get; set; }
    }
}
