/*
 * Starts a password reset: the user types an email address, the page asks the server to send a
 * code to it, and on success switches to EnterCodePage. The constructor builds an AbsoluteLayout
 * with images, a centered explanation label inside a sublayout, one entry and two buttons.
 * OnAppearing and OnDisappearing add and remove the page as an AppManager caller so QueryFinished
 * gets web query results while shown. AcceptButton_Clicked stores the address with SetUserInfo,
 * sets m_bRequestInProcess and starts a "send_password_code" request; QueryFinished clears the
 * flag and navigates or shows an error, and the back button does nothing while the flag is set.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Forms;
using static Ixreza.Base;

namespace Ixreza.Views
{
    public class ForgottenPassPage : MainPage, IWebQueryCallable
    {

        #region Atributos
        protected CustomLabel m_explanationLabel;
        protected Entry m_mailEntry;
        /// <summary>
        /// Set when send_password_code starts and cleared when its reply reaches QueryFinished;
        /// both the send and the back button do nothing while it is true.
        /// </summary>
        protected bool m_bRequestInProcess;
        protected FramedButton m_acceptButton;
        #endregion
        public ForgottenPassPage(MainPage prevPage) : base(prevPage)
        {
            //All the elements are put in an AbsoluteLayout because it's the most flexible
            //tool to position Controls
            m_mainLayout = new AbsoluteLayout { BackgroundColor = Color.White };
            Content = m_mainLayout;

            //Add background image
            var bckImage = new Image { Aspect = Aspect.AspectFill, Source = Base.GetPath("fondo_ancho.png") };
            m_mainLayout.Children.Add(bckImage, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            //Add  main logo
            var mainLogo = new Image { Aspect = Aspect.AspectFit, Source = Base.GetPath("logo.png") };
            m_mainLayout.Children.Add(mainLogo, new Rectangle(0.5, 0, 0.4, 0.3), AbsoluteLayoutFlags.All);

            //We need this sublayout because we need to center the text both vertically and horizontally
            var sublayout = new AbsoluteLayout();
            //Add explanation Label
            m_explanationLabel = new CustomLabel { HorizontalOptions = LayoutOptions.Center,
                                                   VerticalOptions = LayoutOptions.Center,
                                                   Text = "Escribe tu correo electrónico y te enviaremos un código para recuperar tu contraseña", 
                                                   TextColor = Color.Gray,
                                                   ResizeGroup = TextGroup.Buttons,
                                                   CheckSize = false
            };
            // Filling the sublayout with (0.5, 0.5, 1, 1) and giving the label Center options
            // centers its text within the 0.9 by 0.25 area the sublayout gets below.
            sublayout.Children.Add(m_explanationLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            m_mainLayout.Children.Add(sublayout, new Rectangle(0.5, 0.2, 0.9, 0.25), AbsoluteLayoutFlags.All); ;

            //Add Mail Entry
            m_mailEntry = new Entry
            {
                BackgroundColor = Color.White,
                Placeholder = "Correo electrónico",
                PlaceholderColor = Color.Gray,
                FontSize = 18,
                Keyboard = Keyboard.Email,
                ReturnType = ReturnType.Done,
                TextColor = Color.Black
            };
            // This entry is taller than the buttons (0.08 of the layout height versus 0.06); with
            // a proportional y, in a 1000-unit layout its top is 0.4 × (1000 − 80) = 368.
            m_mainLayout.Children.Add(m_mailEntry, new Rectangle(0.5, 0.4, 0.9, 0.08), AbsoluteLayoutFlags.All);

            //Main action buttons
            m_acceptButton = new FramedButton("Enviar", AppManager.GetInstance.GetAppConfig().buttonColor, AcceptButton_Clicked, TextGroup.Buttons);
            m_acceptButton.GetLabel().ParentHeightMargin = 0.5;
            // From the label's first size change on, its font size is copied to the explanation
            // label and the entry, so the entry's FontSize of 18 is only a starting value.
            m_acceptButton.GetLabel().SizeChanged += AcceptButton_SizeChanged;
            m_mainLayout.Children.Add(m_acceptButton, new Rectangle(0.5, 0.55, 0.9, 0.06), AbsoluteLayoutFlags.All);

            // Color.FromRgba(1.0, 1.0, 1.0, 0.5) is white at half opacity, so the background image
            // shows through the back button.
            var cancelSignButton = new FramedButton("Volver", Color.FromRgba(1.0, 1.0, 1.0, 0.5), CancelButton_Clicked, TextGroup.Buttons, AppManager.GetInstance.GetAppConfig().cancelColor);
            cancelSignButton.GetLabel().ParentHeightMargin = 0.5;
            cancelSignButton.GetLabel().TextColor = AppManager.GetInstance.GetAppConfig().cancelColor;
            m_mainLayout.Children.Add(cancelSignButton, new Rectangle(0.5, 0.625, 0.9, 0.06), AbsoluteLayoutFlags.All);
        }

        #region Event Handlers
        protected override void OnAppearing()
        {
            base.OnAppearing();
            //To receive WebQuery response
            AppManager.GetInstance.AddCaller(this);
        }

        void AcceptButton_SizeChanged(object sender, EventArgs e)
        {
            // Both texts take the accept label's current font size; nothing happens until the
            // entry and the button are assigned.
            if (m_mailEntry != null && m_acceptButton != null)
            {
                m_explanationLabel.FontSize = m_acceptButton.GetLabel().FontSize;
                m_mailEntry.FontSize = m_acceptButton.GetLabel().FontSize;
            }
        }

        void AcceptButton_Clicked(object sender, EventArgs e)
        {
            //Avoid pressing while other request is still being processed
            if (!m_bRequestInProcess)
            {
                //Check that the entries are not empty
                if (!String.IsNullOrEmpty(m_mailEntry.Text))
                {

                    m_bRequestInProcess = true;
                    SetLoadingVisible(true);
                    // The typed address is stored before the request is sent; EnterCodePage later
                    // sends AppManager.GetUserId() as its email, and its success branch resets the
                    // info to two empty strings.
                    AppManager.GetInstance.SetUserInfo(m_mailEntry.Text, "");
                    //Means that the user is checking MailCode in the server
                    String json = "{\"action\":\"send_password_code\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"email\":" + JsonConvert.ToString(m_mailEntry.Text) + "}";
                    // "send_password_code" here must match the string QueryFinished checks, or the
                    // reply is never handled.
                    DataManager.GetInstance.StartRequest("send_password_code", json, this);
                }
            }
        }

        void CancelButton_Clicked(object sender, EventArgs e)
        {
            // Going back is ignored while a request is pending, so m_bRequestInProcess and the
            // loading indicator are only reset by QueryFinished.
            if (!m_bRequestInProcess)
            {
                //Close this page and go to initial
                PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            //To stop receiving webQuery responses
            AppManager.GetInstance.RemoveCaller(this);
        }

        #endregion EventHandlers

        public override void OnLoadFinished()
        {
            base.OnLoadFinished();
        }

        public override void CustomCallback(string callback, string param)
        {
            //Not used
        }
        /// <summary>
        /// Returns true only when the session expired, after sending the page to the root and
        /// showing an alert; every other reply returns false.
        /// </summary>
        public override bool QueryFinished(string query, int value, string result)
        {
            // The expiry check runs before the query name is compared, so it applies to any reply
            // this page receives.
            if (value == (int)ErrorCode.SESSION_EXPIRED)
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                return true;
            }
            if (query == "send_password_code")
            {
                //We dont need the request anymore
                m_bRequestInProcess = false;
                // The loading indicator is hidden only for this query, after the flag is cleared,
                // so a reply with another query name leaves both untouched.
                SetLoadingVisible(false);
                // Success passes "Navigate:Switch:EnterCodePage" to TapManagement so the user can
                // type the code that was sent.
                if (value == (int)ErrorCode.OK)
                {
                    //Send the code was OK
                    PageFactory.GetInstance.TapManagement(this, "Navigate:Switch:EnterCodePage");
                }
                else if (value == (int)ErrorCode.INVALID_USER_DATA)
                {
                    // Only INVALID_USER_DATA gets the invalid-data message here; every other
                    // non-OK value, INVALID_CODE included, shows the generic retry message.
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
