/*
 * Builds a full-screen form popup for composing a notification: a type picker, a destination, a
 * title, a message, an image, a send date and time, and email and notification switches. The
 * constructor creates every control once. RefreshGrid then lays those same controls into the
 * scrolling grid again whenever the type changes, and adds destination rows only for the user-list
 * type or when a type has been fixed. ShowPopup resets the fields and applies any type, users,
 * classroom or session set beforehand through the public setters. Sending and saving a favorite
 * each serialize the form to JSON, escape it, embed it as a string inside an outer JSON request
 * and hand that request to the parent's OptionsCallback.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using static Ixreza.Base;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Ixreza.Models;

namespace Ixreza.Popups
{
    public class SendNotificationPopup : BasePopup
    {
		/// <summary>
		/// Payload serialized when saving a favorite. Newtonsoft writes public fields under their
		/// own names, so the JSON keys are exactly title, message and html.
		/// </summary>
		public class NotificationData
		{
			public string title;
			public string message;
			public string html;
		}

		protected Grid m_grid;

		protected FramedLayout m_typePickerLayout;
		protected CustomPicker m_typePicker;
		/// <summary>
		/// Id of the first notification type enabled by company settings, picked in the order
		/// GLOBAL, CLASS_LIST, CLASS_SESSION_LIST, USERS_LIST. The value 0 means none has been
		/// chosen yet. ShowPopup selects this id each time the popup opens.
		/// </summary>
		protected int m_iInitialType = 0;

		protected FramedLayout m_destinyEntryLayout;
		protected CustomEntry m_destinyEntry;
		
		protected FramedLayout m_selectUserButtonLayout;
		protected FormLabel m_selectUserButton;

		protected FramedLayout m_titleEntryLayout;
		protected CustomEntry m_titleEntry;

		protected FramedLayout m_messageEditorLayout;
		protected CustomEditor m_messageEditor;

		protected FramedLayout m_datePickerLayout;
		protected DatePicker m_datePicker;

		protected FramedLayout m_timePickerLayout;
		protected TimePicker m_timePicker;

		protected FramedLayout m_emailSwitchLayout;
		protected Switch m_emailSwitch;

		protected FramedLayout m_notificationSwitchLayout;
		protected Switch m_notificationSwitch;

		protected FramedLayout m_selectImageButtonLayout;
		protected Label m_selectImageButton;

		protected Grid m_selectedImageGrid;
		protected Image m_imageDestiny;
		/// <summary>
		/// URL of the chosen image. Null or empty means no image. It is sent as the html field of
		/// the notification.
		/// </summary>
		protected string m_selectedImagePath;
		
		/// <summary>
		/// Returned by the repeating timer in SetNotificationImage. While it is true and a path is
		/// set, the image source is rebuilt every 500 ms.
		/// </summary>
		protected bool m_bRefreshImage;
		/// <summary>
		/// Grid row index of the selected-image preview, recorded by RefreshGrid each time it lays
		/// out the rows.
		/// </summary>
		protected int m_selectImageRow = 0;

		/// <summary>
		/// Mirrors the selection held by the user popup. It is passed back to that popup when it
		/// opens so the current choice shows again.
		/// </summary>
		protected List<int> m_selectedUsersList = new List<int>();
		/// <summary>
		/// COUNT means no fixed type. Any other value locks the picker in ShowPopup and makes
		/// RefreshGrid show only the read-only destination row.
		/// </summary>
		protected NotificationType m_fixedNotificationType = NotificationType.COUNT;
		/// <summary>
		/// User ids actually sent for USERS_LIST. RefreshSelectedUsers fills it from the picker
		/// popup, and ClearUsers/AddUser fill it directly.
		/// </summary>
		protected List<int> m_usersList = new List<int>();
		/// <summary>
		/// Both ids stay -1 until SetClassroomId or SetClassroomSessionId is called. They are sent
		/// as class_id and class_session_id.
		/// </summary>
		protected int m_iClassroomId = -1;
		protected int m_iSessionId = -1;

		protected NotificationsFavoritesListPopup m_favoritesPopup;
		protected SelectUserPopup m_selectUserPopup;
		protected SelectImagePopup m_selectImagePopup;

		protected ScrollView m_scroll;
		protected Grid m_buttonsGrid;
		
		protected FramedButton m_backBtn;
		protected FramedButton m_sendBtn;

		public SendNotificationPopup(MainPage parent) : base(parent)
        {
			m_popupLayout = new AbsoluteLayout{BackgroundColor = Color.White};
			Children.Add(m_popupLayout, new Rectangle(0.5f, 0.5f, 1f, 1f), AbsoluteLayoutFlags.All);
			
			var topRoundBorder = new Frame {
				BackgroundColor = new Color(0.957, 0.957, 0.957),
				Padding = new Thickness(0),
				Margin = new Thickness(0),
				CornerRadius = 20
			};
			// A negative proportional Y places the rounded frame partly above the top edge of the
			// popup, behind the top bar.
			m_popupLayout.Children.Add(topRoundBorder, new Rectangle(0.5, -0.075, 1, 0.2), AbsoluteLayoutFlags.All);
			
			var topBar = new AbsoluteLayout {BackgroundColor = Color.Transparent};
			m_popupLayout.Children.Add(topBar, new Rectangle(0.5f, 0, 1, 0.1f), AbsoluteLayoutFlags.All);

			var backButton = new Image {
				Aspect = Aspect.AspectFit,
				Source = GetPath("ic_flecha.png"),
				HorizontalOptions = LayoutOptions.StartAndExpand,
			};
			topBar.Children.Add(backButton, new Rectangle(0.1f, 1.1f, 0.3f, 0.3f), AbsoluteLayoutFlags.All);
			// Back navigation goes through the parent's CustomCallback with "Go_Back" instead of
			// hiding this popup directly. The same recognizer is also attached to the title label
			// below, so tapping the title also goes back.
			var tapBackGesture = new TapGestureRecognizer();
			tapBackGesture.Tapped += (s, ex) => {
				m_parent.CustomCallback("Go_Back", "");
			};
			backButton.GestureRecognizers.Add(tapBackGesture);

			//send notification label
			m_titleLayout = new AbsoluteLayout();
			m_titleLabel = new CustomLabel { 
				FontSize = 12, 
				FontFamily = Base.s_defaultFontFamily, 
				TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Start,
				HorizontalOptions = LayoutOptions.StartAndExpand, 
				Text = "Enviar Notificación",
				ResizeGroup = TextGroup.PopupTitle,
				ParentHeightMargin = 1.0,
				ParentWidthMargin = 1.0,
				CheckSize = true
			};
			m_titleLayout.Children.Add(m_titleLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
			topBar.Children.Add(m_titleLayout, new Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);
			m_titleLabel.GestureRecognizers.Add(tapBackGesture);

			// Two equal star columns. Most rows span both columns, while the date/time and switch
			// rows put one control in each column.
			m_grid = new Grid {Padding = new Thickness(0, 0), Margin = new Thickness(0, 0), BackgroundColor = Color.Transparent, RowSpacing = 2, VerticalOptions = LayoutOptions.StartAndExpand};
			m_grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(4, GridUnitType.Star) });
			m_grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(4, GridUnitType.Star) });
			m_scroll = new ScrollView {Content = m_grid, Padding = new Thickness(0,0,0,0)};
			m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5f, 0.5f, 0.9f, 0.7f), AbsoluteLayoutFlags.All); 
			// Running row index. Label rows get height 1 star, input rows 1.5, and the message and
			// image rows 4.5.
			int i = 0;

			//tipo envio
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Tipo", VerticalTextAlignment = TextAlignment.End }, 0, 2, i, i + 1);
			i++;
               
			m_typePicker = new CustomPicker {
				FontSize = 12,
				FontFamily = Base.s_defaultFontFamily,
				TextColor = Color.Black,
				BackgroundColor = Color.Transparent,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_typePicker, TextGroup.PopupItem);
			m_typePicker.SelectedIndexChanged += TypePicker_SelectedIndexChanged;
			m_typePickerLayout = new FramedLayout(m_typePicker){Padding = new Thickness(10, 0, 0, 0)};
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			m_grid.Children.Add(m_typePickerLayout, 0, 2, i, i + 1);
			i++;

			// Each enabled setting adds its type to the picker. The ternary keeps only the first
			// enabled type as the initial one. For example, with only classrooms and users
			// enabled, the picker holds two items and m_iInitialType becomes CLASS_LIST.
			if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.SEND_NOTIFICATIONS_GLOBAL)) {
				m_typePicker.AddItem((int)NotificationType.GLOBAL, NotificationInfo.GetNotificationTypeName((int)NotificationType.GLOBAL));
				m_iInitialType = (m_iInitialType == 0 ? (int)NotificationType.GLOBAL : m_iInitialType);
			}
			if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.SEND_NOTIFICATIONS_CLASSROOMS)) {
				m_typePicker.AddItem((int)NotificationType.CLASS_LIST, NotificationInfo.GetNotificationTypeName((int)NotificationType.CLASS_LIST));
				m_iInitialType = (m_iInitialType == 0 ? (int)NotificationType.CLASS_LIST : m_iInitialType);
			}
			if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.SEND_NOTIFICATIONS_SESSIONS)) {
				m_typePicker.AddItem((int)NotificationType.CLASS_SESSION_LIST, NotificationInfo.GetNotificationTypeName((int)NotificationType.CLASS_SESSION_LIST));
				m_iInitialType = (m_iInitialType == 0 ? (int)NotificationType.CLASS_SESSION_LIST : m_iInitialType);
			}
			if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.SEND_NOTIFICATIONS_USERS)) {
				m_typePicker.AddItem((int)NotificationType.USERS_LIST, NotificationInfo.GetNotificationTypeName((int)NotificationType.USERS_LIST));
				m_iInitialType = (m_iInitialType == 0 ? (int)NotificationType.USERS_LIST : m_iInitialType);
			}

			//destino
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Destino", VerticalTextAlignment = TextAlignment.End }, 0, 2, i, i + 1);
			i++;
               
			// This label acts as a button: the tap recognizer sits on its framed layout, and the
			// layout is placed in the grid only by RefreshGrid for USERS_LIST.
			m_selectUserButton = new FormLabel {
				Text = "SELECCIONAR CLIENTE",
				FontSize = 12,
				FontFamily = Base.s_defaultFontFamily,
				TextColor = Color.Black,
				BackgroundColor = Color.Transparent,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				ResizeGroup = TextGroup.PopupItem,
				CheckSize = false
			};
			var tapSelectUserGesture = new TapGestureRecognizer();
			tapSelectUserGesture.Tapped += SelectUserButton_Clicked;
			m_selectUserButtonLayout = new FramedLayout(m_selectUserButton);
			m_selectUserButtonLayout.GestureRecognizers.Add(tapSelectUserGesture);

			m_selectImageButton = new FormLabel { Text = "SELECCIONAR IMAGEN", FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, ResizeGroup = TextGroup.PopupItem, CheckSize = false };
			var tapSelectImageGesture = new TapGestureRecognizer();
			tapSelectImageGesture.Tapped += SelectImageButton_Clicked;
			m_selectImageButtonLayout = new FramedLayout(m_selectImageButton);
			m_selectImageButtonLayout.GestureRecognizers.Add(tapSelectImageGesture);
			m_imageDestiny = new Image { Aspect = Aspect.AspectFit };
			m_selectedImageGrid = new Grid();
			m_selectedImageGrid.Children.Add(m_imageDestiny);

			// InputTransparent and gray text make the destination entry display-only. Its text is
			// written by RefreshSelectedUsers and ShowPopup.
			m_destinyEntry = new CustomEntry {FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Gray, BackgroundColor = Color.Transparent, InputTransparent = true, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false};
			PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_destinyEntry, TextGroup.PopupItem);
			m_destinyEntryLayout = new FramedLayout(m_destinyEntry){Padding = new Thickness(10, 0, 0, 0)};
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			i++;

			//titulo
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			i++;
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Título", VerticalTextAlignment = TextAlignment.End }, 0, 2, i, i + 1);
			i++;

			m_titleEntry = new CustomEntry { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 200, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false, ReturnType = ReturnType.Next };
			PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_titleEntry, TextGroup.PopupItem);
			m_titleEntryLayout = new FramedLayout(m_titleEntry){Padding = new Thickness(10, 0, 0, 0)};
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			m_grid.Children.Add(m_titleEntryLayout, 0, 2, i, i + 1);
			i++;
               
               //message
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Mensaje", VerticalTextAlignment = TextAlignment.End }, 0, 2, i, i + 1);
			i++;
					
			// NextField is set to this popup here and then replaced by the date picker once that
			// picker exists.
			m_messageEditor = new CustomEditor {FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 300, UnderLine = false, NextField = this};
			PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_messageEditor, TextGroup.PopupItem);
			m_messageEditorLayout = new FramedLayout(m_messageEditor, null, null, false){Padding = new Thickness(10, 0, 0, 0)};
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(4.5, GridUnitType.Star) });
			m_grid.Children.Add(m_messageEditorLayout, 0, 2, i, i + 1);
			i++;

               //fecha
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Fecha de Envío", VerticalTextAlignment = TextAlignment.End }, 0, i);
			m_grid.Children.Add(new FormLabel { Text = "Hora de Envío", VerticalTextAlignment = TextAlignment.End }, 1, i);
			i++;

			m_datePicker = new DatePicker { Format = Base.s_USER_DateFormat, FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand };
			PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_datePicker, TextGroup.PopupItem);
			m_datePickerLayout = new FramedLayout(m_datePicker){Padding = new Thickness(10, 0, 0, 0)};
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			m_grid.Children.Add(m_datePickerLayout, 0, i);
			// Moves focus from the message editor to the date picker, replacing the value set when
			// the editor was created.
			m_messageEditor.NextField=m_datePicker;

			m_timePicker = new TimePicker { Format = Base.s_USER_TimeFormat, FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand };
			PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_timePicker, TextGroup.PopupItem);
			m_timePickerLayout = new FramedLayout(m_timePicker){Padding = new Thickness(10, 0, 0, 0)};
			m_grid.Children.Add(m_timePickerLayout, 1, i);
               i++;

               //email
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Email", VerticalTextAlignment = TextAlignment.End }, 0, 2, i, i + 1);
			i++;

			m_emailSwitch = new Switch { BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, IsToggled = false, OnColor = AppManager.GetInstance.GetAppConfig().buttonColor};
			// On Android the switch thumb is forced to white so it contrasts with the
			// button-colored track.
			if (Device.RuntimePlatform == Device.Android)
			{
				m_emailSwitch.ThumbColor = Color.White;
			}
			m_emailSwitchLayout = new FramedLayout(m_emailSwitch);
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			m_grid.Children.Add(m_emailSwitchLayout, 0, 2, i, i + 1);
			i++;

               //notification
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Notificación", VerticalTextAlignment = TextAlignment.End }, 0, 2, i, i + 1);
			i++;

			m_notificationSwitch = new Switch { BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, IsToggled = false, OnColor = AppManager.GetInstance.GetAppConfig().buttonColor };
			if (Device.RuntimePlatform == Device.Android)
			{
				m_notificationSwitch.ThumbColor = Color.White;
			}
			m_notificationSwitchLayout = new FramedLayout(m_notificationSwitch);
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			m_grid.Children.Add(m_notificationSwitchLayout, 0, 2, i, i + 1);
			i++;

			// RefreshGrid clears every child and row definition of m_grid and lays them out again,
			// so it must run after all the field layouts above have been created.
			RefreshGrid();

			//buttons
			m_buttonsGrid = new Grid {Padding = new Thickness(0, 0), Margin = new Thickness(0, 0), BackgroundColor = Color.Transparent, RowSpacing = 2, ColumnSpacing = 0, VerticalOptions = LayoutOptions.StartAndExpand};
               m_buttonsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(4, GridUnitType.Star) });
               m_buttonsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(2, GridUnitType.Star) });
               
			// Cancel only hides the popup. Field values remain until the next ShowPopup resets
			// them.
			m_backBtn = new FramedButton("Cancelar", Color.White, CancelButton_Clicked, TextGroup.Buttons, Color.Gray);
			m_backBtn.SetTextColor(Color.Gray);
			m_backBtn.GetLabel().FontAttributes = FontAttributes.Bold;
			// Initial placement only. OnSizeAllocated re-adds both buttons with bounds that depend
			// on orientation.
			m_popupLayout.Children.Add(m_backBtn, new Rectangle(.025f, .985f, 0.475, 0.05), AbsoluteLayoutFlags.All);

			m_sendBtn = new FramedButton("Enviar", AppManager.GetInstance.GetAppConfig().buttonColor, SendButton_Clicked, TextGroup.Buttons);
			m_sendBtn.GetLabel().FontAttributes = FontAttributes.Bold;
			m_popupLayout.Children.Add(m_sendBtn, new Rectangle(.975f, .985f, 0.475, 0.05), AbsoluteLayoutFlags.All);

			// The three child popups are added after the form, so they are later children of this
			// layout and are drawn on top of it. The favorites popup also receives this popup, not
			// just the parent.
			m_favoritesPopup = new NotificationsFavoritesListPopup(m_parent, this);
			Children.Add(m_favoritesPopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

               m_selectImagePopup = new SelectImagePopup(m_parent);
               Children.Add(m_selectImagePopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

               m_selectUserPopup = new SelectUserPopup(m_parent);
               Children.Add(m_selectUserPopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
        }

		private void SelectUserButton_Clicked(object sender, EventArgs e)
		{
			// Passes the current selection so the user popup opens with it already marked.
			m_selectUserPopup.ShowPopup(true, m_selectedUsersList);
		}
		/// <summary>
		/// Reads the user popup's selection and copies it into a new m_usersList, so later changes
		/// to the selection list do not change what is sent. It then writes the names into the
		/// destination entry, each followed by a comma. Ids with no UserInfo are skipped. For
		/// example, ids 3 and 7 with names A and B give "A,B,".
		/// </summary>
		public void RefreshSelectedUsers()
		{
			m_selectedUsersList = m_selectUserPopup.GetSelectedUsers();
			m_usersList = new List<int>(m_selectedUsersList);
			m_destinyEntry.Text = "";
			foreach (int id in m_selectedUsersList)
			{
				UserInfo user = AppManager.GetInstance.GetUserInfo(id);
				if (user != null)
				{
					m_destinyEntry.Text = m_destinyEntry.Text + user.GetCompleteName() + ",";
				}
			}
		}

          private void SelectImageButton_Clicked(object sender, System.EventArgs e)
          {
               m_selectImagePopup.ShowPopup(m_selectedImagePath);
		}

		/// <summary>
		/// Rebuilding the grid on every type change is what shows or hides the destination rows,
		/// and it also resets the user popup's selection for the other types.
		/// </summary>
		private void TypePicker_SelectedIndexChanged(object sender, EventArgs e)
		{
			RefreshGrid();
		}

		public void RefreshSelectedUsersPopup()
		{
			m_selectUserPopup.RefreshUsersTable();
		}
		/// <summary>
		/// Reopens the image popup with the current path so it shows the current choice.
		/// </summary>
		public void RefreshSelectedImage()
		{
			m_selectImagePopup.ShowPopup(m_selectedImagePath);
		}

		/// <summary>
		/// Must be called before ShowPopup for the lock to apply, because ShowPopup and RefreshGrid
		/// read this value when they run.
		/// </summary>
		public void SetNotificationType(NotificationType eType)
		{
			m_fixedNotificationType = eType;
		}
		public void ClearUsers()
		{
			m_usersList.Clear();
		}
		/// <summary>
		/// Duplicates are ignored. Adding id 5 twice leaves a single 5 in the list.
		/// </summary>
		public void AddUser(int userId)
		{
			if (!m_usersList.Contains(userId))
			{
				m_usersList.Add(userId);
			}
		}
		public void SetClassroomId(int classId)
		{
			m_iClassroomId = classId;
		}
		public void SetClassroomSessionId(int classId, int sessionid)
		{
			m_iClassroomId = classId;
			m_iSessionId = sessionid;
		}

		/// <summary>
		/// Copies only the title and message of the favorite. The image, date and switches are left
		/// as they are, and an unknown id changes nothing.
		/// </summary>
		public void ApplyFavoriteInfo(int favId)
		{
			NotificationTemplateInfo notification = AppManager.GetInstance.GetFavoriteNotification(favId);
			if (notification != null)
			{
				m_titleEntry.Text = notification.title;
				m_messageEditor.Text = notification.message;
			}
		}

		public void HidePopup()
		{
			IsVisible = false;
			InputTransparent = true;
		}
		/// <summary>
		/// ShowPopup must run first because it clears the title and message, which are then filled
		/// from the stored notification. An unknown id leaves them empty.
		/// </summary>
		public void ShowResendPopup(int notificationId)
		{
			ShowPopup();
			NotificationInfo notification = AppManager.GetInstance.GetNotificationInfo(notificationId);
			if (notification != null)
			{
				m_titleEntry.Text = notification.title;
				m_messageEditor.Text = notification.message;
			}
		}

		/// <summary>
		/// Each call appends one star column, puts the icon in row 0 and the caption in row 1 of
		/// that column, and shares one tap recognizer between them. columnId is expected to equal
		/// the number of columns already added, since ShowPopup clears the grid before calling
		/// this.
		/// </summary>
		void AddPopupButton(int columnId, string imageSource, string text, EventHandler callback, Color? textColor = null)
		{
			m_buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
			var tapGesture = new TapGestureRecognizer();
			tapGesture.Tapped += callback;
			var image = new Image {
				Aspect = Aspect.AspectFit,
				Source = imageSource,
			};
			m_buttonsGrid.Children.Add(image, columnId, 0);
			image.GestureRecognizers.Add(tapGesture);
			var subLayout = new AbsoluteLayout();
			var label = new CustomLabel { 
				FontSize = 12, 
				FontFamily = Base.s_defaultFontFamily, 
				TextColor = textColor ?? Color.Black,
				VerticalTextAlignment = TextAlignment.End,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = text,
				ResizeGroup = TextGroup.PopupSubIcons,
				ParentHeightMargin = 0.85
			};
			label.GestureRecognizers.Add(tapGesture);
			subLayout.Children.Add(label, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
			m_buttonsGrid.Children.Add(subLayout, columnId, 1);
		}

		/// <summary>
		/// Resets the form on every opening. The date and time take the current moment, and both
		/// switches turn on even though the constructor created them off.
		/// </summary>
		public void ShowPopup()
		{
			m_typePicker.SetSelectedId(m_iInitialType);
			m_destinyEntry.Text = "";
               m_titleEntry.Text = "";
               m_messageEditor.Text = "";
			m_datePicker.Date = DateTime.Now.Date;
			m_timePicker.Time = DateTime.Now.TimeOfDay;
			m_emailSwitch.IsToggled = true;
			m_notificationSwitch.IsToggled = true;
			SetNotificationImage("");
			m_typePicker.TextColor = Color.Black;
			// Unlocks the picker first so that a popup shown earlier with a fixed type does not
			// stay locked when no type is fixed.
			m_typePicker.InputTransparent = false;

			// A fixed type selects and grays out the picker and fills the destination text.
			// USERS_LIST gives comma-terminated names from m_usersList, CLASS_LIST gives the
			// classroom name, and CLASS_SESSION_LIST gives the classroom name, a space and the
			// session time. GLOBAL leaves the text empty.
			if (m_fixedNotificationType != NotificationType.COUNT)
			{
				m_typePicker.SetSelectedId((int)m_fixedNotificationType);
				m_typePicker.TextColor = Color.Gray;
				m_typePicker.InputTransparent = true;
				string destinyName = "";
				switch (m_fixedNotificationType)
				{
				case NotificationType.USERS_LIST:
					foreach (int id in m_usersList)
					{
						UserInfo user = AppManager.GetInstance.GetUserInfo(id);
						if (user != null)
						{
							destinyName = destinyName + user.GetCompleteName() + ",";
						}
					}
					break;
				case NotificationType.CLASS_LIST:
					destinyName = destinyName + AppManager.GetInstance.GetClassroomInfo(m_iClassroomId).name;
					break;
				case NotificationType.CLASS_SESSION_LIST:
					ClassroomSessionInfo session = AppManager.GetInstance.GetClassroomInfo(m_iClassroomId).GetSessionInfo(m_iSessionId);
					destinyName = destinyName + AppManager.GetInstance.GetClassroomInfo(m_iClassroomId).name + " " + session.time.ToString(Base.s_TimeSpanFormat);
					break;
				}
				m_destinyEntry.Text = destinyName;
				// The select-user button is taken out of the grid because the destination is
				// fixed.
				m_grid.Children.Remove(m_selectUserButtonLayout);
			}

			// Clearing the rows and columns first keeps repeated openings from piling up extra
			// favorite buttons.
			m_buttonsGrid.Children.Clear();
			m_buttonsGrid.ColumnDefinitions.Clear();
			int column = 0;
			AddPopupButton(column++, "ic_listaFavoritos_forms.png", "Ver Favoritos", ViewFavoritesButton_Clicked);
			AddPopupButton(column++, "ic_addFav_forms.png", "Añadir a Favoritos", AddToFavoritesButton_Clicked);
			
			IsVisible = true;
			InputTransparent = false;
		
			// Forces an immediate layout pass with the device size, so the orientation-dependent
			// placement in OnSizeAllocated applies as soon as the popup appears.
			OnSizeAllocated(PageFactory.GetInstance.GetDeviceWidth(false), PageFactory.GetInstance.GetDeviceHeight(false));
		}

		public void RefreshFavoritesList()
		{
			m_favoritesPopup.RefreshFavoritesTable();
		}
		private void ViewFavoritesButton_Clicked(object sender, EventArgs e)
		{
			m_favoritesPopup.ShowPopup();
		}
		/// <summary>
		/// Requires both the title and the message to be non-empty. Otherwise it shows an error
		/// popup and sends nothing.
		/// </summary>
		private void AddToFavoritesButton_Clicked(object sender, EventArgs e)
		{
			if ((m_titleEntry.Text != null && m_titleEntry.Text.Length > 0) && 
				(m_messageEditor.Text != null && m_messageEditor.Text.Length > 0))
			{
				// Backslashes are escaped before quotes so that the backslashes added for quotes
				// are not doubled. For example, {"title":"a"} becomes {\"title\":\"a\"}, which can
				// then sit inside the quoted "notification" value.
				string data = JsonConvert.SerializeObject(new NotificationData {
					title = m_titleEntry.Text,
					message = m_messageEditor.Text,
					html = ""
				}).Replace("\\", "\\\\").Replace("\"", "\\\"");
				
				// The outer request is built by string concatenation. Only the identification
				// value goes through JsonConvert.ToString, which quotes and escapes it. The app
				// name, pass and session values are inserted as they are between literal quotes.
				string js = "{\"action\":\"add_fav_notification\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 +
					"\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) +
					",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
				js += ",\"notification\":\"" + data + "\"}";
				m_parent.OptionsCallback("add_fav_notification", js);
			}
			else
			{
				m_parent.ShowErrorPopup("Error", "Uno de los campos está vacío");
			}
		}

		/// <summary>
		/// Null or empty clears the preview. Otherwise the URL must be absolute, since the Uri
		/// constructor throws on relative or malformed strings. The image cache is valid for one
		/// second, so reloads fetch fresh content.
		/// </summary>
		public void SetNotificationImage(string imageUrl)
		{
			m_selectedImagePath = imageUrl;
			if (!String.IsNullOrEmpty(m_selectedImagePath))
			{
				m_imageDestiny.Source = new UriImageSource {
					Uri = new Uri(m_selectedImagePath),
					CachingEnabled = true,
					CacheValidity = new TimeSpan(0, 0, 0, 1, 0)
				};
			}
			else
			{
				m_imageDestiny.Source = "";
			}

			// After 500 ms the source is rebuilt from the current path. The timer repeats only
			// while a path is set and m_bRefreshImage is true, and it stops once the path is
			// empty.
			Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
				if (!String.IsNullOrEmpty(m_selectedImagePath))
				{
					m_imageDestiny.Source = new UriImageSource {
						Uri = new Uri(m_selectedImagePath),
						CachingEnabled = true,
						CacheValidity = new TimeSpan(0, 0, 0, 1, 0)
					};
					return m_bRefreshImage;
				}
				return false;
			});
		}

		/// <summary>
		/// Uses the same non-empty check as saving a favorite. The send moment is the picked date
		/// plus the picked time of day. A picker id outside the four handled cases leaves type,
		/// users and class ids at their defaults.
		/// </summary>
		private void SendButton_Clicked(object sender, EventArgs e)
		{
			bool valid = true;
			if ((m_titleEntry.Text != null && m_titleEntry.Text.Length > 0) &&
				(m_messageEditor.Text != null && m_messageEditor.Text.Length > 0))
			{
				SendNotificationInfo sendInfo = new SendNotificationInfo {
					title = m_titleEntry.Text,
					message = m_messageEditor.Text,
					html = m_selectedImagePath ?? "",
					date = m_datePicker.Date + m_timePicker.Time,
					email = m_emailSwitch.IsToggled,
					notification = m_notificationSwitch.IsToggled
				};
				switch (m_typePicker.GetSelectedId())
				{
				case (int)NotificationType.GLOBAL:
					sendInfo.type = (int)NotificationType.GLOBAL;
					break;
				case (int)NotificationType.USERS_LIST:
					sendInfo.type = (int)NotificationType.USERS_LIST;
					// Copies the list so later edits to m_usersList do not change the object being
					// serialized.
					sendInfo.users = new List<int>(m_usersList);
					break;
				case (int)NotificationType.CLASS_LIST:
					sendInfo.type = (int)NotificationType.CLASS_LIST;
					sendInfo.class_id = m_iClassroomId;
					break;
				case (int)NotificationType.CLASS_SESSION_LIST:
					sendInfo.type = (int)NotificationType.CLASS_SESSION_LIST;
					sendInfo.class_id = m_iClassroomId;
					sendInfo.class_session_id = m_iSessionId;
					break;
				}

				if (valid)
				{
					// Uses the same escaping as AddToFavoritesButton_Clicked so the serialized
					// notification can be embedded as a JSON string value.
					string notificationInfo = JsonConvert.SerializeObject(sendInfo).Replace("\\", "\\\\").Replace("\"", "\\\"");
				
					string js = "{\"action\":\"send_notification\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 +
						"\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) +
						",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
					js += ",\"notification\":\"" + notificationInfo + "\"}";
					m_parent.OptionsCallback("send_notification", js);
				}
			}
			else
			{
				m_parent.ShowErrorPopup("Error", "Uno de los campos está vacío");
			}
		}

		private void CancelButton_Clicked(object sender, EventArgs e)
		{
			IsVisible = false;
			InputTransparent = true;
		}

		/// <summary>
		/// m_bRefreshing blocks nested runs while views are re-added, because re-adding triggers
		/// layout again. Nothing is placed until the popup is visible and the back button exists.
		/// Width greater than height selects the landscape layout: scroll area higher at 0.4 and
		/// buttons 0.225 wide. Otherwise the buttons are 0.45 wide. For example, an 800×600
		/// allocation takes the landscape branch.
		/// </summary>
		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			if (!m_bRefreshing)
			{
				m_bRefreshing = true;
				if (IsVisible && m_popupLayout != null && m_backBtn != null)
				{
					double buttonHeight = MainPage.GetButtonHeight(width, height);
					if (width > height)
					{
						m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5f, 0.4f, 0.9f, 0.7f), AbsoluteLayoutFlags.All);
						// The favorites button row sits above the Cancel/Send row. GetButtonY
						// takes 1.25 for this row and 0 for the bottom buttons, and the row is 1.2
						// button heights tall.
						m_popupLayout.Children.Add(m_buttonsGrid, new Rectangle(0.5, MainPage.GetButtonY(1.25, buttonHeight), 0.9, buttonHeight*1.2), AbsoluteLayoutFlags.All);
						m_popupLayout.Children.Add(m_backBtn, new Rectangle(.025, MainPage.GetButtonY(0, buttonHeight), .225, buttonHeight), AbsoluteLayoutFlags.All);
						m_popupLayout.Children.Add(m_sendBtn, new Rectangle(.975, MainPage.GetButtonY(0, buttonHeight), .225, buttonHeight), AbsoluteLayoutFlags.All);
					}
					else
					{
						m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5f, 0.5f, 0.9f, 0.7f), AbsoluteLayoutFlags.All);
						m_popupLayout.Children.Add(m_buttonsGrid, new Rectangle(0.5, MainPage.GetButtonY(1.25, buttonHeight), 0.9, buttonHeight*1.2), AbsoluteLayoutFlags.All);
						m_popupLayout.Children.Add(m_backBtn, new Rectangle(.075, MainPage.GetButtonY(0, buttonHeight), .45, buttonHeight), AbsoluteLayoutFlags.All);
						m_popupLayout.Children.Add(m_sendBtn, new Rectangle(.925, MainPage.GetButtonY(0, buttonHeight), .45, buttonHeight), AbsoluteLayoutFlags.All);
					}
				}
				m_bRefreshing = false;
			}
		}

		/// <summary>
		/// Rebuilds the whole form from the existing controls, so their values survive the rebuild.
		/// With no fixed type, GLOBAL, CLASS_LIST and CLASS_SESSION_LIST reset the user popup
		/// selection and show no destination rows, while USERS_LIST adds a label, the select button
		/// and the names entry. With a fixed type, only the names entry is shown.
		/// </summary>
		private void RefreshGrid()
		{
			m_grid.Children.Clear();
			m_grid.RowDefinitions.Clear();
			int i = 0;
          	
               //tipo de notificacion
               m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Tipo", VerticalTextAlignment = TextAlignment.End }, 0, 2, i, i + 1);
			i++;

			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			
			m_grid.Children.Add(m_typePickerLayout, 0, 2, i, i + 1);
			i++;

			if (m_fixedNotificationType == NotificationType.COUNT)
			{
				switch (m_typePicker.GetSelectedId())
				{
				case (int)NotificationType.GLOBAL:
					m_selectUserPopup.ResetSelectedUsers();
					break;
				case (int)NotificationType.CLASS_LIST:
					m_selectUserPopup.ResetSelectedUsers();
					break;
				case (int)NotificationType.CLASS_SESSION_LIST:
					m_selectUserPopup.ResetSelectedUsers();
					break;

				case (int)NotificationType.USERS_LIST:
					//destino
					m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
					m_grid.Children.Add(new FormLabel { Text = "Destino", VerticalTextAlignment = TextAlignment.End }, 0, 2, i, i + 1);
					i++;
					
					m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
					m_grid.Children.Add(m_selectUserButtonLayout, 0, 2, i, i + 1);
					i++;
					m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
					m_grid.Children.Add(m_destinyEntryLayout, 0, 2, i, i + 1);
					i++;
					break;
				}
			}
			else
			{
				m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
				m_grid.Children.Add(m_destinyEntryLayout, 0, 2, i, i + 1);
				i++;
			}

			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Título", VerticalTextAlignment = TextAlignment.End }, 0, 2, i, i + 1);
			i++;

			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			m_grid.Children.Add(m_titleEntryLayout, 0, 2, i, i + 1);
			i++;

			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Mensaje", VerticalTextAlignment = TextAlignment.End }, 0, 2, i, i + 1);
			i++;

			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(4.5, GridUnitType.Star) });
			m_grid.Children.Add(m_messageEditorLayout, 0, 2, i, i + 1);
			i++;

			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			m_grid.Children.Add(m_selectImageButtonLayout, 0, 2, i, i + 1);
			i++;

			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(4.5, GridUnitType.Star) });
			m_grid.Children.Add(m_selectedImageGrid, 0, 2, i, i + 1);
			// Stores the preview's row index, then advances i to the next row.
			m_selectImageRow = i++;

			//fecha de envio
			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			m_grid.Children.Add(new FormLabel { Text = "Fecha de Envío", VerticalTextAlignment = TextAlignment.End }, 0, i);
			m_grid.Children.Add(new FormLabel { Text = "Hora de Envío", VerticalTextAlignment = TextAlignment.End }, 1, i);
			i++;

			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			m_grid.Children.Add(m_datePickerLayout, 0, i);
			m_grid.Children.Add(m_timePickerLayout, 1, i);
			i++;

			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			// Here the Email and Notification labels and switches share rows side by side.
			m_grid.Children.Add(new FormLabel { Text = "Email", VerticalTextAlignment = TextAlignment.End }, 0, i);
			m_grid.Children.Add(new FormLabel { Text = "Notificación", VerticalTextAlignment = TextAlignment.End }, 1, i);
			i++;

			m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
			m_grid.Children.Add(m_emailSwitchLayout, 0, i);
			m_grid.Children.Add(m_notificationSwitchLayout, 1, i);
			i++;
		}

		/// <summary>
		/// Closes only the topmost visible child popup, checked in the order favorites, users,
		/// image. Only when none is visible is this popup hidden.
		/// </summary>
		public void OnBackButtonPressed()
		{
			if (m_favoritesPopup.IsVisible)
			{
				m_favoritesPopup.HidePopup();
			}
			else if (m_selectUserPopup.IsVisible)
			{
				m_selectUserPopup.HidePopup();
			}
			else if (m_selectImagePopup.IsVisible)
			{
				m_selectImagePopup.HidePopup();
			}
			else
			{
				HidePopup();
			}
		}
		
		/// <summary>
		/// Forwards the id to the user popup, which keeps the selection. RefreshSelectedUsers must
		/// run afterwards to copy that selection into m_usersList.
		/// </summary>
		public void SelectUser(int id)
		{
			m_selectUserPopup.SelectUser(id);
		}
    }
}
