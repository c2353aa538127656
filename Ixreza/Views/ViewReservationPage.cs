/*
 * Shows the current reservation, read from AppManager by its id, and lets the user cancel it. On
 * first appearance it fills the "InfoLayout" element with a bordered panel: a priority title, a
 * subtitle based on status, date and time (confirmed reservations only), and a scrolling comments
 * area. It also decides whether "CancelLayout" is visible. Cancelling goes through a confirmation
 * popup, then OptionsCallback (or the "confirm_cancel" custom callback) sends a
 * user_cancel_reservation request to DataManager with this page as receiver, and QueryFinished
 * handles the reply. The page registers with AppManager while shown and unregisters when hidden.
 */
using System;
using Xamarin.Forms;
using Ixreza.Models;
using Newtonsoft.Json;

namespace Ixreza.Views
{
	public class ViewReservationPage : MainPage, IWebQueryCallable
	{
		protected AbsoluteLayout m_layout;
		protected AbsoluteLayout m_cancelLayout;
		protected ReservationInfo m_currentReservation;
		/// <summary>
		/// Set when the cancel request is sent and cleared in QueryFinished; while true, further
		/// "Cancel" taps do not open another confirmation.
		/// </summary>
		protected bool m_bRequestInProcess = false;
		public ViewReservationPage(MainPage prevPage) : base(prevPage) { }

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// The null layout acts as a built-once flag. When the page reappears it keeps the
			// existing panel and does not re-read the reservation.
			if (m_layout == null)
			{
				m_currentReservation = AppManager.GetInstance.GetDeviceReservationInfo(AppManager.GetInstance.GetCurrentReservationId());

				_ = PageFactory.GetInstance.GetElement("MainLayout").m_visualElement;

				m_layout = PageFactory.GetInstance.GetElement("InfoLayout").m_visualElement as AbsoluteLayout;
				m_cancelLayout = PageFactory.GetInstance.GetElement("CancelLayout").m_visualElement as AbsoluteLayout;
				// Cancel is offered only for pending or confirmed reservations whose full date and
				// time is still ahead. A confirmed reservation set for earlier today is hidden
				// once that time has passed; a cancelled one never shows it.
				m_cancelLayout.IsVisible = (m_currentReservation.status == (int)ReservationStatus.PENDING_CONFIRMATION || m_currentReservation.status == (int)ReservationStatus.CONFIRMED) && m_currentReservation.date >= DateTime.Now;
				AbsoluteLayout absolutePanelLayout = new AbsoluteLayout
				{
					WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 0.85,
					HeightRequest = (PageFactory.GetInstance.GetDeviceHeight(false) * 0.5),
				};
				Frame panelBorder = new Frame
				{
					Content = absolutePanelLayout,
					CornerRadius = 20,
					Padding = new Thickness(0),
					BorderColor = Color.LightGray,
					BackgroundColor = Color.White,
					HasShadow = false
				};
				// The proportional rectangle makes the panel 0.9 of InfoLayout's width and 0.6 of
				// its height, centred horizontally. With y = 0.3 its top sits at 0.3 × (1 − 0.6) =
				// 0.12 of the layout height.
				m_layout.Children.Add(
				panelBorder,
				new Rectangle(0.5, 0.3,0.9, 0.6),
				AbsoluteLayoutFlags.All);

				AbsoluteLayout titleLayout = new AbsoluteLayout();
				CustomLabel title = new CustomLabel()
				{
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Start,
					Text = ReservationInfo.GetReservationPriorityString(m_currentReservation.priority),
					TextColor = Color.Gray,
					ResizeGroup = Base.TextGroup.ReservationInfo,
					FontAttributes = FontAttributes.Bold,
					CheckSize = true,
					ParentHeightMargin = 0.6
				};

				absolutePanelLayout.Children.Add(titleLayout,
				new Rectangle(0.5, 0.05, 0.9, 0.125),
				AbsoluteLayoutFlags.All);
				// Each label is wrapped in its own AbsoluteLayout that it fills, so the wrapper's
				// proportional rectangle in the panel sets the label's area.
				titleLayout.Children.Add(title, new Rectangle(0, 0.5, 1, 1), AbsoluteLayoutFlags.All);

				string subtitleText;
				// Any status other than the three listed falls back to the same text as a
				// confirmed reservation.
				switch (m_currentReservation.status)
				{
					case (int)ReservationStatus.PENDING_CONFIRMATION: subtitleText = "Cita Pendiente de asignar fecha"; break;
					case (int)ReservationStatus.CONFIRMED: subtitleText = "Información de la cita"; break;
					case (int)ReservationStatus.CANCELLED: subtitleText = "Cita Cancelada"; break;
					default: subtitleText = "Información de la cita"; break;
				}

				AbsoluteLayout subtitleLayout = new AbsoluteLayout();
				CustomLabel subtitleLabel = new CustomLabel()
				{
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Start,
					Text = subtitleText,
					TextColor = Color.Gray,
					ResizeGroup = Base.TextGroup.ReservationInfo,
					CheckSize = true,
					ParentHeightMargin = 0.6
				};

				absolutePanelLayout.Children.Add(subtitleLayout,
				new Rectangle(0.5, 0.2, 0.9, 0.2),
				AbsoluteLayoutFlags.All);
				subtitleLayout.Children.Add(subtitleLabel, new Rectangle(0, 0.5, 1, 1), AbsoluteLayoutFlags.All);

				// The date and time row appears only for confirmed reservations. Icons sit at x
				// 0.125 and 0.65, with their text to the right, all at y 0.35 in the panel.
				if (m_currentReservation.status == (int)ReservationStatus.CONFIRMED)
				{
					Image calendarImage = new Image
					{
						Source = Base.GetPath("ic_calendario.png"),
						Aspect = Aspect.AspectFit
					};
					absolutePanelLayout.Children.Add(calendarImage,
					new Rectangle(0.125, 0.35, 0.1, 0.1),
					AbsoluteLayoutFlags.All);

					AbsoluteLayout dateLayout = new AbsoluteLayout();
					CustomLabel date = new CustomLabel
					{
						HorizontalTextAlignment = TextAlignment.Start,
						VerticalTextAlignment = TextAlignment.Center,
						Text = m_currentReservation.date.ToString("dd-MM-yyyy"),
						TextColor = Color.Gray,
						CheckSize = true,
						ResizeGroup = Base.TextGroup.ReservationInfo,
						FontAttributes = FontAttributes.Bold,
						ParentHeightMargin = 1,
						ParentWidthMargin = 1
					};

					absolutePanelLayout.Children.Add(dateLayout,
					new Rectangle(0.375, 0.35, 0.35, 0.1),
					AbsoluteLayoutFlags.All);
					dateLayout.Children.Add(date, new Rectangle(0, 0.5, 1, 1), AbsoluteLayoutFlags.All);

					Image clockImage = new Image
					{
						Source = Base.GetPath("ic_reloj.png"),
						Aspect = Aspect.AspectFit
					};
					absolutePanelLayout.Children.Add(clockImage,
					new Rectangle(0.65, 0.35, 0.1, 0.1),
					AbsoluteLayoutFlags.All);

					AbsoluteLayout timeLayout = new AbsoluteLayout();
					CustomLabel timeLabel = new CustomLabel
					{
						HorizontalTextAlignment = TextAlignment.Start,
						VerticalTextAlignment = TextAlignment.Center,
						Text = m_currentReservation.date.ToString("HH:mm"),
						TextColor = Color.Gray,
						CheckSize = true,
						ResizeGroup = Base.TextGroup.ReservationInfo,
						FontAttributes = FontAttributes.Bold,
						ParentHeightMargin = 1,
						ParentWidthMargin = 1
					};

					absolutePanelLayout.Children.Add(timeLayout,
					new Rectangle(0.875, 0.35, 0.2, 0.1),
					AbsoluteLayoutFlags.All);
					timeLayout.Children.Add(timeLabel, new Rectangle(0, 0.5, 1, 1), AbsoluteLayoutFlags.All);
				}

				AbsoluteLayout commentsTitleLayout = new AbsoluteLayout();
				CustomLabel commentsTitleLabel = new CustomLabel()
				{
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Start,
					Text = "Comentarios",
					TextColor = Color.Gray,
					CheckSize = true,
					ResizeGroup = Base.TextGroup.ReservationInfo,
					FontAttributes = FontAttributes.Bold
				};

				absolutePanelLayout.Children.Add(commentsTitleLayout,
				new Rectangle(0.5, 0.6, 0.9, 0.2),
				AbsoluteLayoutFlags.All);
				commentsTitleLayout.Children.Add(commentsTitleLabel, new Rectangle(0, 0.5, 1, 1), AbsoluteLayoutFlags.All);

				CustomLabel commentsLabel = new CustomLabel
				{
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Start,
					Text = m_currentReservation.comments.Replace("\\n","\n").Replace("\\r","\r"),
					TextColor = Color.Gray,
					ResizeGroup = Base.TextGroup.ReservationInfo,
					CheckSize = false
				};

				ScrollView scrollView = new ScrollView
				{
					Orientation = ScrollOrientation.Vertical,
					Content = commentsLabel
				};

				// The comments scroll inside the bottom band. With y = 0.925 and height 0.375, the
				// top is 0.925 × (1 − 0.375) ≈ 0.58 of the panel height and the bottom ≈ 0.95.
				absolutePanelLayout.Children.Add(
				scrollView,
				new Rectangle(0.5, 0.925, 0.9, 0.375),
				AbsoluteLayoutFlags.All);
			}

