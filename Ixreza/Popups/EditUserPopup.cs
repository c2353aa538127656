/*
 * Builds and runs a full-screen popup that creates or edits one customer record and sends the
 * result to the parent page as a JSON request. ShowPopup must come first: it stores the UserInfo,
 * decides create versus edit mode from the record's id, rebuilds the form rows and fills them, and
 * adds the delete and notification buttons in edit mode. The accept handler checks the mandatory
 * fields, copies the entries back into the same UserInfo object, and passes a create_user or
 * update_user payload to the parent's OptionsCallback. Blocking a customer first asks the parent
 * for confirmation, and ConfirmBlockUser then sends the update. OnSizeAllocated places the scroll
 * area and the buttons again whenever the size changes.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Ixreza;
using Ixreza.Models;

namespace Ixreza.Popups
{
    public class EditUserPopup : BasePopup
    {
        /// <summary>
        /// Set by ShowPopup before the form rows are rebuilt. When true, the form leaves out the
        /// status row and the delete and notification buttons, and accepting sends create_user
        /// instead of update_user.
        /// </summary>
        protected bool m_isCreatingUser = false;

        protected Grid m_grid = null;
        /// <summary>
        /// The record shown in the popup, which is also written to. Accepting or confirming a block
        /// changes this same object in place before it is serialized.
        /// </summary>
        protected Ixreza.Models.UserInfo m_currentInfo = null;

        /// <summary>
        /// The entry and frame fields are rebuilt on every ShowPopup. They stay null until the
        /// first ShowPopup, so the accept handler and ConfirmBlockUser need that call first.
        /// </summary>
        protected CustomEntry m_nameEntry = null;
        protected MandatoryFramedLayout m_nameFrame = null;
        protected CustomEntry m_surnameEntry = null;
        protected MandatoryFramedLayout m_surnameFrame = null;
        protected CustomEntry m_phoneEntry = null;
        protected CustomEntry m_emailEntry = null;
        protected MandatoryFramedLayout m_emailFrame = null;
        /// <summary>
        /// Only created in edit mode and set to null again on every rebuild, so code outside the
        /// edit path has to check it for null.
        /// </summary>
        protected CustomPicker m_statusPicker = null;

        protected FramedButton m_backBtn;
        protected FramedButton m_acceptButton;

        /// <summary>
        /// Holds the icon buttons of edit mode. It is placed in the popup only by OnSizeAllocated
        /// and not by the constructor.
        /// </summary>
        protected Grid m_buttonsGrid;
        protected ScrollView m_scroll;

        /// <summary>
        /// Stays -1 until a record is shown. ShowPopup copies unique_id here, and any negative
        /// value selects create mode.
        /// </summary>
        protected int m_selectedUserId = -1;

        /// <summary>
        /// Builds the parts of the popup that stay the same between records: top bar, title, empty
        /// scrolling form grid, warning area and the two bottom buttons. All positions are
        /// proportional (AbsoluteLayoutFlags.All), so x, y, width and height are fractions of the
        /// parent. The form rows themselves are built later, in RefreshPopupFields.
        /// </summary>
        public EditUserPopup(MainPage parent) : base(parent)
        {
            m_popupLayout = new AbsoluteLayout
            {
                BackgroundColor = Color.White
            };
            this.Children.Add(m_popupLayout, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            var upperFrame = new Frame { BackgroundColor = new Color(.957, .957, .957), Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 0), CornerRadius = 20 };
            // Its y of -0.075 and height of 0.2 place part of this rounded frame above the top
            // edge, so only the lower part shows behind the top bar.
            m_popupLayout.Children.Add(upperFrame, new Rectangle(0.5, -0.075, 1, 0.2), AbsoluteLayoutFlags.All);

            var popupTopBar = new AbsoluteLayout
            {
                BackgroundColor = Color.Transparent
            };
            m_popupLayout.Children.Add(popupTopBar, new Rectangle(0.5, 0, 1.0, 0.1), AbsoluteLayoutFlags.All);

            Image goBackImage = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("ic_flecha.png"),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            popupTopBar.Children.Add(goBackImage, new Rectangle(0.1, 1.1, 0.3, 0.3), AbsoluteLayoutFlags.All);

            var tapRecognizer = new TapGestureRecognizer();
            // Asks the parent to go back instead of hiding the popup itself. The same recognizer
            // is added to the title label below, so tapping either the arrow or the title does the
            // same thing.
            tapRecognizer.Tapped += (s, ex) =>
            {
                m_parent.CustomCallback("Go_Back", "");
            };
            goBackImage.GestureRecognizers.Add(tapRecognizer);

            m_titleLayout = new AbsoluteLayout();
            m_titleLabel = new CustomLabel
            {
                FontSize = 12,
                FontFamily = Base.s_defaultFontFamily,
                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Text = "Editar Cliente",
                ResizeGroup = Base.TextGroup.PopupTitle,
                ParentHeightMargin = 1,
                ParentWidthMargin = 1,
                CheckSize = true
            };
            m_titleLayout.Children.Add(m_titleLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            popupTopBar.Children.Add(m_titleLayout, new Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);
            m_titleLabel.GestureRecognizers.Add(tapRecognizer);

            m_grid = new Grid
            {
                Padding = new Thickness(0, 0),
                Margin = new Thickness(0, 0),
                BackgroundColor = Color.Transparent,
                RowSpacing = 2,
                VerticalOptions = LayoutOptions.StartAndExpand
            };

            m_scroll = new ScrollView()
            {
                Content = m_grid,
                VerticalOptions = LayoutOptions.Start
            };

            // Starting position of the form only. OnSizeAllocated places the scroll view again at
            // y 0.5 with the same size.
            m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.4, 0.9, 0.7), AbsoluteLayoutFlags.All);
            
            CreateWarningLayout();
            m_popupLayout.Children.Add(m_warningLayout, new Rectangle(0.025, 0.815, 0.475, 0.05), AbsoluteLayoutFlags.All);

            m_buttonsGrid = new Grid
            {
                Padding = new Thickness(0, 0),
                Margin = new Thickness(0, 0),
                BackgroundColor = Color.Transparent,
                RowSpacing = 2,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            // Two rows in a 4:2 ratio: the icon of each popup button takes two thirds of the grid
            // height and its caption takes the last third.
            m_buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
            m_buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            
            m_backBtn = new FramedButton("Volver", Color.White, CancelButton_Clicked, Base.TextGroup.Buttons, Color.Gray);
            m_backBtn.SetTextColor(Color.Gray);
            m_backBtn.GetLabel().FontAttributes = FontAttributes.Bold;
            m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.025, 0.985, 0.475, 0.05), AbsoluteLayoutFlags.All);

            m_acceptButton = new FramedButton("Aceptar", AppManager.GetInstance.GetAppConfig().buttonColor, AcceptButton_Clicked, Base.TextGroup.Buttons);
            m_acceptButton.GetLabel().FontAttributes = FontAttributes.Bold;
            m_popupLayout.Children.Add(m_acceptButton, new Rectangle(0.975, 0.985, 0.475, 0.05), AbsoluteLayoutFlags.All);
        }

        /// <summary>
        /// Hides the popup and sets InputTransparent, so the hidden layer no longer catches touches
        /// meant for the page under it. The Volver button does the same.
        /// </summary>
        public void HidePopup()
        {
            IsVisible = false;
            InputTransparent = true;
        }

        /// <summary>
        /// Throws away the old controls and builds the form rows again from row 0. Each field uses
        /// two rows: a 1-star caption row and a 1.5-star input row, with the counter i moving on by
        /// one for each. Create mode ends with i at 8 (name, surname, phone, email). Edit mode adds
        /// the status rows and ends at 10.
        /// </summary>
        private void RefreshPopupFields()
        {
            m_nameEntry = null;
            m_nameFrame = null;
            m_surnameEntry = null;
            m_surnameFrame = null;
            m_phoneEntry = null;
            m_emailEntry = null;
            m_emailFrame = null;
            m_statusPicker = null;
            m_grid.Children.Clear();
            m_grid.RowDefinitions.Clear();

            int i = 0;
            m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel() { Text = "Nombre", VerticalTextAlignment = TextAlignment.End}, 0, i++);
            m_nameEntry = new CustomEntry { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 100, UnderLine = false };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_nameEntry, Base.TextGroup.PopupItem);
            // Name, surname and email sit in MandatoryFramedLayout so AcceptButton_Clicked can
            // mark each one when it is empty. Phone gets a plain FramedLayout below because it is
            // optional.
            m_nameFrame = new MandatoryFramedLayout(m_nameEntry, this) { Padding = new Thickness(10, 0, 0, 0) };
            m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
            m_grid.Children.Add(m_nameFrame, 0, i++);

            m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel() { Text = "Apellidos", VerticalTextAlignment = TextAlignment.End }, 0, i++);
            m_surnameEntry = new CustomEntry { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 200, UnderLine = false };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_surnameEntry, Base.TextGroup.PopupItem);
            m_surnameFrame = new MandatoryFramedLayout(m_surnameEntry, this) { Padding = new Thickness(10, 0, 0, 0) };
            m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
            m_grid.Children.Add(m_surnameFrame, 0, i++);

            m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel() { Text = "Teléfono", VerticalTextAlignment = TextAlignment.End }, 0, i++);
            // Sets a numeric phone keyboard and allows at most 50 characters. The other limits are
            // 100 for name and email and 200 for surname.
            m_phoneEntry = new CustomEntry { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 50, Keyboard = Keyboard.Telephone, UnderLine = false };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_phoneEntry, Base.TextGroup.PopupItem);
            m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
            m_grid.Children.Add(new FramedLayout(m_phoneEntry) { Padding = new Thickness(10, 0, 0, 0) }, 0, i++);
            
            m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            m_grid.Children.Add(new FormLabel() { Text = "Email", VerticalTextAlignment = TextAlignment.End }, 0, i++);
            m_emailEntry = new CustomEntry { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent, MaxLength = 100, Keyboard = Keyboard.Email, UnderLine = false };
            PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_emailEntry, Base.TextGroup.PopupItem);
            m_emailFrame = new MandatoryFramedLayout(m_emailEntry, this) { Padding = new Thickness(10, 0, 0, 0) };
            m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
            m_grid.Children.Add(m_emailFrame, 0, i++);

            if (!m_isCreatingUser)
            {
                m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                m_grid.Children.Add(new FormLabel() { Text = "Estado", VerticalTextAlignment = TextAlignment.End }, 0, i++);
                m_statusPicker = new CustomPicker { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = Color.Black, BackgroundColor = Color.Transparent };
                // These first three items are replaced right away by ShowPopup, which rebuilds the
                // list based on the current status of the record.
                m_statusPicker.AddItem((int)EUserStatus.ST_REGISTERED, "Registrado");
                m_statusPicker.AddItem((int)EUserStatus.ST_CONFIRMED, "Confirmado");
                m_statusPicker.AddItem((int)EUserStatus.ST_BLOCKED, "Bloqueado");
                PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_statusPicker, Base.TextGroup.PopupItem);
                m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
                m_grid.Children.Add(new FramedLayout(m_statusPicker) { Padding = new Thickness(10, 0, 0, 0) }, 0, i++);
            }
        }

        /// <summary>
        /// Needs a non-null info, since its fields are read straight away. The mode has to be set
        /// before RefreshPopupFields, because that method reads m_isCreatingUser to decide whether
        /// to build the status row.
        /// </summary>
        public void ShowPopup(UserInfo info)
        {
            // Clears the mandatory warnings from any earlier record before the new values are
            // shown.
            SetMandatoryVisible(false);

            m_currentInfo = info;
            m_selectedUserId = m_currentInfo.unique_id;
            m_isCreatingUser = m_selectedUserId < 0;
            RefreshPopupFields();

            m_nameEntry.Text = m_currentInfo.name;
            m_surnameEntry.Text = m_currentInfo.surname;
            m_phoneEntry.Text = m_currentInfo.phone;
            m_emailEntry.Text = m_currentInfo.email;

            if (m_isCreatingUser)
            {
                m_titleLabel.Text = "Crear Cliente";
            }
            else
            {
                m_titleLabel.Text = "Editar Cliente";
                
            }

            if (m_statusPicker != null)
            {
                // Once a customer is no longer registered, the registered option is taken out. For
                // example, a confirmed customer only gets Confirmado and Bloqueado, so the status
                // cannot be set back to registered here.
                if (m_currentInfo.status != (int)EUserStatus.ST_REGISTERED)
                {
                    m_statusPicker.ClearItems();
                    m_statusPicker.AddItem((int)EUserStatus.ST_CONFIRMED, "Confirmado");
                    m_statusPicker.AddItem((int)EUserStatus.ST_BLOCKED, "Bloqueado");
                }
                else
                {
                    m_statusPicker.ClearItems();
                    m_statusPicker.AddItem((int)EUserStatus.ST_REGISTERED, "Registrado");
                    m_statusPicker.AddItem((int)EUserStatus.ST_CONFIRMED, "Confirmado");
                    m_statusPicker.AddItem((int)EUserStatus.ST_BLOCKED, "Bloqueado");
                }
            }
            if (m_statusPicker != null)
            {
                // Runs after the items are rebuilt, so the id it selects exists in the current
                // list.
                m_statusPicker.SetSelectedId(m_currentInfo.status);
            }

            // The icon buttons are rebuilt on each show, so switching from an edited record to a
            // new one takes away the delete and notification icons.
            m_buttonsGrid.Children.Clear();
            m_buttonsGrid.ColumnDefinitions.Clear();

            int i = 0;
            if (!m_isCreatingUser)
            {
                AddPopupButton(i++, "ic_borrar_forms.png", "Borrar", DeleteButton_Clicked);
                AddPopupButton(i++, "ic_enviarNotificacion_form.png", "Notificación", SendNotificationButton_Clicked);
            }

            IsVisible = true;
            InputTransparent = false;
            // Runs the layout code straight away with the device size. The popup is already
            // visible at this point, so the buttons grid is placed now rather than on the next
            // size change.
            OnSizeAllocated(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
        }

        /// <summary>
        /// Adds one star-width column for each call, so the buttons split the width evenly: with
        /// delete and notification, each gets half. One tap recognizer is shared by the icon in row
        /// 0 and the caption in row 1, so tapping either one calls the callback. The caption is
        /// black unless textColor is given.
        /// </summary>
        private void AddPopupButton(int columnId, string imageSource, string text, EventHandler callback, Color? textColor = null)
        {
            m_buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            var tapRecognizer = new TapGestureRecognizer();
            tapRecognizer.Tapped += callback;

            Image image = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = imageSource
            };
            m_buttonsGrid.Children.Add(image, columnId, 0);
            image.GestureRecognizers.Add(tapRecognizer);

            var absLayout = new AbsoluteLayout();
            var label = new CustomLabel { FontSize = 12, FontFamily = Base.s_defaultFontFamily, TextColor = textColor ?? Color.Black, VerticalTextAlignment = TextAlignment.End, HorizontalTextAlignment = TextAlignment.Center, Text = text, ResizeGroup = Base.TextGroup.PopupSubIcons, ParentHeightMargin = 0.85 };
            label.GestureRecognizers.Add(tapRecognizer);
            absLayout.Children.Add(label, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            m_buttonsGrid.Children.Add(absLayout, columnId, 1);
        }

        private void AcceptButton_Clicked(object sender, EventArgs e)
        {
            // All three mandatory frames are marked before the first early return. Every empty
            // required field is highlighted, even though the error popup names only the first one
            // in the order name, surname, email.
            SetMandatoryVisible(false);
            m_nameFrame.SetMandatoryVisible(string.IsNullOrEmpty(m_nameEntry.Text));
            m_surnameFrame.SetMandatoryVisible(string.IsNullOrEmpty(m_surnameEntry.Text));
            m_emailFrame.SetMandatoryVisible(string.IsNullOrEmpty(m_emailEntry.Text));

            if (string.IsNullOrEmpty(m_nameEntry.Text))
            {
                m_parent.ShowErrorPopup("Error", "El campo 'Nombre' no puede estar vacío.");
                return;
            }
            if (string.IsNullOrEmpty(m_surnameEntry.Text))
            {
                m_parent.ShowErrorPopup("Error", "El campo 'Apellidos' no puede estar vacío.");
                return;
            }
            if (string.IsNullOrEmpty(m_emailEntry.Text))
            {
                m_parent.ShowErrorPopup("Error", "El campo 'Email' no puede estar vacío.");
                return;
            }
            // Format check that runs only after the email is known to be non-empty. Phone is never
            // checked.
            if (!Base.IsValidEmail(m_emailEntry.Text))
            {
                m_parent.ShowErrorPopup("Error", "El Email introducido no es válido.");
                return;
            }

            // Create mode fixes the server-side values: id -1, registered status, zero tickets,
            // active, and a creation date of today at local midnight (DateTime.Now.Date).
            if (m_isCreatingUser)
            {
                m_currentInfo.unique_id = -1;
                m_currentInfo.name = m_nameEntry.Text;
                m_currentInfo.surname = m_surnameEntry.Text;
                m_currentInfo.phone = m_phoneEntry.Text;
                m_currentInfo.email = m_emailEntry.Text;
                m_currentInfo.status = (int)EUserStatus.ST_REGISTERED;
                m_currentInfo.tickets = 0;
                m_currentInfo.created = DateTime.Now.Date;
                m_currentInfo.active = true;

                // The profile is sent as a JSON string inside the outer request, so backslashes
                // are doubled first and then quotes are escaped. Example: {"name":"O\"Neil"}
                // becomes {\"name\":\"O\\\"Neil\"}. Swapping the two Replace calls would double
                // the backslashes added for the quotes.
                string userJson = JsonConvert.SerializeObject(m_currentInfo).Replace("\\", "\\\\").Replace("\"", "\\\"");
                // Only the employee name goes through JsonConvert.ToString, which adds quotes and
                // escapes it. The app name, the pass value and the session code are put in as they
                // are, between literal quotes.
                string json = "{\"action\":\"create_user\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                json += ",\"profile\":\"" + userJson + "\"}";
                m_parent.OptionsCallback("create_user", json);
            }
            else
            {
                // A change to blocked is not sent here. The parent shows a confirmation with the
                // key confirm_block_user and the selected id, and the update is only sent once
                // ConfirmBlockUser is called. Every other status change, including one to
                // confirmed, goes straight through below.
                if (m_currentInfo.status != m_statusPicker.GetSelectedId() && m_statusPicker.GetSelectedId() == (int)EUserStatus.ST_BLOCKED)
                {
                    m_parent.ShowConfirmPopup("Bloquear cliente", "¿Estás seguro de bloquear a este cliente?\n Al bloquearlo no se cancelarán todas las citas futuras que pueda tener.", "confirm_block_user", m_selectedUserId, "No, Volver", "Si, Bloquear", AppManager.GetInstance.GetAppConfig().cancelColor);
                    return;
                }

                m_currentInfo.unique_id = m_selectedUserId;
                m_currentInfo.name = m_nameEntry.Text;
                m_currentInfo.surname = m_surnameEntry.Text;
                m_currentInfo.phone = m_phoneEntry.Text;
                m_currentInfo.email = m_emailEntry.Text;
                if (m_statusPicker != null)
                {
                    m_currentInfo.status = m_statusPicker.GetSelectedId();
                }
                // Edit mode also sets tickets to 0 and active to true, whatever values the record
                // held before.
                m_currentInfo.tickets = 0;
                m_currentInfo.active = true;

                string userJson = JsonConvert.SerializeObject(m_currentInfo).Replace("\\", "\\\\").Replace("\"", "\\\"");
                string json = "{\"action\":\"update_user\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
                json += ",\"profile\":\"" + userJson + "\"}";
                m_parent.OptionsCallback("update_user", json);
            }
        }

        /// <summary>
        /// Second step of blocking, after the confirmation popup. It reads the entries as they
        /// still are in the open popup and sets the status to blocked itself, without reading the
        /// picker. The request it builds is the same update_user payload as in the accept handler.
        /// </summary>
        public void ConfirmBlockUser()
        {
            m_currentInfo.unique_id = m_selectedUserId;
            m_currentInfo.name = m_nameEntry.Text;
            m_currentInfo.surname = m_surnameEntry.Text;
            m_currentInfo.phone = m_phoneEntry.Text;
            m_currentInfo.email = m_emailEntry.Text;
            m_currentInfo.status = (int)EUserStatus.ST_BLOCKED;
            m_currentInfo.tickets = 0;
            m_currentInfo.active = true;

            string userJson = JsonConvert.SerializeObject(m_currentInfo).Replace("\\", "\\\\").Replace("\"", "\\\"");
            string json = "{\"action\":\"update_user\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"identification\":" + JsonConvert.ToString(AppManager.GetInstance.GetEmployeeName()) + ",\"session\":\"" + AppManager.GetInstance.GetEmployeeCode() + "\"";
            json += ",\"profile\":\"" + userJson + "\"}";
            m_parent.OptionsCallback("update_user", json);
        }

        private void DeleteButton_Clicked(object sender, EventArgs e)
        {
            // Only asks for confirmation, using the key confirm_delete_user and the selected id.
            // Nothing is deleted in this class.
            m_parent.ShowConfirmPopup("Borrar cliente",
                "¿Estás seguro de borrar este cliente?\n" +
                " Al borrarlo se cancelarán todas las citas futuras que pueda tener.", "confirm_delete_user", m_selectedUserId, "No, Volver", "Si, Borrar", AppManager.GetInstance.GetAppConfig().cancelColor);
        }

        /// <summary>
        /// Hides the popup and sends nothing, so any edits stay in the entries until the next
        /// ShowPopup rebuilds them.
        /// </summary>
        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            IsVisible = false;
            InputTransparent = true;
        }

        private void ViewNotesButton_Clicked(object sender, EventArgs e)
        {
            m_parent.OptionsCallback("view_user_notes", "");
        }

        private void SendNotificationButton_Clicked(object sender, EventArgs e)
        {
            m_parent.OptionsCallback("show_notification_popup", "");
        }

        private void ViewPaymentsButton_Clicked(object sender, EventArgs e)
        {
            m_parent.OptionsCallback("view_payments", "");
        }

        /// <summary>
        /// Places the scroll area, the buttons grid and the two bottom buttons again from a button
        /// height that depends on the current size. The flag stops the method from running again
        /// while it is still placing the children. Nothing moves until both the layout and the back
        /// button exist, which is true once the constructor has finished.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (!m_bRefreshing)
            {
                m_bRefreshing = true;
                if (m_popupLayout != null && m_backBtn != null)
                {
                    double buttonHeight = MainPage.GetButtonHeight(width, height, 1);
                    // The two branches differ only in the width of the bottom buttons. In
                    // landscape (visible and wider than tall) each is 0.275 of the width;
                    // otherwise each is 0.45. The buttons are pinned at x 0.075 and 0.925.
                    if (IsVisible && width > height)
                    {
                        m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.5, 0.9, 0.7), AbsoluteLayoutFlags.All);
                        // The buttons grid sits higher than the bottom buttons (row argument 1.25
                        // instead of 0) and is 1.2 times the button height, which leaves room for
                        // the icon row and the caption row.
                        m_popupLayout.Children.Add(m_buttonsGrid, new Rectangle(0.5, MainPage.GetButtonY(1.25, buttonHeight), 0.9, buttonHeight * 1.2), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, MainPage.GetButtonY(0, buttonHeight), 0.275, buttonHeight), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_acceptButton, new Rectangle(0.925, MainPage.GetButtonY(0, buttonHeight), 0.275, buttonHeight), AbsoluteLayoutFlags.All);
                    }
                    else
                    {
                        m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.5, 0.9, 0.7), AbsoluteLayoutFlags.All);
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
