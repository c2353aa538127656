/*
 * Builds and drives an administrator calendar for one classroom, showing either a month grid of
 * day summaries or a week grid of session slots built from the shared reservation and session data
 * held by AppManager. The constructor lays out the fixed header, the period navigation buttons and
 * an empty scroll view, then stacks three popups on top. Drawing is gated by m_bRefreshEnabled,
 * which only becomes true once OnAppearing finds nothing to load or QueryFinished sees the last
 * queued request complete. Day and slot taps open either the reservation list or the edit popup.
 * Option and custom callbacks from those popups come back through OptionsCallback and
 * CustomCallback, which start create and update requests whose results return through
 * QueryFinished and trigger a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Newtonsoft.Json;

using Ixreza.Models;
using Ixreza.Popups;

namespace Ixreza.Views
{
    /// <summary>
    /// Registered with AppManager as a caller while visible, so request completions are delivered
    /// to QueryFinished only between OnAppearing and OnDisappearing.
    /// </summary>
    public class AdminCalendarPage : MainPage, IWebQueryCallable
    {
        /// <summary>
        /// Period navigation buttons; in monthly mode RefreshCalendarView rewrites their labels
        /// with the neighbouring month abbreviations, and in weekly mode their labels are left as
        /// they were.
        /// </summary>
        protected FramedButton      m_prevMonthBtn;
        protected FramedButton      m_nextMonthBtn;
        /// <summary>
        /// Selects which branch RefreshCalendarView draws and how tapped cells are interpreted; it
        /// is flipped only by the ToggleViewMode callback.
        /// </summary>
        protected EViewMode         m_iViewMode;

        /// <summary>
        /// Id of the classroom whose data is shown, or -1 when none has been chosen; while it is
        /// -1, taps on calendar cells are ignored.
        /// </summary>
        protected int               m_iSelectedClassroom = -1;
        /// <summary>
        /// Cached info for m_iSelectedClassroom, re-fetched by UpdateCurrentClassroomInfo before
        /// each data-driven redraw; while it is null, the month view shows no counts and the week
        /// view draws no hour rows.
        /// </summary>
        protected ClassroomInfo     m_currentClassroomInfo;
        /// <summary>
        /// Anchor date of the visible period: the month containing it, or the Monday-based week
        /// containing it. Prev and next move it by one month or seven days.
        /// </summary>
        protected System.DateTime   m_currentDate = System.DateTime.Now;
        protected CustomLabel       m_periodTitleLabel;

        /// <summary>
        /// Date, or date plus slot time in weekly mode, of the last tapped cell; the reservation
        /// list filter and the add_reservation option both read it.
        /// </summary>
        protected System.DateTime   m_selectedDate = System.DateTime.Now;
        /// <summary>
        /// User picked in the user selection popup, passed back to the edit popup as the current
        /// user.
        /// </summary>
        protected int               m_iSelectedUserId = -1;
        /// <summary>
        /// Stays false until the data needed for drawing has loaded, so the constructor's early
        /// refresh call and any navigation before then leave the scroll view empty.
        /// </summary>
        protected bool              m_bRefreshEnabled = false;

        /// <summary>
        /// Its Content is replaced by a fresh stack layout on every redraw rather than being
        /// updated in place.
        /// </summary>
        protected ScrollView        m_calendarScrollView;
        /// <summary>
        /// Popups are created once in the constructor and reused; their visibility decides what the
        /// back button and Go_Back close first.
        /// </summary>
        protected ReservationListPopup      m_reservationListPopup;
        protected EditReservationPopup   m_reservationInfoPopup;
        protected SelectUserPopup           m_selectUserPopup;
        
        /// <summary>
        /// Positions are proportional AbsoluteLayout rectangles (x, y, width, height as fractions
        /// of the page), so the layout scales with the device. Children are added in drawing order,
        /// which is why the popups come last and sit above the calendar.
        /// </summary>
        public AdminCalendarPage(MainPage prevPage) : base(prevPage)
        {
            // 0-) FONDO
            Image img = new Image
            {
                Aspect = Aspect.Fill,
                Source = Base.GetPath("fondo_ancho.png")
            };
            // Full-page background image added first so every later child draws on top of it.
            m_mainLayout.Children.Add(img, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);

            // 1-) PANEL FONDO
            Frame panelFondo = new Frame
            {
                BackgroundColor = new Color(0.957, 0.957, 0.957),
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                CornerRadius = 20
            };
            // A y of -0.075 pushes the rounded panel partly above the top edge, so only its lower
            // rounded corners stay visible behind the header.
            m_mainLayout.Children.Add(panelFondo, new Rectangle(0.5, -0.075, 1.0, 0.2), AbsoluteLayoutFlags.All);

            // 2-) PANEL CABECERA
            AbsoluteLayout cabeceraAbsLayout = new AbsoluteLayout
            {
                BackgroundColor = Color.Transparent
            };
            m_mainLayout.Children.Add(cabeceraAbsLayout, new Rectangle(0.5, 0.0, 1.0, 0.1), AbsoluteLayoutFlags.All);

            // boton flecha
            Image flechaImage = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("ic_flecha.png"),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // A y of 1.1 places the arrow at the bottom of the header strip.
            cabeceraAbsLayout.Children.Add(flechaImage, new Rectangle(0.1, 1.1, 0.3, 0.3), AbsoluteLayoutFlags.All);

            // One recognizer is shared by the arrow and the title so that tapping either one pops
            // this page.
            TapGestureRecognizer flechaRecognizer = new TapGestureRecognizer();
            flechaRecognizer.Tapped += (s, ex) =>
            {
                PageFactory.GetInstance.TapManagement(this, @"Navigate:Pop:-1");
            };
            flechaImage.GestureRecognizers.Add(flechaRecognizer);

            // titulo
            AbsoluteLayout titulo = new AbsoluteLayout
            {};
            CustomLabel titleLabel = new CustomLabel()
            {
                FontSize = 12,
                FontFamily = Base.s_defaultFontFamily,
                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Text = "Calendario",
                ResizeGroup = Base.TextGroup.PopupTitle,
                ParentHeightMargin = 1.0,
                ParentWidthMargin = 1.0,
                CheckSize = true
            };
            titulo.Children.Add(titleLabel, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);
            cabeceraAbsLayout.Children.Add(titulo, new Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);

            // Makes the whole title area a second tap target for the same back navigation.
            titulo.GestureRecognizers.Add(flechaRecognizer);

            // MONTH PICKER

            // left
            m_prevMonthBtn = new FramedButton(@"ic_flecha_cal_prev.png", "ENE", Color.Transparent, PrevPeriodButton_Clicked, Base.TextGroup.AdminPageButton, true);
            // The initial label text is only a placeholder; the first monthly redraw replaces it
            // with the abbreviation of the month before m_currentDate.
            m_prevMonthBtn.GetLabel().TextColor = Color.Gray;
            m_prevMonthBtn.GetLabel().HorizontalOptions = LayoutOptions.StartAndExpand;
            m_prevMonthBtn.GetLabel().HorizontalTextAlignment = TextAlignment.Start;
            m_prevMonthBtn.GetFrame().CornerRadius = 20;
            m_prevMonthBtn.GetGrid().ColumnSpacing = 0;
            // Column weights 1:3 here are mirrored to 3:1 on the next button, so the two buttons
            // have opposite layouts.
            m_prevMonthBtn.GetGrid().ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            m_prevMonthBtn.GetGrid().ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            m_mainLayout.Children.Add(m_prevMonthBtn, new Rectangle(0.05, 0.175, 0.15, 0.05), AbsoluteLayoutFlags.All);

            // center
            AbsoluteLayout periodSelectLayout = new AbsoluteLayout();
            
            // Title text starts empty and is set by RefreshCalendarView to the month and year, or
            // to the week and month.
            m_periodTitleLabel = new CustomLabel
            {
                FontFamily = Base.s_defaultFontFamily,
                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                Text = "",
                FontSize = 12,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                ResizeGroup = Base.TextGroup.AdminPageButton,
                CheckSize = true,
                ParentHeightMargin = 0.95
            };

            periodSelectLayout.Children.Add(m_periodTitleLabel, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);
            // The title sits between the two buttons, centred at x 0.5 with half the page width.
            m_mainLayout.Children.Add(periodSelectLayout, new Rectangle(0.5, 0.175, 0.5, 0.05), AbsoluteLayoutFlags.All);

            // right
            m_nextMonthBtn = new FramedButton(@"ic_flecha_cal_next.png", "MAR", Color.Transparent, NextPeriodButton_Clicked, Base.TextGroup.AdminPageButton, false);
            m_nextMonthBtn.GetLabel().TextColor = Color.Gray;
            m_nextMonthBtn.GetLabel().HorizontalOptions = LayoutOptions.EndAndExpand;
            m_nextMonthBtn.GetLabel().HorizontalTextAlignment = TextAlignment.End;
            m_nextMonthBtn.GetFrame().CornerRadius = 20;
            m_nextMonthBtn.GetGrid().ColumnSpacing = 0;
            // Mirror of the previous button's 1:3 column split.
            m_nextMonthBtn.GetGrid().ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            m_nextMonthBtn.GetGrid().ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            m_mainLayout.Children.Add(m_nextMonthBtn, new Rectangle(0.95, 0.175, 0.15, 0.05), AbsoluteLayoutFlags.All);

            // Preselects the classroom only when the company setting restricts management to one
            // classroom and exactly one exists; in every other case the page starts with no
            // classroom (-1) and shows empty grids.
            if(AppManager.GetInstance.CheckCompanySettings(CompanySettings.CLASSROOMS_MANAGE_ONLY_ONE) && AppManager.GetInstance.GetClassroomsList().Count() == 1)
            {
                m_iSelectedClassroom = AppManager.GetInstance.GetClassroomsList()[0].unique_id;
                m_currentClassroomInfo = AppManager.GetInstance.GetClassroomInfo(m_iSelectedClassroom);
            }

            // Scrolls both ways because week grids with many hour rows, or wide month grids, can
            // exceed the visible area.
            m_calendarScrollView = new ScrollView
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                BackgroundColor = Color.Transparent,
                Orientation = ScrollOrientation.Both,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            // The calendar area covers the middle 70 % of the page height, centred at y 0.4 below
            // the navigation row.
            m_mainLayout.Children.Add(m_calendarScrollView, new Rectangle(0.5, 0.4, 1.0, 0.7), AbsoluteLayoutFlags.All);
            
            // month filling
            RefreshCalendarView();

            // popup
            m_reservationListPopup = new ReservationListPopup(this);
            // Full-page overlay above the calendar; it is shown with a date, classroom and
            // filtered reservations by ShowReservationsListPopup.
            m_mainLayout.Children.Add(m_reservationListPopup, new Rectangle(0.0, 0.0, 1.0, 1.0), AbsoluteLayoutFlags.All);
            
            m_reservationInfoPopup = new EditReservationPopup(this);
            // Used both to create reservations from empty cells and to edit existing ones; its
            // fixed classroom, date and time flags are set before every ShowPopup call.
            m_mainLayout.Children.Add(m_reservationInfoPopup, new Rectangle(0.0, 0.0, 1.0, 1.0), AbsoluteLayoutFlags.All);

            m_selectUserPopup = new SelectUserPopup(this);
            // Opened through the select_user option to pick the user attached to a reservation
            // being edited.
            m_mainLayout.Children.Add(m_selectUserPopup, new Rectangle(0.0, 0.0, 1.0, 1.0), AbsoluteLayoutFlags.All);

            // Called only after the popups exist, at the end of construction.
            OnLoadFinished();
        }
        /// <summary>
        /// Moves back one period, then redraws; nothing is drawn until m_bRefreshEnabled is true.
        /// Both views share m_currentDate, so switching mode keeps the same anchor date.
        /// </summary>
        private void PrevPeriodButton_Clicked(object sender, EventArgs e)
        {
            switch(m_iViewMode)
            {
                case EViewMode.Monthly_View:
                    {
                        m_prevMonthBtn.GetLabel().CheckSize = false;
                        m_nextMonthBtn.GetLabel().CheckSize = false;
                        // AddMonths clamps the day to the target month's length, so 31 March minus
                        // one month is 28 or 29 February; only the month and year matter for the
                        // month grid.
                        m_currentDate = m_currentDate.AddMonths(-1);
                        break;
                    }
                case EViewMode.Weekly_view:
                    {
                        // Seven days back lands in the previous week, whatever weekday
                        // m_currentDate is on, because the week view walks back to Monday from the
                        // anchor.
                        m_currentDate = m_currentDate.AddDays(-7.0);
                        break;
                    }
            }

            RefreshCalendarView();
        }
        /// <summary>
        /// Forward counterpart of PrevPeriodButton_Clicked, with the same month clamping and
        /// seven-day step.
        /// </summary>
        private void NextPeriodButton_Clicked(object sender, EventArgs e)
        {
            switch (m_iViewMode)
            {
                case EViewMode.Monthly_View:
                    {
                        m_prevMonthBtn.GetLabel().CheckSize = false;
                        m_nextMonthBtn.GetLabel().CheckSize = false;
                        m_currentDate = m_currentDate.AddMonths(1);
                        break;
                    }
                case EViewMode.Weekly_view:
                    {
                        m_currentDate = m_currentDate.AddDays(7.0);
                        break;
                    }
            }

            RefreshCalendarView();
        }
        
        /// <summary>
        /// Re-reads the info for the selected id so that redraws after a reload use the fresh
        /// sessions and capacity rather than the copy taken at construction.
        /// </summary>
        private void UpdateCurrentClassroomInfo()
        {
            m_currentClassroomInfo = AppManager.GetInstance.GetClassroomInfo(m_iSelectedClassroom);
        }
        /// <summary>
        /// Rebuilds the whole calendar from scratch on each call: a new stack layout replaces the
        /// scroll view's content and every cell, label and grid line is recreated. It reads
        /// reservations and sessions from AppManager at call time, so it must run after the
        /// reservation and classroom requests have completed to show current data.
        /// </summary>
        private void RefreshCalendarView()
        {
            if(m_bRefreshEnabled)
            {
                // Monthly view
                if (m_iViewMode == EViewMode.Monthly_View)
                {
                    // Month arrays are indexed Month - 1, so month 3 uses index 2 for the title.
                    m_periodTitleLabel.Text = Base.s_MonthNames[m_currentDate.Month - 1] + @", " + m_currentDate.Year;
                    // The previous-month label wraps for January: Month 1 uses index 11. For March
                    // (3) it uses index 1.
                    m_prevMonthBtn.GetLabel().Text = Base.s_MonthNamesMin[(m_currentDate.Month > 1) ? m_currentDate.Month - 2 : 11];
                    // The next-month label uses index Month, which is the following month, and
                    // wraps December (12) to index 0.
                    m_nextMonthBtn.GetLabel().Text = Base.s_MonthNamesMin[(m_currentDate.Month < 12) ? m_currentDate.Month : 0];

                    StackLayout scheduleStackLayout = new StackLayout()
                    {
                        Orientation = StackOrientation.Vertical,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                        Spacing = 0,
                        BackgroundColor = Color.Transparent
                    };
                    // Assigning the new content right away drops the previous grid; the children
                    // added below appear as they are built.
                    m_calendarScrollView.Content = scheduleStackLayout;

                    // day names stack
                    Grid daysOfWeekGrid = new Grid
                    {
                        Padding = new Thickness(0, 0),
                        Margin = new Thickness(0, 0),
                        BackgroundColor = Color.Transparent,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        ColumnSpacing = 0,
                        RowSpacing = 0
                    };
                    scheduleStackLayout.Children.Add(daysOfWeekGrid);

                    // Square cell side derived from 90 % of the device width over seven columns;
                    // for a width of 360 it is 324 / 7 = 46.28, truncated to 46.
                    int iBoxWidth = (int)((PageFactory.GetInstance.GetDeviceWidth(false) * 0.9) / 7.0);
                    daysOfWeekGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(iBoxWidth, GridUnitType.Absolute) });
                    for (int i = 0; i < 7; i++)
                    {
                        daysOfWeekGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iBoxWidth, GridUnitType.Absolute) });

                        AbsoluteLayout auxLayout = new AbsoluteLayout();
                        CustomLabel labelDay = new CustomLabel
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
                        auxLayout.Children.Add(labelDay, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);

                        // The weekday header row uses the same square cells, so its columns line
                        // up with the month grid below.
                        daysOfWeekGrid.Children.Add(auxLayout, i, 0);
                    }

                    // month calendar grid
                    Grid monthDaysGrid = new Grid
                    {
                        Padding = new Thickness(0, 0),
                        Margin = new Thickness(0, 0),
                        BackgroundColor = Color.LightGray,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center,
                        ColumnSpacing = 0,
                        RowSpacing = 0
                    };
                    // The light grey background shows through every day cell left transparent,
                    // which marks days that have nothing to show.
                    scheduleStackLayout.Children.Add(monthDaysGrid);
                    
                    for (int i = 0; i < 7; i++)
                    {
                        monthDaysGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iBoxWidth, GridUnitType.Absolute) });
                    }
                    // The row count must match how the loop below advances iRow, and WeeksInMonth
                    // counts rows the same way: one per Monday plus one for a partial first week.
                    for (int k = 0; k < WeeksInMonth(m_currentDate); k++)
                    {
                        monthDaysGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(iBoxWidth, GridUnitType.Absolute) });
                    }

                    // iRow starts at 0 and moves down one row on each Monday after the first day,
                    // so the rows hold Monday-started weeks and a month beginning on Sunday has a
                    // one-day first row.
                    int iRow = 0;
                    int iDay = 0;
                    bool bFirst = true;
                    // Each day is built from the first of the month rather than from
                    // m_currentDate, so the day of the anchor date has no effect on the grid.
                    System.DateTime firstDayOfMonth = new System.DateTime(m_currentDate.Year, m_currentDate.Month, 1);
                    for (iDay = 0; iDay < System.DateTime.DaysInMonth(m_currentDate.Year, m_currentDate.Month); iDay++)
                    {
                        System.DateTime checkDay = firstDayOfMonth.AddDays(iDay);
                        if(iDay > 0 && checkDay.DayOfWeek == DayOfWeek.Monday)
                        {
                            iRow += 1;
                        }

                        // The cell stores its date at midnight and the current mode so
                        // Schedule_Layout_Tapped can tell a whole-day tap from a slot tap.
                        CustomAbsoluteLayout dayLayout = new CustomAbsoluteLayout() { Datetime = checkDay, Mode = (int)m_iViewMode, BackgroundColor = Color.Transparent };
                        TapGestureRecognizer tap = new TapGestureRecognizer();
                        tap.Tapped += Schedule_Layout_Tapped;
                        dayLayout.GestureRecognizers.Add(tap);

                        // Two-digit day number padded with spaces, for example " 07 ", drawn as a
                        // coloured tag at the top of the cell.
                        Label dayLabel = new Label
                        {
                            Text = @" " + (iDay + 1).ToString("00") + @" ",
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
                        dayLayout.Children.Add(dayLabel, new Rectangle(0.15, 0.0, 0.85, 0.33), AbsoluteLayoutFlags.All);

                        int iReservations = 0;
                        int iPending = 0;
                        int iFreeSpaces = 0;
                        // Fills the three counters for this day; all three stay 0 when no
                        // classroom info is loaded.
                        GetReservationsResume(checkDay, out iReservations, out iPending, out iFreeSpaces);
                        // Cells with no reservations, pending items or free spaces keep a
                        // transparent background and show only the day number.
                        if (iReservations > 0 || iPending > 0 || iFreeSpaces > 0)
                        {
                            // Today and future days get white, past days light grey; the
                            // comparison uses today's date at midnight, so today counts as
                            // current.
                            dayLayout.BackgroundColor = (checkDay >= System.DateTime.Now.Date) ? Color.White : Color.LightGray;

                            // Proportional vertical positions of up to three text lines, from the
                            // bottom of the cell upwards.
                            List<double> lines = new List<double> { 0.9, 0.65, 0.4 };
                            int iLineCount = 0;

                            // The free spaces line is drawn only when the company setting enables
                            // it and at least one space is free.
                            if(AppManager.GetInstance.CheckCompanySettings(CompanySettings.CALENDAR_SHOW_MONTHLY_EMPTY) && iFreeSpaces > 0)
                            {
                                AbsoluteLayout freeLayout = null;
                                // Only the first free or reservation label in the whole month gets
                                // its own wrapping layout and CheckSize = true; bFirst is cleared
                                // right after, so every later label is added directly with
                                // CheckSize false.
                                if (bFirst)
                                {
                                    freeLayout = new AbsoluteLayout();
                                }

                                CustomLabel freeLabel = new CustomLabel
                                {
                                    FontFamily = Base.s_defaultFontFamily,
                                    FontSize = 12,
                                    VerticalTextAlignment = TextAlignment.Start,
                                    HorizontalTextAlignment = TextAlignment.Center,
                                    HorizontalOptions = LayoutOptions.Start,
                                    VerticalOptions = LayoutOptions.Center,
                                    TextColor = (iFreeSpaces == 0) ? AppManager.GetInstance.GetAppConfig().cancelColor : AppManager.GetInstance.GetAppConfig().buttonColor,
                                    ResizeGroup = Base.TextGroup.AdminCalendar,
                                    CheckSize = bFirst,
                                    ParentHeightMargin = 1.0,
                                    ParentWidthMargin = 1.0
                                };
                                // Clearing bFirst here means that, in a month where free labels
                                // are shown, the reservations labels never get the wrapper.
                                bFirst = false;

                                if (iFreeSpaces == 0)
                                {
                                    freeLabel.Text = @" COMPLETO";
                                    freeLabel.TextColor = AppManager.GetInstance.GetAppConfig().cancelColor;
                                }
                                else if (iFreeSpaces == 1)
                                {
                                    // Singular wording for exactly one free space, for example "
                                    // 01 LIBRE"; larger counts use the plural with two-digit
                                    // padding.
                                    freeLabel.Text = @" " + iFreeSpaces.ToString("00") + @" LIBRE";
                                }
                                else
                                {
                                    freeLabel.Text = @" " + iFreeSpaces.ToString("00") + @" LIBRES";
                                }
                                
                                if (freeLayout != null)
                                {
                                    freeLayout.Children.Add(freeLabel, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);
                                    dayLayout.Children.Add(freeLayout, new Rectangle(0.5, lines[0], 0.975, 0.5), AbsoluteLayoutFlags.All);
                                }
                                else
                                {
                                    dayLayout.Children.Add(freeLabel, new Rectangle(0.5, lines[0], 0.975, 0.5), AbsoluteLayoutFlags.All);
                                }
                                // Records that the bottom line is used, so a pending label would
                                // move up to the second position.
                                iLineCount = 1;
                            }

                            // Reservation count is shown only when the setting is on and the day
                            // has confirmed or survey-stage reservations.
                            if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.CALENDAR_SHOW_MONTHLY_RESERVATIONS) && iReservations > 0)
                            {
                                AbsoluteLayout reservationsLayout = null;
                                if (bFirst)
                                {
                                    reservationsLayout = new AbsoluteLayout();
                                }

                                CustomLabel reservLabel = new CustomLabel
                                {
                                    Text = iReservations.ToString("00") + @" Reservas",
                                    FontFamily = Base.s_defaultFontFamily,
                                    FontSize = 12,
                                    VerticalTextAlignment = TextAlignment.Center,
                                    HorizontalTextAlignment = TextAlignment.Start,
                                    HorizontalOptions = LayoutOptions.Start,
                                    VerticalOptions = LayoutOptions.Center,
                                    TextColor = AppManager.GetInstance.GetAppConfig().cancelColor,
                                    ResizeGroup = Base.TextGroup.AdminCalendar,
                                    CheckSize = bFirst,
                                    ParentHeightMargin = 0.95,
                                    ParentWidthMargin = 0.95
                                };
                                bFirst = false;

                                if (reservationsLayout != null)
                                {
                                    reservationsLayout.Children.Add(reservLabel, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);
                                    // The wrapped variant is half the cell high; the direct label
                                    // below is a quarter high and slightly narrower.
                                    dayLayout.Children.Add(reservationsLayout, new Rectangle(0.5, lines[1], 1.0, 0.5), AbsoluteLayoutFlags.All);
                                }
                                else
                                {
                                    dayLayout.Children.Add(reservLabel, new Rectangle(0.5, lines[1], 0.95, 0.25), AbsoluteLayoutFlags.All);
                                }
                                // Set to 2 even when the free line was not drawn, so the pending
                                // label always takes the top position (0.4) when a reservations
                                // line exists.
                                iLineCount = 2;
                            }

                            // Pending label is added whenever the setting is on, but it is hidden
                            // when the count is 0, so it keeps its slot without showing "00".
                            if(AppManager.GetInstance.CheckCompanySettings(CompanySettings.CALENDAR_SHOW_MONTHLY_PENDING))
                            {
                                Label pendingLabel = new Label
                                {
                                    Text = iPending.ToString("00") + @" PENDIENTES",
                                    FontFamily = Base.s_defaultFontFamily,
                                    TextColor = Color.Gray,
                                    FontSize = 12,
                                    VerticalTextAlignment = TextAlignment.Center,
                                    HorizontalTextAlignment = TextAlignment.Start,
                                    HorizontalOptions = LayoutOptions.Start,
                                    VerticalOptions = LayoutOptions.Center,
                                    IsVisible = (iPending > 0)
                                };
                                if (iPending == 1)
                                {
                                    pendingLabel.Text = iPending.ToString("00") + @" PENDIENTE";
                                }
                                // Takes the next free line and advances the index: 0.9 with no
                                // other lines, 0.65 after the free line only, 0.4 after the
                                // reservations line.
                                dayLayout.Children.Add(pendingLabel, new Rectangle(0.5, lines[iLineCount++], 0.85, 0.25), AbsoluteLayoutFlags.All);
                            }
                        }
                        // Column comes from Base.GetDayOfWeek and the row from the Monday-based
                        // row counter computed above.
                        monthDaysGrid.Children.Add(dayLayout, Base.GetDayOfWeek(checkDay), iRow);
                    }
                    
                    //  grid
                    for (int i = 0; i < 7; i++)
                    {
                        // Draws one-pixel column borders spanning every row: a left edge for
                        // column 0 and a right edge for each column, giving eight vertical lines
                        // in all.
                        if(i == 0)
                        {
                            BoxView firstLine = new BoxView
                            {
                                Color = AppManager.GetInstance.GetAppConfig().buttonColor,
                                WidthRequest = 1,
                                HorizontalOptions = LayoutOptions.Start
                            };
                            monthDaysGrid.Children.Add(firstLine, i, i + 1, 0, WeeksInMonth(m_currentDate));
                        }

                        BoxView line1 = new BoxView
                        {
                            Color = AppManager.GetInstance.GetAppConfig().buttonColor,
                            WidthRequest = 1,
                            HorizontalOptions = LayoutOptions.End
                        };
                        monthDaysGrid.Children.Add(line1, i, i + 1, 0, WeeksInMonth(m_currentDate));
                    }
                    // Horizontal borders work the same way: a top edge for the first row and a
                    // bottom edge for each week row.
                    for (int i = 0; i < WeeksInMonth(m_currentDate); i++)
                    {
                        if (i == 0)
                        {
                            BoxView firstLine = new BoxView
                            {
                                Color = AppManager.GetInstance.GetAppConfig().buttonColor,
                                HeightRequest = 1,
                                VerticalOptions = LayoutOptions.Start
                            };
                            monthDaysGrid.Children.Add(firstLine, 0, 7, i, i + 1);
                        }

                        BoxView line1 = new BoxView
                        {
                            Color = AppManager.GetInstance.GetAppConfig().buttonColor,
                            HeightRequest = 1,
                            VerticalOptions = LayoutOptions.End
                        };
                        monthDaysGrid.Children.Add(line1, 0, 7, i, i + 1);
                    }
                }
                // Weekly view
                else
                {
                    // Week title combines Base.GetWeekOfMonth with the month and year of the
                    // anchor date; if the week crosses a month boundary, the month shown is the
                    // anchor's.
                    m_periodTitleLabel.Text = @"Semana " + Base.GetWeekOfMonth(m_currentDate) + @" de " + Base.s_MonthNames[m_currentDate.Month - 1] + @", " + m_currentDate.Year;

                    StackLayout scheduleStackLayout = new StackLayout()
                    {
                        Orientation = StackOrientation.Vertical,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                        Spacing = 0,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 0.95
                    };
                    m_calendarScrollView.Content = scheduleStackLayout;

                    // Eight equal columns, one for the hour labels and seven for the days, from 95
                    // % of the device width; a width of 360 gives 342 / 8 = 42.75, truncated to
                    // 42.
                    int iBoxHeaderWidth = (int)((PageFactory.GetInstance.GetDeviceWidth(false) * 0.95) / 8.0);

                    //  header grid
                    Grid daysOfWeekGrid = new Grid
                    {
                        Padding = new Thickness(0, 0),
                        Margin = new Thickness(0, 0),
                        BackgroundColor = Color.Transparent,
                        VerticalOptions = LayoutOptions.Center,
                        ColumnSpacing = 0,
                        RowSpacing = 0
                    };
                    scheduleStackLayout.Children.Add(daysOfWeekGrid);

                    // The first header column is left empty so the day headers sit above the day
                    // columns of the hour grid.
                    daysOfWeekGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iBoxHeaderWidth, GridUnitType.Absolute) });
                    daysOfWeekGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Star) });
                    System.DateTime iter = m_currentDate;
                    // Walks back to the Monday of the anchor week; if the anchor is already a
                    // Monday, the loop does not run.
                    while (iter.DayOfWeek != DayOfWeek.Monday)
                    {
                        iter = iter.AddDays(-1);
                    }
                    // currentDate is advanced once per header column, so after the header loop it
                    // points seven days past iter and has to be reset before the cells are built.
                    System.DateTime currentDate = iter;

                    for (int i = 0; i < 7; i++)
                    {
                        daysOfWeekGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iBoxHeaderWidth, GridUnitType.Absolute) });

                        CustomLabel labelDay = new CustomLabel
                        {
                            Text = @"",
                            HorizontalTextAlignment = TextAlignment.Center,
                            TextColor = Color.White
                        };
                        labelDay.FormattedText = new FormattedString();
                        Span daySpan1 = new Span
                        {
                            Text = Base.DaysOfWeekMin[i] + "\n",
                            FontFamily = Base.s_defaultFontFamily,
                            TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                            FontSize = PageFactory.GetInstance.GetElementFactory().GetResizeGroupSize(Base.TextGroup.AdminCalendar),
                            FontAttributes = FontAttributes.Bold
                        };
                        Span daySpan2 = new Span
                        {
                            Text = currentDate.Day.ToString(),
                            FontFamily = Base.s_defaultFontFamily,
                            TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                            FontSize = PageFactory.GetInstance.GetElementFactory().GetResizeGroupSize(Base.TextGroup.AdminCalendar),
                            FontAttributes = FontAttributes.Bold
                        };
                        labelDay.FormattedText.Spans.Add(daySpan1);
                        labelDay.FormattedText.Spans.Add(daySpan2);

                        // Day headers go into columns 1 to 7, each showing the weekday
                        // abbreviation above the day number.
                        daysOfWeekGrid.Children.Add(labelDay, i + 1, 0);

                        currentDate = currentDate.AddDays(1);
                    }

                    // hour grid
                    Grid weekHourGrid = new Grid
                    {
                        Padding = new Thickness(0, 0),
                        BackgroundColor = Color.Gray,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        ColumnSpacing = 0,
                        RowSpacing = 0
                    };
                    scheduleStackLayout.Children.Add(weekHourGrid);

                    weekHourGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iBoxHeaderWidth, GridUnitType.Absolute) });
                    for (int i = 0; i < 7; i++)
                    {
                        weekHourGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iBoxHeaderWidth, GridUnitType.Absolute) });
                    }
                    
                    // Without classroom info the week grid keeps its columns but gets no rows, so
                    // only the header is shown.
                    if(m_currentClassroomInfo != null)
                    {
                        // Distinct session start times across the classroom's sessions, kept in
                        // the order they appear in that list; no sorting is applied, so row order
                        // follows the session data.
                        List<System.TimeSpan> hours = new List<System.TimeSpan>();
                        foreach (ClassroomSessionInfo session in m_currentClassroomInfo.sessions)
                        {
                            if (!hours.Contains(session.time))
                            {
                                hours.Add(session.time);
                            }
                        }

                        // j is the row index, shared by the hour labels here and the cell loop
                        // below.
                        int j = 0;
                        foreach (System.TimeSpan time in hours)
                        {
                            // Row height is three quarters of the column width, for example 42 *
                            // 0.75 = 31.5 units.
                            weekHourGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(iBoxHeaderWidth * 0.75, GridUnitType.Absolute) });

                            AbsoluteLayout layout = new AbsoluteLayout
                            {
                                BackgroundColor = Color.White
                            };

                            CustomLabel timeLabel = new CustomLabel
                            {
                                Text = time.ToString(Base.s_TimeSpanFormat),
                                FontFamily = Base.s_defaultFontFamily,
                                FontSize = 12,
                                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                                VerticalTextAlignment = TextAlignment.Center,
                                HorizontalTextAlignment = TextAlignment.Center,
                                VerticalOptions = LayoutOptions.Center,
                                ResizeGroup = Base.TextGroup.Calendar2
                            };
                            layout.Children.Add(timeLabel, new Rectangle(0.5, 0.5, 0.85, 1.0), AbsoluteLayoutFlags.All);
                            weekHourGrid.Children.Add(layout, 0, j++);
                        }

                        // Restarts at the Monday found earlier so that column i matches the header
                        // date for day i.
                        currentDate = iter;

                        // The reservation list is read once and filtered per slot below.
                        List<AdminReservationInfo> reservationsInfo = AppManager.GetInstance.GetAdminReservationList();

                        // cells
                        for (int i = 0; i < 7; i++)
                        {
                            j = 0;

                            // Sessions offered on this specific date; a slot gets a cell only if
                            // this list contains a session with the same day index and time.
                            List<ClassroomSessionInfo> sessions = AppManager.GetInstance.GetAvailableSessions(currentDate, m_iSelectedClassroom, false);
                            foreach (System.TimeSpan time in hours)
                            {
                                // Slots with no session that day get no cell, so the grey grid
                                // background shows through. j still advances for them below, which
                                // keeps every row tied to its hour.
                                if (sessions.Find(s => (s.day == i && s.time == time)) != null)
                                {
                                    // Datetime holds the date plus the slot time, so a weekly tap
                                    // knows the exact slot and not just the day.
                                    CustomAbsoluteLayout dayLayout = new CustomAbsoluteLayout()
                                    {
                                        Datetime = currentDate.Date + time,
                                        Mode = (int)m_iViewMode,
                                        BackgroundColor = Color.Gray
                                    };
                                    TapGestureRecognizer recognizer = new TapGestureRecognizer();
                                    recognizer.Tapped += Schedule_Layout_Tapped;
                                    dayLayout.GestureRecognizers.Add(recognizer);

                                    // A reservation occupies the slot when it starts at or before
                                    // the slot time and ends after it; duration is in minutes,
                                    // split into hours and minutes. For a 10:00 start with
                                    // duration 90 the span is 1 h 30 min, covering the 10:00 and
                                    // 11:00 slots but not 11:30. Cancelled ones are excluded.
                                    List<AdminReservationInfo> dateReservations = reservationsInfo.Where(r => r.date <= currentDate.Date + time && r.date + new System.TimeSpan(r.duration / 60, r.duration % 60, 0) > currentDate.Date + time
                                        && r.classroom_id.HasValue && r.classroom_id.Value == m_iSelectedClassroom && r.status != (int)ReservationStatus.CANCELLED).ToList();
                                    // Single-place classrooms show a status word, "LIBRE" or the
                                    // reservation count; larger classrooms list remaining places
                                    // and the names of the people holding places.
                                    if (m_currentClassroomInfo.max_number == 1)
                                    {
                                        string strStatus = "";
                                        Color textColor = Color.Black;
                                        if (dateReservations.Count == 0)
                                        {
                                            dayLayout.BackgroundColor = Color.White;
                                            strStatus = "LIBRE";
                                            textColor = AppManager.GetInstance.GetAppConfig().buttonColor;
                                        }
                                        else
                                        {
                                            dayLayout.BackgroundColor = Color.White;
                                            if (dateReservations.Count == 1)
                                            {
                                                strStatus = dateReservations.Count.ToString("00") + @" RESERVA";
                                            }
                                            else
                                            {
                                                strStatus = dateReservations.Count.ToString("00") + @" RESERVAS";
                                            }
                                        }

                                        AbsoluteLayout statusLayout = new AbsoluteLayout();
                                        CustomLabel statusLabel = new CustomLabel
                                        {
                                            Text = strStatus,
                                            TextColor = textColor,
                                            FontFamily = Base.s_defaultFontFamily,
                                            VerticalTextAlignment = TextAlignment.Center,
                                            HorizontalTextAlignment = TextAlignment.Center,
                                            ResizeGroup = Base.TextGroup.Calendar2,
                                            CheckSize = true
                                        };
                                        statusLayout.Children.Add(statusLabel, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);

                                        dayLayout.Children.Add(statusLayout, new Rectangle(0.5, 0.5, 0.85, 1.0), AbsoluteLayoutFlags.All);
                                    }
                                    else
                                    {
                                        Label reservationNamesLabel = new Label()
                                        {
                                            Text = @"",
                                            FontFamily = Base.s_defaultFontFamily,
                                            TextColor = Color.Gray,
                                            VerticalTextAlignment = TextAlignment.Start,
                                            HorizontalTextAlignment = TextAlignment.Center
                                        };
                                        dayLayout.Children.Add(reservationNamesLabel, new Rectangle(0.5, 0.5, 0.85, 1.0), AbsoluteLayoutFlags.All);

                                        reservationNamesLabel.FormattedText = new FormattedString();
                                        // First line gives remaining places as capacity minus
                                        // overlapping reservations, for example 10 - 3 = "7
                                        // LIBRES"; the colour switches to the cancel colour when
                                        // the result is exactly 0.
                                        Span userSpan = new Span
                                        {
                                            Text = (m_currentClassroomInfo.max_number - dateReservations.Count).ToString() + @" LIBRES" + "\n",
                                            FontFamily = Base.s_defaultFontFamily,
                                            FontSize = 12,
                                            TextColor = (m_currentClassroomInfo.max_number - dateReservations.Count == 0) ? AppManager.GetInstance.GetAppConfig().cancelColor : AppManager.GetInstance.GetAppConfig().buttonColor
                                        };
                                        reservationNamesLabel.FormattedText.Spans.Add(userSpan);

                                        foreach (AdminReservationInfo reservationInfo in dateReservations)
                                        {
                                            userSpan = new Span
                                            {
                                                FontFamily = Base.s_defaultFontFamily,
                                                FontSize = 12,
                                                TextColor = (m_currentClassroomInfo.max_number - dateReservations.Count == 0) ? AppManager.GetInstance.GetAppConfig().cancelColor : AppManager.GetInstance.GetAppConfig().buttonColor
                                            };

                                            // Reservations still awaiting confirmation are marked
                                            // "(Pendiente)" after the name.
                                            if (reservationInfo.status == (int)ReservationStatus.PENDING_CONFIRMATION)
                                            {
                                                userSpan.Text = reservationInfo.name + @" (Pendiente) " + "\n";
                                            }
                                            else
                                            {
                                                userSpan.Text = reservationInfo.name + "\n";
                                            }

                                            reservationNamesLabel.FormattedText.Spans.Add(userSpan);
                                        }
                                    }
                                    // Cell goes in the day's column (offset by the hour column)
                                    // and the current hour row.
                                    weekHourGrid.Children.Add(dayLayout, i + 1, j);
                                }

                                // Advanced for every hour, with or without a cell, to keep rows
                                // aligned with the hours list.
                                j++;
                            }
                            currentDate = currentDate.AddDays(1);
                        }

                        // vertical lines
                        for (int i = 0; i < 8; i++)
                        {
                            // Eight vertical borders, one per column including the hour column,
                            // each spanning all hour rows.
                            if(i == 0)
                            {
                                BoxView firstLine = new BoxView
                                {
                                    Color = AppManager.GetInstance.GetAppConfig().buttonColor,
                                    WidthRequest = 1,
                                    HorizontalOptions = LayoutOptions.Start
                                };
                                weekHourGrid.Children.Add(firstLine, i, i + 1, 0, hours.Count);
                            }

                            BoxView line = new BoxView
                            {
                                Color = AppManager.GetInstance.GetAppConfig().buttonColor,
                                WidthRequest = 1,
                                HorizontalOptions = LayoutOptions.End
                            };
                            weekHourGrid.Children.Add(line, i, i + 1, 0, hours.Count);
                        }

                        // horizontal lines
                        for (int i = 0; i < hours.Count; i++)
                        {
                            // One horizontal border per hour row, plus a top edge on the first,
                            // each spanning all eight columns.
                            if (i == 0)
                            {
                                BoxView firstLine = new BoxView
                                {
                                    Color = AppManager.GetInstance.GetAppConfig().buttonColor,
                                    HeightRequest = 1,
                                    VerticalOptions = LayoutOptions.Start
                                };
                                weekHourGrid.Children.Add(firstLine, 0, 8, i, i + 1);
                            }

                            BoxView line = new BoxView
                            {
                                Color = AppManager.GetInstance.GetAppConfig().buttonColor,
                                HeightRequest = 1,
                                VerticalOptions = LayoutOptions.End
                            };
                            weekHourGrid.Children.Add(line, 0, 8, i, i + 1);
                        }
                    } 
                }
            }
        }

        /// <summary>
        /// Summarises one day of the selected classroom for a month cell. Pending counts distinct
        /// pending reservations that overlap any session start time that day. Reservations counts
        /// confirmed or survey-stage reservations dated that day. Free spaces is capacity minus
        /// reservations, restricted on today to sessions not yet started.
        /// </summary>
        private void GetReservationsResume(System.DateTime checkDay, out int iReservations, out int iPending, out int iFreeSpaces)
        {
            // Out parameters must be assigned on every path, including when no classroom info is
            // loaded.
            iReservations = 0;
            iPending = 0;
            iFreeSpaces = 0;

            if (m_currentClassroomInfo != null)
            {
                Dictionary<System.TimeSpan, int> reservationTimes = new Dictionary<System.TimeSpan, int>();
                HashSet<int> pendingIds = new HashSet<int>();
                // Copied into a new list, so the later counts work on this snapshot of the day's
                // sessions.
                List<ClassroomSessionInfo> sessions = new List<ClassroomSessionInfo>(AppManager.GetInstance.GetAvailableSessions(checkDay, m_iSelectedClassroom, false));

                foreach (ClassroomSessionInfo session in sessions)
                {
                    foreach (AdminReservationInfo reservationInfo in AppManager.GetInstance.GetAdminReservationList())
                    {
                        // HashSet.Add returns false for an id already seen, so a pending
                        // reservation spanning several session times is counted once. A 120-minute
                        // pending reservation at 09:00 with sessions at 09:00 and 10:00 still adds
                        // 1.
                        if (reservationInfo.classroom_id.HasValue && reservationInfo.classroom_id.Value == m_iSelectedClassroom && reservationInfo.date <= checkDay.Date + session.time
                            && reservationInfo.date + new System.TimeSpan(reservationInfo.duration / 60, reservationInfo.duration % 60, 0) > checkDay.Date + session.time
                            && reservationInfo.status == (int)ReservationStatus.PENDING_CONFIRMATION && pendingIds.Add(reservationInfo.unique_id))
                        {
                            iPending += 1;
                        }
                    }
                }

                // This pass counts by calendar date only, without checking overlap with sessions.
                foreach (AdminReservationInfo reservationInfo in AppManager.GetInstance.GetAdminReservationList())
                {
                    if (reservationInfo.classroom_id.HasValue && reservationInfo.classroom_id.Value == m_iSelectedClassroom && reservationInfo.date.Date == checkDay.Date)
                    {
                        // Only confirmed and survey-stage statuses take places; pending and
                        // cancelled ones are left out of this count.
                        if (reservationInfo.status == (int)ReservationStatus.CONFIRMED || reservationInfo.status == (int)ReservationStatus.PENDING_SURVEY || reservationInfo.status == (int)ReservationStatus.SURVEY_CONFIRMED)
                        {
                            iReservations += 1;

                            // Tallies reservations per start time so that today's free-space
                            // calculation can subtract them from the matching session.
                            if (reservationTimes.ContainsKey(reservationInfo.date.TimeOfDay))
                            {
                                reservationTimes[reservationInfo.date.TimeOfDay] += 1;
                            }
                            else
                            {
                                reservationTimes.Add(reservationInfo.date.TimeOfDay, 1);
                            }
                        }
                    }
                }

                // Total capacity for the day: 3 sessions with max_number 4 give 12 places.
                int iTotalReservationSpaces = sessions.Count * m_currentClassroomInfo.max_number;

                // For today only sessions starting at or after the current time count, and each
                // subtracts only reservations that start exactly at its own time.
                if (checkDay.Date == System.DateTime.Now.Date)
                {
                    foreach (ClassroomSessionInfo session in sessions)
                    {
                        // At 11:30, a 12:00 session with max_number 4 and one reservation starting
                        // at 12:00 adds 3; an 11:00 session adds nothing.
                        if (session.time >= System.DateTime.Now.TimeOfDay)
                        {
                            if (reservationTimes.ContainsKey(session.time))
                            {
                                iFreeSpaces += m_currentClassroomInfo.max_number - reservationTimes[session.time];
                            }
                            else
                            {
                                iFreeSpaces += m_currentClassroomInfo.max_number;
                            }
                        }
                    }
                }
                else
                {
                    // Other days subtract every counted reservation from the total: 12 places
                    // minus 5 reservations gives 7 free.
                    iFreeSpaces = iTotalReservationSpaces - iReservations;
                }
            }
        }

        /// <summary>
        /// Collects the reservations for m_selectedDate and opens the list popup sorted by start
        /// time. Unlike the tap handler's check, these filters do not exclude cancelled
        /// reservations, so the popup receives those too.
        /// </summary>
        private void ShowReservationsListPopup()
        {
            List<AdminReservationInfo> dateReservationsInfo = null;
            // Monthly selection is a whole day, so the match is by date only.
            if (m_iViewMode == EViewMode.Monthly_View)
            {
                dateReservationsInfo = AppManager.GetInstance.GetAdminReservationList()
                    .Where(r => r.date.Date == m_selectedDate.Date && r.classroom_id.HasValue && r.classroom_id.Value == m_iSelectedClassroom)
                    .ToList();
            }
            else
            {
                // Weekly selection is a slot, so the overlap test against start plus duration in
                // minutes is the same as the one used when drawing the cells.
                dateReservationsInfo = AppManager.GetInstance.GetAdminReservationList()
                    .Where(r => r.date <= m_selectedDate && r.date + new System.TimeSpan(r.duration / 60, r.duration % 60, 0) > m_selectedDate && r.classroom_id.HasValue && r.classroom_id.Value == m_iSelectedClassroom)
                    .ToList();
            }

            // Ascending by start date and time, so the earliest reservation comes first.
            dateReservationsInfo.Sort((x, y) => x.date.CompareTo(y.date));
            
            m_reservationListPopup.ShowPopup(m_selectedDate, m_iSelectedClassroom, dateReservationsInfo);
        }
        /// <summary>
        /// Handles taps on month days and week slots. With no classroom selected nothing happens.
        /// If the tapped day or slot has a non-cancelled reservation, the list popup opens;
        /// otherwise, if a reservation can be created there, the edit popup opens in create mode.
        /// </summary>
        private void Schedule_Layout_Tapped(object sender, EventArgs e)
        {
            CustomAbsoluteLayout cal = sender as CustomAbsoluteLayout;
            if (m_iSelectedClassroom != -1)
            {
                // Stored before any popup opens because ShowReservationsListPopup and the
                // add_reservation option read it.
                m_selectedDate = cal.Datetime;

                if (m_iViewMode == EViewMode.Monthly_View)
                {
                    List<AdminReservationInfo> dateReservationsInfo = AppManager.GetInstance.GetAdminReservationList()
                        .Where(r => r.date.Date == m_selectedDate.Date && r.classroom_id.HasValue && r.classroom_id.Value == m_iSelectedClassroom && r.status != (int)ReservationStatus.CANCELLED)
                        .ToList();

                    // A day holding only cancelled reservations is treated as empty and goes to
                    // the create path.
                    if (dateReservationsInfo.Count > 0)
                    {
                        ShowReservationsListPopup();
                    }
                    else
                    {
                        // Refuses past dates and dates with no available session, in which case
                        // the tap does nothing.
                        if(CanCreateReservation(m_iSelectedClassroom, m_selectedDate.Date))
                        {
                            // In monthly mode classroom and date are fixed but time stays
                            // editable, because the tap picked a day, not a slot.
                            m_reservationInfoPopup.SetFixedClassroom(true);
                            m_reservationInfoPopup.SetFixedDate(true);
                            m_reservationInfoPopup.SetFixedTime(false);
                            m_reservationInfoPopup.ShowPopup(null, m_currentClassroomInfo, m_selectedDate);
                        }
                    }
                }
                else
                {
                    // Same overlap rule as the week cells, so a tap opens the list exactly when
                    // the cell showed a reservation.
                    List<AdminReservationInfo> dateReservationsInfo = AppManager.GetInstance.GetAdminReservationList()
                        .Where(r => r.date <= m_selectedDate && r.date + new System.TimeSpan(r.duration / 60, r.duration % 60, 0) > m_selectedDate
                        && r.classroom_id.HasValue && r.classroom_id.Value == m_iSelectedClassroom && r.status != (int)ReservationStatus.CANCELLED)
                        .ToList();

                    if (dateReservationsInfo.Count > 0)
                    {
                        ShowReservationsListPopup();
                    }
                    else
                    {
                        if(CanCreateReservation(m_iSelectedClassroom, m_selectedDate.Date))
                        {
                            m_reservationInfoPopup.SetFixedClassroom(true);
                            m_reservationInfoPopup.SetFixedDate(true);
                            // The weekly tap carries the slot time in m_selectedDate, so time is
                            // fixed as well.
                            m_reservationInfoPopup.SetFixedTime(true);
                            m_reservationInfoPopup.ShowPopup(null, m_currentClassroomInfo, m_selectedDate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when the date is today or later and GetAvailableSessions, called with true,
        /// returns at least one session for the classroom.
        /// </summary>
        private bool CanCreateReservation(int iClassroom, System.DateTime date)
        {
            return (date.Date >= System.DateTime.Now.Date && AppManager.GetInstance.GetAvailableSessions(date, iClassroom, true).Count() > 0);
        }

        /// <summary>
        /// Unregisters from request callbacks so completions that arrive after the page is hidden
        /// are not delivered here.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            AppManager.GetInstance.RemoveCaller(this);
        }
        /// <summary>
        /// Registers for callbacks, then queues the four data requests the calendar depends on. If
        /// any was queued, input is blocked and the loading indicator stays up until QueryFinished
        /// sees the queue empty; otherwise the calendar is drawn at once from cached data.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            AppManager.GetInstance.AddCaller(this);

            // Registration comes before enqueuing so that a completion for these requests can
            // reach this page.
            bool bRefresh = AppManager.GetInstance.EnqueueRequest(AppManager.GET_HOLIDAYS, false);
            // The call is on the left of || so every request is still enqueued after an earlier
            // one returned true; swapping the operands would short-circuit and skip the later
            // requests.
            bRefresh = AppManager.GetInstance.EnqueueRequest(AppManager.GET_USERS, false) || bRefresh;
            bRefresh = AppManager.GetInstance.EnqueueRequest(AppManager.GET_CLASSROOMS, false) || bRefresh;
            bRefresh = AppManager.GetInstance.EnqueueRequest(AppManager.GET_RESERVATIONS, false) || bRefresh;
            // When a request was queued, m_requestProcess marks that this page is waiting, which
            // QueryFinished checks before redrawing.
            if (bRefresh)
            {
                m_requestProcess = true;
                m_mainLayout.InputTransparent = true;
                SetLoadingVisible(true, null);
            }
            else
            {
                // Nothing needed loading, so drawing is enabled and the classroom info is re-read
                // before the first real redraw.
                m_requestProcess = false;
                m_bRefreshEnabled = true;
                UpdateCurrentClassroomInfo();
                RefreshCalendarView();
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false, null);
            }
        }
        
        /// <summary>
        /// Called for each finished request. Results the base class handles stop here. Successful
        /// reservation writes close the edit popup and queue a reservation reload; other successes
        /// redraw once no requests remain. Error codes show a message and release the loading
        /// state. Always returns false after the base check.
        /// </summary>
        public override bool QueryFinished(string query, int value, string result)
        {
            // The base class gets the first chance; when it reports the result as handled, this
            // page does nothing more.
            bool bRes = base.QueryFinished(query, value, result);
            if (bRes)
            {
                return bRes;
            }

            if (value == (int)ErrorCode.OK)
            {
                // m_requestProcess was set when the write started and stays true, so the
                // GET_RESERVATIONS completion queued here reaches the redraw branch below.
                if (query == @"create_reservation" || query == @"update_reservation")
                {
                    m_reservationInfoPopup.HidePopup();

                    AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_RESERVATIONS);
                    AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_NOTIFICATIONS);
                    // Passing true queues the reload even though reservations were loaded before.
                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_RESERVATIONS, true);
                }
                else
                {
                    // Waits until the whole queue is empty and this page started the wait, so
                    // several completions in a row produce a single redraw.
                    if (!AppManager.GetInstance.AreTherePendingRequests() && m_requestProcess)
                    {
                        m_requestProcess = false;
                        m_bRefreshEnabled = true;
                        UpdateCurrentClassroomInfo();
                        RefreshCalendarView();

                        // An open list popup is refilled so that it reflects the reloaded
                        // reservations, for example a cancellation just made.
                        if(m_reservationListPopup.IsVisible)
                        {
                            ShowReservationsListPopup();
                        }

                        m_mainLayout.InputTransparent = false;
                        SetLoadingVisible(false, null);
                    }
                }
            }
            else if (value == (int)ErrorCode.SESSION_EXPIRED)
            {
                // On an expired session the navigation stack is popped to the root before the
                // alert is shown.
                PageFactory.GetInstance.TapManagement(this, @"Navigate:PopToRoot:-1");

                DisplayAlert("Sesión Cerrada por inactividad", "", "OK");

                m_requestProcess = false;
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false, null);
            }
            else if(value == (int)ErrorCode.SESSION_FULL)
            {
                ShowErrorPopup("Error", "La clase está llena");
                m_requestProcess = false;
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false, null);
            }
            else if(value == (int)ErrorCode.INVALID_DATES)
            {
                ShowErrorPopup("Error", "La fecha introducida no es válida.");
                m_requestProcess = false;
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false, null);
            }
            else if(value == (int)ErrorCode.INVALID_EMPLOYEE_DATA)
            {
                // This error code only clears the loading state and shows no message of its own.
                m_requestProcess = false;
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false, null);
            }
            else
            {
                ShowErrorPopup("Error", "Ha ocurrido un error");
                m_requestProcess = false;
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false, null);
            }

            return false;
        }
        
        /// <summary>
        /// Number of calendar rows a month needs when weeks start on Monday: one per Monday in the
        /// month, plus one when the first day is not a Monday. A 31-day month starting on Wednesday
        /// has Mondays on the 6th, 13th, 20th and 27th, giving 4 + 1 = 5; a 28-day February
        /// starting on Monday gives 4.
        /// </summary>
        protected int WeeksInMonth(System.DateTime thisMonth)
        {
            int totalWeeks = 0;
            int m = thisMonth.Month;
            int y = thisMonth.Year;
            int totalDays = System.DateTime.DaysInMonth(y, m);
            System.DateTime dt = new System.DateTime(y, m, 1);
            // Checks every day of the month, so days 1 to 28, 29, 30 or 31 are all counted.
            for (int i = 0; i < totalDays; i++)
            {
                if (dt.AddDays(i).DayOfWeek == DayOfWeek.Monday)
                {
                    totalWeeks += 1;
                }
            }

            // A first day that is not a Monday starts a partial week before the first Monday,
            // which needs its own row.
            if (dt.DayOfWeek != DayOfWeek.Monday)
            {
                totalWeeks += 1;
            }

            return totalWeeks;
        }

        /// <summary>
        /// Dispatches option strings sent by the popups and confirm dialog after the base class has
        /// handled them. Write options start a network request with the given payload. The others
        /// reconfigure and open the edit or user popups, or turn a delete confirmation into an
        /// update_reservation request.
        /// </summary>
        public override void OptionsCallback(string option, string param, int id)
        {
            base.OptionsCallback(option, param, id);

            if (option == @"create_reservation" || option == @"update_reservation")
            {
                // Marks the page as waiting so QueryFinished takes the reload path once the write
                // and the reservation refresh complete.
                m_requestProcess = true;
                SetLoadingVisible(true, null);
                DataManager.GetInstance.StartRequest(option, param, this);
            }
            else if(option == @"add_reservation")
            {
                // Adding from the list popup leaves classroom, date and time all editable,
                // prefilled with m_selectedDate.
                m_reservationInfoPopup.SetFixedClassroom(false);
                m_reservationInfoPopup.SetFixedDate(false);
                m_reservationInfoPopup.SetFixedTime(false);
                m_reservationInfoPopup.ShowPopup(null, m_currentClassroomInfo, m_selectedDate);
            }
            else if (option == @"edit_reservation")
            {
                // The reservation is looked up by the id the option carries, and no date is
                // passed, so the popup works from the reservation itself.
                AdminReservationInfo reservationInfo = AppManager.GetInstance.GetAdminReservationInfo(id);
                m_reservationInfoPopup.SetFixedClassroom(false);
                m_reservationInfoPopup.SetFixedDate(false);
                m_reservationInfoPopup.SetFixedTime(false);
                m_reservationInfoPopup.ShowPopup(reservationInfo, m_currentClassroomInfo, null);
            }
            else if(option == @"confirm_delete_reservation")
            {
                // Only an "accept" answer cancels; any other answer just closes the confirmation.
                if(param == @"accept")
                {
                    AdminReservationInfo resInfo = m_reservationInfoPopup.GetReservationInfo();
                    resInfo.status = (int)ReservationStatus.CANCELLED;
                    // Cancellation is sent as an update of the popup's reservation with its status
                    // set to CANCELLED. The JSON is escaped so it can be embedded as a string
                    // value: backslashes first, then quotes, because escaping quotes first would
                    // have their new backslashes doubled.
                    string strInfo = JsonConvert.SerializeObject(resInfo).Replace("\\", "\\\\").Replace("\"", "\\\"");
                    // JsonConvert.ToString returns the employee name as a quoted, escaped JSON
                    // string, so it is not wrapped in extra quotes like the other fields.
                    string dataBuffer = "{\"action\":\"update_reservation\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName
                            + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName())
                            + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                    dataBuffer = dataBuffer + ",\"info\":\"" + strInfo + "\"}";

                    // Re-enters this method on the update_reservation branch, which sets
                    // m_requestProcess and starts the request.
                    OptionsCallback(@"update_reservation", dataBuffer, -1);
                }
                
                // Runs for both accept and cancel answers.
                HideConfirmPopup();
            }
            else if(option == @"datagrid_refresh")
            {
                // username selection
                if (param == @"select_user_grid")
                {
                    // Only the user selection grid is refreshed here; other grid refresh params
                    // are ignored.
                    m_selectUserPopup.RefreshUsersTable();
                }
            }
            else if(option == @"select_user")
            {
                // Opens the user picker with the current user preselected; -1 is passed when no
                // user has been chosen yet.
                m_selectUserPopup.ShowPopup(false, new List<int> { m_iSelectedUserId });
            }
            else if(option == @"user_selected")
            {
                // The id from the callback is used unless the popup reports exactly one selected
                // user, in which case that user replaces it.
                m_iSelectedUserId = id;
                if (m_selectUserPopup.GetSelectedUsers().Count == 1)
                {
                    m_iSelectedUserId = m_selectUserPopup.GetSelectedUsers()[0];
                }

                m_reservationInfoPopup.UpdateUserInfo(AppManager.GetInstance.GetUserInfo(m_iSelectedUserId));
            }
        }
        /// <summary>
        /// Go_Back closes the topmost visible popup, in the order user picker, edit, list, and
        /// reaches the base only when none is open. Every other callback goes to the base first and
        /// is then handled below. Both views are redrawn on toggle from the same m_currentDate.
        /// </summary>
        public override void CustomCallback(string callback, string param)
        {
            if(callback == @"Go_Back")
            {
                if(m_selectUserPopup.IsVisible)
                {
                    m_selectUserPopup.HidePopup();
                }
                else if(m_reservationInfoPopup.IsVisible)
                {
                    m_reservationInfoPopup.HidePopup();
                }
                else if(m_reservationListPopup.IsVisible)
                {
                    m_reservationListPopup.HidePopup();
                }
                else
                {
                    base.CustomCallback(callback, param);
                }
            }
            else
            {
                base.CustomCallback(callback, param);
            }

            // UserClick and ReservationClick parse param as an integer id; this is checked
            // separately from the Go_Back handling above, so it runs after the base call.
            if (callback == @"UserClick")
            {
                m_selectUserPopup.SelectUser(int.Parse(param));
            }
            else if(callback == @"ReservationClick")
            {
                OptionsCallback(@"edit_reservation", "", int.Parse(param));
            }
            else if(callback == @"ToggleViewMode")
            {
                // Switching mode keeps m_currentDate, so the week shown is the one containing the
                // anchor date of the month just viewed.
                m_iViewMode = m_iViewMode == EViewMode.Monthly_View ? EViewMode.Weekly_view : EViewMode.Monthly_View;
                RefreshCalendarView();
            }
        }

        /// <summary>
        /// Hardware back follows the same popup priority as Go_Back; returning true consumes the
        /// press so the page stays open while a popup is closed.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if(m_selectUserPopup.IsVisible)
            {
                m_selectUserPopup.HidePopup();
                return true;
            }

            if (m_reservationInfoPopup.IsVisible)
            {
                m_reservationInfoPopup.HidePopup();
                return true;
            } 
            else if (m_reservationListPopup.IsVisible)
            {
                m_reservationListPopup.HidePopup();
                return true;
            }
            else
            {
                return base.OnBackButtonPressed();
            }
        }
    }
}
