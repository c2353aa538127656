/*
 * Builds an account-confirmation screen where the user types the numeric code that was emailed to
 * them. The code is sent as a confirm_user_code request through DataManager, with this page as the
 * callback. The request authenticates with the user id and the MD5 hash of either the temporary
 * password or the stored one. A confirmed answer applies the temporary password, marks the user
 * ST_CONFIRMED, saves, and switches pages. The page is registered with AppManager only between
 * OnAppearing and OnDisappearing.
 */
using System;
using Newtonsoft.Json;

using Xamarin.Forms;

namespace Ixreza.Views
{
    public class ConfirmAccountPage : MainPage, IWebQueryCallable
    {
        protected CustomLabel m_explanationLabel = null;
        protected Entry m_codeEntry = null;
        /// <summary>
        /// Set when the request is sent and cleared when the confirm_user_code answer arrives.
        /// While it is set, both accept and back taps are ignored.
        /// </summary>
        protected bool m_bRequestInProcess = false;
        protected FramedButton m_acceptButton = null;
        public ConfirmAccountPage(MainPage prevPage) : base(prevPage)
        {
            m_mainLayout = new AbsoluteLayout
            {
                BackgroundColor = Color.White
            };
            Content = m_mainLayout;

            Image backgroundImage = new Image
            {
                Aspect = Aspect.Fill,
                Source = Base.GetPath("fondo_ancho.png")
            };

            m_mainLayout.Children.Add(backgroundImage, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            Image logoImage = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("logo.png")
            };
            m_mainLayout.Children.Add(logoImage, new Rectangle(0.5, 0, 0.4, 0.3), AbsoluteLayoutFlags.All);

            AbsoluteLayout explanationLayout = new AbsoluteLayout();
            m_explanationLabel = new CustomLabel
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Text = "Escribe el código que hemos enviado a tu email para confirmar tus datos",
                TextColor = Color.Gray,
                ResizeGroup = Base.TextGroup.Buttons,
                CheckSize = false
            };
            explanationLayout.Children.Add(m_explanationLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            m_mainLayout.Children.Add(explanationLayout, new Rectangle(0.5, 0.2, 0.9, 0.25), AbsoluteLayoutFlags.All);

            m_codeEntry = new Entry
            {
                BackgroundColor = Color.White,
                Placeholder = "Código",
                PlaceholderColor = Color.LightGray,
                FontSize = 18,
                Keyboard = Keyboard.Numeric,
                ReturnType = ReturnType.Done,
                TextColor = Color.Black,
            };
            // Registers the entry with the element factory's Buttons size group. The button's
            // SizeChanged handler also copies its label size onto this entry.
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_codeEntry, Base.TextGroup.Buttons);
            m_mainLayout.Children.Add(m_codeEntry, new Rectangle(0.5, 0.4, 0.9, 0.08), AbsoluteLayoutFlags.All);

            m_acceptButton = new FramedButton("Enviar", AppManager.GetInstance.GetAppConfig().buttonColor, AcceptButton_Clicked, Base.TextGroup.Buttons);
            m_acceptButton.GetLabel().ParentHeightMargin = 0.5;
            m_acceptButton.GetLabel().SizeChanged += AcceptButton_SizeChanged;
            m_mainLayout.Children.Add(m_acceptButton, new Rectangle(0.5, 0.625, 0.9, 0.06), AbsoluteLayoutFlags.All);

            // The back button has a white fill. Its border (passed as the last argument) and its
            // label text use the configured cancel color.
            FramedButton cancelButton = new FramedButton("Volver", Color.White, CancelButton_Clicked, Base.TextGroup.Buttons, AppManager.GetInstance.GetAppConfig().cancelColor);
            cancelButton.GetLabel().ParentHeightMargin = 0.5;
            cancelButton.GetLabel().TextColor = AppManager.GetInstance.GetAppConfig().cancelColor;
            m_mainLayout.Children.Add(cancelButton, new Rectangle(0.5, 0.7, 0.9, 0.06), AbsoluteLayoutFlags.All);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            AppManager.GetInstance.AddCaller(this);
        }

        private void AcceptButton_SizeChanged(object sender, EventArgs e)
        {
            if (m_codeEntry != null && m_acceptButton != null)
            {
                m_explanationLabel.FontSize = m_acceptButton.GetLabel().FontSize;
                m_codeEntry.FontSize = m_acceptButton.GetLabel().FontSize;
            }
        }

        private void AcceptButton_Clicked(object sender, EventArgs e)
        {
            if (!m_bRequestInProcess)
            {
                if (!String.IsNullOrEmpty(m_codeEntry.Text))
                {
                    m_bRequestInProcess = true;
                    SetLoadingVisible(true, "ACTIVANDO");
                    // A temporary password, when one is set, takes priority over the stored user
                    // password. Its hash is what the server checks.
                    String password = AppManager.GetInstance.GetTemporalPassword();
                    if (String.IsNullOrEmpty(password))
                    {
                        password = AppManager.GetInstance.GetUserPass();
                    }
                    string request = "{\"action\":\"confirm_user_code\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"email\":" + JsonConvert.ToString(AppManager.GetInstance.GetUserId()) + ",\"password\":\"" + Base.CalculateMD5Hash(password) + "\", " +
                        "\"code\":" + JsonConvert.ToString(m_codeEntry.Text) + "}";
                    DataManager.GetInstance.StartRequest("confirm_user_code", request, this);
                }
            }
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            if (!m_bRequestInProcess)
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
            }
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
            if(value == (int)ErrorCode.SESSION_EXPIRED)
            {
                // As with the other answers, the session expiry check comes first and returns
                // true. It does not reset the busy flag or hide the loading view.
                PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                return true;
            }
            if (query == "confirm_user_code")
            {
                m_bRequestInProcess = false;
                SetLoadingVisible(false, null);

                if (value == (int)ErrorCode.OK)
                {
                    // The temporary password becomes the active one before the user info is saved.
                    // The saved record therefore holds it along with the confirmed status.
                    AppManager.GetInstance.ApplyTemporalPassword();
                    // Name, surname and phone are read back unchanged, so only the status changes.
                    AppManager.GetInstance.SetUserData(AppManager.GetInstance.GetUserName(), AppManager.GetInstance.GetUserSurname(), AppManager.GetInstance.GetUserPhone(), (int)Models.EUserStatus.ST_CONFIRMED);
                    AppManager.GetInstance.SaveUserInfo();
                    PageFactory.GetInstance.TapManagement(this, "Navigate:Switch:OptionsPage");
                } else if (value == (int)ErrorCode.INVALID_CODE || value == (int)ErrorCode.INVALID_USER_DATA)
                {
                    ShowErrorPopup("Error", "El código introducido no es correcto. Hemos enviado un nuevo código a tu email.");
                } else
                {
                    ShowErrorPopup("Error", "Ha ocurrido un error, por favor inténtalo de nuevo.");
                }
            }
            return false;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Matches the 0.9 proportional width given to the entry in the layout. For example, a
            // device width of 400 gives a WidthRequest of 360.
            m_codeEntry.WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 0.9;
        }
    }
}
