/*
 * Holds app-wide settings. The image server and main server addresses are read once from the
 * IXREZA_IMAGES_SERVER and IXREZA_SERVER environment variables, and fall back to built-in defaults
 * when those are unset.
 */
using Xamarin.Forms;

namespace Ixreza
{
    public class GlobalConfig
    {
        public bool globalLogin;
        public string contact = "";

        public readonly int appVersion = 2;
        public string images_server = System.Environment.GetEnvironmentVariable("IXREZA_IMAGES_SERVER") ?? "";
        public string server = System.Environment.GetEnvironmentVariable("IXREZA_SERVER") ?? "https://appserver.example/ixreza";
        public string appName = "Ixreza";
        public string pass1 = "<PASSWORD_1>";
        public string pass2 = "<PASSWORD_2>";
        

    }
}
