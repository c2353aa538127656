/*
 * Shows a scrolling form that creates or edits one reservation, then hands the result to the
 * parent page as a JSON request. ShowPopup picks the mode (a reservation with a negative unique_id
 * means creation), resolves the classroom, rebuilds every form control through RefreshPopupFields
 * and fills them from the working AdminReservationInfo in m_currentInfo. Changing the date or
 * classroom reruns Refresh_ReservationDatePicker, which lists that day's session times and can
 * drop times that are already full. AcceptButton_Clicked validates the inputs, writes them back
 * into m_currentInfo and sends a create_reservation or update_reservation request through
 * m_parent.OptionsCallback. SetFixedClassroom and SetFixedTime must be called before ShowPopup,
 * because their flags are read only while the controls are built.
 */
using Ixreza.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ixreza.Popups
{
    /// <summary>
    /// Relies on inherited members that are not declared here: m_parent, m_popupLayout,
    /// m_titleLayout, m_titleLabel, m_warningLayout and m_bRefreshing.
    /// </summary>
    public class EditReservationPopup : BasePopup
    {
        /// <summary>
        /// True when ShowPopup received a reservation whose unique_id is negative. It decides
        /// whether the client selector row exists, whether the status picker offers
        /// PENDING_CONFIRMATION, whether the contact fields are editable and which request Accept
        /// sends.
        /// </summary>
        protected bool m_isCreatingReservation;
        /// <summary>
        /// True only when the reservation is dated today or later and is not PENDING_CONFIRMATION.
        /// It unlocks the date and time pickers and adds the cancel-reservation button.
        /// </summary>
        protected bool m_bCanEditReservation;
        
        // Class info
        protected int m_iSelectedClassroom = -1;
        /// <summary>
        /// Supplies the classroom id for the session lookup, the fallback duration and max_number
        /// for the amount list and for the collision limit. It is null when no classroom is
        /// resolved.
        /// </summary>
        protected ClassroomInfo m_currentClassroomInfo;
        
        // User info
        protected int m_iReservationUserId = -1;
        
        /// <summary>
        /// Holds the record shown by the form. Accept writes the edited values into this object
        /// before serializing it, and GetReservationInfo returns the same object.
        /// </summary>
        protected AdminReservationInfo m_currentInfo;

        protected bool m_bFixedDate;
        /// <summary>
        /// Read in RefreshPopupFields to set the session picker's InputTransparent and gray text.
        /// ShowPopup later overwrites both from m_bCanEditReservation.
        /// </summary>
        protected bool m_bFixedTime;
        /// <summary>
        /// Read in RefreshPopupFields to set the classroom picker's InputTransparent and gray text
        /// colour.
        /// </summary>
        protected bool m_bFixedClassroom;

        /// <summary>
        /// Taken from m_currentInfo.unique_id in ShowPopup and written back into the record on
        /// update. A negative value means creation.
        /// </summary>
        protected int m_selectedReservationId = -1;

        // Grid items
        protected Grid m_grid;
        /// <summary>
        /// Recreated on every show. Its selection reaches m_iSelectedClassroom through
        /// EditClassroomPicker_SelectedIndexChanged.
        /// </summary>
        protected CustomPicker m_classroomPicker;
        protected MandatoryFramedLayout m_classroomFrame;
        /// <summary>
        /// Always offers CONFIRMED, and offers PENDING_CONFIRMATION only when editing. Its selected
        /// id becomes the status Accept sends, and it also gates the classroom and time checks.
        /// </summary>
        protected CustomPicker m_editStatusPicker;
        protected DatePicker m_datePicker;
        protected MandatoryFramedLayout m_dateFrame;
        /// <summary>
        /// Each item is a session id paired with its time text, plus -1 shown as --:--. Accept
        /// parses the selected text back into a TimeSpan.
        /// </summary>
        protected CustomPicker m_sessionPicker;
        protected MandatoryFramedLayout m_sessionFrame;
        /// <summary>
        /// Always created, even when SHOW_RESERVATION_DURATION keeps its row out of the grid.
        /// ShowPopup and the classroom handler can still set its text, and Accept can still parse
        /// it.
        /// </summary>
        protected CustomEntry m_durationEntry;
        protected MandatoryFramedLayout m_durationFrame;
        /// <summary>
        /// Tap target for choosing a client. It exists only in creation mode, so it is null when
        /// editing.
        /// </summary>
        protected FormLabel m_userButton;
        protected CustomEntry m_userNameEntry;
        protected MandatoryFramedLayout m_userNameFrame;
        protected CustomEntry m_userEmailEntry;
        protected CustomEntry m_userPhoneEntry;
        protected CustomEditor m_userCommentsEditor;
        protected CustomEditor m_internalNotesEditor;
        /// <summary>
        /// Created only when RESERVATION_AMOUNT_MANAGEMENT is on. Otherwise Accept sends an amount
        /// of 1.
        /// </summary>
        protected CustomPicker m_userAmountPicker;
        
        // Footer buttons and grid
        protected Grid m_buttonsGrid;
        protected FramedButton m_acceptButton;
        protected FramedButton m_backBtn;

        /// <summary>
        /// Holds m_grid. OnSizeAllocated repositions it.
        /// </summary>
        protected ScrollView m_scroll;

        /// <summary>
        /// Builds the fixed parts once: the gray header frame, the back arrow and title (both tap
        /// to Go_Back), the scroll view for the form grid, the warning strip and the Volver/Aceptar
        /// buttons. The form rows are created later by RefreshPopupFields, and OnSizeAllocated sets
        /// the final positions.
        /// </summary>
        public EditReservationPopup(MainPage parent) : base(parent)
        {
            m_popupLayout = new AbsoluteLayout { BackgroundColor = Color.White };
            Children.Add(m_popupLayout,
                new Rectangle(0.5, 0.5, 1, 1),
                AbsoluteLayoutFlags.All);

            // A proportional Y of -0.075 with height 0.2 puts the top at (1 − 0.2) × −0.075 =
            // −0.06 of the popup height. The upper rounded corners therefore sit above the edge
            // and only the lower ones show.
            Frame backgroundFrame = new Frame { BackgroundColor = new Color(0.957, 0.957, 0.957), Padding = new Thickness(0), Margin = new Thickness(0), CornerRadius = 20 };
            m_popupLayout.Children.Add(backgroundFrame,
                new Rectangle(0.5, -0.075, 1, 0.2),
                AbsoluteLayoutFlags.All);

            AbsoluteLayout titleAndIconLayout = new AbsoluteLayout
            {
                BackgroundColor = Color.Transparent,
            };
            m_popupLayout.Children.Add(titleAndIconLayout,
                new Rectangle(0.5, 0, 1, 0.1),
                AbsoluteLayoutFlags.All);

            Image backImage = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("ic_flecha.png"),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // A proportional Y above 1 pushes the arrow past its container's bottom: (1 − 0.3) ×
            // 1.1 = 0.77, so it spans 77% to 107% of the header's height.
            titleAndIconLayout.Children.Add(backImage, new Rectangle(0.1, 1.1, 0.3, 0.3),
                AbsoluteLayoutFlags.All);

            // One recognizer is shared by the arrow and the title label, so tapping either sends
            // Go_Back to the parent.
            TapGestureRecognizer tapText = new TapGestureRecognizer();
            tapText.Tapped += (s, ex) => {
                // handle the tap
                m_parent.CustomCallback("Go_Back", "");
            };
            backImage.GestureRecognizers.Add(tapText);
            
            m_titleLayout = new AbsoluteLayout();
            
            m_titleLabel = new CustomLabel{ FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = AppManager.GetInstance.GetAppConfig().buttonColor, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Start, Text = "Editar Reserva", ResizeGroup = Base.TextGroup.PopupTitle, ParentHeightMargin = 1, ParentWidthMargin = 1, CheckSize = true };
            m_titleLayout.Children.Add(m_titleLabel, new Rectangle(0.5, 0.5, 1, 1),
                AbsoluteLayoutFlags.All);
            
            titleAndIconLayout.Children.Add(m_titleLayout, new Rectangle(0.6, 1.1, 0.8, 0.3),
                AbsoluteLayoutFlags.All);
            m_titleLabel.GestureRecognizers.Add(tapText);

            m_grid = new Grid
            {
                Padding = new Thickness(0, 0),
                Margin = new Thickness(0, 0),
                BackgroundColor = Color.Transparent,
                RowSpacing = 2,
                VerticalOptions = LayoutOptions.StartAndExpand,
            };
            m_scroll = new ScrollView { Content = m_grid };
            m_popupLayout.Children.Add(m_scroll,
                new Rectangle(0.5, 0.5,
                    0.9,
                    0.65),
                AbsoluteLayoutFlags.All);

            CreateWarningLayout();
            // Only X, Y and width are proportional, so the height of 40 is in device units until
            // OnSizeAllocated re-adds the strip with a proportional height.
            m_popupLayout.Children.Add(m_warningLayout, new Rectangle(0.05, 0.875, 0.945, 40), AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional | AbsoluteLayoutFlags.WidthProportional);

            m_buttonsGrid = new Grid
            {
                Padding = new Thickness(0, 0),
                Margin = new Thickness(0, 0),
                BackgroundColor = Color.Transparent,
                RowSpacing = 2,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.StartAndExpand,
            };
            
            // Two rows, icon on top (4 parts) and caption below (2 parts). Each AddPopupButton
            // column therefore gives 4/6 = 2/3 of the strip height to the image.
            m_buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
            m_buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

            // CancelButton_Clicked only hides the popup and sends nothing.
            m_backBtn = new FramedButton("Volver", Color.White, CancelButton_Clicked, Base.TextGroup.Buttons, Color.Gray);
            m_backBtn.SetTextColor(Color.Gray);
            m_backBtn.GetLabel().FontAttributes = FontAttributes.Bold;
            m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.025, 0.985, 0.475, 0.05), AbsoluteLayoutFlags.All);

            m_acceptButton = new FramedButton("Aceptar", AppManager.GetInstance.GetAppConfig().buttonColor, AcceptButton_Clicked, Base.TextGroup.Buttons);
            m_acceptButton.GetLabel().FontAttributes = FontAttributes.Bold;
            m_popupLayout.Children.Add(m_acceptButton, new Rectangle(0.975, 0.985, 0.475, 0.05), AbsoluteLayoutFlags.All);
        }

        public void SetFixedDate(bool bFixed)
        {
            m_bFixedDate = bFixed;
        }

        /// <summary>
        /// Takes effect on the next ShowPopup, because RefreshPopupFields reads the flag only while
        /// building the session picker.
        /// </summary>
        public void SetFixedTime(bool bFixed)
        {
            m_bFixedTime = bFixed;
        }

        /// <summary>
        /// Takes effect on the next ShowPopup, because RefreshPopupFields reads the flag only while
        /// building the classroom picker.
        /// </summary>
        public void SetFixedClassroom(bool bFixed)
        {
            m_bFixedClassroom = bFixed;
        }

        /// <summary>
        /// Runs when the classroom selection changes, including when ShowPopup's SetSelectedId
        /// changes it. It stores the id, looks up that ClassroomInfo, resets the duration text and
        /// rebuilds the session list for the new classroom.
        /// </summary>
        private void EditClassroomPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_iSelectedClassroom = m_classroomPicker.GetSelectedId();

            m_currentClassroomInfo = AppManager.GetInstance.GetClassroomInfo(m_iSelectedClassroom);

            // Uses the same fallback as ShowPopup: the reservation's own duration wins, then the
            // classroom default, then 0. For example, duration 0 with a 45-minute classroom gives
            // "45".
            if (m_currentInfo.duration > 0)
            {
                m_durationEntry.Text = m_currentInfo.duration.ToString();
            }
            else if (m_currentClassroomInfo != null)
            {
                m_durationEntry.Text = m_currentClassroomInfo.duration.ToString();
            }
            else
            {
                m_durationEntry.Text = "0";
            }

            // Available times depend on the classroom, so the session picker is refilled. This
            // also resets its selection to --:--.
            Refresh_ReservationDatePicker();
        }

        /// <summary>
        /// Returns the object held in m_currentInfo, so it reflects whatever Accept last wrote into
        /// it.
        /// </summary>
        public AdminReservationInfo GetReservationInfo()
        {
            return m_currentInfo;
        }

        /// <summary>
        /// Has the same effect as the Volver button: it hides the popup and stops it taking
        /// touches, but leaves the form contents in place.
        /// </summary>
        public void HidePopup()
        {
            IsVisible = false;
            InputTransparent = true;
        }

        /// <summary>
        /// Discards every form control and rebuilds the grid, so the layout follows the current
        /// mode flags and company settings. Each field takes a 1-star label row and then a 1.5-star
        /// input row (4.5 for the two editors). iRow advances once per row, so optional blocks can
        /// be skipped without leaving gaps.
        /// </summary>
        private void RefreshPopupFields()
        {
            // Nulling first means a control that is not recreated below, such as the client button
            // or amount picker, reads as null in later checks instead of pointing at an earlier
            // build.
            m_classroomPicker = null;
            m_classroomFrame = null;
            m_editStatusPicker = null;
            m_datePicker = null;
            m_dateFrame = null;
            m_sessionPicker = null;
            m_sessionFrame = null;
            m_durationEntry = null;
            m_durationFrame = null;
            m_userButton = null;
            m_userNameEntry = null;
            m_userNameFrame = null;
            m_userEmailEntry = null;
            m_userPhoneEntry = null;
            m_userCommentsEditor = null;
            m_internalNotesEditor = null;
            m_userAmountPicker = null;

            // Both the children and the row definitions are cleared. Keeping the old rows would
            // leave blank space under the new ones.
            m_grid.Children.Clear();
            m_grid.RowDefinitions.Clear();

            int iRow = 0;

            m_classroomPicker = new CustomPicker { FontSize = 12, FontFamily = Base.s_defaultFontFamily, BackgroundColor = Color.Transparent, InputTransparent = !m_bFixedClassroom, TextColor = m_bFixedClassroom ? Color.Gray : Color.Black, VerticalOptions = LayoutOptions.CenterAndExpand };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_classroomPicker, Base.TextGroup.PopupItem);
            // Wired so that picking a classroom refreshes the duration and the session list.
            m_classroomPicker.SelectedIndexChanged += EditClassroomPicker_SelectedIndexChanged;

            m_editStatusPicker = new CustomPicker { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_editStatusPicker, Base.TextGroup.PopupItem);
            m_editStatusPicker.AddItem((int)ReservationStatus.CONFIRMED, ReservationInfo.GetReservationStatusString((int)ReservationStatus.CONFIRMED));
            // A new reservation can only be created as CONFIRMED; PENDING_CONFIRMATION is offered
            // only for existing ones.
            if (!m_isCreatingReservation) m_editStatusPicker.AddItem((int)ReservationStatus.PENDING_CONFIRMATION, ReservationInfo.GetReservationStatusString((int)ReservationStatus.PENDING_CONFIRMATION));
            // Starts on CONFIRMED; ShowPopup then selects the record's own status.
            m_editStatusPicker.SetSelectedId((int)ReservationStatus.CONFIRMED);
            
            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel { Text = "Fecha", VerticalTextAlignment = TextAlignment.End }, 0, iRow++);
            
            m_datePicker = new Xamarin.Forms.DatePicker { Format = Base.s_USER_DateFormat, VerticalOptions = LayoutOptions.CenterAndExpand, TextColor=Color.Black };
            // A new date refills the session list, because available times and collisions are
            // counted per day.
            m_datePicker.DateSelected += (s, e) => { Refresh_ReservationDatePicker(); };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_datePicker, Base.TextGroup.PopupItem);
            m_dateFrame = new MandatoryFramedLayout(m_datePicker, this, null) { Padding = new Thickness(10, 0, 0, 0) };
            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
            m_grid.Children.Add(m_dateFrame, 0, iRow++);

            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel { Text = "Hora", VerticalTextAlignment = TextAlignment.End }, 0, iRow++);
            
            m_sessionPicker = new CustomPicker { FontSize = 12, FontFamily = Base.s_defaultFontFamily, BackgroundColor = Color.Transparent, InputTransparent = !m_bFixedTime, TextColor = m_bFixedTime ? Color.Gray : Color.Black, VerticalOptions = LayoutOptions.CenterAndExpand };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_sessionPicker, Base.TextGroup.PopupItem);
            m_sessionFrame = new MandatoryFramedLayout(m_sessionPicker, this, null) { Padding = new Thickness(10, 0, 0, 0) };
            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
            m_grid.Children.Add(m_sessionFrame, 0, iRow++);

            // Built outside the settings check so it always exists; only its row is optional.
            m_durationEntry = new CustomEntry { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false, ReturnType = ReturnType.Next };
            
            if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.SHOW_RESERVATION_DURATION))
            {
                m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                m_grid.Children.Add(new FormLabel { Text = "Duración (Minutos)", VerticalTextAlignment = TextAlignment.End }, 0, iRow++);
                PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_durationEntry, Base.TextGroup.PopupItem);
                m_durationFrame = new MandatoryFramedLayout(m_durationEntry, this, null) { Padding = new Thickness(10, 0, 0, 0) };
                m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
                m_grid.Children.Add(m_durationFrame, 0, iRow++);
            }

            // The client selector row exists only while creating; an edited reservation keeps the
            // client stored in its record.
            if (m_isCreatingReservation)
            {
                m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                m_grid.Children.Add(new FormLabel { Text = "Cliente", VerticalTextAlignment = TextAlignment.End }, 0, iRow++);

                m_userButton = new FormLabel { Text = "SELECCIONAR CLIENTE", FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent,
                    HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.CenterAndExpand, ResizeGroup = Base.TextGroup.PopupItem, CheckSize = false };
                // The recognizer sits on the surrounding layout, so the whole framed cell responds
                // to taps, not just the label text.
                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += UserButton_Clicked;
                AbsoluteLayout newLayout = new AbsoluteLayout();
                newLayout.GestureRecognizers.Add(tapGestureRecognizer);
                newLayout.Children.Add(m_userButton, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
                m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
                m_grid.Children.Add(new FramedLayout(newLayout, null, null, false) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);
            }

            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel { Text = "Nombre", VerticalTextAlignment = TextAlignment.End }, 0, iRow++);

            m_userNameEntry = new CustomEntry { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 200, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false, ReturnType = ReturnType.Next };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_userNameEntry, Base.TextGroup.PopupItem);
            m_userNameFrame = new MandatoryFramedLayout(m_userNameEntry, this, null) { Padding = new Thickness(10, 0, 0, 0) };
            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
            m_grid.Children.Add(m_userNameFrame, 0, iRow++);
            
            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel { Text = "Email", VerticalTextAlignment = TextAlignment.End }, 0, iRow++);
            
            m_userEmailEntry = new CustomEntry { Keyboard = Keyboard.Email, FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 200, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false, ReturnType = ReturnType.Next };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_userEmailEntry, Base.TextGroup.PopupItem);
            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
            m_grid.Children.Add(new FramedLayout(m_userEmailEntry, null) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);

            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel { Text = "Teléfono", VerticalTextAlignment = TextAlignment.End }, 0, iRow++);
            
            m_userPhoneEntry = new CustomEntry { Keyboard = Keyboard.Telephone, FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 50, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false, ReturnType = ReturnType.Next, NextField = this };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_userPhoneEntry, Base.TextGroup.PopupItem);
            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
            m_grid.Children.Add(new FramedLayout(m_userPhoneEntry, null) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);

            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel { Text = "Comentarios", VerticalTextAlignment = TextAlignment.End }, 0, iRow++);
            
            m_userCommentsEditor = new CustomEditor { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 500, UnderLine = false, NextField = this};
            // The phone's NextField is redirected here because the comments editor did not exist
            // when the phone entry was built.
            m_userPhoneEntry.NextField = m_userCommentsEditor;
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_userCommentsEditor, Base.TextGroup.PopupItem);
            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4.5, GridUnitType.Star) });
            m_grid.Children.Add(new FramedLayout(m_userCommentsEditor, null, null, false) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);

            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel { Text = "Notas Internas", VerticalTextAlignment = TextAlignment.End }, 0, iRow++);

            m_internalNotesEditor = new CustomEditor { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 500, UnderLine = false };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_internalNotesEditor, Base.TextGroup.PopupItem);
            m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4.5, GridUnitType.Star) });
            m_grid.Children.Add(new FramedLayout(m_internalNotesEditor, null, null, false) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);

            // When amount management is on, Next from the comments editor moves to the amount
            // picker; otherwise it moves to the Accept button.
            if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.RESERVATION_AMOUNT_MANAGEMENT))
            {
                m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                m_grid.Children.Add(new FormLabel { Text = "Cantidad", VerticalTextAlignment = TextAlignment.End }, 0, iRow++);

                m_userAmountPicker = new CustomPicker { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand };
                m_userCommentsEditor.NextField = m_userAmountPicker;
                PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_userAmountPicker, Base.TextGroup.PopupItem);
                m_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });
                m_grid.Children.Add(new FramedLayout(m_userAmountPicker, null) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);
            }
            else
            {
                m_userCommentsEditor.NextField = m_acceptButton;
            }
        }

        /// <summary>
        /// Entry point for both modes: pass an existing reservation to edit it, or null to create
        /// one dated curDate (or now). The order matters: the mode flags are set before
        /// RefreshPopupFields builds the controls, the controls must exist before values go into
        /// them, and the date is set before the session list is refreshed and the stored time is
        /// selected.
        /// </summary>
        public void ShowPopup(AdminReservationInfo info, ClassroomInfo classroomInfo = null, DateTime? curDate = null)
        {
            SetMandatoryVisible(false);

            if (info != null)
            {
                m_titleLabel.Text = "Editar Reserva";

                // Works on a new AdminReservationInfo built from info, so Accept writes into that
                // object rather than into the caller's info.
                m_currentInfo = new AdminReservationInfo(info);
                if (m_currentInfo.status == (int)ReservationStatus.CONFIRMED)
                {
                    m_currentInfo.status = (int)ReservationStatus.CONFIRMED;
                }
            }
            else
            {
                m_titleLabel.Text = "Crear Reserva";

                // curDate lets the caller preset the day; without it the new reservation starts at
                // the current date and time.
                m_currentInfo = new AdminReservationInfo() { date = curDate != null ? curDate.GetValueOrDefault() : DateTime.Now };
            }

            // The classroom is resolved in this order: the classroomInfo argument, then the
            // record's classroom_id, then the first classroom when MULTI_CLASSROOMS_MODE is off
            // and at least one exists, otherwise none (-1).
            if (classroomInfo != null)
            {
                m_currentClassroomInfo = classroomInfo;
                m_iSelectedClassroom = m_currentClassroomInfo.unique_id;
            }
            else if (m_currentInfo.classroom_id != null)
            {
                m_currentClassroomInfo = AppManager.GetInstance.GetClassroomInfo(m_currentInfo.classroom_id.Value);
                m_iSelectedClassroom = m_currentClassroomInfo.unique_id;
            }
            else if (!AppManager.GetInstance.CheckCompanySettings(CompanySettings.MULTI_CLASSROOMS_MODE) && AppManager.GetInstance.GetClassroomsList().Count > 0)
            {
                m_currentClassroomInfo = AppManager.GetInstance.GetClassroomsList()[0];
                m_iSelectedClassroom = m_currentClassroomInfo != null ? m_currentClassroomInfo.unique_id : -1;
            }
            else
            {
                m_currentClassroomInfo = null;
                m_iSelectedClassroom = -1;
            }

            m_selectedReservationId = m_currentInfo.unique_id;

            // A negative id marks a record that is not stored yet, so the popup switches to
            // creation mode.
            m_isCreatingReservation = m_selectedReservationId < 0;
            // The date is compared with the start of today, so a reservation earlier today still
            // counts as editable. For example, today at 08:00 is editable even at noon, while
            // yesterday at 18:00 is not.
            m_bCanEditReservation = m_currentInfo.date >= DateTime.Now.Date && m_currentInfo.status != (int)ReservationStatus.PENDING_CONFIRMATION;

            RefreshPopupFields();

            // Must come after RefreshPopupFields, because m_durationEntry is recreated there.
            if (m_currentInfo.duration > 0)
            {
                m_durationEntry.Text = m_currentInfo.duration.ToString();
            }
            else if (m_currentClassroomInfo != null)
            {
                m_durationEntry.Text = m_currentClassroomInfo.duration.ToString();
            }
            else
            {
                m_durationEntry.Text = "0";
            }

            // The handler is detached while the list is rebuilt, so clearing and re-adding items
            // does not run the classroom-change logic on passing selections. The leading -1 item
            // with empty text stands for no classroom.
            if (m_classroomPicker != null)
            {
                m_classroomPicker.SelectedIndexChanged -= EditClassroomPicker_SelectedIndexChanged;
                m_classroomPicker.ClearItems();
                m_classroomPicker.AddItem(-1, "");
                foreach (ClassroomInfo classroom in AppManager.GetInstance.GetClassroomsList())
                {
                    m_classroomPicker.AddItem(classroom.unique_id, classroom.name);
                }
                m_classroomPicker.SelectedIndexChanged += EditClassroomPicker_SelectedIndexChanged;

                // Selecting after the handler is re-attached can run
                // EditClassroomPicker_SelectedIndexChanged, which recomputes the duration and
                // session list for that classroom.
                if (m_currentClassroomInfo != null)
                {
                    m_classroomPicker.SetSelectedId(m_currentClassroomInfo.unique_id);
                }
            }
            
            m_editStatusPicker.SetSelectedId(m_currentInfo.status);
            
            // The date must be set first, because Refresh_ReservationDatePicker reads
            // m_datePicker.Date to fetch that day's sessions.
            m_datePicker.Date = m_currentInfo.date;
            Refresh_ReservationDatePicker();

            // Set correct time id
            if (m_sessionPicker != null)
            {
                // The stored time is matched by its formatted text. For example, a reservation at
                // 10:30 is matched against the item whose text is 10:30 in Base.s_TimeSpanFormat.
                m_sessionPicker.SetSelectedValue(m_currentInfo.date.TimeOfDay.ToString(Base.s_TimeSpanFormat));
            }

            if (m_userButton != null)
            {
                m_userButton.TextColor = Color.Black;
            }
            // Contact fields are editable only while creating; for an existing reservation they
            // are gray and take no input.
            m_userNameEntry.InputTransparent = !m_isCreatingReservation;
            m_userNameEntry.TextColor = m_isCreatingReservation ? Color.Black : Color.Gray;
            m_userNameEntry.Text = m_currentInfo.name;

            m_datePicker.InputTransparent = !m_bCanEditReservation;
            m_datePicker.TextColor = m_bCanEditReservation ? Color.Black : Color.Gray;

            // Replaces the m_bFixedTime setting that RefreshPopupFields applied.
            m_sessionPicker.InputTransparent = !m_bCanEditReservation;
            m_sessionPicker.TextColor = m_bCanEditReservation ? Color.Black : Color.Gray;

            m_userEmailEntry.InputTransparent = !m_isCreatingReservation;
            m_userEmailEntry.TextColor = m_isCreatingReservation ? Color.Black : Color.Gray;
            m_userEmailEntry.Text = m_currentInfo.email;

            m_userPhoneEntry.InputTransparent = !m_isCreatingReservation;
            m_userPhoneEntry.TextColor = m_isCreatingReservation ? Color.Black : Color.Gray;
            m_userPhoneEntry.Text = m_currentInfo.phone;

            // Stored text keeps line breaks as literal backslash-n and backslash-r sequences. They
            // are turned back into real breaks for editing, and Accept encodes them again.
            m_userCommentsEditor.Text = m_currentInfo.comments.Replace("\\n", "\n").Replace("\\r", "\r");
            m_internalNotesEditor.Text = m_currentInfo.notes.Replace("\\n", "\n").Replace("\\r", "\r");

            // The amount choices run from 1 to the classroom's max_number, so max_number 4 gives
            // 1–4. A stored amount of 0 or less selects 1.
            if (m_currentClassroomInfo != null && m_userAmountPicker != null)
            {
                m_userAmountPicker.ClearItems();
                for (int i = 1; i <= m_currentClassroomInfo.max_number; i++)
                {
                    m_userAmountPicker.AddItem(i, i.ToString());
                }
                m_userAmountPicker.SetSelectedId(m_currentInfo.amount > 0 ? m_currentInfo.amount : 1);
            }

            // The action strip is rebuilt on each show. The cancel-reservation button is added
            // only when the reservation is editable; otherwise the strip stays empty.
            m_buttonsGrid.Children.Clear();
            m_buttonsGrid.ColumnDefinitions.Clear();
            int iColumn = 0;
            if (m_bCanEditReservation)
            {
                AddPopupButton(iColumn++, "ic_cancel_cita.png", "Cancelar Reserva", DeleteButton_Clicked);
                m_buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            IsVisible = true;
            InputTransparent = false;

            // Lays the popup out immediately at the device size, because the buttons grid is only
            // placed by OnSizeAllocated.
            OnSizeAllocated(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
        }

        /// <summary>
        /// Adds one icon-and-caption column to m_buttonsGrid, with the image in row 0 and the
        /// caption in row 1. Both share one tap recognizer, so tapping either fires callback.
        /// columnId must be the next free column index.
        /// </summary>
        private void AddPopupButton(int columnId, string imageSource, string text, EventHandler callback, Color? textColor = null)
        {
            m_buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += callback;

            Image image = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = imageSource
            };
            m_buttonsGrid.Children.Add(image, columnId, 0);
            image.GestureRecognizers.Add(tapGestureRecognizer);
            
            AbsoluteLayout textLayout = new AbsoluteLayout();
            
            CustomLabel textLabel = new CustomLabel { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = textColor ?? Color.Black, VerticalTextAlignment = TextAlignment.End, HorizontalTextAlignment = TextAlignment.Center, Text = text, ResizeGroup = Base.TextGroup.PopupSubIcons, ParentHeightMargin = 0.85 };
            textLayout.Children.Add(textLabel, new Rectangle(0, 0, 1, 1),
                AbsoluteLayoutFlags.All);
            textLabel.GestureRecognizers.Add(tapGestureRecognizer);
            
            m_buttonsGrid.Children.Add(textLayout, columnId, 1);
        }
        
        /// <summary>
        /// Validation runs in stages. Each failure shows an error popup and clears bCorrect, and
        /// later checks are skipped once it is false; only the name frame marker is always updated.
        /// On success every field is copied into m_currentInfo and sent as one request.
        /// </summary>
        private void AcceptButton_Clicked(object sender, EventArgs e)
        {
            SetMandatoryVisible(false);

            bool bCorrect = true;
            int iStatus = m_editStatusPicker.GetSelectedId();
            int? selectedSessionId = null;
            int iDuration = 0;
            TimeSpan sessionTime = TimeSpan.Zero;
            if (m_sessionPicker != null)
            {
                selectedSessionId = m_sessionPicker.GetSelectedId();

                m_sessionFrame.SetMandatoryVisible(false);
                m_dateFrame.SetMandatoryVisible(false);
                if (m_classroomFrame != null)
                {
                    m_classroomFrame.SetMandatoryVisible(false);
                }

                    // A classroom is required only for CONFIRMED reservations; -1 is the picker's
                    // blank entry.
                    if (iStatus == (int)ReservationStatus.CONFIRMED && m_iSelectedClassroom == -1)
                {
                    if (m_classroomFrame != null) m_classroomFrame.SetMandatoryVisible(true);
                    m_parent.ShowErrorPopup("Error", "Debe elegir una clase para la reserva");
                    bCorrect = false;
                }
                        else if (iStatus == (int)ReservationStatus.CONFIRMED)
                        {
                            // -1 is the --:-- placeholder, meaning no time was chosen.
                            if (selectedSessionId == -1)
                            {
                                m_sessionFrame.SetMandatoryVisible(true);
                                m_dateFrame.SetMandatoryVisible(true);
                                m_parent.ShowErrorPopup("Error", "Debe elegir una fecha y hora para la reserva");
                                bCorrect = false;
                            }
                        }
                if (bCorrect && selectedSessionId > 0)
                {
                    // The time comes from the picker's text, not the session id: text reading
                    // 10:30 parses to 10 h 30 min, which is later added to the chosen day. With no
                    // session chosen, sessionTime stays zero.
                    sessionTime = TimeSpan.Parse(m_sessionPicker.SelectedItem as string);
                }
                        else if (selectedSessionId == -1)
                        {
                            // The placeholder is turned into no session.
                            selectedSessionId = null;
                        }
            }

            if (bCorrect && m_durationEntry != null)
            {
                // Fails on empty or non-numeric text such as "1h". Any text that int.TryParse
                // accepts passes, including 0.
                if (!int.TryParse(m_durationEntry.Text, out iDuration))
                {
                    if (m_durationFrame != null)
                    {
                        m_durationFrame.SetMandatoryVisible(true);
                    }
                    
                    m_parent.ShowErrorPopup("Error", "El valor de la duración no es válido.");
                    bCorrect = false;
                }
                else
                {
                    if (m_durationFrame != null)
                    {
                        m_durationFrame.SetMandatoryVisible(false);
                    }
                }
            }
            
            if (bCorrect && string.IsNullOrEmpty(m_userNameEntry.Text))
            {
                m_parent.ShowErrorPopup("Error", "El campo 'Nombre' no puede estar vacío.");
                bCorrect = false;
            }

            // Updated regardless of earlier failures, so the name frame is marked whenever the
            // name is empty.
            m_userNameFrame.SetMandatoryVisible(string.IsNullOrEmpty(m_userNameEntry.Text));

            if (bCorrect)
            {
                if (m_isCreatingReservation)
                {
                    // Create new Reservation
                    m_currentInfo.unique_id = -1;
                    // The picker's blank -1 entry becomes a null classroom_id.
                    if (m_iSelectedClassroom == -1)
                    {
                        m_currentInfo.classroom_id = null;
                    }
                    else
                    {
                        m_currentInfo.classroom_id = m_iSelectedClassroom;
                    }
                    m_currentInfo.status = m_editStatusPicker.GetSelectedId();
                    // A user id is written only when a client was loaded through UpdateUserInfo;
                    // otherwise the record's existing user_id is kept.
                    if (m_iReservationUserId >= 0)
                    {
                        m_currentInfo.user_id = m_iReservationUserId;
                    }
                    m_currentInfo.coupon_id = null;
                    m_currentInfo.name = m_userNameEntry.Text;
                    m_currentInfo.email = m_userEmailEntry.Text;
                    m_currentInfo.phone = m_userPhoneEntry.Text;
                    m_currentInfo.duration = iDuration;
                    // The picker's Date has no time part, so the session TimeSpan supplies it. A
                    // chosen day plus 10:30 gives that day at 10:30, and no chosen time gives
                    // midnight.
                    m_currentInfo.date = m_datePicker.Date.Add(sessionTime);
                    // Real line breaks are stored as literal backslash sequences, the reverse of
                    // what ShowPopup does.
                    m_currentInfo.comments = m_userCommentsEditor.Text.Replace("\n", "\\n").Replace("\r", "\\r");
                    m_currentInfo.notes = m_internalNotesEditor.Text.Replace("\n", "\\n").Replace("\r", "\\r");
                    m_currentInfo.amount = m_userAmountPicker != null ? m_userAmountPicker.GetSelectedId() : 1;

                    // Escapes the serialized record so it can sit inside a JSON string.
                    // Backslashes must be doubled before quotes are escaped, or the backslashes
                    // added for the quotes would be doubled too. The receiver must therefore parse
                    // the info field a second time.
                    string jsonData = JsonConvert.SerializeObject(m_currentInfo).Replace("\\", "\\\\").Replace("\"", "\\\"");
                    // The envelope is assembled by string concatenation. Only the employee name
                    // goes through JsonConvert.ToString, which adds the surrounding quotes and
                    // escapes its contents.
                    string param = "{\"action\":\"create_reservation\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                    param += ",\"info\":\"" + jsonData + "\"}";

                    // Hands the finished parameter string to the parent under the
                    // create_reservation key. This method does not read any result.
                    m_parent.OptionsCallback("create_reservation", param, -1);
                }
                else
                {
                    // Update Reservation
                    m_currentInfo.unique_id = m_selectedReservationId;
                    if (m_iSelectedClassroom == -1)
                    {
                        m_currentInfo.classroom_id = null;
                    }
                    else
                    {
                        m_currentInfo.classroom_id = m_iSelectedClassroom;
                    }
                    m_currentInfo.status = m_editStatusPicker.GetSelectedId();
                    if (m_iReservationUserId >= 0)
                    {
                        m_currentInfo.user_id = m_iReservationUserId;
                    }
                    m_currentInfo.coupon_id = null;
                    m_currentInfo.name = m_userNameEntry.Text;
                    m_currentInfo.email = m_userEmailEntry.Text;
                    m_currentInfo.phone = m_userPhoneEntry.Text;
                    m_currentInfo.duration = iDuration;
                    m_currentInfo.date = m_datePicker.Date.Add(sessionTime);
                    m_currentInfo.comments = m_userCommentsEditor.Text.Replace("\n", "\\n").Replace("\r", "\\r");
                    m_currentInfo.notes = m_internalNotesEditor.Text.Replace("\n", "\\n").Replace("\r", "\\r");
                    m_currentInfo.amount = m_userAmountPicker != null ? m_userAmountPicker.GetSelectedId() : 1;

                    // Uses the same escaping and envelope as creation; only the action name and
                    // the kept unique_id differ.
                    string jsonData = JsonConvert.SerializeObject(m_currentInfo).Replace("\\", "\\\\").Replace("\"", "\\\"");
                    string param = "{\"action\":\"update_reservation\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                    param += ",\"info\":\"" + jsonData + "\"}";

                    m_parent.OptionsCallback("update_reservation", param, -1);
                }
            }
        }
        
        /// <summary>
        /// Fills the client fields from a chosen user and remembers its id for Accept. Passing null
        /// clears the three fields and resets the id to -1, so Accept leaves user_id unchanged.
        /// </summary>
        public void UpdateUserInfo(UserInfo user)
        {
            m_iReservationUserId = user != null ? user.unique_id : -1;
            m_userNameEntry.Text = user?.GetCompleteName();
            m_userEmailEntry.Text = user?.email;
            m_userPhoneEntry.Text = user?.phone;
        }
		
        private void DeleteButton_Clicked(object sender, EventArgs e)
        {
            // Only asks for confirmation. The parent receives confirm_delete_reservation as the
            // action key of the confirm popup.
            m_parent.ShowConfirmPopup("Cancelar Reserva", "¿Estás seguro de cancelar esta reserva?", "confirm_delete_reservation", -1, "No, Volver", "Si, Cancelar", AppManager.GetInstance.GetAppConfig().cancelColor);
        }

        /// <summary>
        /// Asks the parent to run its select_user flow. UpdateUserInfo is the public method that
        /// loads a chosen user back into the form.
        /// </summary>
        private void UserButton_Clicked(object sender, EventArgs e)
        {
            if (!m_userButton.InputTransparent)
            {
                m_parent.OptionsCallback("select_user", "", -1);
            }
        }

        /// <summary>
        /// Refills the session picker for the chosen day and classroom, with -1 (--:--) first and
        /// the selection reset to it. With RESERVATIONS_CHECK_COLLISIONS on, a session is kept only
        /// if fewer than max_number confirmed reservations in the same classroom and day cover its
        /// start time.
        /// </summary>
        private void Refresh_ReservationDatePicker()
        {
            if (m_sessionPicker != null)
            {
                m_sessionPicker.ClearItems();
                // -1 is passed as the classroom id when no classroom is selected.
                List<ClassroomSessionInfo> sessionsList = AppManager.GetInstance.GetAvailableSessions(m_datePicker.Date, m_currentClassroomInfo != null ? m_currentClassroomInfo.unique_id : -1, true);
                
                    m_sessionPicker.AddItem(-1, "--:--");
                if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.RESERVATIONS_CHECK_COLLISIONS))
                {
                    List<AdminReservationInfo> currentReservationsList = new List<AdminReservationInfo>();
                    if (m_currentClassroomInfo != null)
                    {
                        // Collects the other confirmed reservations in this classroom on this day.
                        // The reservation being edited is excluded, so it never blocks its own
                        // slot, and with no classroom the list stays empty.
                        currentReservationsList = AppManager.GetInstance.GetAdminReservationList().Where(r => r.date.Date == m_datePicker.Date && r.classroom_id != null && r.classroom_id.Value == m_currentClassroomInfo.unique_id && r.unique_id != m_currentInfo.unique_id && r.status == (int)ReservationStatus.CONFIRMED).ToList();
                    }
                    foreach (ClassroomSessionInfo session in sessionsList)
                    {
                        // A reservation covers a session when it starts at or before the session
                        // time and ends after it, with duration minutes split into hours and
                        // minutes. For example, 90 becomes 1:30, so a 10:00 booking covers 11:00
                        // but not 11:30. With max_number 2, two covering bookings hide the slot.
                        if (currentReservationsList.Count(r => r.date.TimeOfDay <= session.time && (r.date.TimeOfDay + new TimeSpan(r.duration / 60, r.duration % 60, 0)) > session.time) < m_currentClassroomInfo.max_number)
                        {
                            m_sessionPicker.AddItem(session.unique_id, session.time.ToString(Base.s_TimeSpanFormat));
                        }
                    }
                }
                else
                {
                        foreach (ClassroomSessionInfo session in sessionsList)
                        {
                    m_sessionPicker.AddItem(session.unique_id, session.time.ToString(Base.s_TimeSpanFormat));
                        }
                    }
                // Any previously chosen time is cleared after a refill; ShowPopup reselects the
                // stored time afterwards.
                m_sessionPicker.SetSelectedId(-1);
            }
        }

        /// <summary>
        /// Only hides the popup; m_currentInfo and the form keep their values until the next
        /// ShowPopup.
        /// </summary>
        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            IsVisible = false;
            InputTransparent = true;
        }

        /// <summary>
        /// Sets positions by adding the views again with new bounds. Both orientations use the same
        /// MainPage.GetButtonY rows (2 for warnings, 1.25 for the action strip, 0 for the footer)
        /// and differ only in footer button width: 0.275 in landscape and 0.45 in portrait.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // m_bRefreshing blocks a nested pass while the children are being re-added.
            if (!m_bRefreshing)
            {
                m_bRefreshing = true;

                // Skips positioning until the constructor has created the layout and the footer
                // buttons.
                if (m_popupLayout != null && m_backBtn != null)
                {

                    double buttonHeight = MainPage.GetButtonHeight(width, height);
                    if (width > height)
                    {
                        m_popupLayout.Children.Add(m_scroll,
                            new Rectangle(0.5, 0.4,
                                0.9,
                                0.65),
                            AbsoluteLayoutFlags.All);

                        m_popupLayout.Children.Add(m_warningLayout, new Rectangle(0.05, MainPage.GetButtonY(2, buttonHeight), 0.945, buttonHeight), AbsoluteLayoutFlags.All);
                        
                        m_popupLayout.Children.Add(m_buttonsGrid, new Rectangle(0.5, MainPage.GetButtonY(1.25, buttonHeight), 0.9, buttonHeight * 1.2), AbsoluteLayoutFlags.All);

                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, MainPage.GetButtonY(0, buttonHeight), 0.275, buttonHeight), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_acceptButton, new Rectangle(0.925, MainPage.GetButtonY(0, buttonHeight), 0.275, buttonHeight), AbsoluteLayoutFlags.All);
                    }
                    else
                    {
                        m_popupLayout.Children.Add(m_scroll,
                            new Rectangle(0.5, 0.4,
                                0.9,
                                0.65),
                            AbsoluteLayoutFlags.All);

                        m_popupLayout.Children.Add(m_warningLayout, new Rectangle(0.05, MainPage.GetButtonY(2, buttonHeight), 0.945, buttonHeight), AbsoluteLayoutFlags.All);
                        
                        m_popupLayout.Children.Add(m_buttonsGrid, new Rectangle(0.5, MainPage.GetButtonY(1.25, buttonHeight), 0.9, buttonHeight * 1.2), AbsoluteLayoutFlags.All);

                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, MainPage.GetButtonY(0, buttonHeight), 0.45, buttonHeight), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_acceptButton, new Rectangle(0.925, MainPage.GetButtonY(0, buttonHeight), 0.45, buttonHeight), AbsoluteLayoutFlags.All);
                    }
                }

                m_bRefreshing = false;
            }
        }
    }
}
