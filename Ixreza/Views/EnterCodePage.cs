/*
 * Lets a user finish a password reset by typing a received code and a new password twice, then
 * sends them to the server and handles the reply. The constructor builds a fixed AbsoluteLayout of
 * images, three entries and two buttons. OnAppearing and OnDisappearing add and remove the page as
 * an AppManager caller, so QueryFinished gets web query results while the page is shown.
 * AcceptButton_Clicked checks the entries, sets m_bRequestInProcess and starts a
 * "confirm_user_code" request. QueryFinished clears that flag and either returns to the root page
 * or shows an error, while AcceptButton_SizeChanged keeps the text sizes matched to the accept
 * button's label.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Forms;
using static Ixreza.Base;

namespace Ixreza.Views
{
    public class EnterCodePage : MainPage, IWebQueryCallable
    {

        #region Attributes
        protected Entry m_codeEntry;
        protected Entry m_pass1Entry;
        protected Entry m_pass2Entry;
        /// <summary>
        /// True from the moment a confirm_user_code request starts until its reply reaches
        /// QueryFinished; AcceptButton_Clicked ignores taps while it is set, so only one request is
        /// sent at a time.
        /// </summary>
        protected bool m_bRequestInProcess;
        protected FramedButton m_acceptButton;
        protected CustomLabel m_explanationLabel;
        #endregion

        public EnterCodePage(MainPage prevPage) : base(prevPage)
        {

            //All the elements are put on an AbsoluteLayout because it's the most flexible tool to
            //position Controls
            m_mainLayout = new AbsoluteLayout{ BackgroundColor = Color.White};
            Content = m_mainLayout;

            //Add background image
            var bckImage = new Image { Aspect = Aspect.AspectFill, Source = Base.GetPath("fondo_ancho.png") };
            // With AbsoluteLayoutFlags.All every value is proportional: width and height are
            // fractions of the layout, and an x or y of 0.5 centers the child, so (0.5, 0.5, 1, 1)
            // stretches the background over the whole page.
            m_mainLayout.Children.Add(bckImage, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            //Add  main logo
            var mainLogo = new Image { Aspect = Aspect.AspectFit, Source = Base.GetPath("logo.png") };
            m_mainLayout.Children.Add(mainLogo, new Rectangle(0.5, 0, 0.4, 0.3), AbsoluteLayoutFlags.All);

            m_explanationLabel = new CustomLabel { 
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Text = "Hemos enviado un código de validación a tu email.", 
                TextColor = Color.Gray,
                ResizeGroup = TextGroup.Buttons,
                CheckSize = false
            };
            //Add explanation Label
            m_mainLayout.Children.Add(m_explanationLabel, new Rectangle(0.5, 0.2, 0.9, 0.25), AbsoluteLayoutFlags.All); ;

            //Add Code Entry
            m_codeEntry = new Entry
            {
                BackgroundColor = Color.White,
                Placeholder = "Código",
                PlaceholderColor = Color.Gray,
                FontSize = 18,
                Keyboard = Keyboard.Email,
                ReturnType = ReturnType.Next,
                TextColor = Color.Black
            };
            // A proportional y places the top at y times the free space, so in a 1000-unit-high
            // layout this 60-unit entry (0.06) starts at 0.35 × 940 = 329; the two password
            // entries below step down by 0.075 each.
            m_mainLayout.Children.Add(m_codeEntry, new Rectangle(0.5, 0.35, 0.9, 0.06), AbsoluteLayoutFlags.All);


            //Add Pass1 Entry
            m_pass1Entry = new Entry
            {
                BackgroundColor = Color.White,
                Placeholder = "Nueva Contraseña",
                PlaceholderColor = Color.Gray,
                IsPassword = true,
                MaxLength = 28,
                Keyboard = Keyboard.Default,
                ReturnType = ReturnType.Next,
                TextColor = Color.Black
            };
            m_mainLayout.Children.Add(m_pass1Entry, new Rectangle(0.5, 0.425, 0.9, 0.06), AbsoluteLayoutFlags.All);


            //Add Pass2 Entry
            m_pass2Entry = new Entry
            {
                BackgroundColor = Color.White,
                Placeholder = "Repite la contraseña",
                PlaceholderColor = Color.Gray,
                IsPassword = true,
                MaxLength = 28,
                Keyboard = Keyboard.Default,
                ReturnType = ReturnType.Done,
                TextColor = Color.Black
            };
            m_mainLayout.Children.Add(m_pass2Entry, new Rectangle(0.5, 0.5, 0.9, 0.06), AbsoluteLayoutFlags.All);

            //Main action buttons
            m_acceptButton = new FramedButton("Aceptar", AppManager.GetInstance.GetAppConfig().buttonColor, AcceptButton_Clicked, TextGroup.Buttons);
            // From the accept label's first size change on, its font size is copied to the
            // explanation label and all three entries, so the FontSize of 18 set above is only a
            // starting value.
            m_acceptButton.GetLabel().SizeChanged += AcceptButton_SizeChanged;
            m_acceptButton.GetLabel().ParentHeightMargin = 0.5;
            m_mainLayout.Children.Add(m_acceptButton, new Rectangle(0.5, 0.65, 0.9, 0.06), AbsoluteLayoutFlags.All);

            // Unlike accept, this button is not blocked by m_bRequestInProcess, so it can leave
            // the page while a request is pending.
            var cancelSignButton = new FramedButton("Cancelar", Color.White, CancelButton_Clicked, TextGroup.Buttons, AppManager.GetInstance.GetAppConfig().cancelColor);
            cancelSignButton.GetLabel().ParentHeightMargin = 0.5;
            cancelSignButton.GetLabel().TextColor = AppManager.GetInstance.GetAppConfig().cancelColor;
            m_mainLayout.Children.Add(cancelSignButton, new Rectangle(0.5, 0.75, 0.9, 0.06), AbsoluteLayoutFlags.All);
        }

        protected override void OnAppearing()
        {
            // Adding the caller here, paired with RemoveCaller in OnDisappearing, ties the page's
            // registration to its time on screen instead of to its lifetime.
            base.OnAppearing();
            //To receive WebQuery response
            AppManager.GetInstance.AddCaller(this);
        }

        void AcceptButton_SizeChanged(object sender, EventArgs e)
        {
            //Ensure it's ok
            if(null != m_codeEntry && null != m_pass1Entry && null != m_pass2Entry && null != m_acceptButton)
            {
                m_explanationLabel.FontSize = m_acceptButton.GetLabel().FontSize;
                m_codeEntry.FontSize = m_acceptButton.GetLabel().FontSize;
                m_pass1Entry.FontSize = m_acceptButton.GetLabel().FontSize;
                m_pass2Entry.FontSize = m_acceptButton.GetLabel().FontSize;
            }
        }

        void AcceptButton_Clicked(object sender, EventArgs e)
        {
            //Avoid pressing while other request is still being processed
            if(!m_bRequestInProcess)
            {
                //Check that the entries are not empty
                if(!String.IsNullOrEmpty(m_codeEntry.Text) && !String.IsNullOrEmpty(m_pass1Entry.Text) && !String.IsNullOrEmpty(m_pass2Entry.Text))
                {
                    // Example: "abc" and "abd" differ, so an error popup appears and the return
                    // leaves m_bRequestInProcess false, letting the user correct the entries and
                    // tap again.
                    if(m_pass1Entry.Text != m_pass2Entry.Text)
                    {
                        ShowErrorPopup("Error", "Las contraseñas no coinciden");
                        return;
                    }
                    // The flag and loading indicator are set before the request starts, so a
                    // second tap during the call is ignored.
                    m_bRequestInProcess = true;
                    SetLoadingVisible(true);
                    //Send the code and the new password to the server
                    String json = "{\"action\":\"confirm_user_code\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"email\":" + JsonConvert.ToString(AppManager.GetInstance.GetUserId()) + ",\"password\":\"" + Base.CalculateMD5Hash(m_pass1Entry.Text) + "\", \"code\":" + JsonConvert.ToString(m_codeEntry.Text) + "}";
                    // The query name given here is the string QueryFinished compares against to
                    // recognize this reply.
                    DataManager.GetInstance.StartRequest("confirm_user_code", json, this);
                }
            }
        }

        void CancelButton_Clicked(object sender, EventArgs e)
        {
            //Close this page and go to initial
            PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            //To stop receiving webQuery responses
            AppManager.GetInstance.RemoveCaller(this);
        }


        public override void OnLoadFinished()
        {
            base.OnLoadFinished();
        }

        public override void CustomCallback(string callback, string param)
        {
            //Not used
        }

        /// <summary>
        /// Receives the query name, a numeric result compared against ErrorCode values, and the raw
        /// result text, which this page does not read; returns true only for an expired session.
        /// </summary>
        public override bool QueryFinished(string query, int value, string result)
        {
            // The loading indicator is hidden for every reply, including replies with other query
            // names.
            SetLoadingVisible(false);
            // The expiry check comes before the query name is compared, so any reply with this
            // value sends the page to the root and shows the alert.
            if(value == (int)ErrorCode.SESSION_EXPIRED)
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                return true;
            }
            if (query == "confirm_user_code")
            {
                //We dont need the request anymore
                m_bRequestInProcess = false;

                // On success the stored user info is overwritten with two empty strings before
                // going back to the root page.
                if(value == (int)ErrorCode.OK)
                {
                    //Successfully changed password
                    AppManager.GetInstance.SetUserInfo("", "");
                    //Back to the initial page
                    PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                }
                else if (value == (int)ErrorCode.INVALID_CODE || value == (int)ErrorCode.INVALID_USER_DATA)
                {
                    // INVALID_CODE and INVALID_USER_DATA share this message; any other non-OK
                    // value, known or not, falls through to the generic retry message.
                    ShowErrorPopup("Error", "Los datos introducidos no son válidos");
                }
                else
                {
                    ShowErrorPopup("Error", "Ha ocurrido un error, por favor inténtalo de nuevo.");
                }
            }
            return false;
        }
    }
}
