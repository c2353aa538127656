/*
 * Builds and drives an admin screen that lists client users in a filterable, sortable, paged grid
 * and opens popups to create or edit a user or send them a notification. On appearing it registers
 * with AppManager and queues the users and favourite-notification fetches. Results come back
 * through QueryFinished, which redraws the table once nothing else is pending. Popup actions come
 * back through OptionsCallback, which starts server requests via DataManager and keeps the loading
 * overlay and input blocking in step with m_requestProcess. Size changes feed the new dimensions
 * and safe-area margins into PageFactory, then resize the layout and grid.
 */
using Ixreza.Models;
using Ixreza.Popups;
using static Ixreza.Base;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Ixreza.Views
{
    public class AdminUsersPage : MainPage, IWebQueryCallable
    {
        protected FramedButton m_createButton;

        /// <summary>
        /// Working copy of the user being edited, or a blank one for creation; the
        /// "show_notification_popup" option reads its unique_id, so a popup must be opened first.
        /// </summary>
        protected UserInfo m_currentInfo = null;

        protected EditUserPopup m_userInfoPopup;

        protected SendNotificationPopup m_notificationPopup;

        /// <summary>
        /// Design column widths in absolute units, one per header, turned into m_vTableWidths by
        /// RefreshTableWidths.
        /// </summary>
        protected List<int> m_designWidths;
        protected ComplexDataGrid m_grid;

        /// <summary>
        /// Header texts are shown in the grid header and also reused, by index, as the row captions
        /// in each list-mode row of RefreshUsersTable.
        /// </summary>
        protected List<string> m_headers = new List<string> { "Nombre", "Apellidos", "Teléfono", "Email", "Acciones" };
        protected List<KeyValuePair<int, GridUnitType>> m_vTableWidths = new List<KeyValuePair<int, GridUnitType>>();

        /// <summary>
        /// Stays false until the first users fetch completes, and RefreshUsersTable draws nothing
        /// while it is false, so the grid is not filled from an unloaded list.
        /// </summary>
        protected bool m_bDataLoaded = false;

        public AdminUsersPage(MainPage prevPage) : base(prevPage)
        {
            // The base page is expected to put an AbsoluteLayout as the first child of its
            // ContentView content; the cast throws if it does not.
            AbsoluteLayout mainLayoutContainer = (AbsoluteLayout)((ContentView)Content).Children[0];

            m_mainLayout = new AbsoluteLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false),
                WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false),
            };

            ScrollView scrollContainer = new ScrollView
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
                Content = m_mainLayout,
                Orientation = ScrollOrientation.Vertical,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false)
            };

            // Proportional flags with rectangle (0,0,1,1) make the scroll view fill the whole
            // container.
            mainLayoutContainer.Children.Add(scrollContainer, new Rectangle(0, 0, 1.0, 1.0), AbsoluteLayoutFlags.All);

            m_designWidths = new List<int> { 100, 150, 100, 100, 100 };

            // Runs before m_grid exists, so it only fills m_vTableWidths for the grid constructor
            // and skips the redraw branch.
            RefreshTableWidths(PageFactory.GetInstance.GetDeviceWidth(false), PageFactory.GetInstance.GetDeviceHeight(false));

            double buttonHeight = GetButtonHeight(PageFactory.GetInstance.GetDeviceWidth(false), PageFactory.GetInstance.GetDeviceHeight(false), 1.0);

            m_grid = new ComplexDataGrid(this, m_vTableWidths,
                "Filtro", null, false);
            m_grid.SetListMode(true);
            m_grid.RefreshOrientation(PageFactory.GetInstance.GetDeviceWidth(false), PageFactory.GetInstance.GetDeviceHeight(false));
            // Grid is centred horizontally at 60% height; its height is 0.8 minus the button's
            // proportional height, leaving room for the create button placed at 0.97 below it.
            m_mainLayout.Children.Add(m_grid, new Rectangle(0.5, 0.6, ComplexDataGrid.s_bodyWidthScale, 0.8 - buttonHeight), AbsoluteLayoutFlags.All);

            m_grid.AddHeaderView(new TableHeaderLabel(m_headers[0], 0), 0);
            m_grid.AddHeaderView(new TableHeaderLabel(m_headers[1], 1), 1);
            m_grid.AddHeaderView(new TableHeaderLabel(m_headers[2], 2), 2);
            m_grid.AddHeaderView(new TableHeaderLabel(m_headers[3], 3), 3);
            m_grid.AddHeaderView(new TableHeaderLabel(m_headers[4], 4, Xamarin.Forms.TextAlignment.Center), 4);

            m_createButton = new FramedButton("Crear Cliente", AppManager.GetInstance.GetAppConfig().buttonColor, CreateButton_Clicked);
            m_createButton.GetLabel().FontAttributes = FontAttributes.Bold;
            m_mainLayout.Children.Add(m_createButton, new Rectangle(0.5, 0.97, ComplexDataGrid.s_bodyWidthScale, buttonHeight), AbsoluteLayoutFlags.All);

            Frame roundedContainer = new Frame
            {
                BackgroundColor = new Color(0.957, 0.957, 0.957),
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0),
                CornerRadius = 20
            };

            // A Y of -0.075 with proportional flags pushes the rounded frame partly above the top
            // edge, so only its lower rounded corners show behind the header.
            m_mainLayout.Children.Add(roundedContainer, new Rectangle(0.5, -0.075, 1, 0.20),
                AbsoluteLayoutFlags.All);

            AbsoluteLayout headerLayout = new AbsoluteLayout()
            {
                BackgroundColor = Color.Transparent
            };

            m_mainLayout.Children.Add(headerLayout, new Rectangle(0.5, 0, 1.0, 0.1),
                            AbsoluteLayoutFlags.All);

            // Back Button

            Image backButton_Image = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("ic_flecha.png"),
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            // Y of 1.1 places the arrow slightly below the header strip's proportional bottom
            // anchor.
            headerLayout.Children.Add(backButton_Image, new Rectangle(0.1, 1.1, 0.3, 0.3),
                AbsoluteLayoutFlags.All);
            TapGestureRecognizer backButton_GestureRecognizer = new TapGestureRecognizer();
            backButton_GestureRecognizer.Tapped += (s, ex) =>
            {
                // Routes the back action through PageFactory as a one-level pop rather than
                // calling Navigation directly.
                PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
            };
            backButton_Image.GestureRecognizers.Add(backButton_GestureRecognizer);

            AbsoluteLayout navbarContainer = new AbsoluteLayout();

            CustomLabel titleLabel = new CustomLabel
            {
                FontSize = 12,
                FontFamily = Base.s_defaultFontFamily,
                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start,
                Text = "Clientes",
                ResizeGroup = TextGroup.PopupTitle,
                ParentHeightMargin = 1.0,
                ParentWidthMargin = 1.0,
                CheckSize = true
            };
            navbarContainer.Children.Add(titleLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            headerLayout.Children.Add(navbarContainer, new Rectangle(0.6, 1.1, 0.8, 0.3),
                AbsoluteLayoutFlags.All);
            // The same recognizer is attached to the title as well, so tapping either the arrow or
            // the title goes back.
            navbarContainer.GestureRecognizers.Add(backButton_GestureRecognizer);

            m_userInfoPopup = new EditUserPopup(this);
            // Popups are added after every other child, so they draw above the grid and header
            // when shown; each covers the full layout.
            m_mainLayout.Children.Add(m_userInfoPopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            m_notificationPopup = new SendNotificationPopup(this);
            m_mainLayout.Children.Add(m_notificationPopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            // Lets the base page finish its setup after all views exist.
            OnLoadFinished();
        }

        /// <summary>
        /// Rebuilds the absolute column widths from m_designWidths; when the grid exists it also
        /// pushes them into the grid, re-applies list mode and orientation for the given size, and
        /// redraws the rows.
        /// </summary>
        protected void RefreshTableWidths(double width, double height)
        {
            m_vTableWidths.Clear();
            foreach (int size in m_designWidths)
                m_vTableWidths.Add(new KeyValuePair<int, GridUnitType>(size, GridUnitType.Absolute));

            if (m_grid != null)
            {
                m_grid.SetHeaderWidths(m_vTableWidths);
                m_grid.SetListMode(true);
                m_grid.RefreshOrientation(width, height);
                RefreshUsersTable();
            }
        }

        /// <summary>
        /// The sender must be a FramedButton whose CustomId is a user id; a missing user opens the
        /// popup on a blank UserInfo instead.
        /// </summary>
        void EditButton_Clicked(object sender, EventArgs e)
        {
            UserInfo auxInfo = AppManager.GetInstance.GetUserInfo((sender as FramedButton).CustomId);
            // Copies the stored user so edits in the popup do not change the AppManager list until
            // a save succeeds.
            m_currentInfo = (auxInfo != null) ? new UserInfo(auxInfo) : new UserInfo();

            m_userInfoPopup.ShowPopup(m_currentInfo);
        }

        void CreateButton_Clicked(object sender, EventArgs e)
        {
            m_currentInfo = new UserInfo();
            m_userInfoPopup.ShowPopup(m_currentInfo);
        }

        /// <summary>
        /// Queues both fetches; if either was queued, input is blocked and the spinner shown until
        /// QueryFinished clears them, otherwise cached data is drawn at once.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Registering as a caller lets AppManager report queued request results back to this
            // page; OnDisappearing removes it.
            AppManager.GetInstance.AddCaller(this);

            bool request = AppManager.GetInstance.EnqueueRequest(AppManager.GET_FAV_NOTIFICATIONS);

            // The call sits on the left of the OR so the users fetch is always queued even when
            // the favourites fetch already set request to true.
            request = AppManager.GetInstance.EnqueueRequest(AppManager.GET_USERS) || request;

            if (request)
            {
                m_requestProcess = true;
                m_mainLayout.InputTransparent = true;
                SetLoadingVisible(true);
            }
            else
            {
                m_bDataLoaded = true;
                m_requestProcess = false;
                RefreshUsersTable();
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            AppManager.GetInstance.RemoveCaller(this);
        }

        /// <summary>
        /// Returns true only when the base class handled the query; otherwise handles it here and
        /// returns false. Mutating queries refresh the relevant list by re-queuing a fetch, and
        /// fetch results redraw only after all pending requests have finished.
        /// </summary>
        public override bool QueryFinished(string query, int value, string result)
        {
            // Base handling takes priority; anything it consumes is not processed twice here.
            if (base.QueryFinished(query, value, result))
                return true;

            if (value == (int)ErrorCode.OK)
            {
                if (query == "send_notification")
                {
                    ShowInfoPopup("Enviada", "La notificación ha sido enviada con éxito.");
                    // Closes the popup only after the server confirms, so a failed send leaves the
                    // user's input in place.
                    m_notificationPopup.HidePopup();
                    m_requestProcess = false;
                    SetLoadingVisible(false);
                }
                else if (query == "send_file")
                {
                    m_requestProcess = false;
                    // A completed upload makes the notification popup re-read its chosen image.
                    m_notificationPopup.RefreshSelectedImage();
                    m_mainLayout.InputTransparent = false;
                    SetLoadingVisible(false);
                }
                else if (query == "add_fav_notification")
                {
                    ShowInfoPopup("Guardada", "La notificación ha sido guardada en la lista de favoritos con éxito.");
                    // Forcing the favourites fetch with true refreshes the popup list; its result
                    // arrives later as get_fav_notifications.
                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_FAV_NOTIFICATIONS, true);
                }
                else if (query == "delete_fav_notification")
                {
                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_FAV_NOTIFICATIONS, true);
                }
                else if (query == "create_user" || query == "update_user" || query == "delete_user")
                {
                    m_userInfoPopup.HidePopup();
                    // The edit popup closes only on success, and a forced users fetch brings the
                    // table up to date; its result reaches the last branch below.
                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_USERS, true);
                }
                else if (!AppManager.GetInstance.AreTherePendingRequests())
                {
                    SetLoadingVisible(false);
                    
                    if (query == "get_fav_notifications")
                    {
                        m_notificationPopup.RefreshFavoritesList();
                        m_requestProcess = false;

                        // A favourites result can be the last one back on first load; this draws
                        // the users table that the users result skipped while requests were still
                        // pending.
                        if (!m_bDataLoaded)
                        {
                            m_bDataLoaded = true;
                            m_requestProcess = false;
                            RefreshUsersTable();
                            m_mainLayout.InputTransparent = false;
                        }
                    }
                    else
                    {
                        // Any other successful query reaching here, such as the users fetch, marks
                        // data loaded and redraws.
                        m_bDataLoaded = true;
                        m_requestProcess = false;
                        RefreshUsersTable();
                        m_mainLayout.InputTransparent = false;
                    }
                }
            }
            else
            {
                if (value == (int)ErrorCode.SESSION_EXPIRED)
                {
                    // An expired session pops to the root page before showing the alert.
                    PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                    DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                }
                else
                {
                    ShowErrorPopup("Error", "Ha ocurrido un error");
                }
                // Every failure path clears the busy state so the page is usable again.
                m_requestProcess = false;
                m_mainLayout.InputTransparent = false;
                SetLoadingVisible(false);
            }
            return false;
        }

        /// <summary>
        /// Filters, sorts and pages the cached users list, then rebuilds the grid body with one row
        /// block per user and updates the paging summary. Does nothing before the first load.
        /// </summary>
        void RefreshUsersTable()
        {
            if (m_bDataLoaded)
            {
                List<UserInfo> originalList = AppManager.GetInstance.GetUsersList();
                // Case-insensitive substring match of the grid's filter text against each full
                // name; an empty filter keeps everyone.
                IEnumerable<UserInfo> virtualList = originalList.Where(e => e.GetCompleteName().ToLower().Contains(m_grid.GetFilterText().ToLower()));
                int rowCount = 0;

                m_grid.CleanBody();

                int sortIndex = m_grid.GetSortIndex();
                // Sort index matches header positions 0 to 4; any other value, such as no sort
                // selected, keeps the list order.
                switch (sortIndex)
                {
                    case 0:
                        if (m_grid.IsSortAscending())
                            virtualList = virtualList.OrderBy(u => u.name);
                        else
                            virtualList = virtualList.OrderByDescending(u => u.name);
                        break;
                    case 1:
                        if (m_grid.IsSortAscending())
                            virtualList = virtualList.OrderBy(u => u.surname);
                        else
                            virtualList = virtualList.OrderByDescending(u => u.surname);
                        break;
                    case 2:
                        if (m_grid.IsSortAscending())
                            virtualList = virtualList.OrderBy(u => u.phone);
                        else
                            virtualList = virtualList.OrderByDescending(u => u.phone);
                        break;
                    case 3:
                        if (m_grid.IsSortAscending())
                            virtualList = virtualList.OrderBy(u => u.email);
                        else
                            virtualList = virtualList.OrderByDescending(u => u.email);
                        break;
                    case 4:
                        if (m_grid.IsSortAscending())
                            virtualList = virtualList.OrderBy(u => UserInfo.GetStatusString(u.status));
                        else
                            virtualList = virtualList.OrderByDescending(u => UserInfo.GetStatusString(u.status));
                        break;
                    default:
                        break;
                }

                // Paging: with a skip count of 20 and a limit of 10, users 21 to 30 of the
                // filtered and sorted list are drawn.
                foreach (UserInfo userInfo in virtualList.Skip(m_grid.GetSkipCount()).Take(m_grid.GetRowsLimit()))
                {
                    TableRowGrid auxGrid = new TableRowGrid
                    {
                        Padding = new Thickness(0, 0, 0, 0),
                        Margin = new Thickness(0, 0, 0, 0),
                        BackgroundColor = Color.Transparent,
                        VerticalOptions = LayoutOptions.Center,
                        RowSpacing = 0,
                        ColumnSpacing = 0,
                        RowId = userInfo.unique_id,
                        WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * ComplexDataGrid.s_bodyWidthScale
                    };

                    // Star widths 3:6:1 give captions 30% and values 60% of the row, leaving the
                    // last 10% empty.
                    auxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                    auxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
                    auxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    int rowIdx = 0;

                    auxGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    auxGrid.Children.Add(new TableLabel(m_headers[rowIdx]), 0, rowIdx);
                    // rowIdx is read for the caption and incremented on the value cell, so each
                    // caption and value share a grid row.
                    auxGrid.Children.Add(new TableLabel(userInfo.name) { LineBreakMode = LineBreakMode.TailTruncation}, 1, rowIdx++);

                    auxGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    auxGrid.Children.Add(new TableLabel(m_headers[rowIdx]), 0, rowIdx);
                    auxGrid.Children.Add(new TableLabel(userInfo.surname) { LineBreakMode = LineBreakMode.TailTruncation}, 1, rowIdx++);

                    auxGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    auxGrid.Children.Add(new TableLabel(m_headers[rowIdx]), 0, rowIdx);
                    auxGrid.Children.Add(new TableLabel(userInfo.phone) { LineBreakMode = LineBreakMode.TailTruncation}, 1, rowIdx++);

                    auxGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    auxGrid.Children.Add(new TableLabel(m_headers[rowIdx]), 0, rowIdx);
                    auxGrid.Children.Add(new TableLabel(userInfo.email) { LineBreakMode = LineBreakMode.TailTruncation}, 1, rowIdx++);

                    // Row height scales with the number of caption rows: four rows give 0.6 * 4 =
                    // 2.4.
                    m_grid.AddBodyRow(rowCount, auxGrid, 0.6 * rowIdx);
                    rowCount++;
                }

                // Summary arguments are start, end, filtered count and total; with skip 20, limit
                // 10 and 25 filtered, end is Math.Min(30, 25) = 25.
                m_grid.SetDataResumeInfo(m_grid.GetSkipCount(),
                    Math.Min(m_grid.GetSkipCount() + m_grid.GetRowsLimit(), virtualList.Count()), virtualList.Count(),originalList.Count);
            }
        }

        void SendNotificationButton_Clicked(object sender, EventArgs e)
        {
            // Finds the user by the sender button's CustomId and does nothing if none matches.
            UserInfo auxInfo = AppManager.GetInstance.GetUserInfo((sender as FramedButton).CustomId);

            if (auxInfo != null)
            {
                // Resets the recipient list so the notification targets only this user.
                m_notificationPopup.SetNotificationType(NotificationType.USERS_LIST);
                m_notificationPopup.ClearUsers();
                m_notificationPopup.AddUser(auxInfo.unique_id);
                m_notificationPopup.ShowPopup();
            }
        }

        /// <summary>
        /// Dispatches popup and grid actions after the base handler. Server actions set the busy
        /// state and start a DataManager request whose result comes back to QueryFinished; confirm
        /// options build a request JSON and re-enter this method with the server action name.
        /// </summary>
        public override void OptionsCallback(String option, String param, int id = -1)
        {
            base.OptionsCallback(option, param, id);

            // These option names double as the query names QueryFinished later receives.
            if (option == "create_user" || option == "update_user" || option == "delete_user" || option == "send_notification" || option == "add_fav_notification" || option == "delete_fav_notification")
            {
                m_requestProcess = true;

                SetLoadingVisible(true);

                DataManager.GetInstance.StartRequest(option, param, this);
            }
            else if (option == "show_notification_popup")
            {
                m_notificationPopup.SetNotificationType(NotificationType.USERS_LIST);
                m_notificationPopup.ClearUsers();
                m_notificationPopup.AddUser(m_currentInfo.unique_id);
                m_notificationPopup.ShowPopup();
            }
            else if (option == "datagrid_refresh")
            {
                // Both grids raise the same refresh option; the parameter tells the favourites
                // grid apart from the users table.
                if (param == "notif_fav_grid")
                    m_notificationPopup.RefreshFavoritesList();
                else
                    RefreshUsersTable();
            }
            else if (option == "confirm_delete_note")
            {
                // Only "accept" sends anything; every answer hides the confirm dialog.
                if (param == "accept")
                {
                    // JSON is assembled by hand: only the employee name passes through
                    // JsonConvert.ToString, which adds the quotes and escaping, while the other
                    // values are inserted raw between literal quotes.
                    string options = "{\"action\":\"delete_user_note\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                    // The info field holds a nested JSON document as an escaped string; with id 42
                    // it reads "info":"{\"unique_id\":42}".
                    options += ",\"info\":\"{\\\"unique_id\\\":" + id.ToString() + "}\"}";
                    OptionsCallback("delete_user_note", options);
                }
                HideConfirmPopup();
            }
            else if (option == "confirm_delete_user")
            {
                if (param == "accept")
                {
                    // Same request layout as the note deletion, with the
                    // delete_user_with_reservations action.
                    string options = "{\"action\":\"delete_user_with_reservations\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                    options += ",\"profile\":\"{\\\"unique_id\\\":" + id.ToString() + "}\"}";
                    // Sent under the delete_user option so the busy state is set and, on success,
                    // QueryFinished closes the edit popup and re-fetches the users.
                    OptionsCallback("delete_user", options);
                }
                HideConfirmPopup();
            }
            else if (option == "confirm_block_user")
            {
                if (param == "accept")
                {
                    // The edit popup performs the block itself once the admin accepts.
                    m_userInfoPopup.ConfirmBlockUser();
                }
                HideConfirmPopup();
            }
            else if (option == "confirm_delete_favorite")
            {
                if (param == "accept")
                {
                    // Nested notification payload is escaped so it can sit inside a quoted JSON
                    // string, as with the info field above.
                    string notification = "{\\\"unique_id\\\":" + id.ToString() + "}";
                    string options = "{\"action\":\"delete_fav_notification\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                    options += ",\"notification\":\"" + notification + "\"}";
                    OptionsCallback("delete_fav_notification", options);
                }
                HideConfirmPopup();
            } 
            else if (option == "image_selected")
            {
                // Only stores the chosen image in the popup; no upload starts here.
                m_notificationPopup.SetNotificationImage(param);
            }
            else if (option == "file_selected")
            {
                m_requestProcess = true;

                SetLoadingVisible(true);
                // Uploads the picked file while the busy overlay is shown; the "send_file" branch
                // of QueryFinished later clears it.
                DataManager.GetInstance.SendFile("upload_image", param, this);
            }
        }

        /// <summary>
        /// "Go_Back" closes the topmost visible popup first and only falls back to the base
        /// navigation when none is open. Every other callback goes to the base handler.
        /// </summary>
        public override void CustomCallback(String callback, String param)
        {
            if (callback == "Go_Back")
            {
                if (m_notificationPopup.IsVisible)
                {
                    m_notificationPopup.HidePopup();
                }
                else if (m_userInfoPopup.IsVisible)
                {
                    m_userInfoPopup.HidePopup();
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
            // Checked after the base call; param must be the clicked row's integer id, since
            // Int32.Parse throws on any other text.
            if (callback == "TableClick")
            {
                UserInfo auxInfo = AppManager.GetInstance.GetUserInfo(Int32.Parse(param));
                // Edits a copy, or a blank user if the id is not found, as the edit button does.
                m_currentInfo = (auxInfo != null) ? new UserInfo(auxInfo) : new UserInfo();
                m_userInfoPopup.ShowPopup(m_currentInfo);
            }
        }

        /// <summary>
        /// Returning true consumes the hardware back press so it only closes a popup; the
        /// notification popup is checked first because it sits above the edit popup.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (m_notificationPopup.IsVisible)
            {
                m_notificationPopup.HidePopup();
                return true;
            }
            else if (m_userInfoPopup.IsVisible)
            {
                m_userInfoPopup.HidePopup();
                return true;
            }
            else
            {
                return base.OnBackButtonPressed();
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Reads iOS safe-area insets; on devices without them all four are zero and margins
            // are left unchanged.
            Thickness safeAreaInsets = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());

            if (safeAreaInsets.Top != 0 || safeAreaInsets.Bottom != 0 ||
                safeAreaInsets.Left != 0 || safeAreaInsets.Right != 0)
            {
                // In landscape the top margin grows by 5% of the height: a height of 400 adds 20
                // to the inset.
                if (width > height)
                {
                    PageFactory.GetInstance.SetMargins(safeAreaInsets.Top + height * 0.05, safeAreaInsets.Bottom,
                    safeAreaInsets.Left, safeAreaInsets.Right);
                }
                else
                {
                    PageFactory.GetInstance.SetMargins(safeAreaInsets.Top, safeAreaInsets.Bottom,
                    safeAreaInsets.Left, safeAreaInsets.Right);
                }
            }

            // Argument order is height first, then width.
            PageFactory.GetInstance.SetDeviceSizes(height, width);
            PageFactory.GetInstance.LoadNextPage(this);

            // Guards against the first zero-size allocation and against calls made before the
            // layout exists.
            if (m_mainLayout != null && width > 0 && height > 0)
            {
                // Usable width is the device width minus the left and right margins; usable height
                // subtracts only the bottom margin.
                double auxWidth = (PageFactory.GetInstance.GetDeviceWidth(false) -
                    (PageFactory.GetInstance.GetLeftMargin() +
                    PageFactory.GetInstance.GetRightMargin()));
                double auxHeight = PageFactory.GetInstance.GetDeviceHeight(false) -
                    PageFactory.GetInstance.GetBottomMargin();

                m_mainLayout.HeightRequest = auxHeight;

                if (m_grid != null)
                {
                    m_grid.WidthRequest = auxWidth;
                }
            }
        }
    }
}
