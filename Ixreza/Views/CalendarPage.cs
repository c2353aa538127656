/*
 * Shows a month grid of reservation counts for the selected classroom and lets the user step
 * between months. On appearing, it builds the header controls once, registers with AppManager for
 * query callbacks, and asks for the user's classrooms. When the classrooms arrive, it selects the
 * first one and starts a background loop. That loop keeps trying to start a "user_get_calendar"
 * request every half second until one is accepted. The calendar result is stored in AppManager,
 * and RefreshCalendar rebuilds the whole grid from AppManager's per-day reservation summaries.
 * Month buttons move m_currentDate: crossing a year boundary starts a new download, while any
 * other move only redraws.
 */
using Ixreza.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Ixreza.Views
{
    public class CalendarPage : MainPage, IWebQueryCallable
    {
        /// <summary>
        /// Month being displayed. The grid uses only its Year and Month, but the full value is
        /// formatted into the "date" field of every calendar request.
        /// </summary>
        protected DateTime m_currentDate = DateTime.Now;
        protected AbsoluteLayout m_monthLayout;
        /// <summary>
        /// Set once the header controls have been added, so later OnAppearing calls do not add
        /// duplicate children to the shared MonthLayout.
        /// </summary>
        protected bool m_elementsLoaded;
        protected FramedButton m_prevMonthBtn;
        protected FramedButton m_nextMonthBtn;
        protected CustomLabel m_periodTitleLabel;
        protected ScrollView m_calendarScrollView;
        /// <summary>
        /// Classrooms from the last successful GET_USER_CLASSROOMS response; only the first entry's
        /// unique_id is ever used.
        /// </summary>
        protected List<ClassroomInfo> m_classrooms;

        /// <summary>
        /// Stop flag for the DownloadCalendarData loop, checked before each pass. It becomes true
        /// when a request is accepted or the page disappears, and is reset to false before a loop
        /// is (re)started.
        /// </summary>
        protected bool m_taskCancelled;
        /// <summary>
        /// Last download loop started; the month buttons check it so they do not start a second
        /// loop while one is still running.
        /// </summary>
        protected Task m_task;

        public CalendarPage(MainPage prevPage) : base(prevPage)
        {
                      
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Create visual objects
            if (!m_elementsLoaded)
            {
                // Header controls are placed with AbsoluteLayoutFlags.All, so every rectangle is
                // proportional: x and y position the child within the free space, so 0 hugs the
                // left edge, 0.5 centres and about 1 hugs the right edge.
                m_monthLayout = PageFactory.GetInstance.GetElement("MonthLayout").m_visualElement as AbsoluteLayout;

                // Prev month button
                m_prevMonthBtn = new FramedButton("ic_flecha_cal_prev.png", "ENE", Color.Transparent, PrevMonthButton_Clicked, Base.TextGroup.PageButton, true);
                // The "ENE"/"MAR" texts passed above are only placeholders; RefreshCalendar
                // overwrites both button labels with the months around m_currentDate.
                m_prevMonthBtn.GetLabel().TextColor = Color.Gray;
                m_prevMonthBtn.GetLabel().HorizontalOptions = LayoutOptions.StartAndExpand;
                m_prevMonthBtn.GetLabel().HorizontalTextAlignment = TextAlignment.Start;
                m_prevMonthBtn.GetFrame().CornerRadius = 20;
                m_prevMonthBtn.GetGrid().ColumnSpacing = 0;
                // Icon and text columns split 1:3 here; the next-month button mirrors this with
                // 3:1 so its icon sits on the outer edge.
                m_prevMonthBtn.GetGrid().ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                m_prevMonthBtn.GetGrid().ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(3, GridUnitType.Star) });
                m_monthLayout.Children.Add(m_prevMonthBtn, new Xamarin.Forms.Rectangle(0.025, 0, 0.2, 0.075), AbsoluteLayoutFlags.All);

                // Month and Year label
                AbsoluteLayout innerLayout = new AbsoluteLayout();
                // Starts empty and is filled with the month and year by RefreshCalendar.
                m_periodTitleLabel = new CustomLabel { FontFamily = Base.s_defaultFontFamily, TextColor = AppManager.GetInstance.GetAppConfig().buttonColor, Text = "", FontSize = 12, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, ResizeGroup = Base.TextGroup.PageButton, CheckSize = true, ParentHeightMargin = 0.95 };
                innerLayout.Children.Add(m_periodTitleLabel, new Xamarin.Forms.Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
                m_monthLayout.Children.Add(innerLayout, new Xamarin.Forms.Rectangle(0.5, 0, 0.5, 0.075), AbsoluteLayoutFlags.All);

                // Next Month button
                m_nextMonthBtn = new FramedButton("ic_flecha_cal_next.png", "MAR", Color.Transparent, NextMonthButton_Clicked, Base.TextGroup.PageButton, false);
                m_nextMonthBtn.GetLabel().TextColor = Color.Gray;
                m_nextMonthBtn.GetLabel().HorizontalOptions = LayoutOptions.EndAndExpand;
                m_nextMonthBtn.GetLabel().HorizontalTextAlignment = TextAlignment.End;
                m_nextMonthBtn.GetFrame().CornerRadius = 20;
                m_nextMonthBtn.GetGrid().ColumnSpacing = 0;
                m_nextMonthBtn.GetGrid().ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(3, GridUnitType.Star) });
                m_nextMonthBtn.GetGrid().ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                m_monthLayout.Children.Add(m_nextMonthBtn, new Xamarin.Forms.Rectangle(0.975, 0, 0.2, 0.075), AbsoluteLayoutFlags.All);

                // Calendar scroll view
                m_calendarScrollView = new ScrollView { Padding = new Thickness(0), Margin = new Thickness(0), BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.StartAndExpand };
                // With proportional placement the 0.8-high scroll view at y 0.4 starts at (1 -
                // 0.8) * 0.4 = 0.08 of the height, just below the 0.075-high header row.
                m_monthLayout.Children.Add(m_calendarScrollView, new Xamarin.Forms.Rectangle(0.5, 0.4, 1, 0.8), AbsoluteLayoutFlags.All);

                m_elementsLoaded = true;
            }

            // Registers this page to receive QueryFinished callbacks; OnDisappearing removes it
            // again.
            AppManager.GetInstance.AddCaller(this);

            // The loading indicator stays up until a calendar response succeeds in QueryFinished.
            SetLoadingVisible(true);

            // If the classroom request is not enqueued, the calendar download starts at once,
            // using whichever classroom AppManager already has selected.
            if (!AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_CLASSROOMS))
            {
                m_taskCancelled = false;
                m_task = Task.Run(() => { return DownloadCalendarData(); });
            }
        }
        
        /// <summary>
        /// AddMonths clamps the day, for example 31 March minus one month gives the last day of
        /// February.
        /// </summary>
        void PrevMonthButton_Clicked(object sender, EventArgs e)
        {
            m_currentDate = m_currentDate.AddMonths(-1);

            // Landing on December means the year just went back by one, so calendar data is
            // fetched again; any other month is redrawn from data already stored.
            if (m_currentDate.Month == 12)
            {
                SetLoadingVisible(true);
                m_taskCancelled = false;
                // If a loop is still running it is kept alive by the reset flag above, and because
                // it rebuilds its body from m_currentDate on each pass, it picks up the new month.
                if (m_task == null || m_task.IsCompleted)
                    m_task = Task.Run(() => { return DownloadCalendarData(); });
            }
            else
            {
                RefreshCalendar();
            }
        }

        void NextMonthButton_Clicked(object sender, EventArgs e)
        {
            m_currentDate = m_currentDate.AddMonths(1);

            // Landing on January means the year moved forward, so the same refetch path as the
            // previous-month button is used.
            if (m_currentDate.Month == 1)
            {
                SetLoadingVisible(true);
                m_taskCancelled = false;
                if (m_task == null || m_task.IsCompleted)
                    m_task = Task.Run(() => { return DownloadCalendarData(); });
            }
            else
            {
                RefreshCalendar();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The download loop stops at its next flag check, at most one 500 ms delay later.
            m_taskCancelled = true;
            AppManager.GetInstance.RemoveCaller(this);
        }

        public override void CustomCallback(string callback, string param)
        {
            // Nothing to do here
        }

        /// <summary>
        /// Session expiry is handled first for any query: it pops to the root page and returns
        /// true. Every other path falls through to return false.
        /// </summary>
        public override bool QueryFinished(string query, int value, string result)
        {
            if (value == (int)ErrorCode.SESSION_EXPIRED)
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                return true;
            }

            if (query == AppManager.GET_USER_CLASSROOMS)
            {
                if (value == (int)ErrorCode.OK)
                {
                    // Only a non-empty list selects a classroom and starts the calendar download;
                    // with zero classrooms the loading indicator stays visible.
                    m_classrooms = JsonConvert.DeserializeObject<List<ClassroomInfo>>(result);

                    if (m_classrooms.Count > 0)
                    {
                        // The selected classroom is read back both when building the request body
                        // and when RefreshCalendar asks for each day's reservations.
                        AppManager.GetInstance.SetSelectedClassroom(m_classrooms[0].unique_id);

                        m_taskCancelled = false;
                        m_task = Task.Run(() => { return DownloadCalendarData(); });
                    }
                }
                else
                {
                    ShowErrorPopup("Error", "Ha ocurrido obteniendo la información de las reservas, por favor inténtalo de nuevo.");
                }
            }
            else if (query == "user_get_calendar")
            {
                if (value == (int)ErrorCode.OK)
                {
                    // Stored in AppManager rather than on the page; RefreshCalendar reads it back
                    // through GetReservationsResume.
                    UserCalendarInfo calendarInfo = JsonConvert.DeserializeObject<UserCalendarInfo>(result);
                    AppManager.GetInstance.SetCalendarInfo(calendarInfo);
                    SetLoadingVisible(false);
                    RefreshCalendar();
                }
                else
                {
                    ShowErrorPopup("Error", "Ha ocurrido obteniendo la información de las reservas, por favor inténtalo de nuevo.");
                }
            }

            return false;
        }

        /// <summary>
        /// Each pass builds the JSON body by string concatenation from the global config, the
        /// selected classroom and m_currentDate. It then offers the body to DataManager. If
        /// StartRequest returns true, the flag ends the loop; otherwise it waits 500 ms and
        /// retries. The response comes back through QueryFinished under "user_get_calendar".
        /// </summary>
        async Task DownloadCalendarData()
        {
            while (!m_taskCancelled)
            {
                string body = "{\"action\":\"user_get_calendar\", \"app\":\""
                                 + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\""
                                 + AppManager.GetInstance.GetGlobalConfig().pass1 + "\",\"class_id\":"
                                 + AppManager.GetInstance.GetSelectedClassroom().ToString() + ",\"date\":\""
                                 + m_currentDate.ToString(Base.s_JSON_DateTimeFormat) + "\"}";

                if (DataManager.GetInstance.StartRequest("user_get_calendar", body, this))
                    m_taskCancelled = true;
                // Wait 0.5 seconds
                if (!m_taskCancelled)
                    await Task.Delay(500);
            }
        }

        /// <summary>
        /// Rebuilds the whole calendar on every call: header texts, day-name row, month grid with
        /// per-day counts, border lines and legend.
        /// </summary>
        protected void RefreshCalendar()
        {
            // Month and year label
            m_periodTitleLabel.Text = Base.s_MonthNames[m_currentDate.Month - 1] + " DE " + m_currentDate.Year.ToString();

            // Buttons names
            m_prevMonthBtn.GetLabel().Text = Base.s_MonthNamesMin[m_currentDate.Month == 1 ? 11 : m_currentDate.Month - 2];
            // Short month names are indexed 0 to 11. The previous month is Month - 2 and the next
            // is Month, wrapping at the ends: in January the previous index is 11, and in December
            // the next index is 0. For example, Month 3 gives indexes 1 and 3.
            m_nextMonthBtn.GetLabel().Text = Base.s_MonthNamesMin[m_currentDate.Month == 12 ? 0 : m_currentDate.Month];

            // Calendar
            StackLayout mainLayout = new StackLayout() { Orientation = StackOrientation.Vertical, Margin = new Thickness(0), Padding = new Thickness(0), Spacing = 0, BackgroundColor = Color.Transparent };
            // Replacing the scroll view's content discards the previous month's grid and its tap
            // handlers.
            m_calendarScrollView.Content = mainLayout;
            Grid calendarLayout = new Grid() { Padding = new Thickness(0, 0), Margin = new Thickness(0, 0), BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand, ColumnSpacing = 0, RowSpacing = 0 };
            mainLayout.Children.Add(calendarLayout);

            // Seven equal square cells fill 90% of the device width, truncated to whole units; for
            // example, a width of 400 gives 360 / 7 = 51.
            int cellSize = (int)(PageFactory.GetInstance.GetDeviceWidth() * 0.9 / 7.0);
            calendarLayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(cellSize) });
            for (int i = 0; i < 7; i++)
                calendarLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(cellSize) });
            // Header row: column i shows Base.DaysOfWeekMin[i].
            for (int i = 0; i < 7; i++)
            {
                AbsoluteLayout dayLayout = new AbsoluteLayout();
                CustomLabel dayName = new CustomLabel()
                {
                    FontSize = 12,
                    TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    BackgroundColor = Color.Transparent,
                    Text = Base.DaysOfWeekMin[i],
                    ParentHeightMargin = 0.5
                };
                dayLayout.Children.Add(dayName, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
                calendarLayout.Children.Add(dayLayout, i, 0);
            }

            // The LightGray background shows through Transparent cells, so days without
            // reservations look gray and days with reservations look white.
            Grid monthLayout = new Grid() { Padding = new Thickness(0, 0), Margin = new Thickness(0, 0), BackgroundColor = Color.LightGray, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center, ColumnSpacing = 0, RowSpacing = 0 };
            mainLayout.Children.Add(monthLayout);
            for (int i = 0; i < 7; i++)
                monthLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(cellSize) });
            // One row per week that the month touches, as counted by WeeksInMonth.
            for (int i = 0; i < WeeksInMonth(m_currentDate); i++)
                monthLayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(cellSize) });

            int row = 0;
            int dayInMonth = 0;
            bool firstNumbers = true;

            DateTime firstDate = new DateTime(m_currentDate.Year, m_currentDate.Month, 1);
            for (dayInMonth = 0; dayInMonth < DateTime.DaysInMonth(m_currentDate.Year, m_currentDate.Month); dayInMonth++)
            {
                DateTime date = firstDate.AddDays(dayInMonth);
                // A new row begins at each Monday after the first day of the month. For a month
                // starting on Wednesday, days 1 to 5 fill row 0 and Monday the 6th opens row 1.
                if (dayInMonth > 0 && date.DayOfWeek == DayOfWeek.Monday)
                    row++;

                // Only the Count of this list is used: it sets the cell colour, the stored
                // SessionsCount and the hours text.
                List<TimeSpan> reservations = AppManager.GetInstance.GetReservationsResume(date, AppManager.GetInstance.GetSelectedClassroom());

                // The date and count are kept on the cell so Schedule_Layout_Tapped can read them
                // from the sender.
                CustomAbsoluteLayout schedule = new CustomAbsoluteLayout()
                {
                    Datetime = date,
                    SessionsCount = reservations.Count,
                    BackgroundColor = reservations.Count > 0 ? Color.White : Color.Transparent
                };

                var tapGestureRecognizer_SheduleLayout = new TapGestureRecognizer();
                tapGestureRecognizer_SheduleLayout.Tapped += Schedule_Layout_Tapped;
                schedule.GestureRecognizers.Add(tapGestureRecognizer_SheduleLayout);

                // Day numbers are zero-padded and wrapped in spaces, so day 5 shows as " 05 ".
                Label dayNumberLabel = new Label()
                {
                    Text = " " + (dayInMonth + 1).ToString("00") + " ",
                    FontFamily = Base.s_defaultFontFamily,
                    FontSize = 12,
                    TextColor = Color.White,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    BackgroundColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                    FontAttributes = FontAttributes.Bold
                };
                schedule.Children.Add(dayNumberLabel, new Rectangle(0.15, 0, 0.85, 0.33), AbsoluteLayoutFlags.All);

                if (reservations.Count > 0)
                {
                    AbsoluteLayout glassLayout = null;
                    // Only the first day with reservations gets a wrapper layout and CheckSize =
                    // true; every later hours label goes straight into its cell with CheckSize =
                    // false. All of them share the Calendar resize group.
                    if (firstNumbers)
                    {
                        glassLayout = new AbsoluteLayout();
                    }

                    CustomLabel hoursLabel = new CustomLabel
                    {
                        Text = "",
                        FontFamily = Base.s_defaultFontFamily,
                        FontSize = 12,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.Gray,
                        ResizeGroup = Base.TextGroup.Calendar,
                        CheckSize = firstNumbers,
                        ParentHeightMargin = 0.95,
                        ParentWidthMargin = 0.95
                    };
                    firstNumbers = false;

                    // Both branches produce the count followed by " H", for example "3 H" for
                    // three reservations.
                    if (reservations.Count == 1)
                    {
                        hoursLabel.Text = reservations.Count.ToString() + " H";
                    }
                    else
                    {
                        hoursLabel.Text = reservations.Count.ToString() + " H";
                    }

                    if (glassLayout != null)
                    {
                        glassLayout.Children.Add(hoursLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
                        // Placed at y 0.8 with height 0.5, the label area begins at (1 - 0.5) *
                        // 0.8 = 0.4 of the cell, below the day number that uses the top 0.33.
                        schedule.Children.Add(glassLayout, new Rectangle(0.5, 0.8, 1, 0.5), AbsoluteLayoutFlags.All);
                    }
                    else
                    {
                        schedule.Children.Add(hoursLabel, new Rectangle(0.5, 0.8, 1, 0.5), AbsoluteLayoutFlags.All);
                    }
                }

                // The column comes from Base.GetDayOfWeek(date) and the row from the Monday
                // counter above.
                monthLayout.Children.Add(schedule, Base.GetDayOfWeek(date), row);
            }

            // Grid lines are one-unit BoxViews spanning every row. Column 0 gets an extra left
            // line, and each column gets a right line, so n columns produce n + 1 vertical lines.
            for (int i = 0; i < 7; i++)
            {
                if (i == 0)
                {
                    BoxView leftBox = new BoxView() { Color = AppManager.GetInstance.GetAppConfig().buttonColor, WidthRequest = 1, HorizontalOptions = LayoutOptions.Start };
                    monthLayout.Children.Add(leftBox, i, i + 1, 0, WeeksInMonth(m_currentDate));
                }
                BoxView rightBox = new BoxView() { Color = AppManager.GetInstance.GetAppConfig().buttonColor, WidthRequest = 1, HorizontalOptions = LayoutOptions.End };
                monthLayout.Children.Add(rightBox, i, i + 1, 0, WeeksInMonth(m_currentDate));
            }
            // Horizontal lines mirror the vertical ones: a top line on row 0 and a bottom line on
            // each row, spanning all seven columns.
            for (int i = 0; i < WeeksInMonth(m_currentDate); i++)
            {
                if (i == 0)
                {
                    BoxView topBox = new BoxView() { Color = AppManager.GetInstance.GetAppConfig().buttonColor, HeightRequest = 1, VerticalOptions = LayoutOptions.Start };
                    monthLayout.Children.Add(topBox, 0, 7, i, i + 1);
                }
                BoxView bottomBox = new BoxView() { Color = AppManager.GetInstance.GetAppConfig().buttonColor, HeightRequest = 1, VerticalOptions = LayoutOptions.End };
                monthLayout.Children.Add(bottomBox, 0, 7, i, i + 1);
            }

            // Hours available label
            AbsoluteLayout availableLayout = new AbsoluteLayout {  HorizontalOptions = LayoutOptions.CenterAndExpand, Margin = new Thickness(0, 5, 0, 0), WidthRequest = (int)(PageFactory.GetInstance.GetDeviceWidth() * 0.9) };
            // Legend explaining the "H" suffix used in the day cells.
            CustomLabel availableLabel = new CustomLabel() { FontFamily = Base.s_defaultFontFamily, TextColor = Color.Gray, Text = "H: Horas disponibles", FontSize = 12, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Start, ResizeGroup = Base.TextGroup.PageButton, CheckSize = false };
            availableLayout.Children.Add(availableLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            mainLayout.Children.Add(availableLayout);
        }

        /// <summary>
        /// Counts the Mondays in the month, plus one extra week when the month does not start on a
        /// Monday. A 31-day month starting on Wednesday has Mondays on the 6th, 13th, 20th and
        /// 27th, so it gives 4 + 1 = 5 weeks. This matches the row counter in RefreshCalendar,
        /// whose last row index equals the number of Mondays after day 1.
        /// </summary>
        protected int WeeksInMonth(DateTime thisMonth)
        {
            int weeks = 0;
            int monthNumber = thisMonth.Month;
            int yearNumber = thisMonth.Year;

            int daysInMonth = DateTime.DaysInMonth(yearNumber, monthNumber);
            DateTime firstOfMonth = new DateTime(yearNumber, monthNumber, 1);
            for (int day = 0; day < daysInMonth; day++)
            {
                if (firstOfMonth.AddDays(day).DayOfWeek == DayOfWeek.Monday)
                    weeks++;
            }
            if (firstOfMonth.DayOfWeek != DayOfWeek.Monday)
                weeks++;
            return weeks;
        }

        void Schedule_Layout_Tapped(object sender, EventArgs e)
        {
            CustomAbsoluteLayout schedule = sender as CustomAbsoluteLayout;

            // Only days with at least one reservation react: the tapped date is stored in
            // AppManager before AskReservationPage is pushed.
            if (schedule.SessionsCount > 0)
            {
                AppManager.GetInstance.SetReservationDate(schedule.Datetime);
                PageFactory.GetInstance.TapManagement(this, "Navigate:CustomPush:AskReservationPage");
            }
        }
    }
}
