/*
 * Starts on a login page wrapped in a custom navigation page, which PageFactory is also given.
 */
using Xamarin.Forms;

namespace Ixreza
{
    public class App : Application
    {
        public App()
        {
            PageFactory.GetInstance.SetNextPageName("LoginPage");
            CustomNavigationPage navigationPage = new CustomNavigationPage(new Views.LoginPage(null));
            PageFactory.GetInstance.SetNavigationPage(navigationPage);
            MainPage = navigationPage;
        }
    }
}
