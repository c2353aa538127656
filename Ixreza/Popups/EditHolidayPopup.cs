using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Ixreza.Models;
using Newtonsoft.Json;

namespace Ixreza.Popups
{
    /// <summary>
    /// One popup serves both creating and editing holidays. ShowPopup reloads every field, and a
    /// negative id means create.
    /// </summary>
    public class EditHolidayPopup : BasePopup
    {
        protected ScrollView m_scroll;

        // USER INPUT
        protected HolidayInfo m_currentInfo = null;
        protected CustomEntry m_nameEntry;
        protected MandatoryFramedLayout m_nameFrame;
        protected CustomPicker m_classroomPicker;
        protected DatePicker m_startDatePicker;
        protected MandatoryFramedLayout m_startDateFrame;
        protected TimePicker m_startTimePicker;
        protected MandatoryFramedLayout m_startTimeFrame;
        protected DatePicker m_endDatePicker;
        protected MandatoryFramedLayout m_endDateFrame;
        protected TimePicker m_endTimePicker;
        protected MandatoryFramedLayout m_endTimeFrame;
        protected Switch m_repeatSwitch;

        protected Grid m_buttonsGrid;
        protected FramedButton m_acceptBtn;
        protected FramedButton m_backBtn;

        // EDITION
        protected bool m_isCreatingHoliday = false;
        protected int m_selectedHolidayId = -1;

        public EditHolidayPopup(MainPage parent) : base(parent)
        {
            // PopupLayout
            {
                m_popupLayout = new AbsoluteLayout
                {
                    BackgroundColor = Color.White,
                };
                Children.Add(m_popupLayout, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

                Frame backgroundFrame = new Frame
                {
                    BackgroundColor = new Color(0.957, 0.957, 0.957),
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    CornerRadius = 20,
                };
                // Proportional Y = (parentHeight − childHeight) × Y. With height 0.2 and Y −0.075,
                // top = 0.8 × −0.075 = −0.06 of the popup, so the top of the frame lies above the
                // popup's edge.
                m_popupLayout.Children.Add(backgroundFrame, new Rectangle(0.5, -0.075, 1, 0.2), AbsoluteLayoutFlags.All);

                // TITLE ICON AND NAME
                {
                    AbsoluteLayout titleIcon = new AbsoluteLayout
                    {
                        BackgroundColor = Color.Transparent,
                    };
                    m_popupLayout.Children.Add(titleIcon, new Rectangle(0.5, 0.0, 1, 0.1), AbsoluteLayoutFlags.All);

                    Image backButton = new Image
                    {
                        Aspect = Aspect.AspectFit,
                        Source = Base.GetPath("ic_flecha.png"),
                        HorizontalOptions = LayoutOptions.StartAndExpand
                    };
                    // Inside the 0.1-high strip, Y 1.1 with height 0.3 gives top = 0.7 × 1.1 =
                    // 0.77 of the strip. The icon ends slightly below the strip.
                    titleIcon.Children.Add(backButton, new Rectangle(0.1, 1.1, 0.3, 0.3), AbsoluteLayoutFlags.All);

                    TapGestureRecognizer backTap = new TapGestureRecognizer();
                    backTap.Tapped += (s, ex) => { m_parent.CustomCallback("Go_Back", ""); };
                    backButton.GestureRecognizers.Add(backTap);

                    m_titleLayout = new AbsoluteLayout();
                    m_titleLabel = new CustomLabel
                    {
                        FontSize = 12,
                        FontFamily = Base.s_defaultFontFamily,
                        TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Start,
                        Text = "",
                        ResizeGroup = Base.TextGroup.PopupTitle,
                        ParentHeightMargin = 1f,
                        ParentWidthMargin = 1f,
                        CheckSize = true,
                    };
                    m_titleLayout.Children.Add(m_titleLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
                    titleIcon.Children.Add(m_titleLayout, new Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);
                    // The title shares the back recognizer, so tapping the title also goes back.
                    m_titleLabel.GestureRecognizers.Add(backTap);
                }

                Grid infoGrid = new Grid
                {
                    Padding = new Thickness(2, 0),
                    Margin = new Thickness(0, 0),
                    BackgroundColor = Color.Transparent,
                    RowSpacing = 2,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                };
                infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });

                m_scroll = new ScrollView
                {
                    Content = infoGrid,
                    BackgroundColor = Color.Transparent
                };
                m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.5, 0.9, 0.7), AbsoluteLayoutFlags.All);

