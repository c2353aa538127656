using Xamarin.Forms;

namespace Ixreza
{
    // Look of the app (AppManager.GetAppConfig)
    public class AppConfig
    {
        /// <summary>
        /// Colour components are fractions from 0 to 1, not bytes from 0 to 255.
        /// </summary>
        public Color buttonColor = new Color(0.0, 0.588, 0.533);
        public Color cancelColor = new Color(0.898, 0.224, 0.208);
    }
}
