/*
 * Admin screen that lists blocked-hour periods in a filterable, sortable, paged grid and edits
 * them through a popup. The constructor builds a scroll view, a grid whose columns depend on the
 * multi-classroom company setting, a create button, a header with a back arrow and title, and the
 * popup as an overlay. OnAppearing registers the page with AppManager and enqueues the holiday and
 * classroom lists, and QueryFinished fills the table through RefreshHolidaysTable once nothing is
 * pending. Create, update and delete arrive through OptionsCallback, which starts a DataManager
 * request; on success the lists are fetched again. m_bDataLoaded keeps the table empty until the
 * first load completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixreza.Models;
using Ixreza.Popups;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;


namespace Ixreza.Views
{
    public class AdminHolidaysPage : MainPage, IWebQueryCallable
    {
        protected FramedButton m_createButton;
        protected EditHolidayPopup m_holidayInfoPopup;
        protected List<string> m_headers;
        protected ComplexDataGrid m_grid;
        /// <summary>
        /// One width per column, kept in the same order as m_headers.
        /// </summary>
        protected List<int> m_designWidths;
        protected bool m_bDataLoaded;
        /// <summary>
        /// The same list instance is cleared and refilled by RefreshTableWidths rather than
        /// replaced, and it is the one handed to the grid's constructor.
        /// </summary>
        protected List<KeyValuePair<int, GridUnitType>> m_vTableWidths = new List<KeyValuePair<int, GridUnitType>>();

        public AdminHolidaysPage(MainPage prevPage) : base(prevPage)
        {
            // Assumes the base page's Content is a ContentView whose first child is an
            // AbsoluteLayout; any other shape makes these casts throw.
            AbsoluteLayout rootLayout = (AbsoluteLayout)((ContentView)Content).Children[0];

            m_mainLayout = new AbsoluteLayout()
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false),
                WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false)
            };

            ScrollView scrollView = new ScrollView()
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                Content = m_mainLayout,
                Orientation = ScrollOrientation.Vertical,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false)
            };
            rootLayout.Children.Add(scrollView, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            // Columns are name, optional classroom, start, end and repeat: five with
            // multi-classroom mode (widths 50, 50, 50, 50, 35), otherwise four (50, 50, 50, 35).
            m_designWidths = new List<int>() { 50 };
            m_headers = new List<string>() { "Nombre" };
            if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.MULTI_CLASSROOMS_MODE))
            {
                m_designWidths.Add(50);
                m_headers.Add("Clase");
            }
            m_designWidths.AddRange(new List<int>() { 50, 50, 35 });
            m_headers.AddRange(new List<string>() { "Inicio", "Fin", "Repetir Anualmente" });

            // m_grid is still null here, so this call only fills m_vTableWidths for the grid
            // constructor and skips the refresh branch.
            RefreshTableWidths(PageFactory.GetInstance.GetDeviceWidth(false), PageFactory.GetInstance.GetDeviceHeight(false));

            double buttonHeight = GetButtonHeight(PageFactory.GetInstance.GetDeviceWidth(false), PageFactory.GetInstance.GetDeviceHeight(false), 1);

            m_grid = new ComplexDataGrid(this, m_vTableWidths, "Filtro", null, false);
            m_grid.SetListMode(true);
            m_grid.RefreshOrientation(PageFactory.GetInstance.GetDeviceWidth(false), PageFactory.GetInstance.GetDeviceHeight(false));
            // The grid's proportional height is 0.8 minus the button height, so the button at Y
            // 0.97 fits below it.
            m_mainLayout.Children.Add(m_grid, new Rectangle(0.5, 0.6, ComplexDataGrid.s_bodyWidthScale, 0.8 - buttonHeight), AbsoluteLayoutFlags.All);

            for (int i = 0; i < m_headers.Count; i++)
            {
                m_grid.AddHeaderView(new TableHeaderLabel(m_headers[i], i, TextAlignment.Start), i);
            }

            m_createButton = new FramedButton("Bloquear horas", AppManager.GetInstance.GetAppConfig().buttonColor, CreateButton_Clicked, Base.TextGroup.Buttons, null);
            m_createButton.GetLabel().FontAttributes = FontAttributes.Bold;
            m_mainLayout.Children.Add(m_createButton, new Rectangle(0.5, 0.97, ComplexDataGrid.s_bodyWidthScale, buttonHeight), AbsoluteLayoutFlags.All);

            Frame headerFrame = new Frame()
            {
                BackgroundColor = new Color(0.957, 0.957, 0.957),
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                CornerRadius = 20
            };
            // The negative proportional Y puts part of the frame above the layout's top edge, so
            // its upper rounded corners lie outside the visible area.
            m_mainLayout.Children.Add(headerFrame, new Rectangle(0.5, -0.075, 1, 0.2), AbsoluteLayoutFlags.All);

            AbsoluteLayout headerLayout = new AbsoluteLayout()
            {
                BackgroundColor = Color.Transparent
            };
            m_mainLayout.Children.Add(headerLayout, new Rectangle(0.5, 0, 1, 0.1), AbsoluteLayoutFlags.All);

            Image backImage = new Image()
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("ic_flecha.png"),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            headerLayout.Children.Add(backImage, new Rectangle(0.1, 1.1, 0.3, 0.3), AbsoluteLayoutFlags.All);

            TapGestureRecognizer backTap = new TapGestureRecognizer();
            // One recognizer serves both the back arrow and the title label, so tapping either
            // pops this page.
            backTap.Tapped += (s, ex) =>
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
            };
            backImage.GestureRecognizers.Add(backTap);

            AbsoluteLayout titleLayout = new AbsoluteLayout();
            CustomLabel titleLabel = new CustomLabel()
            {
                FontSize = 12,
                FontFamily = Base.s_defaultFontFamily,
                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Text = "Bloquear Horas",
                ResizeGroup = Base.TextGroup.PopupTitle,
                ParentHeightMargin = 1,
                ParentWidthMargin = 1,
                CheckSize = true
            };
            titleLayout.Children.Add(titleLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            headerLayout.Children.Add(titleLayout, new Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);
            titleLayout.GestureRecognizers.Add(backTap);

            m_holidayInfoPopup = new EditHolidayPopup(this);
            // Added last so the popup is drawn above every other child and covers the whole
            // layout.
            m_mainLayout.Children.Add(m_holidayInfoPopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            OnLoadFinished();
        }

        /// <summary>
        /// Converts each design width into an absolute column width. Once the grid exists, it
        /// pushes the widths to the grid, reapplies list mode and orientation, and rebuilds the
        /// rows.
        /// </summary>
        protected void RefreshTableWidths(double width, double height)
        {
            m_vTableWidths.Clear();
            foreach (int designWidth in m_designWidths)
            {
                m_vTableWidths.Add(new KeyValuePair<int, GridUnitType>(designWidth, GridUnitType.Absolute));
            }

            if (m_grid != null)
            {
                m_grid.SetHeaderWidths(m_vTableWidths);
                m_grid.SetListMode(true);
                m_grid.RefreshOrientation(width, height);
                RefreshHolidaysTable();
            }
        }

        private void CreateButton_Clicked(object sender, EventArgs e)
        {
            // -1 stands in for a holiday's unique_id, which is the value that TableClick passes
            // when an existing row is opened.
            m_holidayInfoPopup.ShowPopup(-1);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Pairs with AddCaller in OnAppearing.
            AppManager.GetInstance.RemoveCaller(this);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            AppManager.GetInstance.AddCaller(this);

            // The non-short-circuit `|` ensures the classroom request is enqueued even when the
            // holiday request already returned true. When neither call reports a request, the else
            // branch treats the stored lists as ready and draws the table immediately.
            bool bCanRequest = AppManager.GetInstance.EnqueueRequest(AppManager.GET_HOLIDAYS, false);
            bCanRequest = AppManager.GetInstance.EnqueueRequest(AppManager.GET_CLASSROOMS, false) | bCanRequest;
            if (bCanRequest)
            {
                // QueryFinished refreshes the table and hides the loader only while this flag is
                // set.
                m_requestProcess = true;
                m_mainLayout.InputTransparent = true;
                SetLoadingVisible(true, null);
            }
            else
            {
                m_bDataLoaded = true;
                m_requestProcess = false;
                RefreshHolidaysTable();
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false, null);
            }
        }

        public override bool QueryFinished(string query, int value, string result)
        {
            // If the base page handles the result, this page does nothing more.
            if (base.QueryFinished(query, value, result))
            {
                return true;
            }

            if (value == (int)ErrorCode.OK)
            {
                // After a successful change, the popup is closed and the related lists are
                // refreshed. m_requestProcess is still true from OptionsCallback, so the else-if
                // branch redraws the table once the re-enqueued requests finish.
                if (query == "create_holiday" || query == "update_holiday" || query == "delete_holiday")
                {
                    m_holidayInfoPopup.HidePopup();
                    AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_RESERVATIONS);
                    AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_NOTIFICATIONS);
                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_RESERVATIONS, true);
                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_HOLIDAYS, true);
                    SetLoadingVisible(true, null);
                }
                else if (!AppManager.GetInstance.AreTherePendingRequests() && m_requestProcess)
                {
                    m_bDataLoaded = true;
                    m_requestProcess = false;
                    RefreshHolidaysTable();
                    m_mainLayout.InputTransparent = false;
                    SetLoadingVisible(false, null);
                }
            }
            else
            {
                // On failure, an expired session returns to the root page and any other error
                // shows a generic popup. Both paths unlock input and hide the loader.
                if (value == (int)ErrorCode.SESSION_EXPIRED)
                {
                    PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                    DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                }
                else
                {
                    ShowErrorPopup("Error", "Ha ocurrido un error.");
                }

                m_mainLayout.InputTransparent = false;
                m_requestProcess = false;
                SetLoadingVisible(false, null);
            }

            return false;
        }

        private string GetClassroomName(HolidayInfo holiday)
        {
            // Holidays without a classroom yield an empty string, so they sort before named
            // classrooms in ascending order.
            return holiday.classroom.HasValue ? AppManager.GetInstance.GetClassroomInfo(holiday.classroom.Value).name : "";
        }

        /// <summary>
        /// In list mode each holiday is a vertical card: grid row rowIndex holds the header text in
        /// column 0 and the value in column 1. Because rowIndex also indexes m_headers, callers
        /// must add fields in header order.
        /// </summary>
        private void AddTableRow(TableRowGrid row, int rowIndex, string value)
        {
            row.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TableLabel(m_headers[rowIndex], TextAlignment.Start), 0, rowIndex);
            row.Children.Add(new TableLabel(value, TextAlignment.Start), 1, rowIndex);
        }

        private void RefreshHolidaysTable()
        {
            // Guards calls that arrive before the first load, such as datagrid_refresh.
            if (!m_bDataLoaded)
                return;

            bool bMultiClassrooms = AppManager.GetInstance.CheckCompanySettings(CompanySettings.MULTI_CLASSROOMS_MODE);

            List<HolidayInfo> holidays = AppManager.GetInstance.GetHolidaysList();
            // Case-insensitive substring match on the name or the classroom name. An empty filter
            // matches every holiday, because Contains("") is true.
            IEnumerable<HolidayInfo> filtered = holidays.Where(h =>
                h.name.ToLower().Contains(m_grid.GetFilterText().ToLower()) ||
                (h.classroom.HasValue && AppManager.GetInstance.GetClassroomInfo(h.classroom.Value).name.ToLower().Contains(m_grid.GetFilterText().ToLower())));

            int rowCount = 0;
            m_grid.CleanBody(null);

            // The sort index counts the displayed headers. Without the classroom column, indices
            // from 1 up are shifted so the cases still line up; for example, "Inicio" at header 1
            // becomes case 2. Any other index leaves the order unchanged.
            int sortIndex = m_grid.GetSortIndex();
            if (!bMultiClassrooms && sortIndex >= 1)
                sortIndex++;

            bool bAscending = m_grid.IsSortAscending();
            switch (sortIndex)
            {
                case 0:
                    filtered = bAscending ? filtered.OrderBy(h => h.name) : filtered.OrderByDescending(h => h.name);
                    break;
                case 1:
                    filtered = bAscending ? filtered.OrderBy(h => GetClassroomName(h)) : filtered.OrderByDescending(h => GetClassroomName(h));
                    break;
                case 2:
                    // Dates are ordered by their formatted text, not by the DateTime value, so the
                    // order follows s_USER_DateTimeFormat's string order.
                    filtered = bAscending ? filtered.OrderBy(h => h.start_date.ToString(Base.s_USER_DateTimeFormat)) : filtered.OrderByDescending(h => h.start_date.ToString(Base.s_USER_DateTimeFormat));
                    break;
                case 3:
                    filtered = bAscending ? filtered.OrderBy(h => h.end_date.ToString(Base.s_USER_DateTimeFormat)) : filtered.OrderByDescending(h => h.end_date.ToString(Base.s_USER_DateTimeFormat));
                    break;
                case 4:
                    filtered = bAscending ? filtered.OrderBy(h => h.repeat) : filtered.OrderByDescending(h => h.repeat);
                    break;
            }

            // Only the current page is built: GetSkipCount rows are skipped and at most
            // GetRowsLimit rows are taken.
            foreach (HolidayInfo holiday in filtered.Skip(m_grid.GetSkipCount()).Take(m_grid.GetRowsLimit()))
            {
                TableRowGrid row = new TableRowGrid()
                {
                    Padding = new Thickness(0, 0),
                    Margin = new Thickness(0, 0),
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * ComplexDataGrid.s_bodyWidthScale,
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    RowId = holiday.unique_id
                };

                int rowIndex = 0;
                AddTableRow(row, rowIndex++, holiday.name);
                if (bMultiClassrooms)
                {
                    AddTableRow(row, rowIndex++, GetClassroomName(holiday));
                }
                AddTableRow(row, rowIndex++, holiday.start_date.ToString(Base.s_USER_DateTimeFormat));
                AddTableRow(row, rowIndex++, holiday.end_date.ToString(Base.s_USER_DateTimeFormat));
                AddTableRow(row, rowIndex++, holiday.repeat ? "Si" : "No");

                // Row height scales with the number of fields: 5 fields give 3.0, 4 give 2.4.
                m_grid.AddBodyRow(rowCount, row, 0.6 * rowIndex);
                rowCount++;
            }

            // Count() enumerates the deferred query again, re-running the filter and sort. With
            // skip 20, limit 20 and 27 matches, the summary shows 20 to 27 of 27, plus the
            // unfiltered total.
            int filteredCount = filtered.Count();
            m_grid.SetDataResumeInfo(m_grid.GetSkipCount(), Math.Min(m_grid.GetSkipCount() + m_grid.GetRowsLimit(), filteredCount), filteredCount, holidays.Count, true);
        }

        public override void OptionsCallback(string option, string param, int id)
        {
            base.OptionsCallback(option, param, id);

            // The result of DataManager.StartRequest returns to this page's QueryFinished.
            if (option == "create_holiday" || option == "update_holiday" || option == "delete_holiday")
            {
                m_requestProcess = true;
                SetLoadingVisible(true, null);
                DataManager.GetInstance.StartRequest(option, param, this);
            }
            else if (option == "datagrid_refresh")
            {
                RefreshHolidaysTable();
            }
            else if (option == "confirm_delete_holiday")
            {
                if (param == "accept")
                {
                    // The delete request is assembled as JSON text by hand. Only the employee name
                    // passes through JsonConvert.ToString for quoting and escaping, and "info" is
                    // itself an escaped JSON string holding the unique_id taken from id.
                    string request = "{\"action\":\"delete_holiday\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName +
                        "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 +
                        "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) +
                        ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                    request += ",\"info\":\"{\\\"unique_id\\\":" + id.ToString() + "}\"}";
                    // Re-enters this method so deletion follows the same path as create and
                    // update.
                    OptionsCallback("delete_holiday", request, 0);
                }
                // The confirmation popup closes whether the user accepted or not.
                HideConfirmPopup();
            }
        }

        public override void CustomCallback(string callback, string param)
        {
            // Go_Back closes the popup instead of reaching the base handler. The TableClick check
            // below still runs for every callback.
            if (callback == "Go_Back" && m_holidayInfoPopup.IsVisible)
            {
                m_holidayInfoPopup.HidePopup();
            }
            else
            {
                base.CustomCallback(callback, param);
            }

            if (callback == "TableClick")
            {
                // param is parsed as the holiday's id; non-numeric text makes int.Parse throw a
                // FormatException.
                m_holidayInfoPopup.ShowPopup(int.Parse(param));
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so the first press closes the popup and the
            // page stays.
            if (m_holidayInfoPopup.IsVisible)
            {
                m_holidayInfoPopup.HidePopup();
                return true;
            }
            return base.OnBackButtonPressed();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Non-zero insets set the margins. In landscape the top margin gains 5% of the height,
            // e.g. 20 for a height of 400.
            Thickness safeInsets = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
            if (safeInsets.Top != 0 || safeInsets.Bottom != 0 || safeInsets.Left != 0 || safeInsets.Right != 0)
            {
                if (width > height)
                    PageFactory.GetInstance.SetMargins(safeInsets.Top + height * 0.05, safeInsets.Bottom, safeInsets.Left, safeInsets.Right);
                else
                    PageFactory.GetInstance.SetMargins(safeInsets.Top, safeInsets.Bottom, safeInsets.Left, safeInsets.Right);
            }

            PageFactory.GetInstance.SetDeviceSizes(height, width);
            PageFactory.GetInstance.LoadNextPage(this);

            // Skips early layout passes with zero sizes. The main layout's height is the device
            // height minus the bottom margin, and the grid's width is the device width minus both
            // side margins.
            if (m_mainLayout != null && width > 0 && height > 0)
            {
                double availableWidth = PageFactory.GetInstance.GetDeviceWidth(false) - (PageFactory.GetInstance.GetLeftMargin() + PageFactory.GetInstance.GetRightMargin());
                double availableHeight = PageFactory.GetInstance.GetDeviceHeight(false) - PageFactory.GetInstance.GetBottomMargin();
                m_mainLayout.HeightRequest = availableHeight;
                if (m_grid != null)
                {
                    m_grid.WidthRequest = availableWidth;
                }
            }
        }
    }
}
