/*
 * Builds and runs a page where the user picks one time slot for a reservation on the chosen date,
 * adds optional comments and sends the booking request. OnAppearing builds the layout once from
 * elements supplied by PageFactory: a date label, a two-column grid of time buttons taken from
 * AppManager's reservation summary, a comments editor and a legal notice. Tapping a time button
 * toggles m_selectedTime and recolors every button. The "Accept" callback builds a JSON request
 * and passes it to DataManager with this page as the receiver. QueryFinished then refreshes data,
 * navigates or shows an error, and m_bRequestInProcess blocks a second submit while a request is
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Ixreza.Models;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Ixreza.Views
{
    public class AskReservationPage : MainPage, IWebQueryCallable
    {
        protected StackLayout m_layout = null;
        protected CustomLabel m_dateLabel = null;
        protected CustomLabel m_acceptLabel = null;
        protected CustomLabel m_legalLabel = null;
        /// <summary>
        /// Holds one button per available time, in the sorted order they were added, so
        /// TimeBtn_Clicked can recolor them all.
        /// </summary>
        protected List<FramedButton> m_timeButtons = new List<FramedButton>();
        /// <summary>
        /// Null means no slot is selected; "Accept" refuses to send a request in that case.
        /// </summary>
        protected TimeSpan? m_selectedTime = null;
        protected Editor m_commentsEditor = null;
        protected Image m_loadingImage = null;

        protected bool m_loadingTaskCancelled;
        protected Task m_loadingTask;

        /// <summary>
        /// Set after the server rejects the chosen slot, so that closing the error popup leaves the
        /// page instead of keeping a list that may be out of date.
        /// </summary>
        protected bool m_needRefresh = false;
        /// <summary>
        /// True from the moment a reservation request is sent until QueryFinished runs; while it is
        /// set, "Accept" does nothing.
        /// </summary>
        protected bool m_bRequestInProcess = false;

        public AskReservationPage(MainPage prevPage) : base(prevPage)
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The layout is built only on the first appearance. Later appearances keep the
            // existing buttons and selection and only register the page as a caller again.
            if (this.m_layout == null)
            {
                AbsoluteLayout mainLayout = PageFactory.GetInstance.GetElement("MainLayout").m_visualElement as AbsoluteLayout;
                mainLayout.BackgroundColor = Color.White;

                m_loadingImage = PageFactory.GetInstance.GetElement("Loading").m_visualElement as Image;
                this.m_layout = PageFactory.GetInstance.GetElement("StackLayout").m_visualElement as StackLayout;
                this.m_layout.Spacing = 1;

                this.m_acceptLabel = PageFactory.GetInstance.GetElement("AcceptLabel").m_visualElement as CustomLabel;
                // Each text element subscribes to Page_SizeChanged so that a size change applies
                // the shared resize-group font size again.
                this.m_acceptLabel.SizeChanged += Page_SizeChanged;

                this.m_layout.Children.Add(new AbsoluteLayout() { HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.02 });
                this.m_dateLabel = new CustomLabel()
                {
                    BackgroundColor = Color.Transparent,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    Text = "Fecha: " + AppManager.GetInstance.GetReservationDate().ToString(Base.s_USER_DateFormat),
                    TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                    ResizeGroup = Base.TextGroup.Buttons,
                    CheckSize = false
                };

                this.m_dateLabel.SizeChanged += Page_SizeChanged;

                this.m_layout.Children.Add(this.m_dateLabel);
                this.m_layout.Children.Add(new AbsoluteLayout() { HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.01 });
                CustomLabel descriptionLabel = new CustomLabel()
                {
                    BackgroundColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    Text = "Por favor seleccione la hora deseada",
                    TextColor = Color.Gray,
                    ResizeGroup = Base.TextGroup.Buttons,
                    CheckSize = false
                };
                descriptionLabel.SizeChanged += Page_SizeChanged;
                this.m_layout.Children.Add(descriptionLabel);

                this.m_layout.Children.Add(new AbsoluteLayout() { HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.01 });

                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                this.m_layout.Children.Add(grid);

                this.m_layout.Children.Add(new AbsoluteLayout() { HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.01 });

                // The slot length comes from the selected classroom. If that classroom has no
                // info, duration stays 0 and buttons show only the start time.
                int id = AppManager.GetInstance.GetSelectedClassroom();
                ClassroomInfo room = AppManager.GetInstance.GetUserClassroomInfo(id);
                int duration = 0;
                if (room != null)
                {
                    duration = room.duration;
                }

                List<TimeSpan> times = AppManager.GetInstance.GetReservationsResume(AppManager.GetInstance.GetReservationDate(), id);
                // Sorting puts the buttons in time order, filling the grid left to right and then
                // top to bottom.
                times.Sort();
                int i = 0;
                foreach (TimeSpan time in times)
                {
                    // CustomValue keeps the start time as text; TimeBtn_Clicked parses it back to
                    // find which slot was tapped.
                    FramedButton button = new FramedButton("", AppManager.GetInstance.GetAppConfig().cancelColor, TimeBtn_Clicked, Base.TextGroup.PopupItem)
                    {
                        CustomValue = time.ToString(Base.s_TimeSpanFormat),
                        HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.04
                    };
                    button.GetFrame().CornerRadius = 0;
                    button.GetLabel().CheckSize = false;
                    button.SetTextColor(Color.Black);
                    button.SetColor(Color.LightGray);
                    if (duration > 0)
                    {
                        // With a 45-minute duration, a 10:00 slot is labeled as 10:00 followed by
                        // 10:45, both in s_TimeSpanFormat.
                        button.SetText(time.ToString(Base.s_TimeSpanFormat) + " - " + time.Add(TimeSpan.FromMinutes(duration)).ToString(Base.s_TimeSpanFormat));
                    }
                    else
                    {
                        button.SetText(time.ToString(Base.s_TimeSpanFormat));
                    }
                    // A new row is added only for even indexes, because each row holds two
                    // buttons. Five times use rows 0, 0, 1, 1, 2 and leave the last right-hand
                    // cell empty.
                    if (i % 2 == 0)
                    {
                        grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                    }
                    grid.Children.Add(button, (i % 2), (i / 2));

                    i++;

                    m_timeButtons.Add(button);
                }

                this.m_layout.Children.Add(new BoxView() { Color = Color.Gray, WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1, HeightRequest = 1 });
                m_commentsEditor = new Editor()
                {
                    WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 0.9,
                    BackgroundColor = Color.White,
                    TextColor = Color.Gray,
                    Placeholder = "Añadir Comentarios",
                    PlaceholderColor = Color.Gray,
                    FontSize = 18,
                    MaxLength = 2000,
                };
                // Each text change makes the editor re-measure itself, so the layout can adjust
                // its height as lines are added or removed.
                this.m_commentsEditor.TextChanged += (object sender, TextChangedEventArgs e) => 
                {
                    Invalidate(m_commentsEditor);
                };

                this.m_layout.Children.Add(new AbsoluteLayout() { HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.03 });
                this.m_layout.Children.Add(m_commentsEditor);

                this.m_layout.Children.Add(new BoxView() { Color = Color.Gray, WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1, HeightRequest = 1 });


                this.m_layout.Children.Add(new AbsoluteLayout() { HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.06 });
                // Shows the data-protection notice. Page_SizeChanged later makes its font two
                // points smaller than the accept label.
                this.m_legalLabel = new CustomLabel()
                {
                    BackgroundColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Start,
                    Text = "Responsable: JUAN EJEMPLO PÉREZ -NIF- 00000000X Dir. Postal: C/EJEMPLO 1 - CIUDAD EJEMPLO 00000\n \"En nombre de la empresa tratamos la información que nos facilita con el fin " +
                    "de enviarle publicidad relacionada con nuestros productos y servicios por cualquier medio (Postal, email o teleéfono) e inviartle a " +
                    "eventos organizados por la empresa. Los datos proporcionados se conservarán mientras no solicite el cese de la actividad. Los datos " +
                    "no se cederán a terceros salvo en los casos en que exista una obligación legal. Usted tiene derecho a obtener " +
                    "confirmación sobre si en JUAN EJEMPLO PÉREZ estamos tratando sus datos personales por tanto tiene derecho a acceder a sus " +
                    "datos personales, recitificar los datos inexactos o solicitar su supresión cuando los datos ya no sean necesarios para los fines que fueron recogidos\"",
                    TextColor = Color.Gray,
                    ResizeGroup = Base.TextGroup.Buttons,
                    CheckSize = false
                };
                this.m_legalLabel.SizeChanged += Page_SizeChanged;
                this.m_layout.Children.Add(this.m_legalLabel);

                this.m_layout.Children.Add(new AbsoluteLayout() { HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.20 });

                // Applies the resize-group font sizes once now that the editor and labels exist;
                // earlier SizeChanged events were skipped by the null guard.
                Page_SizeChanged(this.m_acceptLabel, new EventArgs());
            }
            // Registration happens on every appearance and is paired with RemoveCaller in
            // OnDisappearing.
            AppManager.GetInstance.AddCaller(this);
        }


        /// <summary>
        /// Tapping the selected slot again clears the selection; tapping any other slot moves the
        /// selection to it.
        /// </summary>
        void TimeBtn_Clicked(object sender, EventArgs e)
        {
            TimeSpan timeSelected = TimeSpan.Parse((sender as FramedButton).CustomValue);
            if (m_selectedTime.HasValue && timeSelected == m_selectedTime.Value)
            {
                m_selectedTime = null;
            }
            else
            {
                m_selectedTime = timeSelected;
            }

            // Every button is recolored on each tap, so only the selected slot shows white text on
            // the configured button color and all others go back to black on light gray.
            foreach (FramedButton timeBtn in m_timeButtons)
            {
                TimeSpan btnTime = TimeSpan.Parse(timeBtn.CustomValue);
                timeBtn.SetTextColor(m_selectedTime != null && m_selectedTime.Value == btnTime ? Color.White : Color.Black);
                timeBtn.SetColor(m_selectedTime != null && m_selectedTime.Value == btnTime ?
                                AppManager.GetInstance.GetAppConfig().buttonColor : Color.LightGray);
            }

        }


        /// <summary>
        /// InvalidateMeasure is not public on View, so it is found and called through reflection on
        /// the given view.
        /// </summary>
        void Invalidate(View view)
        {
            if (view == null)
            {
                return;
            }

            var methodInfo = typeof(View).GetMethod(
                "InvalidateMeasure",
                BindingFlags.Instance | BindingFlags.NonPublic);

            methodInfo.Invoke(view, null);
        }


        /// <summary>
        /// The accept label, the comments editor and the legal label share one font size from the
        /// Buttons resize group, with the legal text two points smaller. The check on the editor
        /// and accept label skips events raised before the page is fully built.
        /// </summary>
        private void Page_SizeChanged(object sender, EventArgs e)
        {
            if (this.m_commentsEditor != null && this.m_acceptLabel != null)
            {
                this.m_acceptLabel.FontSize = PageFactory.GetInstance.GetElementFactory().GetResizeGroupSize(Base.TextGroup.Buttons);
                this.m_commentsEditor.FontSize = this.m_acceptLabel.FontSize;
                this.m_legalLabel.FontSize = this.m_acceptLabel.FontSize - 2;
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

        /// <summary>
        /// "HideErrorPopup" only leaves the page after a slot conflict. "Accept" checks that a time
        /// is selected, marks the request as in progress, shows the loading indicator and sends the
        /// reservation.
        /// </summary>
        public override void CustomCallback(string callback, string param)
        {
            // Pops one page so the user goes back to a screen whose reservation data is being
            // updated.
            if (callback == "HideErrorPopup" && m_needRefresh)
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:1");
                return;
            }
            else if (callback == "Accept" && !this.m_bRequestInProcess)
            {
                if (!m_selectedTime.HasValue)
                {
                    ShowErrorPopup("Error", "Es necesario seleccionar la hora de la cita.");
                    return;
                }

                this.m_bRequestInProcess = true;
                SetLoadingVisible(true, "RESERVANDO");

                string comments = this.m_commentsEditor.Text;
                // A null editor text becomes an empty string so the Replace calls and the string
                // join below have a value to work on.
                if (string.IsNullOrEmpty(comments))
                {
                    comments = "";
                }

                ClassroomInfo room = AppManager.GetInstance.GetUserClassroomInfo(AppManager.GetInstance.GetSelectedClassroom());
                int duration = 0;
                if (room != null)
                {
                    duration = room.duration;
                }

                // Takes year, month and day from the reservation date and hour and minute from the
                // selected slot, with seconds set to zero.
                DateTime time = new DateTime(AppManager.GetInstance.GetReservationDate().Year, AppManager.GetInstance.GetReservationDate().Month,
                    AppManager.GetInstance.GetReservationDate().Day,
                    m_selectedTime.Value.Hours, m_selectedTime.Value.Minutes, 0);

                // The request is built by joining strings. The email is quoted and escaped by
                // JsonConvert.ToString, and the password is sent as the value
                // Base.CalculateMD5Hash returns for it.
                string jsonStr = "{\"action\":\"user_reserve_session_reg\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"device_id\":\"" + AppManager.GetInstance.GetDeviceId() + "\"";
                jsonStr += ",\"class_id\":" + AppManager.GetInstance.GetSelectedClassroom().ToString() +
                    ",\"date\":\"" + time.ToString(Base.s_JSON_DateTimeFormat) +
                    "\",\"email\":" + JsonConvert.ToString(AppManager.GetInstance.GetUserId()) +
                    ",\"password\":\"" + Base.CalculateMD5Hash(AppManager.GetInstance.GetUserPass()) +
                    "\",\"duration\":" + duration.ToString() + ",\"amount\":1,\"comments\":\"" +
                comments.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"}";
                // The answer arrives in QueryFinished, matched by the same query name.
                DataManager.GetInstance.StartRequest("user_reserve_session_reg", jsonStr, this);
            }
        }

        /// <summary>
        /// Clears the in-progress flag and hides the loading indicator for any finished query
        /// before checking the result. It returns false in every case.
        /// </summary>
        public override bool QueryFinished(string query, int value, string result)
        {
            this.m_bRequestInProcess = false;
            SetLoadingVisible(false, null);

            if (query == "user_reserve_session_reg")
            {
                if (value == (int)ErrorCode.OK)
                {
                    // After a successful booking, user notifications and reservations are queued
                    // for reload before going back toward the root page.
                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_NOTIFICATIONS, true);
                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_RESERVATIONS, true);
                    PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-2");
                }
                else if (value == (int)ErrorCode.INVALID_DATES)
                {
                    ShowErrorPopup("Error", "La sesión seleccionada ha sido reservada por otro usuario.");
                    // Another user took the slot: the reservation summary is forced to update, and
                    // m_needRefresh makes the popup's close callback pop this page.
                    AppManager.GetInstance.ForceUpdate(AppManager.GET_RESERVATIONS);
                    m_needRefresh = true;
                }
                else if (value == (int)ErrorCode.SESSION_EXPIRED)
                {
                    // An expired session sends the user back toward the root page and then shows
                    // an alert.
                    PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                    DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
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
