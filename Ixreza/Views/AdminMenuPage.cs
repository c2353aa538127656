/*
 * Admin menu page whose own logic only makes sure the classroom list is loaded. On appearing it
 * registers with AppManager and enqueues the classroom request, blocking input behind a loader
 * while the request runs. QueryFinished returns to the root page on session expiry and otherwise
 * unlocks the page once no requests remain pending.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Ixreza.Views
{
    public class AdminMenuPage : MainPage, IWebQueryCallable
    {
        public AdminMenuPage(MainPage prevPage) : base(prevPage)
        { }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            AppManager.GetInstance.AddCaller(this);

            bool bCanRequest = AppManager.GetInstance.EnqueueRequest(AppManager.GET_CLASSROOMS, false);
            if (bCanRequest)
            {
                m_mainLayout.InputTransparent = true;
                SetLoadingVisible(true, null);
            }
            else
            {
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false, null);
            }
        }

        public override void OnLoadFinished()
        {
            base.OnLoadFinished();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            AppManager.GetInstance.RemoveCaller(this);
        }

        public override bool QueryFinished(string query, int value, string result)
        {
            // base.QueryFinished is never called here, and every path returns true.
            if (value == (int)ErrorCode.SESSION_EXPIRED)
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                return true;
            }


            // Errors other than session expiry are not reported; the page only unlocks once the
            // queue is empty.
            if (!AppManager.GetInstance.AreTherePendingRequests())
            {
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false, null);
            }

            return true;
        }
    }
}
