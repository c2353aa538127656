using System;
using System.Linq;
using Xamarin.Forms;
using Ixreza.Models;
using Ixreza.Popups;

namespace Ixreza
{
    // Base of every page. A page made only of JSON is shown with new MainPage(prevPage):
    // PageFactory loads the JSON named by SetNextPageName when the page first appears.
    public class MainPage : ContentPage, IWebQueryCallable
    {
        public MainPage m_prevPage;
        protected AbsoluteLayout m_mainLayout;
        protected bool m_bSwipeBack = true;
        protected bool m_requestProcess;
        protected bool m_bPageLoaded;

        protected LoadingPopup m_loadingPopup;
        protected ErrorPopup m_errorPopup;
        protected ConfirmPopup m_confirmPopup;

        // Unread messages count, raised by UpdateMessagesCount on any page
        public static event EventHandler<OnUpdateMessagesEventArgs> OnUpdateMessages;

        public MainPage(MainPage prevPage)
        {
            m_prevPage = prevPage;
            m_mainLayout = new AbsoluteLayout();
            Content = new ContentView { Content = m_mainLayout };
        }

        public AbsoluteLayout GetMainLayout()
        {
            return m_mainLayout;
        }

        public bool IsTapEnabled()
        {
            return !(m_confirmPopup != null && m_confirmPopup.IsVisible);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!m_bPageLoaded)
            {
                m_bPageLoaded = true;
                PageFactory.GetInstance.LoadNextPage(this);
            }
        }

        public virtual void OnLoadFinished()
        {
        }