			// Added on every appearance and removed in OnDisappearing, so the page is registered
			// only while visible.
			AppManager.GetInstance.AddCaller(this);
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

		public override void OptionsCallback(string option, string param, int id)
		{
            base.OptionsCallback(option, param, id);
			// Reply from the confirmation popup opened in CustomCallback. Only param "accept"
			// sends the request; any other answer just closes the popup.
			if (option == "confirm_cancel")
			{
				if(param == "accept")
				{
					m_bRequestInProcess = true;
					SetLoadingVisible(true, null);
					// The JSON is assembled by hand. The email goes through JsonConvert.ToString,
					// which quotes and escapes it, the stored password is passed through
					// Base.CalculateMD5Hash, and reservation_id is written as an unquoted number.
					string request = "{\"action\":\"user_cancel_reservation\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"email\":" + JsonConvert.ToString(AppManager.GetInstance.GetUserId()) + ", \"password\":\"" + Base.CalculateMD5Hash(AppManager.GetInstance.GetUserPass()) + "\",\"reservation_id\":" + AppManager.GetInstance.GetCurrentReservationId().ToString() + "}";
					DataManager.GetInstance.StartRequest("user_cancel_reservation", request, this);
				}
				// The popup is hidden whether or not the cancel was accepted.
				HideConfirmPopup();
			}
		}

