/*
 * Shows an admin screen listing sent notifications in a filterable, sortable, paged grid, with
 * popups to view, send, resend and favorite notifications. On appearing, the page registers as a
 * caller with AppManager and enqueues its data requests; QueryFinished later clears the loading
 * state and rebuilds the table once no requests are pending. The grid and popups report user
 * actions back through OptionsCallback and CustomCallback, which either refresh a view or start a
 * request through DataManager. m_requestProcess, m_bDataLoaded and the input-transparent flag on
 * m_mainLayout together track whether a request is in flight and whether the grid may be filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixreza.Popups;
using Newtonsoft.Json;
using static Ixreza.Base;
using Xamarin.Forms;

namespace Ixreza.Views
{
    /// <summary>
    /// Page that builds its layout in the constructor and receives request results through
    /// QueryFinished, since it is registered with AppManager while visible.
    /// </summary>
    public class AdminNotificationsPage : MainPage, IWebQueryCallable
    {
        protected FramedButton m_sendNotificationButton;

        /// <summary>
        /// Both popups are full-page overlays that stay in the layout and are shown or hidden
        /// rather than recreated.
        /// </summary>
        protected ViewNotificationPopup m_viewPopup;
        protected SendNotificationPopup m_sendPopup;
        
        protected ComplexDataGrid m_grid;
        readonly List<int> m_widths = new List<int>() { 100, 100, 50 };
        /// <summary>
        /// Design widths of the three header columns, turned into absolute grid widths by
        /// RefreshTableWidths.
        /// </summary>
        protected List<int> m_designWidths;
        /// <summary>
        /// Shared list handed to the grid's constructor and later to SetHeaderWidths;
        /// RefreshTableWidths clears and refills it in place.
        /// </summary>
        protected List<KeyValuePair<int, GridUnitType>> m_vTableWidths = new List<KeyValuePair<int, GridUnitType>>();

        /// <summary>
        /// Stays false until the first full load finishes, so RefreshNotificationsTable does
        /// nothing before the notification list is available.
        /// </summary>
        protected bool m_bDataLoaded;

        public AdminNotificationsPage(MainPage prevPage) : base(prevPage)
        {
            // Assumes the base page's Content is a ContentView whose first child is an
            // AbsoluteLayout; the cast fails otherwise.
            var rootLayout = (Content as ContentView).Children[0] as AbsoluteLayout;

            m_mainLayout = new AbsoluteLayout { Padding = new Thickness(0), Margin = new Thickness(0), VerticalOptions = LayoutOptions.StartAndExpand, HorizontalOptions = LayoutOptions.StartAndExpand, HeightRequest = PageFactory.GetInstance.GetDeviceHeight(), WidthRequest = PageFactory.GetInstance.GetDeviceWidth() };
            var mainScrollView = new ScrollView { Padding = new Thickness(0), Margin = new Thickness(0), Content = m_mainLayout, Orientation = ScrollOrientation.Vertical, HeightRequest = PageFactory.GetInstance.GetDeviceHeight() };
            rootLayout.Children.Add(mainScrollView, new Rectangle(0d, 0d, 1d, 1d), AbsoluteLayoutFlags.All);

            m_designWidths = new List<int>() { 100, 100, 50 };
            // m_grid is still null here, so this call only fills m_vTableWidths, which the grid
            // constructor below then receives.
            RefreshTableWidths(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());

            var buttonHeight = GetButtonHeight(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());

            m_grid = new ComplexDataGrid(this, m_vTableWidths, "Filtro");
            m_grid.SetListMode(true);
            m_grid.RefreshOrientation(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
            // Proportional bounds: the grid is centered horizontally and takes 0.8 of the height
            // minus the button height, leaving room for the button placed at 0.97.
            m_mainLayout.Children.Add(m_grid, new Rectangle(0.5, 0.6, ComplexDataGrid.s_bodyWidthScale, 0.8 - buttonHeight), AbsoluteLayoutFlags.All);

            m_grid.AddHeaderView(new TableHeaderLabel("Título", 0, TextAlignment.Start), 0);
            m_grid.AddHeaderView(new TableHeaderLabel("Fecha de Envío", 1, TextAlignment.Start), 1);
            m_grid.AddHeaderView(new TableHeaderLabel("Estado", 2, TextAlignment.Start), 2);

            m_sendNotificationButton = new FramedButton("Enviar Notificación", AppManager.GetInstance.GetAppConfig().buttonColor, SendNotification_Clicked, Base.TextGroup.Buttons);
            m_sendNotificationButton.GetLabel().FontAttributes = FontAttributes.Bold;
            m_mainLayout.Children.Add(m_sendNotificationButton, new Rectangle(0.5, 0.97, ComplexDataGrid.s_bodyWidthScale, buttonHeight), AbsoluteLayoutFlags.All);

            var headerFrame = new Frame() { BackgroundColor = new Color(0.957, 0.957, 0.957), Padding = new Thickness(0), Margin = new Thickness(0), CornerRadius = 20 };
            // The negative Y offset pushes the rounded frame partly above the top edge, so mostly
            // its lower rounded corners show behind the header.
            m_mainLayout.Children.Add(headerFrame, new Rectangle(0.5, -0.075, 1.0, 0.2), AbsoluteLayoutFlags.All);

            var headerLayout = new AbsoluteLayout() { BackgroundColor = Color.Transparent };
            m_mainLayout.Children.Add(headerLayout, new Rectangle(0.5, 0.0, 1.0, 0.1), AbsoluteLayoutFlags.All);

            var backImage = new Image { Aspect = Aspect.AspectFit, Source = GetPath("ic_flecha.png"), HorizontalOptions = LayoutOptions.StartAndExpand };
            headerLayout.Children.Add(backImage, new Rectangle(0.1, 1.1, 0.3, 0.3), AbsoluteLayoutFlags.All);

            // One recognizer is shared by the back arrow and the title, so tapping either pops the
            // page.
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, ex) => {
                PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
			};
			backImage.GestureRecognizers.Add(tapGestureRecognizer);

            var titleLayout = new AbsoluteLayout();
            var centerTitle = new CustomLabel { FontSize = 12, FontFamily = s_defaultFontFamily, TextColor = AppManager.GetInstance.GetAppConfig().buttonColor, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Start, Text = "Notificaciones", ResizeGroup = Base.TextGroup.PopupTitle, ParentHeightMargin = 1, ParentWidthMargin = 1, CheckSize = true };
            titleLayout.Children.Add(centerTitle, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            headerLayout.Children.Add(titleLayout, new Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);
            titleLayout.GestureRecognizers.Add(tapGestureRecognizer);

            // Popups are added after all other views so, as later AbsoluteLayout children, they
            // draw on top of the grid and header.
            m_viewPopup = new ViewNotificationPopup(this);
            m_mainLayout.Children.Add(m_viewPopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            m_sendPopup = new SendNotificationPopup(this);
            m_mainLayout.Children.Add(m_sendPopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            OnLoadFinished();
        }

        /// <summary>
        /// Rebuilds absolute column widths from m_designWidths and, once the grid exists, pushes
        /// them to it, redoes its layout for the given size and redraws the rows.
        /// </summary>
        protected void RefreshTableWidths(double width, double height)
        {
            m_vTableWidths.Clear();
            foreach (var size in m_designWidths)
                m_vTableWidths.Add(new KeyValuePair<int, GridUnitType>(size, GridUnitType.Absolute));

            if (m_grid != null)
            {
                m_grid.SetHeaderWidths(m_vTableWidths);
                m_grid.SetListMode(true);
                m_grid.RefreshOrientation(width, height);
                
                RefreshNotificationsTable();
            }
        }

        /// <summary>
        /// Each EnqueueRequest runs because |= does not short-circuit; bSended is true if any of
        /// the four requests was actually queued.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            AppManager.GetInstance.AddCaller(this);

            var bSended = AppManager.GetInstance.EnqueueRequest(AppManager.GET_FAV_NOTIFICATIONS, false);
            bSended |= AppManager.GetInstance.EnqueueRequest(AppManager.GET_USERS, false);
            bSended |= AppManager.GetInstance.EnqueueRequest(AppManager.GET_CLASSROOMS, false);

            bSended |= AppManager.GetInstance.EnqueueRequest(AppManager.GET_NOTIFICATIONS, false);

            // With work queued, input is blocked and the spinner shown until QueryFinished sees no
            // pending requests; otherwise the data is treated as already loaded and the table is
            // drawn at once.
            if (bSended == true)
            {
                m_requestProcess = true;
                m_mainLayout.InputTransparent = true;
                SetLoadingVisible(true);
            }
            else
            {
                m_bDataLoaded = true;
                m_requestProcess = false;
                RefreshNotificationsTable();
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false);
            }
        }

        /// <summary>
        /// Unregistering here stops AppManager from delivering results to a page that is no longer
        /// shown.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            AppManager.GetInstance.RemoveCaller(this);
        }

        /// <summary>
        /// Lets the base page handle the result first and stops if it returns true; otherwise it
        /// reacts per query name and always returns false.
        /// </summary>
        public override bool QueryFinished(string query, int value, string result)
        {
            if (base.QueryFinished(query, value, result) == true)
                return true;

            if (value == (int)ErrorCode.OK)
            {
                // After a successful send the popup closes and the notification list is requested
                // again with true as the second argument, so the table can pick up the new entry.
                if (query == "send_notification")
                {
                    ShowInfoPopup("Enviada", "La notificación ha sido enviada con éxito.");
                    m_sendPopup.HidePopup();

                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_NOTIFICATIONS, true);
                }
                else if (query == "add_fav_notification")
                {
                    ShowInfoPopup("Guardada", "La notificación ha sido guardada en la lista de favoritos con éxito.");

                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_FAV_NOTIFICATIONS, true);
                }
                else if (query == "delete_fav_notification")
                {
                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_FAV_NOTIFICATIONS, true);
                }
                else if (query == "send_file")
                {
                    m_requestProcess = false;
                    m_sendPopup.RefreshSelectedImage();
                    m_mainLayout.InputTransparent = false;
                    SetLoadingVisible(false);
                }
                else if (AppManager.GetInstance.AreTherePendingRequests() == false && m_requestProcess == true)
                {
                    m_bDataLoaded = true;
                    m_requestProcess = false;
                    RefreshNotificationsTable();
                    m_mainLayout.InputTransparent = false;
                    SetLoadingVisible(false);

                    // Reached only when get_fav_notifications is the last request of the batch to
                    // complete; it then also refreshes the favorites list in the send popup.
                    if (query == "get_fav_notifications")
                    {
                        m_sendPopup.RefreshFavoritesList();
                    }
                }
            }
            else
            {
                // On an expired session the page pops to the root before the alert; for any error
                // the input block, process flag and spinner are reset.
                if (value != (int)ErrorCode.SESSION_EXPIRED)
                {
                    ShowErrorPopup("Error", "Ha ocurrido un error");
                }
                else
                {
                    PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                    DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                }
                m_mainLayout.InputTransparent = false;
                m_requestProcess = false;
                SetLoadingVisible(false);
            }

            return false;
        }

        /// <summary>
        /// Filters the notification list by a case-insensitive title match against the grid filter,
        /// sorts by the grid's sort column, then adds one card-style row per notification in the
        /// current page.
        /// </summary>
        private void RefreshNotificationsTable()
        {
            if (m_bDataLoaded == true)
            {
                List<Models.NotificationInfo> vTableList = AppManager.GetInstance.GetNotificationsList();

                // An empty filter text matches every title, since every string contains the empty
                // string.
                var vSortedList = vTableList.Where(n => n.title.ToLower().Contains(m_grid.GetFilterText().ToLower()) == true);

                var iRow = 0;

                // Existing rows are removed first, so each call fully redraws the body.
                m_grid.CleanBody();

                var iSortIndex = m_grid.GetSortIndex();

                switch (iSortIndex)
                {
                    case 0:
                        if (m_grid.IsSortAscending() == true)
                            vSortedList = vSortedList.OrderBy(n => n.title);
                        else
                            vSortedList = vSortedList.OrderByDescending(n => n.title);
                        break;
                    case 1:
                        // The date column sorts by the date formatted with s_USER_DateTimeFormat,
                        // so order follows that text rather than the DateTime value.
                        if (m_grid.IsSortAscending() == true)
                            vSortedList = vSortedList.OrderBy(n => n.send_date.ToString(s_USER_DateTimeFormat));
                        else
                            vSortedList = vSortedList.OrderByDescending(n => n.send_date.ToString(s_USER_DateTimeFormat));
                        break;
                    case 2:
                        if (m_grid.IsSortAscending() == true)
                            vSortedList = vSortedList.OrderBy(n => Models.NotificationInfo.GetNotificationStatusName(n.status));
                        else
                            vSortedList = vSortedList.OrderByDescending(n => Models.NotificationInfo.GetNotificationStatusName(n.status));
                        break;
                    // Cases 3 and 4 sort by pending and sent device counts; any other index leaves
                    // the filtered order unchanged.
                    case 3:
                        if (m_grid.IsSortAscending() == true)
                            vSortedList = vSortedList.OrderBy(n => n.devices_pending);
                        else
                            vSortedList = vSortedList.OrderByDescending(n => n.devices_pending);
                        break;
                    case 4:
                        if (m_grid.IsSortAscending() == true)
                            vSortedList = vSortedList.OrderBy(n => n.devices_sent);
                        else
                            vSortedList = vSortedList.OrderByDescending(n => n.devices_sent);
                        break;
                }

                // Paging example: with skip 20, limit 10 and 25 matches, only items 20 to 24 are
                // rendered.
                foreach (var notification in vSortedList.Skip(m_grid.GetSkipCount()).Take(m_grid.GetRowsLimit()))
                {
                    // RowId carries the notification id, which a table click passes back as the
                    // TableClick parameter.
                    var gridContent = new TableRowGrid { Padding = new Thickness(0,0), Margin = new Thickness(0, 0), BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.Center, RowId = notification.unique_id, WidthRequest = PageFactory.GetInstance.GetDeviceWidth() * ComplexDataGrid.s_bodyWidthScale};
                    // Each row is a two-column grid: a field caption in column 0 and its value in
                    // column 1.
                    gridContent.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(2, GridUnitType.Star) });
                    gridContent.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(3, GridUnitType.Star) });

                    var elementIndex = 0;

                    gridContent.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                    gridContent.Children.Add(new TableLabel("Título", TextAlignment.Start), 0, elementIndex);
                    // elementIndex is incremented only on the value label, so caption and value
                    // share the same grid row.
                    gridContent.Children.Add(new TableLabel(notification.title, TextAlignment.Start), 1, elementIndex++);

                    gridContent.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                    gridContent.Children.Add(new TableLabel("Fecha de Envío", TextAlignment.Start), 0, elementIndex);
                    gridContent.Children.Add(new TableLabel(notification.send_date.ToString(s_USER_DateTimeMinutesFormat), TextAlignment.Start), 1, elementIndex++);

                    gridContent.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                    gridContent.Children.Add(new TableLabel("Estado", TextAlignment.Start), 0, elementIndex);
                    gridContent.Children.Add(new TableLabel(Models.NotificationInfo.GetNotificationStatusName(notification.status), TextAlignment.Start), 1, elementIndex++);

                    gridContent.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                    gridContent.Children.Add(new TableLabel("Enviados", TextAlignment.Start), 0, elementIndex);
                    gridContent.Children.Add(new TableLabel(notification.devices_sent.ToString(), TextAlignment.Start), 1, elementIndex++);

                    gridContent.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                    gridContent.Children.Add(new TableLabel("Pendientes", TextAlignment.Start), 0, elementIndex);
                    gridContent.Children.Add(new TableLabel(notification.devices_pending.ToString(), TextAlignment.Start), 1, elementIndex++);

                    gridContent.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                    // CustomId tags the button with the notification id so
                    // ResendNotification_Clicked knows which one to resend.
                    gridContent.Children.Add(new FramedButton("Reenviar", AppManager.GetInstance.GetAppConfig().buttonColor, ResendNotification_Clicked, Base.TextGroup.Buttons) { CustomId = notification.unique_id }, 1, elementIndex++);

                    // elementIndex ends at 6 (five fields plus the button), so each row gets a
                    // height factor of 0.6 * 6 = 3.6.
                    m_grid.AddBodyRow(iRow, gridContent, 0.6 * elementIndex);

                    iRow++;
                }

                // Continuing the example: SetDataResumeInfo(20, min(30, 25) = 25, 25, total list
                // count) reports the visible range, filtered count and unfiltered count.
                m_grid.SetDataResumeInfo(m_grid.GetSkipCount(), Math.Min(m_grid.GetSkipCount() + m_grid.GetRowsLimit(), vSortedList.Count()), vSortedList.Count(), vTableList.Count(), true);
            }
        }

        protected void SendNotification_Clicked(object sender, EventArgs e)
        {
            m_sendPopup.ShowPopup();
        }

        /// <summary>
        /// Reads the notification id from the CustomId of the FramedButton that raised the event; a
        /// sender of another type would make the cast null.
        /// </summary>
        protected void ViewNotification_Clicked(object sender, EventArgs e) 
        {
            m_viewPopup.ShowPopup((sender as FramedButton).CustomId);
        }

        protected void ResendNotification_Clicked(object sender, EventArgs e)
        {
            m_sendPopup.ShowResendPopup((sender as FramedButton).CustomId);
        }

        /// <summary>
        /// Central dispatcher for actions reported by the grids and popups; the base implementation
        /// runs first for every option.
        /// </summary>
        public override void OptionsCallback(string option, string param, int id)
        {
            base.OptionsCallback(option, param, id);

            // The param names which grid asked for a refresh; anything not matched falls back to
            // the notifications table.
            if (option == "datagrid_refresh")
            {
                if (param == "select_user_grid")
                    m_sendPopup.RefreshSelectedUsersPopup();
                else if (param == "notif_fav_grid")
                    m_sendPopup.RefreshFavoritesList();
                else
                    RefreshNotificationsTable();
            }
            else if (option == "user_selected")
            {
                m_sendPopup.RefreshSelectedUsers();
            }
            else if (option == "image_selected")
            {
                m_sendPopup.SetNotificationImage(param);
            }
            else if (option == "file_selected")
            {
                // Upload and request options set m_requestProcess and show the spinner;
                // QueryFinished clears them when the result arrives.
                m_requestProcess = true;
                SetLoadingVisible(true);
                DataManager.GetInstance.SendFile("upload_image", param, this);
            }
            else if (option == "send_notification" || option == "add_fav_notification" || option == "delete_fav_notification")
            {
                m_requestProcess = true;
                SetLoadingVisible(true);
                DataManager.GetInstance.StartRequest(option, param, this);
            }
            else if (option == "confirm_delete_favorite")
            {
                // The inner object uses backslash-escaped quotes so it is carried as a string
                // value inside the outer JSON, which also holds the app name, password field,
                // JSON-escaped employee name and employee code from AppManager.
                if (param == "accept")
                {
                    string strParams = "{\\\"unique_id\\\":" + id + "}";
                    string json = "{\"action\":\"delete_fav_notification\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                    json += ",\"notification\":\"" + strParams + "\"}";
                    // Re-enters this method with delete_fav_notification so the delete goes
                    // through the same request path as the other favorite actions.
                    OptionsCallback("delete_fav_notification", json, -1);
                }

                // The confirm popup closes whether or not the user accepted.
                HideConfirmPopup();
            }
        }

        /// <summary>
        /// Go_Back closes the topmost visible popup, checking the view popup before the send popup,
        /// and only falls back to the base handler when none is open.
        /// </summary>
        public override void CustomCallback(string callback, string param)
        {
            if (callback == "Go_Back")
            {
                if (m_viewPopup.IsVisible == true)
                {
                    m_viewPopup.HidePopup();
                }
                else if (m_sendPopup.IsVisible == true)
                {
                    m_sendPopup.OnBackButtonPressed();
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

            // UserClick and TableClick are handled after the base handler has run; int.Parse
            // throws if param is not an integer.
            if (callback == "UserClick")
            {
                m_sendPopup.SelectUser(int.Parse(param));
            }
            else if (callback == "TableClick")
            {
                m_viewPopup.ShowPopup(int.Parse(param));
            }
        }

        /// <summary>
        /// Returning true consumes the hardware back press while a popup is open, so it closes the
        /// popup instead of leaving the page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (m_viewPopup.IsVisible == true)
            {
                m_viewPopup.HidePopup();
                return true;
            }
            else if (m_sendPopup.IsVisible == true)
            {
                m_sendPopup.OnBackButtonPressed();
                return true;
            }

            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Updates the shared device sizes and margins on every size change and resizes the main
        /// layout and grid to the area left inside the margins.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            var safeArea = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(this.On<Xamarin.Forms.PlatformConfiguration.iOS>());
            // Margins are set only when some safe-area inset is non-zero; in landscape the top
            // margin gets an extra 5% of the height, so a 400-high screen adds 20.
            if (safeArea.Top != 0 || safeArea.Bottom != 0 || safeArea.Left != 0 || safeArea.Right != 0)
            {
                if (width > height)
                {
                    PageFactory.GetInstance.SetMargins(safeArea.Top + (height * 0.05), safeArea.Bottom, safeArea.Left, safeArea.Right);
                }
                else
                {
                    PageFactory.GetInstance.SetMargins(safeArea.Top, safeArea.Bottom, safeArea.Left, safeArea.Right);
                }
            }

            // Device sizes are stored before the content size below is computed, since those sizes
            // are read back from PageFactory.
            PageFactory.GetInstance.SetDeviceSizes(height, width);
            PageFactory.GetInstance.LoadNextPage(this);

            if (m_mainLayout != null && width > 0 && height > 0)
            {
                // Width removes both side margins while height removes only the bottom margin,
                // e.g. width 400 with 20 and 20 margins gives 360.
                var contentWidth = PageFactory.GetInstance.GetDeviceWidth() - (PageFactory.GetInstance.GetLeftMargin() + PageFactory.GetInstance.GetRightMargin());
                var contentHeight = PageFactory.GetInstance.GetDeviceHeight() - PageFactory.GetInstance.GetBottomMargin();

                m_mainLayout.HeightRequest = contentHeight;

                if (m_grid != null)
                {
                    m_grid.WidthRequest = contentWidth; 
                }
            }
        }
    }
}
