using Xamarin.Forms;

namespace Ixreza
{
    public class GlobalConfig
    {
        public bool globalLogin;
        public string contact = "";

        public readonly int appVersion = 2;
        public string images_server = "";
        public string server = "https://appserver.example/ixreza";
        public string appName = "Ixreza";
        public string pass1 = "<PASSWORD_1>";
        public string pass2 = "<PASSWORD_2>";
        

    }
}
