/*
 * A popup for creating or editing one named schedule of a classroom: the schedule's name, an
 * optional start and end date, and its weekly sessions, where each session is a day of the week
 * plus a time. ShowPopup loads the classroom and the schedule name, and Refresh then draws the
 * sessions grouped by time, each row with edit and delete buttons. The shared edit form is slotted
 * into that list whenever the add or edit buttons set m_bEdittingSession. Accepting or deleting a
 * session changes m_currentInfo.sessions straight away. AcceptButton_Clicked checks the form,
 * builds m_editedInfo, checks future confirmed reservations and then either asks for confirmation
 * or calls UpdateClassroom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using static Ixreza.Base;
using static Ixreza.MainPage;

namespace Ixreza.Popups
{
    public class EditSchedulePopup : BasePopup
    {
        /// <summary>
        /// One row of the session list: every session of this schedule that starts at the same
        /// time, with the day indices it falls on and an end time of start plus the classroom
        /// duration in minutes.
        /// </summary>
        public class SessionResume
        {
            /// <summary>
            /// Day indices, with no duplicates, in the order the sessions were found; Refresh sorts
            /// them only when it builds the label text.
            /// </summary>
            public List<int> days = new List<int>();
            public TimeSpan start = TimeSpan.Zero;
            public TimeSpan end = TimeSpan.Zero;
        }

        /// <summary>
        /// The classroom being edited. Its sessions list holds the sessions of every schedule, told
        /// apart by name, and the session edit and delete handlers change that list in place.
        /// </summary>
        protected Models.ClassroomInfo m_currentInfo;
        /// <summary>
        /// True when ShowPopup was called to create a schedule. It picks the title, starts with an
        /// empty session list, and swaps the Borrar button for an empty column.
        /// </summary>
        protected bool m_bAddingSessions;

        protected CustomEntry m_nameEntry;
        protected OptionalDatePicker m_startDatePicker;
        protected OptionalDatePicker m_endDatePicker;
        protected TimePicker m_timePicker;
        protected Grid m_buttonsGrid;

        protected FramedButton m_backBtn;
        protected FramedButton m_acceptBtn;
        protected ScrollView m_scroll;
        protected MandatoryFramedLayout m_schedulesFrame;

        /// <summary>
        /// Set by any session edit, session delete or accept attempt, so that CancelButton_Clicked
        /// asks the parent to refresh its classrooms after the in-place changes.
        /// </summary>
        protected bool m_bAnyChangeMade;

        /// <summary>
        /// Holds one framed row per session time. While a session is being edited it also holds the
        /// edit form, and it always ends with m_emptyEditLayout.
        /// </summary>
        protected StackLayout m_sessionsLayout;
        protected Grid m_editGrid;
        protected FramedLayout m_editGridLayout;
        /// <summary>
        /// An empty layout that Refresh always places last in the session list. The scroll task
        /// scrolls to it so the edit form just above it comes into view.
        /// </summary>
        protected AbsoluteLayout m_emptyEditLayout;

        protected string m_schedulesName;
        protected Models.ClassroomInfo m_editedInfo; //copy of the current info with the new name and dates, kept until the change is confirmed
        protected List<Models.ClassroomSessionInfo> m_sessions; //sessions of the current schedules
        protected TimeSpan? m_editTime; //if null m_bEdittingSession() means adding a new session
        /// <summary>
        /// Keyed by day index, from 0 up to Base.DaysOfWeekMin.Count - 1. The same index is used
        /// for ClassroomSessionInfo.day and Base.DaysOfWeekLetter, so loops bounded by
        /// Base.DaysOfWeek.Count need that count to be no larger.
        /// </summary>
        protected Dictionary<int, Switch> m_sessionDaySwitches = new Dictionary<int, Switch>();
        /// <summary>
        /// True while the edit form is open, either for a new session or for the sessions at
        /// m_editTime.
        /// </summary>
        protected bool m_bEdittingSession;
        protected FramedButton m_editCancelBtn;
        protected FramedButton m_editAcceptBtn;


        /// <summary>
        /// Written by the UI thread (Refresh, HidePopup) and by the background scroll task; setting
        /// it true stops the task's loop.
        /// </summary>
        protected bool m_scrollTaskCancelled = false;
        protected System.Threading.Tasks.Task m_scrollTask;

        /// <summary>
        /// Builds every view once: the title bar, the scrolling form with name and date fields, the
        /// reusable session edit form, the warning area and the bottom buttons. The final positions
        /// of the scroll view and buttons are set later in OnSizeAllocated.
        /// </summary>
        public EditSchedulePopup(MainPage parent) : base(parent)
        {
            m_popupLayout = new AbsoluteLayout() { BackgroundColor = Color.White };
            Children.Add(m_popupLayout, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            {
                Frame shadow = new Frame()
                {
                    BackgroundColor = new Color(0.957, 0.957, 0.957),
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    CornerRadius = 20
                };
                // A rounded light grey frame placed partly above the top edge, so only its lower
                // part shows as the header background.
                m_popupLayout.Children.Add(shadow, new Rectangle(0.5, -0.075, 1, 0.2), AbsoluteLayoutFlags.All);
            }

            //titulo
            {
                AbsoluteLayout titleLayout = new AbsoluteLayout() { BackgroundColor = Color.Transparent };
                m_popupLayout.Children.Add(titleLayout, new Rectangle(0.5, 0.0, 1, 0.1), AbsoluteLayoutFlags.All);

                Image back = new Image() { Aspect = Aspect.AspectFit, Source = GetPath("ic_flecha.png"), HorizontalOptions = LayoutOptions.StartAndExpand };
                titleLayout.Children.Add(back, new Rectangle(0.1, 1.1, 0.3, 0.3), AbsoluteLayoutFlags.All);

                TapGestureRecognizer backTap = new TapGestureRecognizer();
                // Going back is handed to the parent page; this popup's own state is left
                // unchanged.
                backTap.Tapped += (s, e) => { m_parent.CustomCallback("Go_Back", ""); };
                back.GestureRecognizers.Add(backTap);

                m_titleLayout = new AbsoluteLayout();
                m_titleLabel = new CustomLabel()
                {
                    FontSize = 12,
                    FontFamily = s_defaultFontFamily,
                    TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    Text = "Editar Sesión",
                    ResizeGroup = TextGroup.PopupTitle,
                    ParentHeightMargin = 1.0,
                    ParentWidthMargin = 1.0,
                    CheckSize = true
                };
                m_titleLayout.Children.Add(m_titleLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
                titleLayout.Children.Add(m_titleLayout, new Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);
                // The title text uses the same back tap recognizer as the arrow, so tapping either
                // one goes back.
                m_titleLabel.GestureRecognizers.Add(backTap);
            }

            //+++++++DETAILS FORM++++++++
            Grid detailsGrid = new Grid()
            {
                Padding = new Thickness(0, 0),
                Margin = new Thickness(0, 0),
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            m_scroll = new ScrollView()
            {
                Content = detailsGrid,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0),
                Orientation = ScrollOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = Color.Transparent
            };

            // Starting bounds only; OnSizeAllocated adds the scroll view again with bounds that
            // depend on orientation.
            m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.5, 0.9, 0.7), AbsoluteLayoutFlags.All);

            //name
            int rowIndex = 0;
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            detailsGrid.Children.Add(new FormLabel() { Text = "Nombre" }, 0, rowIndex++);

            m_nameEntry = new CustomEntry()
            {
                FontSize = 12,
                FontFamily = s_defaultFontFamily,
                TextColor = Color.Black,
                BackgroundColor = Color.Transparent,
                MaxLength = 100,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                UnderLine = false,
                ReturnType = ReturnType.Next
            };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_nameEntry, TextGroup.PopupItem);
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
            detailsGrid.Children.Add(new FramedLayout(m_nameEntry)
            {
                Padding = new Thickness(10, 0, 0, 0)
            }, 0, rowIndex++);

            //start date
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            detailsGrid.Children.Add(new FormLabel() { Text = "Fecha inicio" }, 0, rowIndex++);

            m_startDatePicker = new OptionalDatePicker()
            {
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_startDatePicker.GetDatePicker(), TextGroup.PopupItem);
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
            detailsGrid.Children.Add(new FramedLayout(m_startDatePicker)
            {
                Padding = new Thickness(10, 0, 0, 0)
            }, 0, rowIndex++);
            
            //end date
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            detailsGrid.Children.Add(new FormLabel() { Text = "Fecha fin" }, 0, rowIndex++);

            m_endDatePicker = new OptionalDatePicker()
            {
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_endDatePicker.GetDatePicker(), TextGroup.PopupItem);
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
            detailsGrid.Children.Add(new FramedLayout(m_endDatePicker)
            {
                Padding = new Thickness(10, 0, 0, 0)
            }, 0, rowIndex++);

            //sessions form
            m_sessionsLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            // Auto height lets this row grow with the number of session rows and the edit form,
            // which the scroll view then scrolls through.
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            detailsGrid.Children.Add(m_sessionsLayout, 0, rowIndex++);

            m_emptyEditLayout = new AbsoluteLayout();
            {
                // rowIndex is reused to count rows in the separate edit grid, which starts at row
                // 0.
                rowIndex = 0;
                //session edit
                m_editGrid = new Grid()
                {
                    Padding = new Thickness(0, 0),
                    Margin = new Thickness(0, 0),
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    BackgroundColor = Color.Transparent,
                };
                // Built once and reused. Refresh moves this framed edit form into m_sessionsLayout
                // under the session row being edited, or at the end when adding.
                m_editGridLayout = new FramedLayout(m_editGrid, Color.White, Color.LightGray)
                {
                    Padding = new Thickness(10, 10)
                };

                m_editGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                m_editGrid.Children.Add(new FormLabel() { Text = "Hora (Toca para seleccionar)" }, 0, rowIndex++);

                m_timePicker = new TimePicker()
                {
                    Format = s_USER_TimeFormat,
                    FontSize = 12,
                    FontFamily = s_defaultFontFamily,
                    TextColor = Color.Black,
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                };
                PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_timePicker, TextGroup.PopupItem);
                m_editGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
                m_editGrid.Children.Add(new FramedLayout(m_timePicker)
                {
                    Padding = new Thickness(10, 0, 0, 0)
                }, 0, rowIndex++);

                Grid daysGrid = new Grid()
                {
                    Padding = new Thickness(2, 2),
                    Margin = new Thickness(0, 0),
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.Center
                };
                daysGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                daysGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                daysGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                ScrollView daysScroll = new ScrollView() { Content = daysGrid, Orientation = ScrollOrientation.Horizontal };

                // The day switches sit inside a MandatoryFramedLayout, whose mandatory marker
                // ShowPopup hides each time the popup opens.
                m_schedulesFrame = new MandatoryFramedLayout(daysScroll, this);
                m_editGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
                m_editGrid.Children.Add(m_schedulesFrame, 0, rowIndex++);

                // One column per day: row 0 shows the day letter and row 1 a switch. Each switch
                // is stored under its column index so it lines up with session day values.
                for (int i = 0; i < Base.DaysOfWeekMin.Count; i++)
                {
                    Label dayLabel = new Label()
                    {
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = 12,
                        FontFamily = s_defaultFontFamily,
                        TextColor = Color.Black,
                        Text = Base.DaysOfWeekLetter[i]
                    };
                    daysGrid.Children.Add(dayLabel, i, 0);

                    Switch daySwitch = new Switch() { IsToggled = false, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, OnColor = AppManager.GetInstance.GetAppConfig().buttonColor };
                    if (Device.RuntimePlatform == Device.Android)
                        daySwitch.ThumbColor = Color.White;
                    m_sessionDaySwitches.Add(i, daySwitch);
                    daysGrid.Children.Add(daySwitch, i, 1);
                }

                AbsoluteLayout buttons = new AbsoluteLayout();
                m_editCancelBtn = new FramedButton("Cancelar", AppManager.GetInstance.GetAppConfig().cancelColor, EditCancelButton_Clicked, TextGroup.PopupItem);
                m_editCancelBtn.GetFrame().CornerRadius = 5;
                m_editCancelBtn.GetLabel().CheckSize = false;
                buttons.Children.Add(m_editCancelBtn, new Rectangle(0.025, 0.985, 0.475, 1), AbsoluteLayoutFlags.All);
                
                m_editAcceptBtn = new FramedButton("Aceptar", AppManager.GetInstance.GetAppConfig().buttonColor, EditAcceptButton_Clicked, TextGroup.PopupItem);
                m_editAcceptBtn.GetFrame().CornerRadius = 5;
                m_editAcceptBtn.GetLabel().CheckSize = false;
                buttons.Children.Add(m_editAcceptBtn, new Rectangle(0.975, 0.985, 0.475, 1), AbsoluteLayoutFlags.All);

                // The button row gets an absolute height: the device height times the relative
                // height from MainPage.GetButtonHeight with 0.75, then scaled by 0.75 again.
                double height = PageFactory.GetInstance.GetDeviceHeight() * MainPage.GetButtonHeight(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight(), 0.75);
                m_editGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height * 0.75, GridUnitType.Absolute) });
                m_editGrid.Children.Add(buttons, 0, rowIndex++);
            }

            CreateWarningLayout();
            m_popupLayout.Children.Add(m_warningLayout, new Rectangle(0.5, 0.875, 0.9, 0.1), AbsoluteLayoutFlags.All);

            //buttons
            m_buttonsGrid = new Grid()
            {
                Padding = new Thickness(0, 0),
                Margin = new Thickness(0, 0),
                BackgroundColor = Color.Transparent,
                RowSpacing = 2,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            
            // The action grid has an icon row (4 stars) over a label row (2 stars). ShowPopup
            // fills its columns and OnSizeAllocated places it in the popup.
            m_buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
            m_buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

            m_backBtn = new FramedButton("Cancelar", Color.White, CancelButton_Clicked, TextGroup.Buttons, Color.Gray);
            m_backBtn.SetTextColor(Color.Gray);
            m_backBtn.GetLabel().FontAttributes = FontAttributes.Bold;
            // Starting bounds only; OnSizeAllocated re-adds both bottom buttons with widths that
            // depend on orientation.
            m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.025, 0.985, 0.475, 0.05), AbsoluteLayoutFlags.All);

            m_acceptBtn = new FramedButton("Aceptar", AppManager.GetInstance.GetAppConfig().buttonColor, AcceptButton_Clicked, TextGroup.Buttons);
            m_acceptBtn.GetLabel().FontAttributes = FontAttributes.Bold;
            m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(0.975, 0.985, 0.475, 0.05), AbsoluteLayoutFlags.All);
        }

        public string GetSchedulesName()
        {
            return m_schedulesName;
        }

        /// <summary>
        /// Setting m_scrollTaskCancelled makes a pending scroll loop exit, and leaving edit mode
        /// means the next Refresh shows no edit form. Unlike CancelButton_Clicked, this never asks
        /// the parent to refresh classrooms.
        /// </summary>
        public void HidePopup()
        {
            m_scrollTaskCancelled = true;
            m_bEdittingSession = false;

            IsVisible = false;
            InputTransparent = true;
        }
        /// <summary>
        /// Rebuilds the session list from m_sessions. It groups sessions by exact start time, sorts
        /// the groups by time, adds one framed row per group, inserts the edit form where needed,
        /// and loads the form's time and day switches. For example, sessions Mon 10:00, Tue 09:00
        /// and Wed 10:00 give two rows, "09:00" for Tue and "10:00" for Mon and Wed, with the day
        /// letters in day-index order.
        /// </summary>
        protected void Refresh()
        {
            m_sessionsLayout.Children.Clear();

            //create sessions by hour
            List<SessionResume> resumes = new List<SessionResume>();
            foreach (Models.ClassroomSessionInfo s in m_sessions)
            {
                // Grouping uses exact TimeSpan equality, so two times that differ only in seconds
                // give two separate rows.
                SessionResume r = resumes.Find(x => x.start == s.time);
                if (r == null)
                {
                    r = new SessionResume()
                    {
                        start = s.time,
                        end = s.time.Add(TimeSpan.FromMinutes(m_currentInfo.duration))
                    };
                    resumes.Add(r);
                }
                if (!r.days.Contains(s.day))
                    r.days.Add(s.day);
            }
            // Sorted by start time so rows appear in time order, whatever order the sessions are
            // stored in.
            resumes = resumes.OrderBy(r => r.start).ToList();

            //create a scheduling item by session
            bool bAddedEditLayout = false;
            foreach (SessionResume r in resumes)
            {
                {
                    Grid sessionGrid = new Grid()
                    {
                        Padding = new Thickness(0, 0),
                        Margin = new Thickness(0, 0),
                        BackgroundColor = Color.Transparent,
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        HeightRequest = PageFactory.GetInstance.GetDeviceHeight() * 0.05,
                        WidthRequest = PageFactory.GetInstance.GetDeviceWidth() * 0.90
                    };
                    sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });//exact days
                    sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });//hour
                    sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });//edit button
                    sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });//delete button

                    FramedLayout sessionLayout = new FramedLayout(sessionGrid, Color.White, Color.LightGray)
                    {
                        HorizontalOptions = LayoutOptions.CenterAndExpand
                    };
                    m_sessionsLayout.Children.Add(sessionLayout);

                    //string
                    string days = "";
                    // Day indices are sorted before joining, so Wed then Mon is shown as the Mon
                    // letter, a comma, then the Wed letter.
                    foreach (int d in r.days.OrderBy(d => d).ToList())
                    {
                        if (days.Length > 0)
                            days += ", ";
                        days += Base.DaysOfWeekLetter[d];
                    }
                    CustomLabel dayLabel = new CustomLabel
                    {
                        Margin = new Thickness(10, 0, 0, 0),
                        FontSize = 12,
                        FontFamily = s_defaultFontFamily,
                        TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Start,
                        Text = days,
                        ResizeGroup = TextGroup.PopupItem,
                        CheckSize = false
                    };
                    sessionGrid.Children.Add(dayLabel, 0, 0);
                    
                    CustomLabel timeLabel = new CustomLabel
                    {
                        FontSize = 12,
                        FontFamily = s_defaultFontFamily,
                        TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Start,
                        Text = r.start.ToString(s_TimeSpanFormat),
                        ResizeGroup = TextGroup.PopupItem,
                        CheckSize = false
                    };
                    sessionGrid.Children.Add(timeLabel, 1, 0);
                    
                    // The edit and delete buttons carry the row's start time as text in
                    // CustomValue. Their handlers parse it back with TimeSpan.Parse, so
                    // s_TimeSpanFormat must give a string that TimeSpan.Parse accepts.
                    FramedButton editBtn = new FramedButton("ic_lista_editar_gris.png", "", Color.Transparent, EditButton_Clicked, TextGroup.Buttons, true)
                    {
                        Margin = new Thickness(0, 0),
                        CustomValue = r.start.ToString(s_TimeSpanFormat),
                    };
                    sessionGrid.Children.Add(editBtn, 2, 0);
                    
                    FramedButton deleteBtn = new FramedButton("ic_eliminar_campos_form.png", "", Color.Transparent, DeleteButton_Clicked, TextGroup.Buttons, true)
                    {
                        Margin = new Thickness(0, 0),
                        CustomValue = r.start.ToString(s_TimeSpanFormat),
                    };
                    sessionGrid.Children.Add(deleteBtn, 3, 0);

                    // The row start is cut to hours and minutes before it is compared with
                    // m_editTime, which EditButton_Clicked also cut to hours and minutes. If no
                    // row matches, no edit form is added in this loop.
                    if (m_bEdittingSession && m_editTime.HasValue && m_editTime.Value == new TimeSpan(r.start.Hours, r.start.Minutes, 0))
                    {
                        m_sessionsLayout.Children.Add(m_editGridLayout);
                        m_sessionsLayout.Children.Add(m_emptyEditLayout);

                        m_scrollTaskCancelled = false;
                        // Runs in the background so it can wait before scrolling, giving the newly
                        // added edit form time to be laid out.
                        m_scrollTask = System.Threading.Tasks.Task.Run(() => AsyncScrollTask());
                        bAddedEditLayout = true;
                    }
                }
            }

            // A null m_editTime means a new session, so the edit form goes after all existing
            // rows.
            if (m_bEdittingSession && !m_editTime.HasValue)
            {
                m_sessionsLayout.Children.Add(m_editGridLayout);
                m_sessionsLayout.Children.Add(m_emptyEditLayout);

                m_scrollTaskCancelled = false;
                m_scrollTask = System.Threading.Tasks.Task.Run(() => AsyncScrollTask());
                bAddedEditLayout = true;
            }

            if(m_bEdittingSession)
            {
                // A new session starts at the current time of day with every day switch off. An
                // edited one starts at its own time, with each switch on only if m_sessions has a
                // session at that exact time on that day.
                m_timePicker.Time = m_editTime ?? DateTime.Now.TimeOfDay;
                for (int i = 0; i < Base.DaysOfWeek.Count; i++)
                {
                    m_sessionDaySwitches[i].IsToggled = m_editTime.HasValue ? (m_sessions.Find(s => s.time == m_editTime && s.day == i) != null) : false;
                }
            }

            // When no edit form was added, the spacer is still appended so the list always ends
            // with it.
            if (!bAddedEditLayout)
                m_sessionsLayout.Children.Add(m_emptyEditLayout);
        }

        /// <summary>
        /// Waits 200 ms, then asks the UI thread to scroll the form so that m_emptyEditLayout, just
        /// below the edit form, is at the bottom of the view. The loop sets the cancel flag itself,
        /// so it scrolls at most once; if HidePopup sets the flag during the wait, the scroll still
        /// runs.
        /// </summary>
        private async System.Threading.Tasks.Task AsyncScrollTask()
        {
            while (!m_scrollTaskCancelled)
            {
                await System.Threading.Tasks.Task.Delay(200);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await m_scroll.ScrollToAsync(m_emptyEditLayout, ScrollToPosition.End, true);
                });
                m_scrollTaskCancelled = true;
            }
        }

        /// <summary>
        /// Only opens a confirmation popup on the parent, passing the key "confirm_delete_schedule"
        /// and -1; the schedule is not removed here.
        /// </summary>
        protected void DeleteScheduleButton_Clicked(object sender, EventArgs e)
        {
            m_parent.ShowConfirmPopup(
                "Borrar horario",
                "¿Estás seguro de borrar este horario?",
                "confirm_delete_schedule",
                -1,
                "No, Volver",
                "Si, Borrar",
                AppManager.GetInstance.GetAppConfig().cancelColor);
        }

        /// <summary>
        /// Opens the edit form in add mode: with m_editTime null, Refresh puts the form at the end
        /// of the list with the current time and no days on.
        /// </summary>
        protected void AddButton_Clicked(object sender, EventArgs e)
        {
            m_editTime = null;
            m_bEdittingSession = true;
            Refresh();
        }

        protected void EditCancelButton_Clicked(object sender, EventArgs e)
        {
            m_bEdittingSession = false;
            Refresh();
        }

        /// <summary>
        /// Saves the edit form into m_currentInfo.sessions at once, for this schedule name only.
        /// The picker time is cut to hours and minutes. For an edited group whose time changed,
        /// every session at the old time is removed. If the time is unchanged, only the days
        /// switched off are removed. Then each switched-on day without a session at the new time
        /// gets one. For example, editing 10:00 on Mon and Wed, switching Wed off and Fri on,
        /// removes Wed and adds Fri at 10:00.
        /// </summary>
        protected void EditAcceptButton_Clicked(object sender, EventArgs e)
        {
            m_bAnyChangeMade = true;
            TimeSpan tempTime = new TimeSpan(m_timePicker.Time.Hours, m_timePicker.Time.Minutes, 0);
            if (m_editTime.HasValue)
            {
                // When the time changed, sessions at the old time are removed even on days that
                // stay switched on; the loop below adds those days again at the new time.
                if (tempTime != m_editTime)
                {
                    //delete all sessions with that time
                    foreach (Models.ClassroomSessionInfo s in m_currentInfo.sessions.Where(s => s.time == m_editTime && s.name == m_schedulesName).ToList())
                        m_currentInfo.sessions.Remove(s);
                }
                else
                {
                    for (int i = 0; i < Base.DaysOfWeek.Count; i++)
                    {
                        if (!m_sessionDaySwitches[i].IsToggled)
                        {
                            Models.ClassroomSessionInfo tempInfo = m_currentInfo.sessions.Find(s => s.time == m_editTime && s.name == m_schedulesName && s.day == i);
                            if (tempInfo != null)
                                m_currentInfo.sessions.Remove(tempInfo);
                        }
                    }
                }
            }

            for (int i = 0; i < Base.DaysOfWeek.Count; i++)
            {
                // The existence check stops a duplicate session for the same name, time and day,
                // for example when the time and days are left unchanged.
                if (m_sessionDaySwitches[i].IsToggled && m_currentInfo.sessions.Find(s => s.time == tempTime && s.name == m_schedulesName && s.day == i) == null)
                {
                    // New sessions get unique_id -1. They take their start date from the picker's
                    // date part, and their end date runs to 23:59:59 of the chosen end day, or is
                    // null when no end date is picked.
                    Models.ClassroomSessionInfo session = new Models.ClassroomSessionInfo()
                    {
                        unique_id = -1,
                        name = m_schedulesName,
                        day = i,
                        time = tempTime,
                        start_date = m_startDatePicker.GetValue()?.Date,
                        end_date = null
                    };
                    if (m_endDatePicker.GetValue() != null)
                        session.end_date = m_endDatePicker.GetValue().Value.Date + new TimeSpan(23, 59, 59);

                    m_currentInfo.AddSession(session);
                }
            }

            // m_sessions is filtered again from the changed classroom list so Refresh shows the
            // current state of this schedule.
            m_sessions = m_currentInfo.sessions.Where(s => s.name == m_schedulesName).ToList();

            m_bEdittingSession = false;
            Refresh();
        }
        
        /// <summary>
        /// Turns the clicked row's time text back into a TimeSpan and cuts it to hours and minutes.
        /// That matches the comparison in Refresh, which puts the edit form under this row.
        /// </summary>
        protected void EditButton_Clicked(object sender, EventArgs e)
        {
            TimeSpan sessionTime = TimeSpan.Parse((sender as FramedButton).CustomValue);
            m_editTime = new TimeSpan(sessionTime.Hours, sessionTime.Minutes, 0);
            m_bEdittingSession = true;
            Refresh();
        }

        /// <summary>
        /// Removes every session of this schedule at the clicked row's time, on all days, straight
        /// from m_currentInfo.sessions, then filters m_sessions again and closes any open edit
        /// form.
        /// </summary>
        protected void DeleteButton_Clicked(object sender, EventArgs e)
        {
            m_bAnyChangeMade = true;
            TimeSpan time = TimeSpan.Parse((sender as FramedButton).CustomValue);
            // Searching m_sessions, which holds only this schedule's sessions, means sessions of
            // other schedules at the same time stay in place. The ToList copy lets the loop remove
            // items from the classroom list safely.
            foreach (Models.ClassroomSessionInfo s in m_sessions.Where(s => s.time == time).ToList())
            {
                m_currentInfo.sessions.Remove(s);
            }

            m_sessions = m_currentInfo.sessions.Where(s => s.name == m_schedulesName).ToList();

            m_bEdittingSession = false;
            Refresh();
        }

        /// <summary>
        /// Resets the per-opening state and loads the form. Creating starts blank with no sessions.
        /// Editing takes this schedule's sessions from the classroom and reads the name and both
        /// dates from its first session. It then redraws the list, rebuilds the action buttons and
        /// shows the popup at the device size.
        /// </summary>
        public void ShowPopup(Models.ClassroomInfo info, string schedulesName, bool creatingSchedule)
        {
            m_bAnyChangeMade = false;
            m_bEdittingSession = false;

            m_schedulesName = schedulesName;
            m_currentInfo = info;
            m_bAddingSessions = creatingSchedule;
            m_titleLabel.Text = m_bAddingSessions ? "Añadir Horario" : "Editar Horario";

            if (m_bAddingSessions)
            {
                m_sessions = new List<Models.ClassroomSessionInfo>();
                m_nameEntry.Text = "";
                m_startDatePicker.SetValue(null);
                m_endDatePicker.SetValue(null);
            }
            else
            {
                m_sessions = m_currentInfo.sessions.Where(s => s.name == m_schedulesName).ToList();
                // The name comes from the first matching session, which has this schedule's name,
                // or is empty when the schedule has no sessions.
                m_nameEntry.Text = m_sessions.Count > 0 ? m_sessions.First().name : "";
                m_startDatePicker.SetValue(m_sessions.Count > 0 ? m_sessions.First().start_date : null);
                m_endDatePicker.SetValue(m_sessions.Count > 0 ? m_sessions.First().end_date : null);
            }

            SetMandatoryVisible(false);
            m_schedulesFrame.SetMandatoryVisible(false);

            Refresh();

            m_buttonsGrid.Children.Clear();
            m_buttonsGrid.ColumnDefinitions.Clear();

            // When creating there is no Borrar button, but an empty star column is still added so
            // Añadir stays in the second column in both modes.
            int columnNumbers = 0;
            if(!m_bAddingSessions)
            {
                AddPopupButton(columnNumbers++, "ic_borrar_forms.png", "Borrar", DeleteScheduleButton_Clicked);
            }
            else
            {
                columnNumbers++;
                m_buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            AddPopupButton(columnNumbers++, "ic_add_forms.png", "Añadir", AddButton_Clicked);

            IsVisible = true;
            InputTransparent = false;
            // Called directly with the device size so the scroll view, action grid and bottom
            // buttons get positioned now that IsVisible is true.
            OnSizeAllocated(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
        }

        /// <summary>
        /// Adds a star column with an icon in row 0 and a label in row 1, both wired to the same
        /// tap recognizer so a tap on either runs the callback.
        /// </summary>
        private void AddPopupButton(int columnId, string imageSource, string text, EventHandler callback, Color? textColor = null)
        {
            m_buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += callback;

            Image icon = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = imageSource
            };
            m_buttonsGrid.Children.Add(icon, columnId, 0);
            icon.GestureRecognizers.Add(tap);

            AbsoluteLayout absolute = new AbsoluteLayout();

            CustomLabel label = new CustomLabel
            {
                FontSize = 12,
                FontFamily = s_defaultFontFamily,
                TextColor = textColor ?? Color.Black,
                VerticalTextAlignment = TextAlignment.End,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = text,
                ResizeGroup = TextGroup.PopupSubIcons,
                ParentHeightMargin = 0.85
            };
            label.GestureRecognizers.Add(tap);
            absolute.Children.Add(label, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            m_buttonsGrid.Children.Add(absolute, columnId, 1);
        }

        /// <summary>
        /// Closes without saving m_editedInfo. Session edits already made to m_currentInfo stay in
        /// place, so the parent is asked to refresh its classrooms whenever any change was made.
        /// </summary>
        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            if (m_bAnyChangeMade)
                m_parent.CustomCallback("refresh_classrooms", "");
            IsVisible = false;
            InputTransparent = true;
        }
        /// <summary>
        /// Checks the form before saving: the name must not be empty, must not clash with another
        /// schedule in this classroom, and the dates must be both set or both empty. It then builds
        /// m_editedInfo from the classroom with this schedule's sessions renamed and re-dated. If
        /// any future confirmed reservation would no longer match a session, it asks the parent for
        /// confirmation with key "confirm_update_schedule"; otherwise it saves at once.
        /// </summary>
        private void AcceptButton_Clicked(object sender, EventArgs e)
        {
            // Set before validation, so even a rejected attempt makes Cancel request a classroom
            // refresh.
            m_bAnyChangeMade = true;
            if (string.IsNullOrEmpty(m_nameEntry.Text))
            {
                m_parent.ShowErrorPopup("Error", "El campo Nombre no puede estar vacío");
                return;
            }

            // Keeping the same name is allowed. A new name is rejected if any session of this
            // classroom, from any schedule, already uses it.
            if(m_nameEntry.Text != m_schedulesName && m_currentInfo.sessions.Find(s => s.name == m_nameEntry.Text) != null)
            {
                m_parent.ShowErrorPopup("Error", "Ya existe un horario con ese nombre");
                return;
            }

            bool bAdvancedScheduleDate = m_startDatePicker.GetValue() != null || m_endDatePicker.GetValue() != null;
            if (bAdvancedScheduleDate && (m_startDatePicker.GetValue() == null || m_endDatePicker.GetValue() == null))
            {
                m_parent.ShowErrorPopup("Error", "Si se quiere establecer un horario para un periodo es necesario indicar el inicio y el fin.");
                return;
            }
            // Only sessions with the old schedule name get the new name and dates. End dates are
            // stretched to 23:59:59 so sessions on the last day are still inside the range.
            m_editedInfo = new Models.ClassroomInfo(m_currentInfo);
            foreach (Models.ClassroomSessionInfo s in m_editedInfo.sessions.Where(s => s.name == m_schedulesName))
            {
                s.name = m_nameEntry.Text;
                s.start_date = m_startDatePicker.GetValue()?.Date;
                if (m_endDatePicker.GetValue() != null)
                    s.end_date = m_endDatePicker.GetValue().Value.Date + new TimeSpan(23, 59, 59);
                else
                    s.end_date = null;
            }

            bool bAfectedReservations = false;
            // Only reservations dated from now on with CONFIRMED status are checked, and the first
            // one left without a matching session stops the search.
            foreach (Models.AdminReservationInfo info in AppManager.GetInstance.GetAdminReservationList().Where(r => r.date >= DateTime.Now && r.status == (int)Models.ReservationStatus.CONFIRMED))
            {
                List<Models.ClassroomSessionInfo> sessionCandidates = new List<Models.ClassroomSessionInfo>();
                // Candidates are sessions from every schedule of the classroom whose start and end
                // dates both cover the reservation date. Sessions with only one of the two dates
                // set are never candidates.
                foreach (Models.ClassroomSessionInfo schedule in m_editedInfo.sessions)
                {
                    if (schedule.start_date.HasValue && schedule.end_date.HasValue)
                    {
                        if (schedule.start_date <= info.date && schedule.end_date >= info.date)
                        {
                            sessionCandidates.Add(schedule);
                        }
                    }
                }
                // Undated sessions are used only when no dated range covers the reservation. So a
                // covering dated schedule replaces the undated ones for that date, even if it has
                // no session at that hour.
                if (sessionCandidates.Count == 0)
                {
                    foreach (Models.ClassroomSessionInfo schedule in m_editedInfo.sessions)
                    {
                        if (!schedule.start_date.HasValue && !schedule.end_date.HasValue)
                        {
                            sessionCandidates.Add(schedule);
                        }
                    }
                }

                bool bSessionExists = false;
                foreach (var schedule in sessionCandidates)
                {                    
                    // A reservation stays valid only if a candidate falls on its day of the week
                    // and exactly on its time of day. For example, a Monday 10:00 reservation
                    // needs a Monday session at 10:00:00.
                    if (!bSessionExists && schedule.day == Base.GetDayOfWeek(info.date) && schedule.time == info.date.TimeOfDay)
                    {
                        bSessionExists = true;
                        break;
                    }
                }
                if(!bSessionExists)
                {
                    bAfectedReservations = true;
                    break;
                }
            }
            if(bAfectedReservations)
            {
                m_parent.ShowConfirmPopup(
                    "Citas afectadas",
                    "Este cambio cancelará alguna cita futura\n¿Quieres continuar?",
                    "confirm_update_schedule",
                    -1,
                    "No, Volver",
                    "Si, Continuar",
                    AppManager.GetInstance.GetAppConfig().buttonColor);
            }
            else
                UpdateClassroom();
        }

        /// <summary>
        /// Makes the edited session list the classroom's list, asks the parent to store the
        /// classroom under "update_classroom", and hides the popup.
        /// </summary>
        public void UpdateClassroom()
        {
            m_currentInfo.sessions = m_editedInfo.sessions;
            m_parent.CustomCallback("update_classroom", "");
            HidePopup();
        }

        /// <summary>
        /// When visible, this re-adds the scroll view, action grid and bottom buttons with bounds
        /// worked out from the current size. The two bottom buttons are narrower in landscape
        /// (0.275 wide) than in portrait (0.45).
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // m_bRefreshing blocks nested calls while this one is setting layout bounds.
            if (!m_bRefreshing)
            {
                m_bRefreshing = true;
                // The null checks skip calls made before the constructor has built these views;
                // hidden popups also skip the layout step.
                if (IsVisible && m_popupLayout != null && m_backBtn != null)
                {
                    double buttonHeight = GetButtonHeight(width, height);
                    if (width > height)
                    {
                        m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.45, 0.9, 0.65), AbsoluteLayoutFlags.All);
                        // The action grid is only ever placed here, so it appears the first time
                        // the popup is sized while visible.
                        m_popupLayout.Children.Add(m_buttonsGrid, new Rectangle(0.5, GetButtonY(1.25, buttonHeight), 0.9, buttonHeight * 1.2), AbsoluteLayoutFlags.All);

                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, GetButtonY(0, buttonHeight), 0.275, buttonHeight), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(0.925, GetButtonY(0, buttonHeight), 0.275, buttonHeight), AbsoluteLayoutFlags.All);
                    }
                    else
                    {
                        m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.45, 0.9, 0.65), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_buttonsGrid, new Rectangle(0.5, GetButtonY(1.25, buttonHeight), 0.9, buttonHeight * 1.2), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, GetButtonY(0, buttonHeight), 0.45, buttonHeight), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(0.925, GetButtonY(0, buttonHeight), 0.45, buttonHeight), AbsoluteLayoutFlags.All);
                    }
                }
                m_bRefreshing = false;
            }
        }
    }
}
