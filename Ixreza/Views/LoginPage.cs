/*
 * Builds a login screen on a proportional AbsoluteLayout and fills the email and password from
 * AppManager when remembering is on. A background task spins a loading image while a request runs.
 * Pressing the login button saves the credentials, builds a JSON body whose action depends on the
 * global login flag, and hands it to DataManager with this page as the callback. QueryFinished
 * handles the replies. A successful login copies the returned fields into AppManager and queues
 * the reservation and notification requests. Later replies clear the busy state once nothing is
 * pending, then navigate. OnAppearing adds the page to AppManager's callers and OnDisappearing
 * removes it and resets the busy state.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Ixreza.Views
{
    public class LoginPage : MainPage, IWebQueryCallable
    {
        protected Entry m_mailEntry;
        protected Entry m_passEntry;
        protected Switch m_rememberSwitch;
        /// <summary>
        /// Keeps LoginButton_Clicked from starting a second request. It is set when a login request
        /// is sent and cleared on a failed login, when no requests remain pending, or when the page
        /// disappears.
        /// </summary>
        protected bool m_bRequestInProcess;
        protected FramedButton m_loginButton;
        protected FramedButton m_registerButton;

        /// <summary>
        /// Hidden except while a request is in progress. m_loadingTask keeps rotating it until
        /// m_loadingTaskCancelled is set.
        /// </summary>
        protected Image m_loadingImage;
        protected bool m_loadingTaskCancelled;
        protected Task m_loadingTask;

        /// <summary>
        /// Set only when a company_settings reply arrives with no other request pending. Until then
        /// OnAppearing asks for the settings again.
        /// </summary>
        protected bool m_bSettingsLoaded;
        /// <summary>
        /// Set on a successful login and checked once pending requests drain, to decide whether to
        /// move on to OptionsPage. Reset each time the page appears or disappears.
        /// </summary>
        protected bool m_bUserLogged;

        public LoginPage (MainPage prevPage) : base(prevPage)
        {
            m_bSwipeBack = false;
            m_mainLayout = new AbsoluteLayout () { BackgroundColor = Color.Orange };
            Content = m_mainLayout;
            Image background = new Image () { Aspect = Aspect.Fill, Source = Base.GetPath ("fondo_ancho.png") };
            m_mainLayout.Children.Add (background, new Rectangle (0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            Image logo = new Image () { Aspect = Aspect.AspectFit, Source = Base.GetPath ("logo.png") };

            // All rectangles use proportional flags: width and height are fractions of the page,
            // and x and y place the child within the space left over. The logo is centered
            // horizontally, sits at the top edge, and takes 40% of the width and 30% of the
            // height.
            m_mainLayout.Children.Add (logo, new Rectangle (0.5, 0.0, 0.4, 0.3), AbsoluteLayoutFlags.All);

            AbsoluteLayout mailLayout = new AbsoluteLayout ();
            m_mailEntry = new Entry
            {
                AutomationId = "mailEntry", FontSize = 18, BackgroundColor = Color.White, Placeholder = "Correo electrónico", Keyboard = Keyboard.Email,
                ReturnType = ReturnType.Next, TextColor = Color.Black
            };
            // The stored email is shown only when remembering is on and an id is stored.
            // OnAppearing repeats this check so the field tracks later changes.
            if (AppManager.GetInstance.IsRememberEnabled () && !string.IsNullOrEmpty (AppManager.GetInstance.GetUserId ()))
            {
                m_mailEntry.Text = AppManager.GetInstance.GetUserId ();
            }
            // With proportional y, the top edge is y times (page height minus child height). On a
            // 1000-unit-tall page this row is 60 high and starts at 0.29 × 940 = 272.6.
            m_mainLayout.Children.Add (mailLayout, new Rectangle (0.5, 0.29, 0.9, 0.06), AbsoluteLayoutFlags.All);
            mailLayout.Children.Add (m_mailEntry, new Rectangle (0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            AbsoluteLayout passLayout = new AbsoluteLayout ();
            m_passEntry = new Entry
            {
                AutomationId = "passEntry", FontSize = 18, IsPassword = true, BackgroundColor = Color.White, Placeholder = "Contraseña", MaxLength = 28, Keyboard = Keyboard.Default,
                ReturnType = ReturnType.Done, TextColor = Color.Black
            };
            if (AppManager.GetInstance.IsRememberEnabled () && !string.IsNullOrEmpty (AppManager.GetInstance.GetUserPass ()))
            {
                m_passEntry.Text = AppManager.GetInstance.GetUserPass ();
            }
            m_mainLayout.Children.Add (passLayout, new Rectangle (0.5, 0.375, 0.9, 0.06), AbsoluteLayoutFlags.All);
            passLayout.Children.Add (m_passEntry, new Rectangle (0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            m_rememberSwitch = new Switch ();
            // The switch starts from the stored remember flag. Its value is written back to
            // AppManager only when login is pressed, so toggling it alone changes nothing that is
            // stored.
            m_rememberSwitch.IsToggled = AppManager.GetInstance.IsRememberEnabled ();
            m_rememberSwitch.HorizontalOptions = LayoutOptions.Start;
            m_rememberSwitch.VerticalOptions = LayoutOptions.Center;
            m_rememberSwitch.OnColor = AppManager.GetInstance.GetAppConfig ().buttonColor;
            if (Device.RuntimePlatform == Device.Android)
            {
                m_rememberSwitch.ThumbColor = Color.White;
            }
            m_mainLayout.Children.Add (m_rememberSwitch, new Rectangle (0.05, 0.46, 0.2, 0.08), AbsoluteLayoutFlags.All);
            
            AbsoluteLayout rememberLayout = new AbsoluteLayout ();
            CustomLabel rememberLabel =
                new CustomLabel
                {
                    Text = "Recordarme", TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Start, VerticalTextAlignment = TextAlignment.Center,
                    ResizeGroup = Base.TextGroup.PopupItem, ParentHeightMargin = 0.35
                };
            rememberLayout.Children.Add (rememberLabel, new Rectangle (0.5, 0.45, 1, 1), AbsoluteLayoutFlags.All);
            m_mainLayout.Children.Add (rememberLayout, new Rectangle (0.3, 0.46, 0.3, 0.08), AbsoluteLayoutFlags.All);
            TapGestureRecognizer rememberLabelTG = new TapGestureRecognizer ();
            // Tapping anywhere in the label's area flips the switch, so the label works as part of
            // the control.
            rememberLabelTG.Tapped += (sender, e) =>
            {
                m_rememberSwitch.IsToggled = !m_rememberSwitch.IsToggled;
            };
            rememberLayout.GestureRecognizers.Add (rememberLabelTG);


            m_loginButton = new FramedButton ("Iniciar Sesión", AppManager.GetInstance.GetAppConfig ().buttonColor, LoginButton_Clicked, Base.TextGroup.PageButton);
            m_loginButton.GetLabel ().ParentHeightMargin = 0.5;
            m_loginButton.GetLabel ().FontAttributes = FontAttributes.Bold;
            m_loginButton.AutomationId = "loginButton";
            // A resize of the button label triggers LoginPage_SizeChanged, which copies the
            // label's font size into both entries so their text matches the buttons.
            m_loginButton.GetLabel ().SizeChanged += LoginPage_SizeChanged;
            m_mainLayout.Children.Add (m_loginButton, new Rectangle (0.5, 0.55, 0.9, 0.06), AbsoluteLayoutFlags.All);


            AbsoluteLayout forgottenLayout = new AbsoluteLayout ();
            CustomLabel forgottenPass = new CustomLabel
            {
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center, Text = "He olvidado mi contraseña ", TextColor = Color.Gray, FontAttributes = FontAttributes.Bold, TextDecorations = TextDecorations.Underline,
                ResizeGroup = Base.TextGroup.PopupItem, CheckSize = false
            };
            forgottenLayout.Children.Add (forgottenPass, new Rectangle (0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            m_mainLayout.Children.Add (forgottenLayout, new Rectangle (0.5, 0.625, 0.9, 0.08), AbsoluteLayoutFlags.All);
            TapGestureRecognizer forgottenLabelTG = new TapGestureRecognizer ();
            forgottenLabelTG.Tapped += (sender, e) =>
            {
                // Navigation goes through a command string given to PageFactory.TapManagement, not
                // a direct push.
                PageFactory.GetInstance.TapManagement(this, "Navigate:CustomPush:ForgottenPassPage");
            };
            forgottenPass.GestureRecognizers.Add (forgottenLabelTG);

            // The register button inverts the login button's colors: a white fill, with the
            // configured button color passed as an extra argument and also used for the label
            // text.
            m_registerButton = new FramedButton ("Registrarse", Color.White, RegisterButton_Clicked, Base.TextGroup.PageButton, AppManager.GetInstance.GetAppConfig ().buttonColor);
            m_registerButton.GetLabel ().ParentHeightMargin = 0.5;
            m_registerButton.GetLabel ().FontAttributes = FontAttributes.Bold;
            m_registerButton.GetLabel ().TextColor = AppManager.GetInstance.GetAppConfig ().buttonColor;
            m_registerButton.AutomationId = "registerButton";
            m_registerButton.GetLabel ().SizeChanged += LoginPage_SizeChanged;
            m_mainLayout.Children.Add (m_registerButton, new Rectangle (0.5, 0.925, 0.9, 0.06), AbsoluteLayoutFlags.All);

            m_loadingImage = new Image ();
            m_loadingImage.HorizontalOptions = LayoutOptions.Center;
            m_loadingImage.VerticalOptions = LayoutOptions.Center;
            m_loadingImage.Source = Base.GetPath ("loading.png");
            m_loadingImage.Aspect = Aspect.AspectFit;
            m_loadingImage.IsVisible = false;
            m_loadingTaskCancelled = false;
            // The rotation loop starts as soon as the page is built, but the image stays hidden,
            // so nothing is visible until a login request begins.
            m_loadingTask = Task.Run (() => RotateImageContinously ());
            m_mainLayout.Children.Add (m_loadingImage, new Rectangle (0.5, 0.5, 0.5, 0.5), AbsoluteLayoutFlags.All);
        }
        protected async Task RotateImageContinously()
        {

            // The cancel flag is checked only after a full turn of six 250 ms steps, so the loop
            // can run up to 1.5 s after cancellation.
            while (m_loadingImage != null && !m_loadingTaskCancelled)
            {
                for (int i = 1; i < 7; ++i)
                {
                    // A turn ends at 360 degrees. On the next pass, i = 1 sees 360, resets to 0
                    // and rotates forward to 60, instead of spinning back from 360 to 60.
                    if (m_loadingImage.Rotation >= 360)
                    {
                        m_loadingImage.Rotation = 0;
                    }
                    await m_loadingImage.RotateTo (i*60, 250, Easing.Linear);
                }
            }
        }
        protected override void OnAppearing ()
        {
            base.OnAppearing ();

            PageFactory.GetInstance.TapManagement (this, "StatusBarColor:#FFFFFFFF");
            AppManager.GetInstance.AddCaller (this);
            m_loadingTaskCancelled = false;
            // OnDisappearing sets the cancel flag, so the old loop ends by itself. A new task
            // starts only if it has finished. If the page returns within that last turn, clearing
            // the flag above keeps the existing loop running and no second one is created.
            if (m_loadingTask.IsCompleted)
            {
                m_loadingTask = Task.Run (() => RotateImageContinously ());
            }
            if (!m_bSettingsLoaded)
            {
                // QueryFinished sets m_bSettingsLoaded, so the settings are requested on every
                // appearance until a company_settings reply arrives with nothing else pending.
                DataManager.GetInstance.GetCompanySettings ();
            }
            
            // Overwrites any text typed but not submitted during a previous visit with the stored
            // values, or blanks the fields when remembering is off.
            if (AppManager.GetInstance.IsRememberEnabled () && !string.IsNullOrEmpty (AppManager.GetInstance.GetUserId ()))
            {
                m_mailEntry.Text = AppManager.GetInstance.GetUserId ();
            }
            else
            {
                m_mailEntry.Text = "";
            }

            if (AppManager.GetInstance.IsRememberEnabled () && !string.IsNullOrEmpty (AppManager.GetInstance.GetUserPass ()))
            {
                m_passEntry.Text = AppManager.GetInstance.GetUserPass ();
            }
            else
            {
                m_passEntry.Text = "";
            }

            m_bUserLogged = false;
        }
        private void LoginPage_SizeChanged (object sender, EventArgs e)
        {
            // The entries may not exist yet if a label resize fires during construction, so every
            // field is checked first.
            if (m_mailEntry != null && m_passEntry != null && m_loginButton != null)
            {
                m_mailEntry.FontSize = m_loginButton.GetLabel ().FontSize;
                m_passEntry.FontSize = m_loginButton.GetLabel ().FontSize;
            }
        }
        private void RegisterButton_Clicked (object sender, EventArgs e)
        {
            PageFactory.GetInstance.TapManagement (this, "Navigate:CustomPush:RegisterUserPage");
        }
        private void LoginButton_Clicked (object sender, EventArgs e)
        {
            // A press while a request is in flight is ignored silently.
            if (!m_bRequestInProcess)
            {
                if (!string.IsNullOrEmpty (m_mailEntry.Text) && !string.IsNullOrEmpty (m_passEntry.Text))
                {
                    // The page stops taking touches and shows the spinner until QueryFinished or
                    // OnDisappearing restores it.
                    InputTransparent = true;
                    m_bRequestInProcess = true;  
                    m_loadingImage.IsVisible = true;  
                    
                    // The remember flag and credentials are saved before the request is sent, so
                    // they persist even if the login then fails.
                    AppManager.GetInstance.SetRememberEnabled (m_rememberSwitch.IsToggled);
                    AppManager.GetInstance.SetUserInfo (m_mailEntry.Text, m_passEntry.Text);
                    AppManager.GetInstance.SaveUserInfo ();

                    string jsonData = "";
                    // The two branches differ only in the action name. Both are sent under the
                    // request name user_login, so QueryFinished handles them the same way.
                    if (AppManager.GetInstance.GetGlobalConfig ().globalLogin)
                    {
                        // JsonConvert.ToString returns the email as an already quoted and escaped
                        // JSON string, so no quotes are added around it. The password is sent as
                        // the output of Base.CalculateMD5Hash, and the other values are placed
                        // between literal quotes.
                        jsonData = "{\"action\":\"global_user_login\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig ().appName + "\",\"pass\":\"" +
                                    AppManager.GetInstance.GetGlobalConfig ().pass1 + "\", \"email\":" + JsonConvert.ToString (m_mailEntry.Text) + ",\"password\":\"" + Base.CalculateMD5Hash (m_passEntry.Text) + "\"";
                        jsonData += ",\"device_id\":\"" + AppManager.GetInstance.GetDeviceId () + "\",\"model\":\"" + AppManager.GetInstance.GetDeviceModel () + "\",\"type\":\"" +
                            AppManager.GetInstance.GetNotificationType ().ToString () + "\",\"notification_token\":\"" + AppManager.GetInstance.GetPushConfig ().token + "\"}";
                    }
                    else
                    {
                        jsonData = "{\"action\":\"user_login\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig ().appName + "\",\"pass\":\"" +
                                    AppManager.GetInstance.GetGlobalConfig ().pass1 + "\", \"email\":" + JsonConvert.ToString (m_mailEntry.Text) + ",\"password\":\"" + Base.CalculateMD5Hash (m_passEntry.Text) + "\"";
                        jsonData += ",\"device_id\":\"" + AppManager.GetInstance.GetDeviceId () + "\",\"model\":\"" + AppManager.GetInstance.GetDeviceModel () + "\",\"type\":\"" +
                            AppManager.GetInstance.GetNotificationType ().ToString () + "\",\"notification_token\":\"" + AppManager.GetInstance.GetPushConfig ().token + "\"}";
                    }
                    DataManager.GetInstance.StartRequest ("user_login", jsonData, this);
                }
                else
                {
                    // This branch runs only when at least one field is empty, so exactly one of
                    // the three messages is shown.
                    if (string.IsNullOrEmpty (m_mailEntry.Text) && string.IsNullOrEmpty (m_passEntry.Text))
                    {
                        ShowErrorPopup ("Error", "Por favor, rellene los datos para iniciar sesión.");
                    }
                    else if (string.IsNullOrEmpty (m_mailEntry.Text))
                    {
                        ShowErrorPopup ("Error", "Por favor, rellene el email para iniciar sesión.");
                    }
                    else if (string.IsNullOrEmpty (m_passEntry.Text))
                    {
                        ShowErrorPopup ("Error", "Por favor, rellene la contraseña para iniciar sesión.");
                    }
                }
            }
        }

        protected override void OnDisappearing ()
        {
            base.OnDisappearing ();
            // Once removed from AppManager's callers, the page should no longer receive
            // QueryFinished calls while hidden.
            AppManager.GetInstance.RemoveCaller (this);
            m_loadingTaskCancelled = true;
            m_loadingImage.IsVisible = false;
            // Clears the busy state so the page is usable again if it comes back before its
            // request was answered.
            m_bRequestInProcess = false;
            InputTransparent = false;
            // Resets both fields to the stored credentials when remembering is on and a value is
            // stored, otherwise to empty, matching what OnAppearing shows.
            m_mailEntry.Text = AppManager.GetInstance.IsRememberEnabled () && !string.IsNullOrEmpty (AppManager.GetInstance.GetUserId ()) ? AppManager.GetInstance.GetUserId () : "";
            m_passEntry.Text = AppManager.GetInstance.IsRememberEnabled () && !string.IsNullOrEmpty (AppManager.GetInstance.GetUserPass ()) ? AppManager.GetInstance.GetUserPass () : "";
            m_bUserLogged = false;
        }

        public override void
        OnLoadFinished ()
        {
            base.OnLoadFinished ();
        }

        /// <summary>
        /// The shape of the login reply. The string fields default to empty, so keys missing from
        /// the JSON stay empty rather than null. status defaults to 0.
        /// </summary>
        public class GlobalLoginResult
        {
            public int status;
            public string company = "";
            public string pass1 = "";
            public string pass2 = "";
            public string contact = "";

            public string name = "";
            public string surname = "";
            public string phone = "";
            public string email = "";
            public string em_name = "";
            public string em_code = "";
        }

        /// <summary>
        /// Returns false on every path, whichever query finished.
        /// </summary>
        public override bool QueryFinished (string query, int value, string result)
        {
            if (query == "user_login")
            {
                if (value == (int)ErrorCode.OK)
                {
                    // Set before parsing, so even a reply that fails to parse ends with navigation
                    // to OptionsPage once pending requests drain.
                    m_bUserLogged = true;
                    AppManager.GetInstance.StoreDeviceLogin ();
                    try
                    {
                        GlobalLoginResult loginResult = JsonConvert.DeserializeObject<GlobalLoginResult> (result);
                        if (loginResult != null)
                        {
                            // The global config changes only when all four fields are non-empty. A
                            // partial reply leaves the current app name and credentials in place.
                            if (!string.IsNullOrEmpty (loginResult.company) && !string.IsNullOrEmpty (loginResult.pass1) && !string.IsNullOrEmpty (loginResult.pass2) && !string.IsNullOrEmpty (loginResult.contact))
                            {
                                AppManager.GetInstance.GetGlobalConfig ().appName = loginResult.company;
                                AppManager.GetInstance.GetGlobalConfig ().pass1 = loginResult.pass1;
                                AppManager.GetInstance.GetGlobalConfig ().pass2 = loginResult.pass2;
                                AppManager.GetInstance.GetGlobalConfig ().contact = loginResult.contact;
                            }
                            // With no name in the reply, the whole raw reply text is stored as the
                            // user name.
                            string userName = !string.IsNullOrEmpty (loginResult.name) ? loginResult.name : result;
                            AppManager.GetInstance.SetUserData (userName, loginResult.surname, loginResult.phone, loginResult.status);
                            AppManager.GetInstance.UpdateEmployeeData (loginResult.em_name, loginResult.em_code);
                        }
                    }
                    catch
                    {
                        // Any exception while parsing or storing the reply is treated as a
                        // plain-text reply: the raw text becomes the user name, the status is set
                        // to ST_CONFIRMED, and the employee data is cleared.
                        AppManager.GetInstance.SetUserData (result, "", "", (int)Models.EUserStatus.ST_CONFIRMED);
                        AppManager.GetInstance.UpdateEmployeeData ("", "");
                    }

                    // A user still in the registered state goes straight to ConfirmAccountPage.
                    // The busy state is not cleared on this path.
                    if (AppManager.GetInstance.GetUserStatus () == (int)Models.EUserStatus.ST_REGISTERED)
                    {
                        PageFactory.GetInstance.TapManagement (this, "Navigate:CustomPush:ConfirmAccountPage");
                    }
                    else
                    {
                        // The replies to these queued requests come back through the else branch
                        // below, and the spinner stays until the queue is empty.
                        AppManager.GetInstance.EnqueueRequest (AppManager.GET_USER_RESERVATIONS, true);
                        AppManager.GetInstance.EnqueueRequest (AppManager.GET_USER_NOTIFICATIONS, true);
                    }
                }
                else if (value == (int)ErrorCode.INVALID_USER_DATA)
                {
                    m_bRequestInProcess = false;
                    InputTransparent = false;
                    m_loadingImage.IsVisible = false;
                    ShowErrorPopup ("Error", "Los datos introducidos no son válidos");
                }
                else
                {
                    m_bRequestInProcess = false;
                    InputTransparent = false;
                    m_loadingImage.IsVisible = false;
                    ShowErrorPopup ("Error", "Ha ocurrido un error, por favor inténtalo de nuevo.");
                }
            }
            else
            {
                // Replies to anything other than user_login, including the queued requests and the
                // company settings.
                if (query == AppManager.GET_USER_NOTIFICATIONS)
                {
                    UpdateMessagesCount ();
                }
                // The page leaves the busy state only once AppManager has no pending requests. A
                // reply that arrives while others are still queued changes nothing except the
                // message count.
                if (!AppManager.GetInstance.AreTherePendingRequests ())
                {
                    // The settings count as loaded only if their reply is the last one pending.
                    // Otherwise OnAppearing requests them again next time.
                    if (query == "company_settings")
                    {
                        m_bSettingsLoaded = true;
                    }
                    m_bRequestInProcess = false;
                    InputTransparent = false;
                    m_loadingImage.IsVisible = false;
                    // After the queue drains: a registered user goes to ConfirmAccountPage, and a
                    // logged-in user goes to OptionsPage. If only the settings finished before any
                    // login, the page stays where it is.
                    if (AppManager.GetInstance.GetUserStatus () == (int)Models.EUserStatus.ST_REGISTERED)
                    {
                        PageFactory.GetInstance.TapManagement (this, "Navigate:CustomPush:ConfirmAccountPage");
                    }
                    else if (m_bUserLogged)
                    {
                        PageFactory.GetInstance.TapManagement(this, "Navigate:CustomPush:OptionsPage");
                    }
                }
            }
            return false;
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // The new size goes to PageFactory with height first and width second.
            PageFactory.GetInstance.SetDeviceSizes(height, width);
        }
    }
}