        public virtual void CustomCallback(string callback, string param)
        {
            if (callback == "Go_Back")
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
            }
            else if (callback == "HideErrorPopup" && m_errorPopup != null)
            {
                m_errorPopup.HidePopup();
            }
        }

        public virtual void OptionsCallback(string option, string param, int id = -1)
        {
        }

        public virtual bool QueryFinished(string query, int value, string result)
        {
            return false;
        }

        // Popups go on top of the page's root layout
        void ShowOnTop(View popup)
        {
            AbsoluteLayout layout = ((Content as ContentView)?.Content as AbsoluteLayout) ?? m_mainLayout;
            if (popup.Parent != layout || layout.Children.Last() != popup)
            {
                (popup.Parent as AbsoluteLayout)?.Children.Remove(popup);
                layout.Children.Add(popup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            }
        }

        public void SetLoadingVisible(bool bVisible, string text = null)
        {
            if (bVisible)
            {
                if (m_loadingPopup == null)
                {
                    m_loadingPopup = new LoadingPopup(this);
                }
                ShowOnTop(m_loadingPopup);
                m_loadingPopup.ShowPopup(text);
            }
            else if (m_loadingPopup != null)
            {
                m_loadingPopup.HidePopup();
            }
        }

        public void ShowErrorPopup(string title, string message)
        {
            ShowMessagePopup(true, title, message);
        }

        public void ShowInfoPopup(string title, string message)
        {
            ShowMessagePopup(false, title, message);
        }

        void ShowMessagePopup(bool bError, string title, string message)
        {
            if (m_errorPopup == null)
            {
                m_errorPopup = new ErrorPopup(this);
            }
            ShowOnTop(m_errorPopup);
            m_errorPopup.ShowPopup(bError, title, message);
        }

        // The answer reaches OptionsCallback(option, "accept" or "cancel", id) once the popup is hidden
        public void ShowConfirmPopup(string title, string message, string option, int id, string cancelText, string acceptText, Color acceptColor)
        {
            if (m_confirmPopup == null)
            {
                m_confirmPopup = new ConfirmPopup(this);
            }
            ShowOnTop(m_confirmPopup);
            m_confirmPopup.ShowPopup(title, message, option, id, cancelText, acceptText, acceptColor);
        }

        public void HideConfirmPopup()
        {
            if (m_confirmPopup != null)
            {
                m_confirmPopup.HidePopup();
            }
        }

        public void UpdateMessagesCount()
        {
            int count = AppManager.GetInstance.GetUserNotificationsList().Count(n => n.status == (int)NotificationStatus.QUEUED || n.status == (int)NotificationStatus.SENT);
            OnUpdateMessages?.Invoke(this, new OnUpdateMessagesEventArgs { count = count });
        }

        // Height of a bottom button as a proportion of its layout
        public static double GetButtonHeight(double width, double height, double scale = 1.0)
        {
            return (width > height ? 0.1 : 0.06) * scale;
        }

        // Proportional Y of the index-th button row counted from the bottom (0 = last row)
        public static double GetButtonY(double index, double buttonHeight)
        {
            if (buttonHeight >= 1)
            {
                return 0;
            }
            double top = 1 - 0.025 * (index + 1) - buttonHeight * (index + 1);
            return Math.Max(0, top / (1 - buttonHeight));
        }

        protected override bool OnBackButtonPressed()
        {
            if (m_confirmPopup != null && m_confirmPopup.IsVisible)
            {
                m_confirmPopup.Answer("cancel");
                return true;
            }
            if (m_errorPopup != null && m_errorPopup.IsVisible)
            {
                CustomCallback("HideErrorPopup", "");
                m_errorPopup.HidePopup();
                return true;
            }
            if (!m_bSwipeBack)
            {
                return true;
            }
            PageFactory.GetInstance.SetNextPage(m_prevPage);
            return base.OnBackButtonPressed();
        }

        protected class ConfirmPopup : BasePopup
        {
            protected CustomLabel m_messageLabel;
            protected FramedButton m_cancelButton;
            protected FramedButton m_acceptButton;
            protected string m_option;
            protected int m_id;

            public ConfirmPopup(MainPage parent) : base(parent)
            {
                Children.Add(new AbsoluteLayout { BackgroundColor = Color.Black, Opacity = 0.8 }, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

                m_popupLayout = new AbsoluteLayout { BackgroundColor = Color.Transparent };
                Frame frame = new Frame { BackgroundColor = Color.White, Padding = new Thickness(0, 0), CornerRadius = 20, Content = m_popupLayout };
                Children.Add(frame, new Rectangle(.5, .5, .9, .35), AbsoluteLayoutFlags.All);

                m_titleLabel = new CustomLabel
                {
                    FontFamily = Base.s_defaultFontFamily,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Color.Gray,
                    FontAttributes = FontAttributes.Bold,
                    ResizeGroup = Base.TextGroup.ErrorLabel,
                    CheckSize = true
                };
                m_popupLayout.Children.Add(m_titleLabel, new Rectangle(.5, .1, .9, .15), AbsoluteLayoutFlags.All);

                m_messageLabel = new CustomLabel
                {
                    FontFamily = Base.s_defaultFontFamily,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Color.Gray,
                    ResizeGroup = Base.TextGroup.ErrorLabel,
                    CheckSize = false
                };
                m_popupLayout.Children.Add(m_messageLabel, new Rectangle(.5, .45, .9, .4), AbsoluteLayoutFlags.All);

                m_cancelButton = new FramedButton("", Color.White, (s, e) => Answer("cancel"), Base.TextGroup.ErrorLabel, Color.Gray);
                m_cancelButton.SetTextColor(Color.Gray);
                m_popupLayout.Children.Add(m_cancelButton, new Rectangle(.05, .9, .425, .2), AbsoluteLayoutFlags.All);

                m_acceptButton = new FramedButton("", Color.Gray, (s, e) => Answer("accept"), Base.TextGroup.ErrorLabel);
                m_acceptButton.GetLabel().FontAttributes = FontAttributes.Bold;
                m_popupLayout.Children.Add(m_acceptButton, new Rectangle(.95, .9, .425, .2), AbsoluteLayoutFlags.All);
            }

            public void ShowPopup(string title, string message, string option, int id, string cancelText, string acceptText, Color acceptColor)
            {
                m_option = option;
                m_id = id;
                m_titleLabel.Text = title;
                m_messageLabel.Text = message;
                m_cancelButton.SetText(cancelText);
                m_acceptButton.SetText(acceptText);
                m_acceptButton.SetColor(acceptColor);
                IsVisible = true;
                InputTransparent = false;
            }

            public void HidePopup()
            {
                IsVisible = false;
                InputTransparent = true;
            }

            public void Answer(string answer)
            {
                if (IsVisible)
                {
                    HidePopup();
                    m_parent.OptionsCallback(m_option, answer, m_id);
                }
            }
        }
    }
}