                // Each row adds its RowDefinition before its children and then increments rowId.
                // These steps must stay in step or views land in the wrong rows.
                int rowId = 0;

                // NAME
                {
                    infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    // Spans both columns (0 to 2).
                    infoGrid.Children.Add(new FormLabel { Text = "Nombre", VerticalTextAlignment = TextAlignment.End }, 0, 2, rowId, rowId + 1);
                    rowId++;

                    m_nameEntry = new CustomEntry
                    {
                        FontSize = 12,
                        FontFamily = Base.s_defaultFontFamily,
                        TextColor = Color.Black,
                        BackgroundColor = Color.Transparent,
                        MaxLength = 100,
                        UnderLine = false,
                        ReturnType =  ReturnType.Next
                    };
                    PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_nameEntry, Base.TextGroup.PopupItem);
                    m_nameFrame = new MandatoryFramedLayout(m_nameEntry, this) { Padding = new Thickness(10, 0, 0, 0) };
                    infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    infoGrid.Children.Add(m_nameFrame, 0, 2, rowId, rowId + 1);
                    rowId++;

                    // CLASSROOM
                    if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.MULTI_CLASSROOMS_MODE))
                    {
                        infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        infoGrid.Children.Add(new FormLabel { Text = "Clase", VerticalTextAlignment = TextAlignment.End }, 0, 2, rowId, rowId + 1);
                        rowId++;

                        m_classroomPicker = new CustomPicker
                        {
                            FontSize = 12,
                            FontFamily = Base.s_defaultFontFamily,
                            TextColor = Color.Black,
                            BackgroundColor = Color.Transparent,
                        };
                        PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_classroomPicker, Base.TextGroup.PopupItem);

                        infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        infoGrid.Children.Add(new FramedLayout(m_classroomPicker) { Padding = new Thickness(10, 0, 0, 0) }, 0, 2, rowId, rowId + 1);
                        rowId++;
                    }
                }

                // START DATE
                infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                // Date and time share each row: date in column 0, time in column 1.
                infoGrid.Children.Add(new FormLabel { Text = "Fecha Inicio", VerticalTextAlignment = TextAlignment.End }, 0, rowId);
                infoGrid.Children.Add(new FormLabel { Text = "Hora Inicio", VerticalTextAlignment = TextAlignment.End }, 1, rowId);
                rowId++;

                infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                m_startDatePicker = new DatePicker
                {
                    Format = Base.s_USER_DateFormat,
                    FontSize = 12,
                    FontFamily = Base.s_defaultFontFamily,
                    TextColor = Color.Black,
                    BackgroundColor = Color.Transparent
                };
                PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_startDatePicker, Base.TextGroup.PopupItem);
                m_startDateFrame = new MandatoryFramedLayout(m_startDatePicker, this) { Padding = new Thickness(10, 0, 0, 0) };
                infoGrid.Children.Add(m_startDateFrame, 0, rowId);

                m_startTimePicker = new TimePicker
                {
                    Format = Base.s_USER_TimeFormat,
                    FontSize = 12,
                    FontFamily = Base.s_defaultFontFamily,
                    TextColor = Color.Black,
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_startTimePicker, Base.TextGroup.PopupItem);
                m_startTimeFrame = new MandatoryFramedLayout(m_startTimePicker, this) { Padding = new Thickness(10, 0, 0, 0) };
                infoGrid.Children.Add(m_startTimeFrame, 1, rowId);
                rowId++;

                // END DATE
                infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                infoGrid.Children.Add(new FormLabel { Text = "Fecha Fin", VerticalTextAlignment = TextAlignment.End }, 0, rowId);
                infoGrid.Children.Add(new FormLabel { Text = "Hora Fin", VerticalTextAlignment = TextAlignment.End }, 1, rowId);
                rowId++;

                infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                m_endDatePicker = new DatePicker
                {
                    Format = Base.s_USER_DateFormat,
                    FontSize = 12,
                    FontFamily = Base.s_defaultFontFamily,
                    TextColor = Color.Black,
                    BackgroundColor = Color.Transparent
                };
                PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_endDatePicker, Base.TextGroup.PopupItem);
                m_endDateFrame = new MandatoryFramedLayout(m_endDatePicker, this) { Padding = new Thickness(10, 0, 0, 0) };
                infoGrid.Children.Add(m_endDateFrame, 0, rowId);

                m_endTimePicker = new TimePicker
                {
                    Format = Base.s_USER_TimeFormat,
                    FontSize = 12,
                    FontFamily = Base.s_defaultFontFamily,
                    TextColor = Color.Black,
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_endTimePicker, Base.TextGroup.PopupItem);
                m_endTimeFrame = new MandatoryFramedLayout(m_endTimePicker, this) { Padding = new Thickness(10, 0, 0, 0) };
                infoGrid.Children.Add(m_endTimeFrame, 1, rowId);
                rowId++;

                // REPEAT
                infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                infoGrid.Children.Add(new FormLabel { Text = "Repetir anualmente", VerticalTextAlignment = TextAlignment.End }, 0, 2, rowId, rowId + 1);
                rowId++;

                infoGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                //Repeat switch
                m_repeatSwitch = new Switch
                {
                    IsToggled = false,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    BackgroundColor = Color.Transparent,
                    OnColor = AppManager.GetInstance.GetAppConfig().buttonColor
                };

                if(Device.RuntimePlatform == Device.Android)
                {
                    m_repeatSwitch.ThumbColor = Color.White;
                }

                infoGrid.Children.Add(new FramedLayout(m_repeatSwitch), 0, 2, rowId, rowId + 1);
                rowId++;

                CreateWarningLayout();
                // Position and width are proportional, but the height is a fixed 40 units.
                m_popupLayout.Children.Add(m_warningLayout, new Rectangle(0.1, 0.875, 0.9, 40), AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);

                // Row 0 holds the icons and row 1 their labels. Columns are rebuilt on every
                // ShowPopup, and OnSizeAllocated places the grid.
                m_buttonsGrid = new Grid
                {
                    Padding = new Thickness(0, 0),
                    Margin = new Thickness(0, 0),
                    BackgroundColor = Color.Transparent,
                    RowSpacing = 2,
                    ColumnSpacing = 0,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                };
                m_buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                m_buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

                m_backBtn = new FramedButton("Cancelar", Color.White, Holiday_CancelButton_Clicked, Base.TextGroup.Buttons, Color.Gray);
                m_backBtn.SetTextColor(Color.Gray);
                m_backBtn.GetLabel().FontAttributes = FontAttributes.Bold;
                // Initial placement only. OnSizeAllocated re-adds both buttons with sizes that
                // depend on orientation.
                m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.025, 0.975, 0.475, 0.06), AbsoluteLayoutFlags.All);

                m_acceptBtn = new FramedButton("Aceptar", AppManager.GetInstance.GetAppConfig().buttonColor, Holiday_AcceptButton_Clicked, Base.TextGroup.Buttons);
                m_acceptBtn.GetLabel().FontAttributes = FontAttributes.Bold;
                m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(0.975, 0.975, 0.475, 0.06), AbsoluteLayoutFlags.All);
            }
        }

        /// <summary>
        /// Hiding also sets InputTransparent so taps reach the page underneath.
        /// </summary>
        public void HidePopup()
        {
            IsVisible = false;
            InputTransparent = true;
        }

        public void ShowPopup(int holidayId)
        {
            // Mandatory markers left over from a previous failed accept are cleared on every open.
            SetMandatoryVisible(false);
            m_startDateFrame.SetMandatoryVisible(false);
            m_startTimeFrame.SetMandatoryVisible(false);
            m_endDateFrame.SetMandatoryVisible(false);
            m_endTimeFrame.SetMandatoryVisible(false);
            m_nameFrame.SetMandatoryVisible(false);

            // Update Items to pick
            if (m_classroomPicker != null)
            {
                m_classroomPicker.ClearItems();
                // "Todas" uses id −1. On accept only ids above 0 are stored, so this choice saves
                // a null classroom.
                m_classroomPicker.AddItem(-1, "Todas");

                List<ClassroomInfo> classroomsList = AppManager.GetInstance.GetClassroomsList();
                foreach (var item in classroomsList)
                {
                    m_classroomPicker.AddItem(item.unique_id, item.name);
                }
            }

            m_selectedHolidayId = holidayId;
            // A negative id selects create mode. It also decides the title and whether the delete
            // button appears.
            m_isCreatingHoliday = (holidayId < 0);

            // Title
            m_titleLabel.Text = m_isCreatingHoliday ? "Crear Bloqueo" : "Editar Bloqueo";

            // The form edits a copy. The stored holiday is untouched until the server request is
            // handled.
            HolidayInfo originalInfo = AppManager.GetInstance.GetHolidayInfo(m_selectedHolidayId);
            if(originalInfo == null)
            {
                // When no holiday comes back, a fresh HolidayInfo provides the starting field
                // values.
                this.m_currentInfo = new HolidayInfo();
            }
            else
            {
                this.m_currentInfo = new HolidayInfo(originalInfo);
            }

            m_nameEntry.Text = m_currentInfo != null ? m_currentInfo.name : "";
            // Each stored DateTime is split into date and time-of-day pickers. The accept handler
            // adds them back together.
            m_startDatePicker.Date = m_currentInfo != null ? m_currentInfo.start_date.Date : DateTime.Now.Date;
            m_startTimePicker.Time = m_currentInfo != null ? m_currentInfo.start_date.TimeOfDay : DateTime.Now.TimeOfDay;
            m_endDatePicker.Date = m_currentInfo != null ? m_currentInfo.end_date.Date : DateTime.Now.Date;
            m_endTimePicker.Time = m_currentInfo != null ? m_currentInfo.end_date.TimeOfDay : DateTime.Now.TimeOfDay;
            m_repeatSwitch.IsToggled = m_currentInfo != null ? m_currentInfo.repeat : false;
           
            if (m_classroomPicker != null)
            {
                m_classroomPicker.SetSelectedId((m_currentInfo != null && m_currentInfo.classroom.HasValue) ? m_currentInfo.classroom.Value : -1);
            }

            // The buttons grid is cleared first so reopening does not stack extra columns. Only
            // edit mode gets the delete button.
            m_buttonsGrid.Children.Clear();
            m_buttonsGrid.ColumnDefinitions.Clear();

            if (!m_isCreatingHoliday)
            {
                AddPopupButton(0, "ic_borrar_forms.png", "Borrar", Holiday_DeleteButton_Clicked);
                m_buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            // Runs the layout pass immediately with the device size, so buttons match the current
            // orientation before the popup appears.
            OnSizeAllocated(PageFactory.GetInstance.GetDeviceWidth(false), PageFactory.GetInstance.GetDeviceHeight(false));

            IsVisible = true;
            InputTransparent = false;
        }

        /// <summary>
        /// Adds an icon in row 0 and a label in row 1 of columnId. Both share one recognizer, so
        /// tapping either runs the callback.
        /// </summary>
        private void AddPopupButton(int columnId, string imageSource, string text, EventHandler callback, Color? textColor = null)
        {
            m_buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += callback;

            Image image = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = imageSource,
            };
            m_buttonsGrid.Children.Add(image, columnId, 0);
            image.GestureRecognizers.Add(tapGestureRecognizer);

            AbsoluteLayout textLayout = new AbsoluteLayout();
            CustomLabel textLabel = new CustomLabel
            {
                FontSize = 12,
                FontFamily = Base.s_defaultFontFamily,
                TextColor = textColor ?? Color.Black,
                VerticalTextAlignment = TextAlignment.End,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = text,
                ResizeGroup = Base.TextGroup.PopupSubIcons,
                ParentHeightMargin = 0.85,
            };
            textLabel.GestureRecognizers.Add(tapGestureRecognizer);
            textLayout.Children.Add(textLabel, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            m_buttonsGrid.Children.Add(textLayout, columnId, 1);
        }

        private void Holiday_DeleteButton_Clicked(object sender, EventArgs e)
        {
            // Only asks for confirmation. The parent handles the "confirm_delete_holiday" key with
            // the holiday id and performs the deletion.
            m_parent.ShowConfirmPopup("Borrar festivo",
                "¿Estás seguro de borrar este festivo?",
                "confirm_delete_holiday", m_selectedHolidayId, "No, Volver", "Si, Borrar", AppManager.GetInstance.GetAppConfig().cancelColor);
        }

        /// <summary>
        /// The name is checked first, then the date order. Any failure returns before anything is
        /// sent.
        /// </summary>
        private void Holiday_AcceptButton_Clicked(object sender, EventArgs e)
        {
            //Create Holiday Or Edit Holiday
            SetMandatoryVisible(false);
            m_startDateFrame.SetMandatoryVisible(false);
            m_startTimeFrame.SetMandatoryVisible(false);
            m_endDateFrame.SetMandatoryVisible(false);
            m_endTimeFrame.SetMandatoryVisible(false);
            // Marks the name frame when the name is empty; every other marker starts cleared.
            m_nameFrame.SetMandatoryVisible(string.IsNullOrEmpty(m_nameEntry.Text));

            // DatePicker.Date is midnight of the chosen day, so adding the TimeSpan gives the full
            // moment. For example, day D at 00:00 plus 09:30 gives D 09:30.
            DateTime finalStartDate = m_startDatePicker.Date + m_startTimePicker.Time;
            DateTime finalEndDate = m_endDatePicker.Date + m_endTimePicker.Time;

            if(string.IsNullOrEmpty(m_nameEntry.Text))
            {
                m_parent.ShowErrorPopup("Error", "El campo 'Nombre' no puede estar vacío.");
                return;
            }

            // Only a start strictly after the end is rejected. Equal start and end are accepted.
            if(finalStartDate > finalEndDate)
            {
                m_startDateFrame.SetMandatoryVisible(true);
                m_startTimeFrame.SetMandatoryVisible(true);
                m_endDateFrame.SetMandatoryVisible(true);
                m_endTimeFrame.SetMandatoryVisible(true);
                m_parent.ShowErrorPopup("Error", "La fecha inicial debe ser anterior a la final");
                return;
            }

       

            string jsonBase;
            string serializedData;

            if (m_isCreatingHoliday)
            {
                // Crear Festivo
                m_currentInfo.unique_id = -1;
                m_currentInfo.classroom = null;

                // An id above 0 is a specific classroom. "Todas" (−1), or no picker in
                // single-classroom mode, stores null.
                if (m_classroomPicker != null && m_classroomPicker.GetSelectedId() > 0)
                {
                    m_currentInfo.classroom = m_classroomPicker.GetSelectedId();
                }
                else
                {
                    m_currentInfo.classroom = null;
                }

                m_currentInfo.name = m_nameEntry.Text;
                m_currentInfo.start_date = finalStartDate;
                m_currentInfo.end_date = finalEndDate;
                m_currentInfo.repeat = m_repeatSwitch.IsToggled;

                // The holiday JSON is embedded as a string value, so backslashes are doubled first
                // and quotes escaped second. Escaping quotes first would let the backslash step
                // double the new \" into \\".
                serializedData = JsonConvert.SerializeObject(m_currentInfo).Replace("\\", "\\\\").Replace("\"", "\\\"");

                // The employee name goes through JsonConvert.ToString, which supplies its own
                // quotes and escaping. appName, pass1 and the employee code are placed between
                // literal quotes exactly as they are.
                jsonBase = "{\"action\":\"create_holiday\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                jsonBase += ",\"info\":\"" + serializedData + "\"}";
                // The parent receives the action name together with the complete request body.
                m_parent.OptionsCallback("create_holiday", jsonBase);
            }
            else
            {
                // Editar Festivo
                m_currentInfo.unique_id = m_selectedHolidayId;
                m_currentInfo.classroom = null;  

                if (m_classroomPicker != null && m_classroomPicker.GetSelectedId() > 0)
                {
                    m_currentInfo.classroom = m_classroomPicker.GetSelectedId();
                }
                else
                {
                    m_currentInfo.classroom = null;
                }

                m_currentInfo.name = m_nameEntry.Text;
                m_currentInfo.start_date = finalStartDate;
                m_currentInfo.end_date = finalEndDate;
                m_currentInfo.repeat = m_repeatSwitch.IsToggled;

                serializedData = JsonConvert.SerializeObject(m_currentInfo).Replace("\\", "\\\\").Replace("\"", "\\\"");

                jsonBase = "{\"action\":\"update_holiday\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                jsonBase += ",\"info\":\"" + serializedData + "\"}";
                m_parent.OptionsCallback("update_holiday", jsonBase);
            }
        }

        /// <summary>
        /// Nothing is sent. The edited copy is replaced the next time ShowPopup runs.
        /// </summary>
        private void Holiday_CancelButton_Clicked(object sender, EventArgs e)
        {
            //Cancel
            IsVisible = false;
            InputTransparent = true;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // m_bRefreshing stops a nested call from repeating the placement while children are
            // being re-added.
            if (m_bRefreshing == false)
            {
                m_bRefreshing = true;

                // Nothing is placed before the constructor has created the accept button.
                if (m_popupLayout != null && m_acceptBtn != null)
                {
                    double buttonHeight = MainPage.GetButtonHeight(width, height, 1);
                    // Landscape gives each action button 0.275 of the width and portrait gives
                    // 0.45. X values of 0.075 and 0.925 pin them to the left and right sides.
                    if (width > height)
                    {
                        m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.5, 0.9, 0.7), AbsoluteLayoutFlags.All);
                        // The icon row uses button slot 1.25 of MainPage.GetButtonY and is 1.2
                        // button heights tall. The cancel and accept buttons use slot 0.
                        m_popupLayout.Children.Add(m_buttonsGrid, new Rectangle(0.5, MainPage.GetButtonY(1.25f, buttonHeight), 0.9, buttonHeight * 1.2f), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, MainPage.GetButtonY(0, buttonHeight), 0.275, buttonHeight), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(0.925, MainPage.GetButtonY(0, buttonHeight), 0.275, buttonHeight), AbsoluteLayoutFlags.All);
                    }
                    else
                    {
                        m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.5, 0.9, 0.7), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_buttonsGrid, new Rectangle(0.5, MainPage.GetButtonY(1.25f, buttonHeight), 0.9, buttonHeight * 1.2f), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, MainPage.GetButtonY(0, buttonHeight), 0.45, buttonHeight), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(0.925, MainPage.GetButtonY(0, buttonHeight), 0.45, buttonHeight), AbsoluteLayoutFlags.All);
                    }
                }

                m_bRefreshing = false;
            }
        }
    }
}
