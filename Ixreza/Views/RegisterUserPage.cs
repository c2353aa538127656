/*
 * Builds a registration form of six text fields over a background and logo, validates it when the
 * accept button is tapped, and sends the values as a JSON "register_user" request through
 * DataManager with the page itself as the callback. QueryFinished takes the reply, clears the busy
 * flag that both button handlers check, and either stores the user data and switches to the
 * account confirmation page or shows an error popup. A spinning loading image is driven by a
 * background task that OnAppearing restarts and OnDisappearing stops through a shared cancel flag.
 * Entry widths are recomputed when the page appears and on every size allocation.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Ixreza.Views
{
    public class RegisterUserPage : MainPage, IWebQueryCallable
    {
        protected ScrollView m_scroll;

        protected StackLayout m_layout;
        protected Entry m_nameEntry;
        protected Entry m_surnameEntry;
        protected Entry m_password1Entry;
        protected Entry m_password2Entry;
        protected Entry m_emailEntry;
        protected CustomEntry m_phoneEntry;

        protected FramedButton m_acceptButton;
        /// <summary>
        /// True from a successful validation in AcceptButton_Clicked until QueryFinished sees the
        /// "register_user" reply; while set, both the accept and the cancel taps are ignored.
        /// </summary>
        protected bool m_bRequestInProcess;

        protected string m_email;
        protected string m_pass;

        protected Image m_loadingImage;
        /// <summary>
        /// Read by RotateImageContinously between full turns; set by OnDisappearing and cleared by
        /// OnAppearing.
        /// </summary>
        protected bool m_loadingTaskCancelled;
        /// <summary>
        /// Kept so OnAppearing can tell whether the previous spin loop has ended before starting
        /// another one.
        /// </summary>
        protected Task m_loadingTask;

        public RegisterUserPage(MainPage prevPage) : base(prevPage)
        {
            m_mainLayout = new AbsoluteLayout { BackgroundColor = Color.White };
            Content = m_mainLayout;

            var background = new Image
            {
                Aspect = Aspect.Fill,
                Source = Base.GetPath("fondo_ancho.png")
            };
            // With AbsoluteLayoutFlags.All every rectangle value is proportional to the page:
            // (0.5, 0.5, 1, 1) centres the background and stretches it over the whole page.
            m_mainLayout.Children.Add(background, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            var logo = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("logo.png")
            };
            // The logo is centred horizontally at the top edge, 40% of the page wide and 20% high.
            m_mainLayout.Children.Add(logo, new Rectangle(0.5, 0.0, 0.4, 0.2), AbsoluteLayoutFlags.All);

            m_layout = new StackLayout()
            {
                Padding = new Thickness(0, 0),
                Margin = new Thickness(0, 0),
                BackgroundColor = Color.Transparent,
                Spacing = 0,
                Orientation = StackOrientation.Vertical
            };

            m_scroll = new ScrollView() { VerticalOptions = LayoutOptions.StartAndExpand, BackgroundColor = Color.Transparent, Orientation = ScrollOrientation.Vertical, Content = m_layout };
            // The scrolling form is 90% of the page wide and 65% high, centred; RefreshFieldsSize
            // gives each entry the same 90% width.
            m_mainLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.5, 0.9, 0.65), AbsoluteLayoutFlags.All);

            // Nombre

            double fSpace = PageFactory.GetInstance.GetDeviceHeight(false) * 0.03;

            m_nameEntry = new Entry()
            {
                AutomationId = "nameEntry",
                Placeholder = "Nombre",
                PlaceholderColor = Color.Gray,
                BackgroundColor = Color.Transparent,
                FontSize = 18,
                ReturnType = ReturnType.Next,
                TextColor = Color.Black,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.06
            };

            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_nameEntry, Base.TextGroup.Buttons);
            m_layout.Children.Add(m_nameEntry);

            AbsoluteLayout firstSpace = new AbsoluteLayout() { WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1, HeightRequest = fSpace };
            m_layout.Children.Add(firstSpace);

            // Apellidos
            m_surnameEntry = new Entry()
            {
                AutomationId = "surnameEntry",
                Placeholder = "Apellidos",
                PlaceholderColor = Color.Gray,
                BackgroundColor = Color.Transparent,
                FontSize = 12,
                ReturnType = ReturnType.Next,
                TextColor = Color.Black,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.06
            };

            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_surnameEntry, Base.TextGroup.Buttons);
            m_layout.Children.Add(m_surnameEntry);

            AbsoluteLayout secondSpace = new AbsoluteLayout() { WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1, HeightRequest = fSpace };
            m_layout.Children.Add(secondSpace);

            // Email
            m_emailEntry = new Entry()
            {
                AutomationId = "emailEntry",
                BackgroundColor = Color.Transparent,
                Placeholder = "Email",
                PlaceholderColor = Color.Gray,
                Keyboard = Keyboard.Email,
                ReturnType = ReturnType.Next,
                TextColor = Color.Black,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.06
            };

            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_emailEntry, Base.TextGroup.Buttons);
            m_layout.Children.Add(m_emailEntry);

            AbsoluteLayout thirdSpace = new AbsoluteLayout() { WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1, HeightRequest = fSpace };
            m_layout.Children.Add(thirdSpace);

            // Teléfono
            m_phoneEntry = new CustomEntry()
            {
                AutomationId = "phoneEntry",
                Placeholder = "Teléfono",
                PlaceholderColor = Color.Gray,
                BackgroundColor = Color.Transparent,
                FontSize = 12,
                Keyboard = Keyboard.Telephone,
                ReturnType = ReturnType.Next,
                TextColor = Color.Black,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.06,
                NextField = m_emailEntry
            };

            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_phoneEntry, Base.TextGroup.Buttons);
            m_layout.Children.Add(m_phoneEntry);

            AbsoluteLayout fourthSpace = new AbsoluteLayout() { WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1, HeightRequest = fSpace };
            m_layout.Children.Add(fourthSpace);

            // Password
            m_password1Entry = new Entry()
            {
                AutomationId = "pass1Entry",
                Placeholder = "Contraseña",
                PlaceholderColor = Color.Gray,
                BackgroundColor = Color.Transparent,
                FontSize = 12,
                IsPassword = true,
                ReturnType = ReturnType.Next,
                TextColor = Color.Black,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.06
            };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_password1Entry, Base.TextGroup.Buttons);
            m_layout.Children.Add(m_password1Entry);

            // NextField is reassigned here because the first password entry only exists from this
            // point on; it replaces the email entry given when the phone entry was built.
            m_phoneEntry.NextField = m_password1Entry;

            AbsoluteLayout fifthSpace = new AbsoluteLayout() { WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1, HeightRequest = fSpace };
            m_layout.Children.Add(fifthSpace);

            // Password 2
            m_password2Entry = new Entry()
            {
                AutomationId = "pass2Entry",
                BackgroundColor = Color.Transparent,
                Placeholder = "Repite la contraseña",
                PlaceholderColor = Color.Gray,
                IsPassword = true,
                ReturnType = ReturnType.Done,
                TextColor = Color.Black,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.06
            };

            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_password2Entry, Base.TextGroup.Buttons);
            m_layout.Children.Add(m_password2Entry);

            // Five times the normal gap (15% of the device height) leaves room at the end of the
            // scroll content so the last field can scroll clear of the buttons placed over the
            // lower part of the page.
            AbsoluteLayout sixthSpace = new AbsoluteLayout() { WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1, HeightRequest = fSpace * 5 };
            m_layout.Children.Add(sixthSpace);

            // Boton aceptar
            m_acceptButton = new FramedButton("Aceptar", AppManager.GetInstance.GetAppConfig().buttonColor, AcceptButton_Clicked, Base.TextGroup.Buttons);
            m_acceptButton.GetLabel().ParentHeightMargin = 0.5;
            // The accept and cancel buttons sit outside the scroll view at 85% and 92.5% of the
            // page height, each 6% high, so they stay fixed while the form scrolls.
            m_mainLayout.Children.Add(m_acceptButton, new Rectangle(0.5, 0.85, 0.9, 0.06), AbsoluteLayoutFlags.All);

            FramedButton cancelButton = new FramedButton("Volver", Color.White, CancelButton_Clicked, Base.TextGroup.Buttons, AppManager.GetInstance.GetAppConfig().cancelColor);
            cancelButton.GetLabel().ParentHeightMargin = 0.5;
            cancelButton.GetLabel().TextColor = AppManager.GetInstance.GetAppConfig().cancelColor;
            m_mainLayout.Children.Add(cancelButton, new Rectangle(0.5, 0.925, 0.9, 0.06), AbsoluteLayoutFlags.All);

            // Loading image
            m_loadingImage = new Image()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = Base.GetPath("loading.png"),
                Aspect = Aspect.AspectFit,
                IsVisible = false
            };

            // The spin loop starts here although the image is still hidden; AcceptButton_Clicked
            // and QueryFinished only toggle its visibility.
            m_loadingTaskCancelled = false;
            m_loadingTask = Task.Run(() => { return RotateImageContinously(); });
            // Added after every other child, so the loading image is drawn above the form and the
            // buttons.
            m_mainLayout.Children.Add(m_loadingImage, new Rectangle(0.5, 0.5, 0.5, 0.5), AbsoluteLayoutFlags.All);
        }

        /// <summary>
        /// Each pass of the inner loop turns the image to 60, 120, … 360 degrees in steps of 250
        /// ms, which is one full turn every 1.5 s. The cancel flag and the null check are only
        /// tested between full turns, so after a cancel the loop can run for up to six more steps
        /// before the task completes.
        /// </summary>
        protected async Task RotateImageContinously()
        {
            // Imagen de carga
            while (m_loadingImage != null && !m_loadingTaskCancelled)
            {
                for (int i = 1; i < 7; ++i)
                {
                    // After a full turn Rotation is 360; setting it back to 0 before the next
                    // RotateTo(60) keeps the spin going forward instead of turning back from 360
                    // to 60.
                    if (m_loadingImage.Rotation >= 360)
                    {
                        m_loadingImage.Rotation = 0;
                    }
                    await m_loadingImage.RotateTo(i * 60, 250, Easing.Linear);
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            RefreshFieldsSize();
            AppManager.GetInstance.AddCaller(this);
            // Clearing the flag before the IsCompleted check means a loop that has not yet
            // finished after OnDisappearing simply keeps running, and a new task is started only
            // when the old one has ended, so two loops never spin the image at once.
            m_loadingTaskCancelled = false;
            if (m_loadingTask.IsCompleted)
            {
                m_loadingTask = Task.Run(() => { return RotateImageContinously(); });
            }
        }

        /// <summary>
        /// JsonConvert.ToString returns the value as a quoted JSON string literal, and the
        /// Substring removes the outer quotes so the result can go between the quotes built in
        /// AcceptButton_Clicked. For example a"b becomes "a\"b" and then a\"b; null is treated as
        /// an empty string and yields an empty result.
        /// </summary>
        static string JsonEscape(string value)
        {
            string quoted = JsonConvert.ToString(value ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }

        void AcceptButton_Clicked(object sender, EventArgs e)
        {
            // The first check that fails shows its popup and returns, so only one error is shown
            // per tap. The email format is tested last, after the empty-field checks, so an empty
            // email gets the required-field message and not the invalid-format one.
            if (!m_bRequestInProcess)
            {
                if (string.IsNullOrEmpty(m_nameEntry.Text))
                {
                    ShowErrorPopup("Error", "El campo 'nombre' es obligatorio.");
                    return;
                }
                else if (string.IsNullOrEmpty(m_surnameEntry.Text))
                {
                    ShowErrorPopup("Error", "El campo 'apellidos' es obligatorio.");
                    return;
                }
                else if (string.IsNullOrEmpty(m_phoneEntry.Text))
                {
                    ShowErrorPopup("Error", "El campo 'teléfono' es obligatorio.");
                    return;
                }
                else if (string.IsNullOrEmpty(m_emailEntry.Text))
                {
                    ShowErrorPopup("Error", "El campo 'email' es obligatorio.");
                    return;
                }
                else if (string.IsNullOrEmpty(m_password1Entry.Text) || string.IsNullOrEmpty(m_password2Entry.Text))
                {
                    ShowErrorPopup("Error", "El campo contraseña es obligatorio.");
                    return;
                }
                else if (m_password1Entry.Text != m_password2Entry.Text)
                {
                    ShowErrorPopup("Error", "Las contraseñas no coinciden");
                    return;
                }
                else if (!Base.IsValidEmail(m_emailEntry.Text))
                {
                    ShowErrorPopup("Error", "El Email introducido no es válido.");
                    return;
                }

                // Set only after every check has passed, so a failed validation leaves the page
                // free to retry or go back.
                m_bRequestInProcess = true;
                m_loadingImage.IsVisible = true;

                m_email = m_emailEntry.Text;
                m_pass = m_password1Entry.Text;

                // Llamada con el email del usuario registrado
                string tosend = "{\"action\":\"register_user\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"name\":\"" + JsonEscape(m_nameEntry.Text) + "\",\"surname\":\"" + JsonEscape(m_surnameEntry.Text) + "\",\"password\":\"" + Base.CalculateMD5Hash(m_password1Entry.Text) + "\",\"phone\":\"" + JsonEscape(m_phoneEntry.Text) + "\",\"email\":\"" + JsonEscape(m_emailEntry.Text) + "\",\"gender\":\"0\",\"device_id\":\"" + AppManager.GetInstance.GetDeviceId() + "\",\"model\":\"" + AppManager.GetInstance.GetDeviceModel() + "\",\"type\":\"" + AppManager.GetInstance.GetNotificationType().ToString() + "\",\"notification_token\":\"" + AppManager.GetInstance.GetPushConfig().token + "\"}";
                // The query name "register_user" is the key QueryFinished compares against when
                // the reply arrives.
                DataManager.GetInstance.StartRequest("register_user", tosend, this);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AppManager.GetInstance.RemoveCaller(this);
            // Only raises the flag; the spin loop notices it after finishing its current turn.
            m_loadingTaskCancelled = true;
        }

        public override void OnLoadFinished()
        {
            base.OnLoadFinished();
        }

        void CancelButton_Clicked(object sender, EventArgs e)
        {
            if (!m_bRequestInProcess)
            {
                // Going back is blocked while a registration request is pending.
                PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
            }
        }

        public override void CustomCallback(string callback, string param)
        {
        }

        /// <summary>
        /// Every entry gets 90% of the device width, the same share as the scroll view; for a
        /// 400-unit-wide device that is 360.
        /// </summary>
        void RefreshFieldsSize()
        {
            double fWidth = (PageFactory.GetInstance.GetDeviceWidth(false) * 0.9);

            m_nameEntry.WidthRequest = fWidth;
            m_surnameEntry.WidthRequest = fWidth;
            m_emailEntry.WidthRequest = fWidth;
            m_phoneEntry.WidthRequest = fWidth;
            m_password1Entry.WidthRequest = fWidth;
            m_password2Entry.WidthRequest = fWidth;
        }

        public override bool QueryFinished(string query, int value, string result)
        {
            // Register user
            if (query == "register_user")
            {
                // Cleared before the result is checked, so the buttons work again and the spinner
                // is hidden whether registration succeeded or failed.
                m_bRequestInProcess = false;
                m_loadingImage.IsVisible = false;

                // OK
                if (value == (int)ErrorCode.OK)
                {
                    // The values are read back from the entries, not from m_email and m_pass; the
                    // second argument is an empty string and the password kept is the text typed
                    // by the user, not its hash.
                    AppManager.GetInstance.SetUserInfo(m_emailEntry.Text, "");
                    AppManager.GetInstance.SetTemporalPassword(m_password1Entry.Text);
                    AppManager.GetInstance.SetUserData(m_nameEntry.Text, m_surnameEntry.Text, m_phoneEntry.Text, (int)Models.EUserStatus.ST_REGISTERED);
                    // Switches to the confirmation page rather than pushing it.
                    PageFactory.GetInstance.TapManagement(this, "Navigate:Switch:ConfirmAccountPage");
                }
                else if (value == (int)ErrorCode.ALREADY_REGISTERED_USER)
                {
                    ShowErrorPopup("Error", "Ya existe un usuario con ese email.");
                }
                else if (value == (int)ErrorCode.INVALID_USER_DATA)
                {
                    ShowErrorPopup("Error", "Los contraseña actual no es válida.");
                }
                else
                {
                    // Any reply code other than the three handled above, including failures
                    // reported by the request layer, falls back to this general retry message.
                    ShowErrorPopup("Error", "Ha ocurrido un error, por favor inténtalo de nuevo.");
                }
            }

            // Returns false for every query, whether or not it was "register_user".
            return false;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Runs on each size allocation, such as a rotation, so the entry widths follow the
            // current device width.
            RefreshFieldsSize();
        }
    }
}
