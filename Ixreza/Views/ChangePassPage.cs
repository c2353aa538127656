/*
 * Builds a screen for changing the password: it takes the current password, the new one and a
 * repeat of it, checks them on the accept tap, and sends a change_password request to DataManager
 * with this page as the callback. While the request runs, m_bRequestInProcess blocks further taps
 * and a spinning loading image stays visible. QueryFinished clears both when the answer to that
 * query arrives. On success, the new password held in m_pass is stored through AppManager. The
 * page registers with AppManager in OnAppearing and unregisters in OnDisappearing, which also
 * stops the spinner loop that OnAppearing restarts.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

using Xamarin.Forms;

namespace Ixreza.Views
{
    public class ChangePassPage : MainPage, IWebQueryCallable
    {
        protected Entry m_oldPassEntry = null;
        protected Entry m_pass1Entry = null;
        protected Entry m_pass2Entry = null;
        protected FramedButton m_acceptButton = null;
        /// <summary>
        /// Set when a request is sent and cleared only in QueryFinished for "change_password", so
        /// taps in between do nothing.
        /// </summary>
        protected bool m_bRequestInProcess = false;
        /// <summary>
        /// Holds the new password as typed, not hashed, between sending the request and a
        /// successful answer. It is then handed to AppManager.SetUserInfo.
        /// </summary>
        protected string m_pass = null;

        protected CustomLabel m_titleLabel = null;

        protected Image m_loadingImage = null;
        /// <summary>
        /// Read by the spinner loop between full turns. Setting it true ends the loop after its
        /// current turn rather than at once.
        /// </summary>
        protected bool m_loadingTaskCancelled = false;
        protected Task m_loadingTask = null;

        public ChangePassPage(MainPage prevPage) : base(prevPage)
        {
            m_mainLayout = new AbsoluteLayout
            {
                BackgroundColor = Color.White
            };
            Content = m_mainLayout;

            AbsoluteLayout loginLayout = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.Center
            };
            Frame loginFrame = new Frame() { BackgroundColor = new Color(0.957, 0.957, 0.957), BorderColor = new Color(0.957, 0.957, 0.957), CornerRadius = 20, Padding = new Thickness(0), Content = loginLayout };
            // With proportional flags, y is scaled by the space left over. So -0.075 * (1 - 0.2)
            // puts the frame's top edge 6% of the page height above the page, and its bottom at
            // 14%.
            m_mainLayout.Children.Add(loginFrame, new Rectangle(0.5, -0.075, 1, 0.2), AbsoluteLayoutFlags.All);

            AbsoluteLayout loginColorLayout = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.Center
            };
            loginLayout.Children.Add(loginColorLayout, new Rectangle(0.5, 0, 0.9125, 1), AbsoluteLayoutFlags.All);

            Image logoImage = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("logo.png")
            };
            loginColorLayout.Children.Add(logoImage, new Rectangle(0.05, 0.875, 0.32, 0.24), AbsoluteLayoutFlags.All);

            Image backImage = new Image
            {
                Source = Base.GetPath("ic_flecha.png"),
                Aspect = Aspect.AspectFit
            };
            // The arrow has no tap handler of its own. Taps near it reach backLayout, which is
            // added later over the same row.
            m_mainLayout.Children.Add(backImage, new Rectangle(0.075, 0.165, 0.03, 0.04), AbsoluteLayoutFlags.All);

            AbsoluteLayout titleLayout = new AbsoluteLayout();
            m_titleLabel = new CustomLabel
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                Text = "Cambiar contraseña",
                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                FontAttributes = FontAttributes.Bold,
                ResizeGroup = Base.TextGroup.Buttons,
                CheckSize = false
            };
            titleLayout.Children.Add(m_titleLabel, new Rectangle(0.5f, 0.5f, 1, 1), AbsoluteLayoutFlags.All);
            m_mainLayout.Children.Add(titleLayout, new Rectangle(0.5, 0.165, 0.75, 0.04), AbsoluteLayoutFlags.All);

            // Handles the back tap by passing a navigation command string to
            // PageFactory.TapManagement.
            TapGestureRecognizer gestureRecognizer = new TapGestureRecognizer();
            gestureRecognizer.Tapped += delegate { PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1"); };

            AbsoluteLayout backLayout = new AbsoluteLayout();
            backLayout.GestureRecognizers.Add(gestureRecognizer);
            // An empty layout covering the left 75% of the title row. It is added after the arrow
            // and title so it sits above them and receives their taps.
            m_mainLayout.Children.Add(backLayout, new Rectangle(0, 0.165, 0.75, 0.04), AbsoluteLayoutFlags.All);

            AbsoluteLayout oldPassLayout = new AbsoluteLayout();
            m_oldPassEntry = new CustomEntry
            {
                AutomationId = "oldPassEntry",
                BackgroundColor = Color.White,
                Placeholder = "Contraseña actual",
                PlaceholderColor = Color.Gray,
                FontSize = 18,
                IsPassword = true,
                ReturnType = ReturnType.Next,
                TextColor = Color.Black,
            };
            oldPassLayout.Children.Add(m_oldPassEntry, new Rectangle(0.5,0.5,1,1), AbsoluteLayoutFlags.All);
            m_mainLayout.Children.Add(oldPassLayout, new Rectangle(0.5, 0.3, 0.9, 0.07), AbsoluteLayoutFlags.All);

            AbsoluteLayout pass1Layout = new AbsoluteLayout();
            m_pass1Entry = new CustomEntry
            {
                AutomationId = "pass1Entry",
                BackgroundColor = Color.White,
                Placeholder = "Nueva contraseña",
                PlaceholderColor = Color.Gray,
                FontSize = 18,
                IsPassword = true,
                ReturnType = ReturnType.Next,
                TextColor = Color.Black,
            };
            pass1Layout.Children.Add(m_pass1Entry, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            m_mainLayout.Children.Add(pass1Layout, new Rectangle(0.5, 0.4, 0.9, 0.07), AbsoluteLayoutFlags.All);

            AbsoluteLayout pass2Layout = new AbsoluteLayout();
            m_pass2Entry = new CustomEntry
            {
                AutomationId = "pass2Entry",
                BackgroundColor = Color.White,
                Placeholder = "Repetir contraseña",
                PlaceholderColor = Color.Gray,
                FontSize = 18,
                IsPassword = true,
                ReturnType = ReturnType.Done,
                TextColor = Color.Black,
            };
            pass2Layout.Children.Add(m_pass2Entry, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            m_mainLayout.Children.Add(pass2Layout, new Rectangle(0.5, 0.5, 0.9, 0.07), AbsoluteLayoutFlags.All);


            m_acceptButton = new FramedButton("Aceptar", AppManager.GetInstance.GetAppConfig().buttonColor, AcceptButton_Clicked, Base.TextGroup.Buttons);
            // The button label sizes its own text. This handler copies that size to the title and
            // entries so all of them match.
            m_acceptButton.GetLabel().SizeChanged += AcceptButton_SizeChanged;
            m_acceptButton.GetLabel().ParentHeightMargin = 0.5;
            m_mainLayout.Children.Add(m_acceptButton, new Rectangle(0.5, 0.85, 0.9, 0.06), AbsoluteLayoutFlags.All);

            m_loadingImage = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = Base.GetPath("loading.png"),
                Aspect = Aspect.AspectFit,
                IsVisible = false
            };
            // Added last, so it is drawn over every other child while visible. It starts hidden,
            // but its rotation loop begins right away in the background.
            m_loadingTaskCancelled = false;
            m_loadingTask = Task.Run(() => RotateImageContinously());
            m_mainLayout.Children.Add(m_loadingImage, new Rectangle(0.5, 0.5, 0.5, 0.5), AbsoluteLayoutFlags.All);
        }

        /// <summary>
        /// Spins the loading image in six 60-degree steps of 250 ms each, which is one full turn
        /// every 1.5 s. It repeats until the image is null or m_loadingTaskCancelled is set.
        /// </summary>
        protected async Task RotateImageContinously()
        {
            while (m_loadingImage != null && !m_loadingTaskCancelled)
            {
                for (int i = 1; i < 7; i++)
                {
                    // After step 6 the rotation is 360. On the next turn it is reset to 0 here, so
                    // step 1 animates from 0 to 60 instead of turning backwards from 360.
                    if (m_loadingImage.Rotation >= 360.0f)
                    {
                        m_loadingImage.Rotation = 0f;
                    }

                    await m_loadingImage.RotateTo(i * 60f, 250, Easing.Linear);
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            AppManager.GetInstance.AddCaller(this);
            // If the previous loop has not yet seen the cancel flag, clearing the flag lets it
            // continue. A second loop is started only when the first has already ended, so two
            // loops never spin the image together.
            m_loadingTaskCancelled = false;
            if (m_loadingTask.IsCompleted)
            {
                m_loadingTask = Task.Run(() => RotateImageContinously());
            }
        }

        private void AcceptButton_SizeChanged(object sender, EventArgs e)
        {
            // Only the entries and the button are checked. The title label is assumed to exist,
            // because it is created before this handler is attached.
            if (m_oldPassEntry != null && m_pass1Entry != null && m_pass2Entry != null && m_acceptButton != null)
            {
                m_titleLabel.FontSize = m_acceptButton.GetLabel().FontSize;
                m_oldPassEntry.FontSize = m_acceptButton.GetLabel().FontSize;
                m_pass1Entry.FontSize = m_acceptButton.GetLabel().FontSize;
                m_pass2Entry.FontSize = m_acceptButton.GetLabel().FontSize;
            }
        }

        private void AcceptButton_Clicked(object sender, EventArgs e)
        {
            if (!m_bRequestInProcess)
            {
                // If any field is empty, the tap is silently ignored and no message is shown.
                if (!String.IsNullOrEmpty(m_oldPassEntry.Text) && !String.IsNullOrEmpty(m_pass1Entry.Text) && !String.IsNullOrEmpty(m_pass2Entry.Text))
                {
                    // The new password and its repeat must match exactly, as an ordinal string
                    // comparison. Otherwise an error popup is shown, and nothing is sent or
                    // locked.
                    if(m_pass1Entry.Text != m_pass2Entry.Text)
                    {
                        ShowErrorPopup("Error", "Las contraseñas no coinciden");
                        return;
                    }
                    m_bRequestInProcess = true;
                    m_loadingImage.IsVisible = true;
                    m_pass = m_pass1Entry.Text;
                    // Both passwords are sent only as MD5 hashes from Base.CalculateMD5Hash. The
                    // user id goes through JsonConvert.ToString, which returns an already quoted
                    // and escaped JSON string, so no quotes are added around it here.
                    string request = "{\"action\":\"change_password\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", " +
                    "\"email\":" + JsonConvert.ToString(AppManager.GetInstance.GetUserId()) + ",\"password\":\"" + Base.CalculateMD5Hash(m_oldPassEntry.Text) + "\",\"new_pass\":\"" + Base.CalculateMD5Hash(m_pass1Entry.Text) + "\"}";
                    DataManager.GetInstance.StartRequest("change_password", request, this);
                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AppManager.GetInstance.RemoveCaller(this);
            m_loadingTaskCancelled = true;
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
            // Session expiry is checked before the query name, so it applies to every query this
            // page receives. It is also the only case that returns true.
            if(value == (int)ErrorCode.SESSION_EXPIRED)
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                return true;
            }
            // Answers to other queries fall through without changing the busy flag or the loading
            // image.
            if(query == "change_password")
            {
                m_bRequestInProcess = false;
                m_loadingImage.IsVisible = false;

                if (value == (int)ErrorCode.OK)
                {
                    // Keeps the current user id and replaces the stored password with the plain
                    // new one. It is then saved before the page navigates away.
                    AppManager.GetInstance.SetUserInfo(AppManager.GetInstance.GetUserId(), m_pass);
                    AppManager.GetInstance.SaveUserInfo();
                    PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-2");
                } else if (value == (int)ErrorCode.INVALID_USER_DATA)
                {
                    // ErrorCode.INVALID_USER_DATA is reported as a wrong current password. Any
                    // other non-OK code gets the generic retry message.
                    ShowErrorPopup("Error", "Los contraseña actual no es válida");
                } else
                {
                    ShowErrorPopup("Error", "Ha ocurrido un error, por favor inténtalo de nuevo.");
                }
            }
            return false;
        }
    }
}