		public override void CustomCallback(string callback, string param)
		{
			if (callback == "Cancel")
			{
				if(!m_bRequestInProcess)
					ShowConfirmPopup("Confirmar cancelación", "¿ Estás seguro de cancelar esta cita ?", "confirm_cancel", 0, "No, Volver", "Si, Confirmar", AppManager.GetInstance.GetAppConfig().cancelColor);
			}
			else if (callback == "AskReservation")
			{
				// Resets the current reservation id to -1 before pushing the calendar page.
				AppManager.GetInstance.SetReservationId(-1);
				PageFactory.GetInstance.TapManagement(this, "Navigate:CustomPush:CalendarPage");
			}
			else if (callback == "confirm_cancel")
			{
				// Sends the same cancel request as the accepted-popup path, without showing a
				// confirmation first.
				m_bRequestInProcess = true;
				SetLoadingVisible(true, null);
				string request = "{\"action\":\"user_cancel_reservation\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"email\":" + JsonConvert.ToString(AppManager.GetInstance.GetUserId()) + ", \"password\":\"" + Base.CalculateMD5Hash(AppManager.GetInstance.GetUserPass()) + "\",\"reservation_id\":" + AppManager.GetInstance.GetCurrentReservationId().ToString() + "}";
				DataManager.GetInstance.StartRequest("user_cancel_reservation", request, this);
			}
		}

		public override bool QueryFinished(string query, int value, string result)
		{
			// Checked before the query name, so an expired session on any query pops to the root
			// page and shows an alert. Only this branch returns true.
			if (value == (int)ErrorCode.SESSION_EXPIRED)
			{
				PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
				DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
				return true;
			}

			if (query == "user_cancel_reservation")
			{
				// The flag and spinner are cleared on success and on error alike, so the user can
				// try again after a failure.
				m_bRequestInProcess = false;
				SetLoadingVisible(false, null);
				if (value == (int)ErrorCode.OK)
				{
					// On success the local copy is marked cancelled, a reservation-list refresh is
					// queued, and the page pops back.
					AppManager.GetInstance.CancelReservation(AppManager.GetInstance.GetCurrentReservationId());
					AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_RESERVATIONS, true);
					PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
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
