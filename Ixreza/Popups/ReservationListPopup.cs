/*
 * Shows a list of reservations in a ComplexDataGrid, with a back arrow, a "Volver" button that
 * hides the popup and an "Añadir" button that asks the parent page to add a reservation. The
 * constructor builds the layout once. ShowPopup decides whether adding is allowed, stores the list
 * through UpdateList and forces a size pass. RefreshTableWidths uses the screen's aspect ratio to
 * choose between a three-column table and a stacked list, refills the width list it shares with
 * the grid, and rebuilds rows through RefreshList. OnSizeAllocated repeats that work on each
 * resize while the popup is visible, and m_bRefreshing blocks nested passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

using Ixreza.Models;

namespace Ixreza.Popups
{
	public class ReservationListPopup : BasePopup
	{
		private List<AdminReservationInfo> m_reservations;

		/// <summary>
		/// Design widths for the Fecha, Nombre and Estado columns. Their sum, 325, is the reference
		/// width that RefreshTableWidths scales against.
		/// </summary>
		private List<int> m_designWidths = new List<int> { 125, 125, 75 };
		/// <summary>
		/// This same list is passed to the grid's constructor and to SetHeaderWidths.
		/// RefreshTableWidths refills it in place with Clear and Add rather than reassigning it.
		/// </summary>
		private List<KeyValuePair<int, GridUnitType>> m_vTableWidths = new List<KeyValuePair<int, GridUnitType>>();

		protected ComplexDataGrid m_grid;
		/// <summary>
		/// True for narrow portrait screens. Each reservation is then drawn as stacked label and
		/// value pairs instead of a single table row.
		/// </summary>
		protected bool m_bListMode;

		protected FramedButton m_backBtn;
		protected FramedButton m_addBtn;

        public ReservationListPopup(MainPage parent) : base(parent)
		{
			// This runs before m_grid is created, so only m_bListMode and m_vTableWidths are set
			// here. The null check on m_grid skips the grid updates.
			RefreshTableWidths(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());

			m_popupLayout = new AbsoluteLayout
			{
				BackgroundColor = Color.White
			};

			Children.Add(m_popupLayout, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);

			Frame vwFrame = new Frame
			{
				BackgroundColor = new Color(0.957, 0.957, 0.957),
				Padding = new Thickness(0),
				Margin = new Thickness(0),
				CornerRadius = 20
			};

			// A negative y and a height of 0.2 push the frame partly above the top edge, so only
			// its lower rounded part shows behind the top bar.
			m_popupLayout.Children.Add(vwFrame, new Rectangle(0.5, -0.075, 1.0, 0.2), AbsoluteLayoutFlags.All);

			AbsoluteLayout topBar = new AbsoluteLayout
			{
				BackgroundColor = Color.Transparent
			};
			m_popupLayout.Children.Add(topBar, new Rectangle(0.5, 0.0, 1.0, 0.1), AbsoluteLayoutFlags.All);

			Image backButton = new Image
			{
				Aspect = Aspect.AspectFit,
				Source = Base.GetPath("ic_flecha.png"),
				HorizontalOptions = LayoutOptions.StartAndExpand
			};
			// Tapping the arrow sends "Go_Back" to the parent page, which is different from the
			// Volver button below.
			topBar.Children.Add(backButton, new Rectangle(0.1, 1.1, 0.3, 0.3), AbsoluteLayoutFlags.All);

			var tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.Tapped += (s, ex) =>
			{
				m_parent.CustomCallback("Go_Back", "");
			};
			backButton.GestureRecognizers.Add(tapGestureRecognizer);

			m_titleLayout = new AbsoluteLayout();

			m_titleLabel = new CustomLabel
			{
				FontSize = 12,
				FontFamily = Base.s_defaultFontFamily,
				TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Start,
				Text = "Lista de reservas",
				ResizeGroup = Base.TextGroup.PopupTitle,
				ParentHeightMargin = 1,
				ParentWidthMargin = 1,
				CheckSize = true
			};
			m_titleLayout.Children.Add(m_titleLabel, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);

			topBar.Children.Add(m_titleLayout, new Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);

			// The same recognizer is reused, so tapping the title also sends "Go_Back".
			m_titleLabel.GestureRecognizers.Add(tapGestureRecognizer);

			double buttonHeight = MainPage.GetButtonHeight(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());

			m_grid = new ComplexDataGrid(m_parent, m_vTableWidths)
			{
				GridName = "select_reservation_grid",
				ClickName = "ReservationClick"
			};
			// The grid's height is reduced by buttonHeight to leave room for the bottom buttons.
			// OnSizeAllocated sets new bounds later.
			m_popupLayout.Children.Add(m_grid, new Rectangle(0.5, 0.6, ComplexDataGrid.s_bodyWidthScale, 0.8 - buttonHeight), AbsoluteLayoutFlags.All);

			m_grid.AddHeaderView(new TableHeaderLabel("Fecha", 0, TextAlignment.Start), 0);
			m_grid.AddHeaderView(new TableHeaderLabel("Nombre", 1, TextAlignment.Start), 1);
			m_grid.AddHeaderView(new TableHeaderLabel("Estado", 2, TextAlignment.Start), 2);

			// Volver only hides this popup through CancelButton_Clicked and does not notify the
			// parent.
			m_backBtn = new FramedButton("Volver", Color.White, CancelButton_Clicked, Base.TextGroup.Buttons, Color.Gray);
			m_backBtn.SetTextColor(Color.Gray);
			m_backBtn.GetLabel().FontAttributes = FontAttributes.Bold;
			m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.025, 0.985, 0.475, 0.05), AbsoluteLayoutFlags.All);

			m_addBtn = new FramedButton("Añadir", AppManager.GetInstance.GetAppConfig().buttonColor, AddReservationButton_Clicked, Base.TextGroup.Buttons);
			m_addBtn.GetLabel().FontAttributes = FontAttributes.Bold;
			m_popupLayout.Children.Add(m_addBtn, new Rectangle(0.975, 0.985, 0.475, 0.05), AbsoluteLayoutFlags.All);
		}

		/// <summary>
		/// The popup is hidden and also made input-transparent so it stops catching taps.
		/// </summary>
		public void HidePopup()
		{
			IsVisible = false;
			InputTransparent = true;
		}

		public void ShowPopup(DateTime date, int iClassroom, List<AdminReservationInfo> reservations)
		{
			// Adding is offered only for today or a later date, and only when the classroom has at
			// least one available session on that date.
			if (date.Date >= DateTime.Now.Date && AppManager.GetInstance.GetAvailableSessions(date, iClassroom, true).Count() > 0)
				m_addBtn.IsVisible = true;
			else
				m_addBtn.IsVisible = false;

			UpdateList(reservations);

			IsVisible = true;
			InputTransparent = false;

			// Called directly because an earlier layout pass may have run while IsVisible was
			// false, and OnSizeAllocated skips its work in that case.
			OnSizeAllocated(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
		}

		private void AddReservationButton_Clicked(object sender, EventArgs e)
		{
			m_parent.OptionsCallback("add_reservation", "");
		}

		private void CancelButton_Clicked(object sender, EventArgs e)
		{
			IsVisible = false;
			InputTransparent = true;
		}

		/// <summary>
		/// If the list is null, RefreshList does nothing, so the rows already in the grid stay.
		/// </summary>
		public void UpdateList(List<AdminReservationInfo> reservations)
		{
			m_reservations = reservations;
			RefreshList();
		}

		protected void RefreshList()
		{
			if (m_reservations != null)
			{
				// Existing rows are cleared first so each refresh rebuilds the body from
				// m_reservations.
				m_grid.CleanBody();
				int reservationN = 0;
				foreach (AdminReservationInfo resInfo in m_reservations)
				{
					var grid = new TableRowGrid
					{
						Padding = new Thickness(0, 0),
						Margin = new Thickness(0, 0),
						BackgroundColor = Color.Transparent,
						VerticalOptions = LayoutOptions.Center,
						RowId = resInfo.unique_id,
                        WidthRequest = PageFactory.GetInstance.GetDeviceWidth() * ComplexDataGrid.s_bodyWidthScale
					};
					// List mode uses two star columns in a 3:5 ratio, with a label on the left and
					// its value on the right, one grid row per field.
					if (m_bListMode)
					{
						grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(3, GridUnitType.Star) });
						grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(5, GridUnitType.Star) });
						int labelCount = 0;
						grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
						grid.Children.Add(new TableLabel("Fecha", TextAlignment.Start), 0, labelCount);
						grid.Children.Add(new TableLabel(resInfo.date.ToString(Base.s_USER_DateTimeMinutesFormat), TextAlignment.Start), 1, labelCount++);

						grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
						grid.Children.Add(new TableLabel("Nombre", TextAlignment.Start), 0, labelCount);
						grid.Children.Add(new TableLabel(resInfo.name, TextAlignment.Start) { LineBreakMode = LineBreakMode.TailTruncation }, 1, labelCount++);

						grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
						grid.Children.Add(new TableLabel("Email", TextAlignment.Start), 0, labelCount);
						grid.Children.Add(new TableLabel(resInfo.email, TextAlignment.Start) { LineBreakMode = LineBreakMode.TailTruncation }, 1, labelCount++);

						grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
						grid.Children.Add(new TableLabel("Teléfono", TextAlignment.Start) { LineBreakMode = LineBreakMode.TailTruncation }, 0, labelCount);
						grid.Children.Add(new TableLabel(resInfo.phone, TextAlignment.Start), 1, labelCount++);

						grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
						grid.Children.Add(new TableLabel("Estado", TextAlignment.Start), 0, labelCount);
						// Cancelled reservations show their status in red, and all other statuses
						// in gray.
						grid.Children.Add(new TableLabel(ReservationInfo.GetReservationStatusString(resInfo.status), TextAlignment.Start) { TextColor = resInfo.status == (int)ReservationStatus.CANCELLED ? Color.Red : Color.Gray }, 1, labelCount++);

						// The height factor grows by 0.6 for each field: five fields give 3.0,
						// compared with 1.0 for a table-mode row.
						m_grid.AddBodyRow(reservationN, grid, 0.6 * labelCount);
					}
					else
					{
						// Table-mode columns use m_vTableWidths, so cells line up with the header
						// columns set in RefreshTableWidths.
						foreach (KeyValuePair<int, GridUnitType> header in m_vTableWidths)
							grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(header.Key, header.Value) });
						grid.Children.Add(new TableLabel(resInfo.date.ToString(Base.s_USER_DateTimeMinutesFormat), TextAlignment.Start), 0, 0);
						grid.Children.Add(new TableLabel(resInfo.name, TextAlignment.Start), 1, 0);
						grid.Children.Add(new TableLabel(ReservationInfo.GetReservationStatusString(resInfo.status), TextAlignment.Start), 2, 0);

						m_grid.AddBodyRow(reservationN, grid, 1.0);
					}

					reservationN++;
				}

				// Passes the skip count, the end index min(skip + limit, count) and the total
				// count. For example, skip 0, limit 20 and 7 reservations give 0, 7, 7, 7.
				m_grid.SetDataResumeInfo(m_grid.GetSkipCount(), Math.Min(m_grid.GetSkipCount() + m_grid.GetRowsLimit(), m_reservations.Count), m_reservations.Count, m_reservations.Count, true);
			}
		}

		protected void RefreshTableWidths(double width, double height)
		{
			// For example, 400x800 gives a ratio of 0.5, which selects list mode, while 800x400 is
			// not portrait and selects the table. In list mode the design widths are used
			// unchanged.
			m_bListMode = height > width && (width / height) < 0.7;
			List<int> widths = new List<int>(m_designWidths);
			if (!m_bListMode)
			{
				int originalWidth = widths.Sum();
				// Columns are scaled only when the screen is at least 325 wide; narrower screens
				// keep the design widths. Each width is multiplied before the integer division.
				// For width 400: 125*400/325 gives 153, 153 and 92, summing to 398.
				if (width >= originalWidth)
				{
					for (int i = 0; i < widths.Count; ++i)
						widths[i] = (int)(widths[i] * width) / originalWidth;		//Scale header width to fit the devide width

					//Add rest to the last column
					originalWidth = widths.Sum();
					// The truncated remainder goes to the last column: for width 400, 2 is added,
					// making it 94, so the columns fill the width exactly.
					if (width > originalWidth)
						widths[widths.Count - 1] += (int)width - originalWidth;
				}
			}

			m_vTableWidths.Clear();
			foreach (int i in widths)
				m_vTableWidths.Add(new KeyValuePair<int, GridUnitType>(i, GridUnitType.Absolute));
			// m_grid is null during the constructor call, so the grid updates and the row rebuild
			// wait until later calls.
			if (m_grid != null)
			{
				m_grid.SetHeaderWidths(m_vTableWidths);

				m_grid.SetListMode(m_bListMode);


				m_grid.RefreshOrientation(width, height);

				RefreshList();
			}
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			// The guard stops the re-layout below, which changes widths, rows and child bounds,
			// from running again while a refresh is already in progress.
			if (!m_bRefreshing)
			{
				m_bRefreshing = true;

				// Work is skipped while the popup is hidden or the width is still 0. ShowPopup
				// runs this pass again once the popup is visible.
				if (IsVisible && width > 0 && m_popupLayout != null)
				{
					RefreshTableWidths(width, height);

					if (m_popupLayout != null && m_backBtn != null)
					{
						double buttonHeight = MainPage.GetButtonHeight(width, height);
						// Each child is added again with new bounds: the grid takes 95% of the
						// width, and the buttons take 45% each at the edges, with buttonHeight and
						// GetButtonY setting their height and vertical position.
						if (width > height)
						{
							m_popupLayout.Children.Add(m_grid, new Rectangle(0.5, 0.6, 0.95, 0.8 - buttonHeight), AbsoluteLayoutFlags.All);

							m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, MainPage.GetButtonY(0, buttonHeight), 0.45, buttonHeight), AbsoluteLayoutFlags.All);
							m_popupLayout.Children.Add(m_addBtn, new Rectangle(0.925, MainPage.GetButtonY(0, buttonHeight), 0.45, buttonHeight), AbsoluteLayoutFlags.All);
						}
						else
						{
							m_popupLayout.Children.Add(m_grid, new Rectangle(0.5, 0.6, 0.95, 0.8 - buttonHeight), AbsoluteLayoutFlags.All);

							m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, MainPage.GetButtonY(0, buttonHeight), 0.45, buttonHeight), AbsoluteLayoutFlags.All);
							m_popupLayout.Children.Add(m_addBtn, new Rectangle(0.925, MainPage.GetButtonY(0, buttonHeight), 0.45, buttonHeight), AbsoluteLayoutFlags.All);
						}
					}
				}

				m_bRefreshing = false;
			}
		}
	}
}
