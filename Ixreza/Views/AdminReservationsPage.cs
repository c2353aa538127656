/*
 * Shows an administrator the upcoming confirmed reservations in a paged, filterable grid, with
 * popups to create, edit or cancel a reservation and to pick a user. The constructor builds the
 * layout. OnAppearing registers the page with AppManager and enqueues the classroom, user and
 * reservation loads. QueryFinished fills the table once no requests are pending, and it unlocks
 * the page then. The grid and popups send user actions back through OptionsCallback and
 * CustomCallback, which start DataManager requests, open popups or redraw the table. m_bDataLoaded
 * keeps the table empty until the first load has completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Ixreza.Models;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Ixreza.Popups;
using Xamarin.Forms.Internals;
using Xamarin.Essentials;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;

namespace Ixreza.Views
{
    /// <summary>
    /// Registers itself with AppManager in OnAppearing and unregisters in OnDisappearing. Request
    /// results are handled in QueryFinished.
    /// </summary>
    public class AdminReservationsPage : MainPage, IWebQueryCallable
    {
        protected FramedButton                              m_createButton;

        /// <summary>
        /// Column widths handed to the grid as (size, unit) pairs. RefreshTableWidths rebuilds the
        /// list from m_designWidths with every unit Absolute.
        /// </summary>
        protected List<KeyValuePair<int, GridUnitType>>     m_vTableWidths = new List<KeyValuePair<int, GridUnitType>>();
        /// <summary>
        /// One design width per header column. There are five headers, added in the constructor.
        /// </summary>
        protected List<int>                                 m_designWidths;
        /// <summary>
        /// Row labels shown in each reservation card, indexed by row number in
        /// RefreshReservationsTable. It needs at least four entries, because four rows are built
        /// per card.
        /// </summary>
        protected List<string>                              m_headers;

        protected ComplexDataGrid                           m_grid;

        /// <summary>
        /// Stays false until the first load completes. RefreshReservationsTable draws nothing while
        /// it is false.
        /// </summary>
        protected bool                                      m_bDataLoaded;
        /// <summary>
        /// -1 means no user is chosen. The value is passed to the select-user popup as the
        /// preselection and is updated by the user_selected option.
        /// </summary>
        protected int                                       m_iSelectedUserId = -1;

        protected EditReservationPopup                      m_reservationInfoPopup;
        protected SelectUserPopup                           m_selectUserPopup;

        public AdminReservationsPage(MainPage prevPage) : base(prevPage)
        {
            // Expects the base page's Content to be a ContentView whose first child is an
            // AbsoluteLayout. The casts throw if it is not.
            AbsoluteLayout AbsoluteMainLayout = (AbsoluteLayout)((ContentView)this.Content).Children[0];

            m_mainLayout = new AbsoluteLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false),
                WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false),
            };

            ScrollView scroll = new ScrollView()
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
                Content = m_mainLayout,
                Orientation = ScrollOrientation.Vertical,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false),
            };

            // With AbsoluteLayoutFlags.All the rectangle (0, 0, 1, 1) is proportional, so the
            // scroll view fills the whole layout.
            AbsoluteMainLayout.Children.Add(scroll, new Xamarin.Forms.Rectangle(0.0, 0.0, 1, 1), AbsoluteLayoutFlags.All);

            m_designWidths = new List<int>() { 50, 50, 50, 50, 50 };
            m_headers = new List<string>() { "Fecha", "Nombre", "Email", "Teléfono" };

            m_vTableWidths.Clear();

            foreach (int width in m_designWidths)
            {
                m_vTableWidths.Add(new KeyValuePair<int, GridUnitType>(width, GridUnitType.Absolute));
            }

            // m_grid is still null here, so only the width list is rebuilt and the grid branch is
            // skipped.
            RefreshTableWidths(PageFactory.GetInstance.GetDeviceWidth(false), PageFactory.GetInstance.GetDeviceHeight(false));

            Frame headerFrame = new Frame
            {
                BackgroundColor = new Color(0.957, 0.957, 0.957),
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
                CornerRadius = 20
            };
            // The negative proportional Y pushes the rounded frame partly above the top edge of
            // the main layout.
            m_mainLayout.Children.Add(headerFrame, new Xamarin.Forms.Rectangle(0.5, -0.075, 1, 0.2), AbsoluteLayoutFlags.All);

            AbsoluteLayout headerLayout = new AbsoluteLayout
            {
                BackgroundColor = Color.Transparent,
            };
            m_mainLayout.Children.Add(headerLayout, new Xamarin.Forms.Rectangle(0.5, 0.0, 1, 0.1), AbsoluteLayoutFlags.All);

            Image backImage = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("ic_flecha.png"),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            headerLayout.Children.Add(backImage, new Xamarin.Forms.Rectangle(0.1, 1.1, 0.3, 0.3), AbsoluteLayoutFlags.All);
            // The same recognizer is attached to the back arrow and to the title panel, so tapping
            // either one pops the page.
            TapGestureRecognizer backClickRecognizer = new TapGestureRecognizer();
            backClickRecognizer.Tapped += (s, ex) =>
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
            };
            backImage.GestureRecognizers.Add(backClickRecognizer);

            AbsoluteLayout titlePanel = new AbsoluteLayout();

            CustomLabel titleLabel = new CustomLabel
            {
                FontSize = 12,
                FontFamily = Base.s_defaultFontFamily,
                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Text = "Reservas",
                ResizeGroup = Base.TextGroup.PopupTitle,
                ParentHeightMargin = 1.0,
                ParentWidthMargin = 1.0,
                CheckSize = true,
            };

            titlePanel.Children.Add(titleLabel, new Xamarin.Forms.Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            headerLayout.Children.Add(titlePanel, new Xamarin.Forms.Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);
            titlePanel.GestureRecognizers.Add(backClickRecognizer);

            // The result is used as a proportional height. The button uses it directly, and it is
            // subtracted from the grid's 0.8 share: a value of 0.08 leaves the grid 0.72 of the
            // height.
            double buttonHeight = GetButtonHeight(
                PageFactory.GetInstance.GetDeviceWidth(false),
                PageFactory.GetInstance.GetDeviceHeight(false),
                1.0);

            // The grid receives the m_vTableWidths list object itself, which RefreshTableWidths
            // later clears and refills.
            m_grid = new ComplexDataGrid(
                this,
                m_vTableWidths,
                "Filtro")
            {
                RefreshOrientationEnabled = true
            };

            m_grid.SetListMode(true);
            m_grid.RefreshOrientation(PageFactory.GetInstance.GetDeviceWidth(false), PageFactory.GetInstance.GetDeviceHeight(false));

            m_mainLayout.Children.Add(m_grid, new Xamarin.Forms.Rectangle(
                0.5,
                0.6,
                ComplexDataGrid.s_bodyWidthScale,
                0.8 - buttonHeight)
                , AbsoluteLayoutFlags.All
            );

            // i is passed both as the label's column and as the header slot, then incremented. The
            // five headers therefore occupy columns 0 to 4, matching the five design widths.
            int i = 0;
            m_grid.AddHeaderView(new TableHeaderLabel("Solicitada", i, TextAlignment.Start), i++);
            m_grid.AddHeaderView(new TableHeaderLabel("Prioridad", i, TextAlignment.Start), i++);
            m_grid.AddHeaderView(new TableHeaderLabel("Cliente", i, TextAlignment.Start), i++);
            m_grid.AddHeaderView(new TableHeaderLabel("Estado", i, TextAlignment.Start), i++);
            m_grid.AddHeaderView(new TableHeaderLabel("Asignada", i, TextAlignment.Start), i++);

            // Clicking opens the edit popup with no reservation, the same action as the
            // add_reservation option.
            m_createButton = new FramedButton("Nueva Reserva", AppManager.GetInstance.GetAppConfig().buttonColor, CreateButton_Clicked);
            m_createButton.GetLabel().FontAttributes = FontAttributes.Bold;
            m_mainLayout.Children.Add(m_createButton, new Xamarin.Forms.Rectangle(0.5, 0.97, ComplexDataGrid.s_bodyWidthScale, buttonHeight), AbsoluteLayoutFlags.All);

            // Both popups cover the whole layout and are added after the grid and button, so they
            // sit above them.
            m_reservationInfoPopup = new EditReservationPopup(this);
            m_mainLayout.Children.Add(m_reservationInfoPopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            m_selectUserPopup = new SelectUserPopup(this);
            m_mainLayout.Children.Add(m_selectUserPopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            OnLoadFinished();
        }

        private void ClassroomFilterPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshReservationsTable();
        }

        private void OnlyPendingSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            RefreshReservationsTable();
        }

        void CreateButton_Clicked(object sender, EventArgs e)
        {
            // Passing null opens the popup without an existing reservation. TableClick and
            // edit_reservation pass one instead.
            m_reservationInfoPopup.ShowPopup(null);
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

            // The |= operator always evaluates its right side, so all three requests are enqueued
            // even after an earlier call returned true.
            bool bRequest = AppManager.GetInstance.EnqueueRequest(AppManager.GET_CLASSROOMS, false);
            bRequest |= AppManager.GetInstance.EnqueueRequest(AppManager.GET_USERS, false);
            bRequest |= AppManager.GetInstance.EnqueueRequest(AppManager.GET_RESERVATIONS, false);

            // When something was queued, input is blocked and the spinner shown until
            // QueryFinished sees the queue empty. Otherwise the data is treated as already present
            // and the table is drawn at once.
            if (bRequest)
            {
                m_requestProcess = true;
                m_mainLayout.InputTransparent = true;
                SetLoadingVisible(true);
            }
            else
            {
                m_bDataLoaded = true;
                m_requestProcess = false;

                RefreshReservationsTable();
            }
        }

        public override bool QueryFinished(string query, int value, string result)
        {
            // The base class gets the first chance. When it reports the result handled, this page
            // does nothing more.
            if (base.QueryFinished(query, value, result))
            {
                return true;
            }

            if (value == (int)ErrorCode.OK)
            {
                // After a successful save the popup closes, and the user reservations and
                // notifications are marked for update. The admin list is then requested again.
                // m_requestProcess was set in OptionsCallback, so when that reload's reply arrives
                // with nothing else pending, the branch below redraws the table and unlocks the
                // page.
                if (query == "create_reservation" ||
                    query == "update_reservation")
                {
                    m_reservationInfoPopup.HidePopup();

                    AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_RESERVATIONS);
                    AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_NOTIFICATIONS);

                    AppManager.GetInstance.EnqueueRequest(AppManager.GET_RESERVATIONS, true);
                }
                else
                if (!AppManager.GetInstance.AreTherePendingRequests())
                {
                    // Without a request process under way, no redraw or unlock happens here.
                    if (m_requestProcess)
                    {
                        m_bDataLoaded = true;
                        m_requestProcess = false;

                        RefreshReservationsTable();

                        m_mainLayout.InputTransparent = false;
                        SetLoadingVisible(false);
                    }
                }
            }
            else
            {
                // Every error code ends with the page unlocked and the spinner hidden, whether or
                // not other requests are still pending.
                switch (value)
                {
                    case (int)ErrorCode.INVALID_DATES:
                        ShowErrorPopup("Error", "La fecha introducida no es válida.");
                        break;
                    case (int)ErrorCode.SESSION_FULL:
                        ShowErrorPopup("Error", "La clase está llena para la hora y duración seleccionadas.");
                        break;
                    case (int)ErrorCode.SESSION_EXPIRED:
                        // Returns to the root page first, then shows the alert. DisplayAlert is
                        // not awaited.
                        PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                        DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                        break;
                    default:
                        ShowErrorPopup("Error", "Ha ocurrido un error");
                        break;
                }

                m_mainLayout.InputTransparent = false;
                m_requestProcess = false;
                SetLoadingVisible(false);
            }

            return false;
        }

        public override void CustomCallback(string callback, string param)
        {
            // Go_Back closes the select-user popup before the edit popup, the same order as
            // OnBackButtonPressed. The base handles it only when neither popup is visible.
            if (callback == "Go_Back")
            {
                if (m_selectUserPopup.IsVisible)
                {
                    m_selectUserPopup.HidePopup();
                }
                else
                if (m_reservationInfoPopup.IsVisible)
                {
                    m_reservationInfoPopup.HidePopup();
                }
                else
                {
                    base.CustomCallback(callback, param);
                }
            }
            else
            {
                // Every other callback also reaches the base before the checks below run.
                base.CustomCallback(callback, param);
            }

            if (callback == "UserClick")
            {
                // param must hold an integer id; int.Parse throws otherwise.
                m_selectUserPopup.SelectUser(int.Parse(param));
            }
            else
            if (callback == "TableClick")
            {
                // Find returns null when no reservation has that id. The popup is then opened with
                // null, the same way as for a new reservation.
                AdminReservationInfo info = AppManager.GetInstance.GetAdminReservationList().Find(p => p.unique_id == int.Parse(param));
                m_reservationInfoPopup.ShowPopup(info);
            }
        }

        private void RefreshReservationsTable()
        {
            if (m_bDataLoaded)
            {
                // Keeps entries with a non-negative id and confirmed status, dated from the
                // current local time onward.
                IEnumerable<AdminReservationInfo> reservationList = AppManager.GetInstance.GetAdminReservationList()
                    .Where(r => r.unique_id >= 0 && r.status == (int)ReservationStatus.CONFIRMED && r.date >= DateTime.Now);

                // Case-insensitive substring match against the grid's filter text on email, phone
                // or name. An empty filter keeps every entry, because Contains("") is true.
                reservationList = reservationList.Where(r => r.email.ToLower().Contains(m_grid.GetFilterText().ToLower()) ||
                    r.phone.ToLower().Contains(m_grid.GetFilterText().ToLower()) ||
                    r.name.ToLower().Contains(m_grid.GetFilterText().ToLower()));

                // The query is lazy. It is evaluated again by the foreach and by each Count call
                // below, reading the list and the filter text at that moment.
                reservationList = reservationList.OrderBy(r => r.date);

                int count = 0;

                m_grid.CleanBody();

                // Shows one page of results. With a skip of 20 and a limit of 10, sorted entries
                // 21 to 30 are drawn.
                foreach (AdminReservationInfo info in reservationList.Skip(m_grid.GetSkipCount()).Take(m_grid.GetRowsLimit()))
                {
                    TableRowGrid rowGrid = new TableRowGrid
                    {
                        Padding = new Thickness(20, 0),
                        Margin = new Thickness(0, 0),
                        BackgroundColor = Color.Transparent,
                        VerticalOptions = LayoutOptions.Center,
                        RowId = info.unique_id,
                        WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * ComplexDataGrid.s_bodyWidthScale
                    };

                    // iHeight serves as both the grid row and the m_headers index. Each value
                    // label's post-increment moves to the next row, so four rows are built.
                    int iHeight = 0;

                    // Each card row pairs a header label in column 0 with its value in column 1,
                    // in star-sized rows.
                    rowGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    rowGrid.Children.Add(new TableLabel(m_headers[iHeight], TextAlignment.Start), 0, iHeight);
                    rowGrid.Children.Add(new TableLabel(info.date.ToString(Base.s_USER_DateTimeMinutesFormat), TextAlignment.Start), 1, iHeight++);
                    rowGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    rowGrid.Children.Add(new TableLabel(m_headers[iHeight], TextAlignment.Start), 0, iHeight);
                    rowGrid.Children.Add(new TableLabel(info.name, TextAlignment.Start)
                    {
                        LineBreakMode = LineBreakMode.TailTruncation,
                    }, 1, iHeight++);
                    rowGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    rowGrid.Children.Add(new TableLabel(m_headers[iHeight], TextAlignment.Start), 0, iHeight);
                    rowGrid.Children.Add(new TableLabel(info.email, TextAlignment.Start)
                    {
                        LineBreakMode = LineBreakMode.TailTruncation,
                    }, 1, iHeight++);
                    rowGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    rowGrid.Children.Add(new TableLabel(m_headers[iHeight], TextAlignment.Start), 0, iHeight);
                    rowGrid.Children.Add(new TableLabel(info.phone, TextAlignment.Start)
                    {
                        LineBreakMode = LineBreakMode.TailTruncation,
                    }, 1, iHeight++);

                    // count is the row's position within the current page, starting at 0. After
                    // four rows iHeight is 4, so the row height passed is 0.6 × 4 = 2.4.
                    m_grid.AddBodyRow(count, rowGrid, 0.6 * iHeight);
                    count++;
                }

                // With 23 matching entries, a skip of 20 and a limit of 10, this reports 20,
                // Math.Min(30, 23) = 23, and 23 as both totals.
                m_grid.SetDataResumeInfo(
                   m_grid.GetSkipCount(),
                   Math.Min(m_grid.GetSkipCount() + m_grid.GetRowsLimit(), reservationList.Count()),
                   reservationList.Count(),
                   reservationList.Count(),
                   true
               );
            }
        }

        public override void OptionsCallback(string option, string param, int id)
        {
            // The base handles the option first, then this page checks its own options.
            base.OptionsCallback(option, param, id);

            if (option == "create_reservation" ||
                option == "update_reservation")
            {
                // Marks a request in progress. After success, the reservation reload goes through
                // the unlocking branch of QueryFinished.
                m_requestProcess = true;
                SetLoadingVisible(true);

                DataManager.GetInstance.StartRequest(option, param, this);
            }
            else if (option == "datagrid_refresh")
            {
                // "select_user_grid" names the user popup's grid. Any other param redraws the
                // reservations table.
                if (param == "select_user_grid")
                {
                    m_selectUserPopup.RefreshUsersTable();
                }
                else
                {
                    RefreshReservationsTable();
                }
            }
            else
            if (option == "add_reservation")
            {
                m_reservationInfoPopup.ShowPopup(null);
            }
            else
            if (option == "edit_reservation")
            {
                AdminReservationInfo info = AppManager.GetInstance.GetAdminReservationInfo(id);
                m_reservationInfoPopup.ShowPopup(info);
            }
            else if (option == "confirm_delete_reservation")
            {
                // Only "accept" cancels the reservation. The confirm popup is hidden for any
                // answer.
                if (param == "accept")
                {
                    // Cancelling is sent as an update that sets status to CANCELLED, not as a
                    // separate delete.
                    AdminReservationInfo info = m_reservationInfoPopup.GetReservationInfo();
                    info.status = (int)ReservationStatus.CANCELLED;

                    // The serialized reservation is embedded as a string value inside the outer
                    // JSON. Backslashes are escaped before quotes so that the backslashes added
                    // for quotes are not doubled: {"a":1} becomes {\"a\":1}.
                    string strInfo = JsonConvert.SerializeObject(info).Replace("\\", "\\\\").Replace("\"", "\\\"");

                    // The request JSON is built by hand. The employee name goes through
                    // JsonConvert.ToString, which adds its own quotes and escaping, so no quotes
                    // are written around it here.
                    string query = "{\"action\":\"update_reservation\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\"";
                    query += ",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\"";
                    query += ", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName());
                    query += ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                    query += ",\"info\":\"" + strInfo + "\"}";

                    // Reenters this method in the update_reservation branch, which shows the
                    // spinner and starts the request.
                    OptionsCallback("update_reservation", query, -1);
                }

                HideConfirmPopup();
            }
            else
            if (option == "select_user")
            {
                // The current selection is passed as a one-item list. It holds -1 when no user is
                // chosen.
                m_selectUserPopup.ShowPopup(false, new List<int>() { m_iSelectedUserId });
            }
            else
            if (option == "user_selected")
            {
                // Resets to -1 unless exactly one user is selected. The popup is updated with the
                // info looked up for the resulting id.
                m_iSelectedUserId = -1;

                if (m_selectUserPopup.GetSelectedUsers().Count == 1)
                    m_iSelectedUserId = m_selectUserPopup.GetSelectedUsers()[0];
                m_reservationInfoPopup.UpdateUserInfo(AppManager.GetInstance.GetUserInfo(m_iSelectedUserId));
            }
        }

        /// <summary>
        /// Rebuilds the width list from the design widths. When the grid exists, it reapplies the
        /// widths, sets list mode, refreshes orientation for the given size and redraws the
        /// reservations.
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

                RefreshReservationsTable();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Closes popups in the same order as Go_Back. Returning true keeps the back press from
            // leaving the page.
            if (m_selectUserPopup.IsVisible)
            {
                m_selectUserPopup.HidePopup();
                return true;
            }

            if (m_reservationInfoPopup.IsVisible)
            {
                m_reservationInfoPopup.HidePopup();
                return true;
            }

            return base.OnBackButtonPressed();
        }

        public void SelectUser(int user)
        {
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Margins are only changed when at least one safe-area inset is non-zero. In
            // landscape, the top margin also gets 5% of the height: height 400 with a top inset of
            // 0 gives 20.
            Thickness safe = this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();

            if (safe.Top != 0 || safe.Bottom != 0 || safe.Left != 0 || safe.Right != 0)
            {
                if (width > height)
                {
                    PageFactory.GetInstance.SetMargins(safe.Top + height * 0.05, safe.Bottom, safe.Left, safe.Right);
                }
                else
                {
                    PageFactory.GetInstance.SetMargins(safe.Top, safe.Bottom, safe.Left, safe.Right);
                }
            }

            // Passes height first, then width.
            PageFactory.GetInstance.SetDeviceSizes(height, width);
            PageFactory.GetInstance.LoadNextPage(this);

            // Sizes of zero or less are skipped, as is the case when the main layout does not
            // exist yet.
            if (m_mainLayout != null && width > 0 && height > 0)
            {
                // Width excludes the left and right margins. Height excludes only the bottom
                // margin.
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
