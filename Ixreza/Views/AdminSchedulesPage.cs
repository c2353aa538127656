/*
 * Shows an administrator's list of schedules for one classroom and opens a popup to create, edit
 * or delete them. OnAppearing queues classroom and reservation requests through AppManager and
 * blocks input until QueryFinished reports that none are pending; only then does
 * RefreshSchedulesTable draw rows. Deleting or saving a schedule edits m_currentInfo.sessions in
 * place and posts the whole classroom as "update_classroom". A successful update forces a reload,
 * which goes back through QueryFinished. The m_requestProcess, m_bDataLoaded and m_currentInfo
 * fields are shared by these paths and decide when the table is redrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using Ixreza.Models;
using Ixreza.Popups;
using static Ixreza.Base;

namespace Ixreza.Views
{
	public class AdminSchedulesPage : MainPage, IWebQueryCallable
	{
		protected FramedButton m_createButton;

		protected EditSchedulePopup m_editPopup;


		protected List<String> m_headers = null;
		protected ComplexDataGrid m_grid = null;
		/// <summary>
		/// Absolute column widths in the same order as m_headers, so index i of one matches index i
		/// of the other.
		/// </summary>
		protected List<int> m_designWidths;

		/// <summary>
		/// Set only once no requests remain queued; RefreshSchedulesTable draws nothing while it is
		/// false.
		/// </summary>
		protected bool m_bDataLoaded = false;

		/// <summary>
		/// Classroom whose sessions are listed and edited. It is assigned only when
		/// CLASSROOMS_MANAGE_ONLY_ONE holds and exactly one classroom exists; otherwise it stays
		/// null and the table stays empty.
		/// </summary>
		protected ClassroomInfo m_currentInfo = null;

		/// <summary>
		/// Distinct session names in first-seen order; a row's RowId is its index in this list.
		/// </summary>
		protected List<string> m_sessionNames = null;

		/// <summary>
		/// The list object passed to the ComplexDataGrid constructor, and passed again through
		/// SetHeaderWidths; RefreshTableWidths clears it and rebuilds it from m_designWidths.
		/// </summary>
		protected List<KeyValuePair<int, GridUnitType>> m_vTableWidths = new List<KeyValuePair<int, GridUnitType>>();

		public AdminSchedulesPage (MainPage prevPage) : base(prevPage){

			AbsoluteLayout rootView = ((ContentView)Content).Children[0] as AbsoluteLayout;

			m_mainLayout = new AbsoluteLayout
			{
				Padding = new Thickness(0),
				Margin = new Thickness(0),
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				HeightRequest = PageFactory.GetInstance.GetDeviceHeight(),
				WidthRequest = PageFactory.GetInstance.GetDeviceWidth()
			};

			// Scroll view that contains all the view.
			ScrollView scrollView = new ScrollView
			{
				Padding = new Thickness(0),
				Margin = new Thickness(0, 0),
				Content = m_mainLayout,
				Orientation = ScrollOrientation.Vertical,
				HeightRequest = PageFactory.GetInstance.GetDeviceHeight()
			};

			rootView.Children.Add(scrollView,
								  new Rectangle(0, 0, 1, 1),
								  AbsoluteLayoutFlags.All);


			m_designWidths = new List<int>{50};
			m_headers = new List<string>{"Nombre"};


			// In multi-classroom mode a "Clase" column goes right after "Nombre", which shifts
			// every later column index by one.
			if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.MULTI_CLASSROOMS_MODE)) {

				m_designWidths.Add(50);
				m_headers.Add("Clase");
			}

			m_designWidths.AddRange(new List<int>{50, 50, 35});
			m_headers.AddRange(new List<string>{"Inicio", "Fin", "Repetir Anualmente"});

	
			// m_grid is still null here, so this call only fills m_vTableWidths before the grid is
			// built from it.
			RefreshTableWidths(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());


			double buttonHeight = MainPage.GetButtonHeight(PageFactory.GetInstance.GetDeviceWidth(),
                                                           PageFactory.GetInstance.GetDeviceHeight(),
                                                           1);

			m_grid = new ComplexDataGrid(this, m_vTableWidths, null, null, false);
			m_grid.SetListMode(true);
			m_grid.RefreshOrientation(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());

			// The grid's height is 0.8 minus the button height, which leaves room for the create
			// button anchored near the bottom at 0.97.
			m_mainLayout.Children.Add(m_grid,
									  new Rectangle(0.5, 
                                                    0.6,
                                                    ComplexDataGrid.s_bodyWidthScale,
                                                    0.8 - buttonHeight), 
									  AbsoluteLayoutFlags.All);

			for (int i = 0; i < m_headers.Count; ++i){

				m_grid.AddHeaderView(new TableHeaderLabel(m_headers[i], i, TextAlignment.Start), i);
			}

			m_createButton = new FramedButton("Añadir Nuevo Horario", 
											  AppManager.GetInstance.GetAppConfig().buttonColor,
											  CreateButton_Clicked,
											  TextGroup.Buttons);
			m_createButton.GetLabel().FontAttributes = FontAttributes.Bold;

			m_mainLayout.Children.Add(m_createButton,
									  new Rectangle(0.5,
									                0.97,
									                ComplexDataGrid.s_bodyWidthScale,
									                buttonHeight), 
									  AbsoluteLayoutFlags.All);



			// Title view and back button.
			Frame rectangle = new Frame
			{
				BackgroundColor = new Color(0.957, 0.957, 0.957),
				Padding = new Thickness(0),
				Margin = new Thickness(0),
				CornerRadius = 20
			};

			// A negative Y with a 0.2 height pushes half the rounded frame above the top edge, so
			// only its lower rounded corners show.
			m_mainLayout.Children.Add(rectangle, 
									  new Rectangle(0.5, -0.075, 1, 0.2),
									  AbsoluteLayoutFlags.All);

			var titleLayout = new AbsoluteLayout
			{
				BackgroundColor = Color.Transparent
			};

			m_mainLayout.Children.Add(titleLayout, 
									  new Rectangle(0.5, 0, 1, 0.1),
									  AbsoluteLayoutFlags.All);

			var backButtonImage = new Image
			{
				Aspect = Aspect.AspectFit,
				Source = GetPath("ic_flecha.png"),
				HorizontalOptions = LayoutOptions.StartAndExpand
			};

			titleLayout.Children.Add(backButtonImage, 
									 new Rectangle(0.1, 1.1, 0.3, 0.3),
									 AbsoluteLayoutFlags.All);

			var backButtonTap = new TapGestureRecognizer();
			backButtonTap.Tapped += (s, ex) =>
			{
				PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
			};

			backButtonImage.GestureRecognizers.Add(backButtonTap);

			AbsoluteLayout titleLabelLayout = new AbsoluteLayout();

			CustomLabel titleLabel = new CustomLabel
			{
				FontSize = 12,
				FontFamily = Base.s_defaultFontFamily,
				TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Start,
				Text = "Horarios",
				ResizeGroup = TextGroup.PopupTitle,
				ParentHeightMargin = 1,
				ParentWidthMargin = 1,
				CheckSize = true
			};

			titleLabelLayout.Children.Add(titleLabel,
										  new Rectangle(0.5, 0.5, 1, 1),
										  AbsoluteLayoutFlags.All);

			titleLayout.Children.Add(titleLabelLayout,
									   new Rectangle(0.6, 1.1, 0.8, 0.3),
									   AbsoluteLayoutFlags.All);

			// The title text shares the back arrow's recognizer, so tapping either one pops the
			// page.
			titleLabelLayout.GestureRecognizers.Add(backButtonTap);

			// This is the last child because must show up above all.
			m_editPopup = new EditSchedulePopup(this);
			m_mainLayout.Children.Add(m_editPopup,
								  	  new Rectangle(0, 0, 1, 1),
									  AbsoluteLayoutFlags.All);

			// Runs after every child, popup included, has been added.
			OnLoadFinished();
		}

		/// <summary>
		/// Rebuilds the width list, and when the grid exists reapplies it, resets list mode and
		/// redraws the rows for the new size.
		/// </summary>
		protected void RefreshTableWidths(double width, double height) {

			m_vTableWidths.Clear();

			foreach (int designWidth in m_designWidths) {

				m_vTableWidths.Add(new KeyValuePair<int, GridUnitType>(designWidth, GridUnitType.Absolute));
			}

			if (m_grid != null) {
				m_grid.SetHeaderWidths(m_vTableWidths);
				m_grid.SetListMode(true);
				m_grid.RefreshOrientation(width, height);
				RefreshSchedulesTable();
			}
		}

		private void CreateButton_Clicked(object sender, EventArgs e)
		{
			// A null name and true are passed to open the popup for a new schedule rather than an
			// existing one.
			m_editPopup.ShowPopup(m_currentInfo, null, true);
		}


		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// Paired with AddCaller in OnAppearing so the page is registered only while it is on
			// screen.
			AppManager.GetInstance.RemoveCaller(this);
		}


		protected override void OnAppearing()
		{
			base.OnAppearing();
			AppManager.GetInstance.AddCaller(this);

			if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.CLASSROOMS_MANAGE_ONLY_ONE) && AppManager.GetInstance.GetClassroomsList().Count() == 1) {

				m_currentInfo = AppManager.GetInstance.GetClassroomsList()[0];
			}

			// Calling EnqueueRequest first inside the OR makes the reservations request queue even
			// when the classrooms request already returned true.
			bool bRequest = AppManager.GetInstance.EnqueueRequest(AppManager.GET_CLASSROOMS, false);
            bRequest = AppManager.GetInstance.EnqueueRequest(AppManager.GET_RESERVATIONS, false) || bRequest;

			// If either request was queued, the table is drawn later from QueryFinished. Otherwise
			// the cached data is used right away.
			if (bRequest) {

				m_requestProcess = true;
				m_mainLayout.InputTransparent = true;
				SetLoadingVisible(true);

			} else {

				m_bDataLoaded = true;
				m_requestProcess = false;
				RefreshSchedulesTable();

				m_mainLayout.InputTransparent = false;
				SetLoadingVisible(false);
			}
		}

		public override bool QueryFinished(string query, int value, string result)
		{
			// When the base class handles the query, its true result stops the page-specific
			// handling.
			if (base.QueryFinished(query, value, result)){

				return true;
			}

			if (value == (int)ErrorCode.OK)
			{
				// After a saved classroom, the user-side caches are marked stale and both lists
				// are fetched again with true. The loading state stays on until the next
				// QueryFinished finds no pending requests.
				if (query == "update_classroom") {

					AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_CLASSROOMS);
					AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_RESERVATIONS);
					AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_NOTIFICATIONS);

            		AppManager.GetInstance.EnqueueRequest(AppManager.GET_CLASSROOMS, true);
            		AppManager.GetInstance.EnqueueRequest(AppManager.GET_RESERVATIONS, true);

					m_requestProcess = true;
					m_mainLayout.InputTransparent = true;
					SetLoadingVisible(true);

				} else if (!AppManager.GetInstance.AreTherePendingRequests()) {

                	// Only the batch this page started unlocks the screen; a late reply that
                	// arrives while m_requestProcess is false does not redraw.
                	if (m_requestProcess){

						m_bDataLoaded = true;
						m_requestProcess = false;
						RefreshSchedulesTable();

						m_mainLayout.InputTransparent = false;
						SetLoadingVisible(false);
					}

					// Picks up the single classroom after the reload, in case it was missing when
					// the page appeared.
					if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.CLASSROOMS_MANAGE_ONLY_ONE) && AppManager.GetInstance.GetClassroomsList().Count() == 1) {

						m_currentInfo = AppManager.GetInstance.GetClassroomsList()[0];
						RefreshSchedulesTable();
					}
				}
            }
            else
            {
                if (value == (int)ErrorCode.SESSION_EXPIRED)
                {
                    // An expired session returns to the root page before the alert is shown; any
                    // other error shows a generic popup. In both cases the screen is unlocked.
                    PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");

                    DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                }
                else
                {
                    ShowErrorPopup("Error",
                                   "Ha ocurrido un error.");
                }

                m_mainLayout.InputTransparent = false;
                m_requestProcess = false;
                SetLoadingVisible(false);
            }

            return false;
		}

		/// <summary>
		/// Builds one grid row per distinct session name. Each row has a bold name line and one
		/// line per merged time range.
		/// </summary>
		private void RefreshSchedulesTable() {

			if (m_bDataLoaded && m_currentInfo != null) {

				m_sessionNames = m_currentInfo.sessions.Select(s => s.name)
				                                       .Distinct()
				                                       .ToList();

				int rowCount = 0;

				m_grid.CleanBody();

				foreach (string sessionName in m_sessionNames)
				{
					List<SessionResume> resumes = new List<SessionResume>();

					// Sessions are read in day-then-time order, which lets consecutive slots on
					// one day join into a single range.
					foreach (ClassroomSessionInfo cs in m_currentInfo.sessions.OrderBy(s => s.day).ThenBy(s => s.time)) 
					{
						if (cs.name == sessionName) {

							// Looks for a range on the same day that reaches this time. With a
							// 60-minute duration, Monday 9:00 and then 10:00 give 9:00-10:00, and
							// 10:00 then equals the range's end, so the range grows to 9:00-11:00.
							SessionResume resume = resumes.Find(r => (r.days.Count == 1) &&
							                                    	r.days.Contains(cs.day) &&
							                                    	(r.start >= cs.time ||
							                                     r.end >= cs.time));
							if (resume == null) {

								resume = new SessionResume
								{
									start = cs.time,
									end = cs.time.Add(TimeSpan.FromMinutes(m_currentInfo.duration)),
									days = new List<int> { cs.day },
									times = new List<TimeSpan> { cs.time }
								};

								resumes.Add(resume);

							} else if (cs.time == resume.end) {

								// A slot that starts exactly at the range end pushes the end
								// forward by one duration.
								resume.end = cs.time.Add(TimeSpan.FromMinutes(m_currentInfo.duration));
								resume.times.Add(cs.time);

							} else if (!resume.times.Contains(cs.time))
								resume.times.Add(cs.time);
						}
					}

					// Compact same time sessions 
					for (int i = 0; i < resumes.Count; ++i) {

						// Ranges with equal start and end on different days are joined: the later
						// entry's first day is added to the earlier one and the later entry is
						// removed.
						for (int j = i + 1; j < resumes.Count; ++j) {
							
							if ((resumes[j].start == resumes[i].start) &&
								(resumes[j].end == resumes[i].end)) {

								resumes[i].days.Add(resumes[j].days[0]);
								resumes.RemoveAt(j);
								// Both indices are reset after each removal so the scan starts
								// again from the beginning of the shortened list.
								i = 0;
								j = 0;
							}
						}
					}

					// Ranges that cover more days come first, and ties are ordered by start time.
					resumes = resumes.OrderByDescending(r => r.days.Count)
					                 .ThenBy(r => r.start)
					                 .ToList();

					// Table row
					TableRowGrid mainRow = new TableRowGrid
					{
						Padding =  new Thickness(0),
						Margin =  new Thickness(0),
						BackgroundColor = Color.Transparent,
						VerticalOptions = LayoutOptions.Center,
						HorizontalOptions = LayoutOptions.Center,
						WidthRequest = PageFactory.GetInstance.GetDeviceWidth() * ComplexDataGrid.s_bodyWidthScale,
						RowSpacing = 0,
						ColumnSpacing = 0,
						RowId = m_sessionNames.IndexOf(sessionName)
					};

					int rowIndex = 0;

					mainRow.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

					TableLabel sessionNameView = new TableLabel(sessionName){FontAttributes = FontAttributes.Bold};

					// Row 0 of the inner grid holds the name, so the range lines start at row 1.
					mainRow.Children.Add(sessionNameView, 0, rowIndex++);

					foreach (SessionResume resume in resumes) {

						string daysString = "";

						// Days are sorted and used as indices into Base.DaysOfWeekLetter, then
						// joined with ", ".
						foreach (int i in resume.days.OrderBy(d => d).ToList()){

	                        if (daysString.Length > 0)
	                            daysString += ", ";

							daysString += Base.DaysOfWeekLetter[i];
						}

						string rangeString = resume.start.ToString(Base.s_TimeSpanFormat) + " - " + resume.end.ToString(Base.s_TimeSpanFormat);

						mainRow.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

						mainRow.Children.Add(new TableLabel(daysString), 0, rowIndex);
						mainRow.Children.Add(new TableLabel(rangeString), 1, rowIndex++);
					}

					// rowIndex ends at one plus the number of ranges, so a name with two ranges
					// gets a height of 0.6 × 3 = 1.8.
					m_grid.AddBodyRow(rowCount, mainRow, 0.6 * rowIndex);
					rowCount++;
				}

				// Reports the visible span as skip to skip plus limit, capped at the total. With
				// skip 0, limit 10 and 4 rows this gives 0, 4, 4, 4.
				m_grid.SetDataResumeInfo(m_grid.GetSkipCount(), Math.Min(m_grid.GetSkipCount() + m_grid.GetRowsLimit(), rowCount), rowCount, rowCount);
			}
		}


		public override void OptionsCallback(string option, string param, int id)
		{
			base.OptionsCallback(option, param, id);

			if (option == "datagrid_refresh") {

				RefreshSchedulesTable();

			} else if (option == "confirm_update_schedule") {

				// The save itself is left to the popup; the confirmation popup closes whether or
				// not it was accepted.
				if (param == "accept") {

					m_editPopup.UpdateClassroom();
				}

				HideConfirmPopup();

			} else if (option == "confirm_delete_schedule") {

				if (param == "accept") {

					// ToList copies the matches first, because removing from sessions while
					// enumerating the live Where query would break the loop.
					foreach (ClassroomSessionInfo s in m_currentInfo.sessions.Where(s => s.name == m_editPopup.GetSchedulesName()).ToList()) {

						m_currentInfo.sessions.Remove(s);
					}

					// Sends the trimmed classroom right away through the same path the popup uses
					// for updates.
					CustomCallback("update_classroom", "");

					m_editPopup.HidePopup();
				}

				HideConfirmPopup();
			}
		}


		public override void CustomCallback(string callback, string param)
		{
			if (callback == "Go_Back") {

                // Go_Back closes an open edit popup first, and only leaves the page when no popup
                // is showing.
                if (m_editPopup.IsVisible) {

                    m_editPopup.HidePopup();
                    
                } else {

                    base.CustomCallback(callback, param);
                }

			} else if (callback == "refresh_classrooms") {

				AppManager.GetInstance.EnqueueRequest(AppManager.GET_CLASSROOMS, true);
				m_requestProcess = true;
				m_mainLayout.InputTransparent = true;
				SetLoadingVisible(true);

			} else if (callback == "update_classroom") {

				string strInfo = JsonConvert.SerializeObject(m_currentInfo);
				// Backslashes are escaped before quotes, so the backslashes added in front of
				// quotes are not doubled. The JSON text then sits as a string value: a"b becomes
				// a\"b.
				strInfo = strInfo.Replace("\\", "\\\\").Replace("\"", "\\\"");

			    // The employee name goes through JsonConvert.ToString, which quotes and escapes
			    // it. The other values are placed inside quotes as they are.
			    string postData = "{" + "\"action\":\"update_classroom\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
			    postData += ",\"info\":\"" + strInfo + "\"}";

				m_requestProcess = true;
				SetLoadingVisible(true);

				// The reply comes back to QueryFinished with the query name "update_classroom".
				DataManager.GetInstance.StartRequest("update_classroom", postData, this);

			} else {

				base.CustomCallback(callback, param);
			}

			// This check runs after the chain above, so the base class also receives TableClick
			// before the popup opens. The param is parsed as an index into m_sessionNames, the
			// same index stored as each row's RowId.
			if (callback == "TableClick") {
				m_editPopup.ShowPopup(m_currentInfo, m_sessionNames[int.Parse(param)], false);
			}
		}

		protected override bool OnBackButtonPressed(){

			// Returning true consumes the hardware back press when it only closes the popup.
			if (m_editPopup.IsVisible) {

				m_editPopup.HidePopup();
				return true;

			} else {

				return base.OnBackButtonPressed();
			}
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			var safeInsets = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<iOS>());
			
			if (safeInsets.Top != 0 || safeInsets.Bottom != 0 || safeInsets.Left != 0 || safeInsets.Right != 0) {

			    // In landscape on a device with safe-area insets, 5% of the height is added to the
			    // top margin.
			    if (width > height) {

			        PageFactory.GetInstance.SetMargins(safeInsets.Top + (height * 0.05), safeInsets.Bottom, safeInsets.Left, safeInsets.Right);

			    } else {
			        PageFactory.GetInstance.SetMargins(safeInsets.Top, safeInsets.Bottom, safeInsets.Left, safeInsets.Right);
			    }
			}

			PageFactory.GetInstance.SetDeviceSizes(height, width);

			PageFactory.GetInstance.LoadNextPage(this);

			// Early size passes can report zero or negative sizes, and m_mainLayout may not exist
			// yet, so those are skipped.
			if (m_mainLayout != null && width > 0 && height > 0) {

				// The width removes both side margins but the height removes only the bottom
				// margin.
				double realWidth = PageFactory.GetInstance.GetDeviceWidth() - (PageFactory.GetInstance.GetLeftMargin() + PageFactory.GetInstance.GetRightMargin());
                double realHeight = PageFactory.GetInstance.GetDeviceHeight() - PageFactory.GetInstance.GetBottomMargin();

				m_mainLayout.HeightRequest = realHeight;

				if (m_grid != null) {
					m_grid.WidthRequest = realWidth;
				}
			}
		}

		/// <summary>
		/// One merged time range for a session name. days holds weekday indices, times holds every
		/// slot start folded into the range, and start and end bound it.
		/// </summary>
		public class SessionResume
		{
			public List<int> days = new List<int>{};
			public List<TimeSpan> times = new List<TimeSpan>{};
			public TimeSpan start = TimeSpan.Zero;
			public TimeSpan end = TimeSpan.Zero;
		}
	}
}
