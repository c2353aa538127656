using Xamarin.Forms;

namespace Ixreza.Views
{
    // The client's menu after login or account confirmation; the admin entry shows only for an employee login
    public class OptionsPage : MainPage, IWebQueryCallable
    {
        protected CustomLabel m_messagesLabel;
        protected View m_adminButton;

        public OptionsPage(MainPage prevPage) : base(prevPage)
        { }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (m_adminButton == null)
            {
                m_messagesLabel = PageFactory.GetInstance.GetElement("MessagesButton").m_visualElement as CustomLabel;
                m_adminButton = PageFactory.GetInstance.GetElement("AdminButton").m_visualElement;
            }
            // Checked on every appearance, not only the first, so visibility follows the current
            // employee code.
            m_adminButton.IsVisible = !string.IsNullOrEmpty(AppManager.GetInstance.GetEmployeeCode());

            AppManager.GetInstance.AddCaller(this);
            // Subscribed here and removed in OnDisappearing so repeated appearances do not stack
            // handlers.
            OnUpdateMessages += Messages_Updated;
            UpdateMessagesCount();

            bool bCanRequest = AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_RESERVATIONS, false);
            // EnqueueRequest comes first in the || so it always runs; written the other way, a
            // true bCanRequest would short-circuit and the notifications request would never be
            // queued.
            bCanRequest = AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_NOTIFICATIONS, false) || bCanRequest;
            // Input stays blocked while either request is outstanding; QueryFinished unblocks it
            // once none are pending.
            m_mainLayout.InputTransparent = bCanRequest;
            SetLoadingVisible(bCanRequest, null);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            OnUpdateMessages -= Messages_Updated;
            AppManager.GetInstance.RemoveCaller(this);
        }

        private void Messages_Updated(object sender, OnUpdateMessagesEventArgs e)
        {
            // A count of 3 gives "Mensajes (3 sin leer)"; zero or less gives plain "Mensajes".
            m_messagesLabel.Text = e.count > 0 ? "Mensajes (" + e.count + " sin leer)" : "Mensajes";
        }

        public override bool QueryFinished(string query, int value, string result)
        {
            if (value == (int)ErrorCode.SESSION_EXPIRED)
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                return true;
            }

            if (query == AppManager.GET_USER_NOTIFICATIONS)
            {
                UpdateMessagesCount();
            }

            if (!AppManager.GetInstance.AreTherePendingRequests())
            {
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false, null);
            }

            return true;
        }
    }
}
