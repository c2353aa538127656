/*
 * A page with no content that registers with AppManager while it is visible, ignores custom
 * callbacks and returns false for every finished query without handling it.
 */
using Xamarin.Forms;

namespace Ixreza.Views
{
    public class ReservationFormPage : MainPage, IWebQueryCallable
    {
    public ReservationFormPage(MainPage prevPage) : base(prevPage)
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Paired with RemoveCaller in OnDisappearing, so the page is registered only while it
            // is shown.
            AppManager.GetInstance.AddCaller(this);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AppManager.GetInstance.RemoveCaller(this);
        }
        public override void OnLoadFinished()
        {
            base.OnLoadFinished();
        }

        public override void CustomCallback(string callback, string param)
        {

        }

        public override bool QueryFinished(string query, int value, string result)
        {
            return false;
        }
    }
}
