/*
 * Builds a full-screen, read-only view of one notification. The constructor lays out a title bar
 * and a scrollable form of framed fields once, and ShowPopup later loads a NotificationInfo by id
 * and fills those fields. Every field ignores input and the switches are disabled, so nothing is
 * edited here. There are two exits: the arrow and the title call the parent's "Go_Back" callback,
 * while the "Volver" button only hides the popup. OnSizeAllocated moves the form and button for
 * portrait or landscape on size changes and once when the popup is shown.
 */
using System;
using System.Linq;
using Ixreza.Models;
using Ixreza.Popups;
using Xamarin.Forms;
using static Ixreza.Base;

namespace Ixreza.Popups
{
  public class ViewNotificationPopup : BasePopup
  {
    /// <summary>
    /// Set by ShowPopup from AppManager and read only while filling the fields.
    /// </summary>
    protected NotificationInfo m_currentInfo = null;

    protected Grid m_grid = null;
    protected CustomEntry m_employeeEntry = null;
    protected CustomEntry m_statusEntry = null;
    protected CustomEntry m_titleEntry = null;
    protected CustomEditor m_messageEditor = null;
    protected CustomEntry m_sendDateEntry = null;
    protected CustomEntry m_PendingDevicesEntry = null;
    protected CustomEntry m_SentDevicesEntry = null;
    protected Switch m_emailSwitch = null;
    protected Switch m_notificationSwitch = null;
    protected ScrollView m_scroll = null;
        
    protected FramedButton m_backBtn = null;

    /// <summary>
    /// Stays -1 until ShowPopup stores the id it was asked to show.
    /// </summary>
    protected int m_selectedAdviceId = -1;

    public ViewNotificationPopup(MainPage parent)
    :base(parent)
    {
      // Pop-up que cubre toda la pantalla
      m_popupLayout = new AbsoluteLayout() { BackgroundColor = Color.White };
      // Proportional bounds (0.5, 0.5, 1.0, 1.0) centre the layout and stretch it across the whole
      // popup.
      this.Children.Add(m_popupLayout, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);

      // Título ///////////////////
      Frame titleframe = new Frame() { BackgroundColor = new Color(0.957, 0.957, 0.957), Padding = new Thickness(0), Margin = new Thickness(0), CornerRadius = 20 };
      // With proportional bounds the top edge sits at (1 − 0.2) × −0.075 = −0.06 of the height, so
      // the frame starts 6% above the screen and reaches down to 14% of it.
      m_popupLayout.Children.Add(titleframe, new Rectangle(0.5, -0.075, 1.0, 0.2), AbsoluteLayoutFlags.All);
      
      AbsoluteLayout topBar = new AbsoluteLayout() { BackgroundColor = Color.Transparent };
      m_popupLayout.Children.Add(topBar, new Rectangle(0.5, 0.0, 1.0, 0.1), AbsoluteLayoutFlags.All);

      Image imgBack = new Image()
      {
        Aspect = Aspect.AspectFit,
        Source = GetPath("ic_flecha.png"),
        HorizontalOptions = LayoutOptions.StartAndExpand,
      };
      // A y of 1.1 puts the arrow's top at (1 − 0.3) × 1.1 = 0.77 of the bar height, so it hangs
      // slightly below the bar's bottom edge.
      topBar.Children.Add(imgBack,
        new Rectangle(0.1, 1.1, 0.3, 0.3),
        AbsoluteLayoutFlags.All);
      TapGestureRecognizer tapBack = new TapGestureRecognizer();
      // Tapping the arrow hands navigation to the parent page, unlike the Volver button, which
      // only hides the popup.
      tapBack.Tapped += (s, e) =>
      {
        m_parent.CustomCallback("Go_Back", "");
      };
      imgBack.GestureRecognizers.Add(tapBack);

      m_titleLayout = new AbsoluteLayout
      {
      };
      m_titleLabel = new CustomLabel()
      {
        FontSize = 12,
        FontFamily = s_defaultFontFamily,
        TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
        VerticalTextAlignment = TextAlignment.Center,
        HorizontalTextAlignment = TextAlignment.Start,
        Text = "Información de la notificación",
        ResizeGroup = TextGroup.PopupTitle,
        ParentHeightMargin = 1.0,
        ParentWidthMargin = 1.0,
        CheckSize = true,
      };
      m_titleLayout.Children.Add(m_titleLabel,
        new Rectangle(0.5, 0.5, 1.0, 1.0),
        AbsoluteLayoutFlags.All);

      topBar.Children.Add(m_titleLayout,
                          new Rectangle(0.6, 1.1, 0.8, 0.3),
                          AbsoluteLayoutFlags.All);
      // The same recognizer is attached to the title, so tapping the text also triggers "Go_Back".
      m_titleLabel.GestureRecognizers.Add(tapBack);
     
      // Formulario
      m_grid = new Grid()
      {
        Padding = new Thickness(0, 0),
        Margin = new Thickness(0, 0),
        BackgroundColor = Color.Transparent,
        RowSpacing = 2,
        VerticalOptions = LayoutOptions.StartAndExpand,
      };

      // The grid sits inside a ScrollView so its rows can scroll within the 0.9 × 0.7 area.
      m_scroll = new ScrollView() { Content = m_grid };
      m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.5, 0.9, 0.7), AbsoluteLayoutFlags.All);

      // iRow is post-incremented after every add, so each field uses two rows: a 1.0-star label
      // row, then its value row, which is 1.5 star for single-line values and 4.5 for the message.
      // The seven fixed fields fill rows 0 to 13, and each enabled switch adds two more, up to row
      // 17.
      int iRow = 0; 

      // Empleado
      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Star) });
      m_grid.Children.Add(new FormLabel()
      {
        Text = "Empleado",
        VerticalTextAlignment = TextAlignment.End,
      }, 0, iRow++);

      // InputTransparent makes the entry display-only: taps pass through and the text cannot be
      // edited.
      m_employeeEntry = new CustomEntry() {  FontFamily = s_defaultFontFamily, TextColor = Color.Gray, InputTransparent = true, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false };
      // Registers the entry with the element factory under TextGroup.PopupItem, the same group
      // every value field below uses.
      PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_employeeEntry, TextGroup.PopupItem);

      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
      m_grid.Children.Add(new FramedLayout(m_employeeEntry, null, null) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);

      // Estado
      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Star) });
      m_grid.Children.Add(new FormLabel()
      {
        Text = "Estado",
        VerticalTextAlignment = TextAlignment.End,
      }, 0, iRow++);

      m_statusEntry = new CustomEntry() { FontSize = 12, FontFamily = s_defaultFontFamily, TextColor = Color.Gray, InputTransparent = true, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false };
      PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_statusEntry, TextGroup.PopupItem);

      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
      m_grid.Children.Add(new FramedLayout(m_statusEntry, null, null) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);

      // Titulo
      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Star) });
      m_grid.Children.Add(new FormLabel()
      {
        Text = "Título",
        VerticalTextAlignment = TextAlignment.End,
      }, 0, iRow++);

      m_titleEntry = new CustomEntry() { FontSize = 12, FontFamily = s_defaultFontFamily, TextColor = Color.Gray, InputTransparent = true, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false };
      PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_titleEntry, TextGroup.PopupItem);

      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
      m_grid.Children.Add(new FramedLayout(m_titleEntry, null, null) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);

      // Mensaje
      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Star) });
      m_grid.Children.Add(new FormLabel()
      {
        Text = "Mensaje",
        VerticalTextAlignment = TextAlignment.End,
      }, 0, iRow++);

      // The message uses an editor rather than an entry. Its row gets 4.5 star, three times a
      // 1.5-star value row, to give the text more height.
      m_messageEditor = new CustomEditor() { FontSize = 12, FontFamily = s_defaultFontFamily, TextColor = Color.Gray, InputTransparent = true, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false };
      PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_messageEditor, TextGroup.PopupItem);

      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(4.5, GridUnitType.Star) });
      m_grid.Children.Add(new FramedLayout(m_messageEditor, null, null) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);

      // Envío
      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Star) });
      m_grid.Children.Add(new FormLabel()
      {
        Text = "Fecha de Envío",
        VerticalTextAlignment = TextAlignment.End,
      }, 0, iRow++);

      m_sendDateEntry = new CustomEntry() { FontSize = 12, FontFamily = s_defaultFontFamily, TextColor = Color.Gray, InputTransparent = true, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false };
      PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_sendDateEntry, TextGroup.PopupItem);

      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
      m_grid.Children.Add(new FramedLayout(m_sendDateEntry, null, null) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);
      
      // Pendientes
      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Star) });
      m_grid.Children.Add(new FormLabel()
      {
        Text = "Pendientes",
        VerticalTextAlignment = TextAlignment.End,
      }, 0, iRow++);

      // Pending and sent device counts are filled by ShowPopup as plain integers through ToString.
      m_PendingDevicesEntry = new CustomEntry() { FontSize = 12, FontFamily = s_defaultFontFamily, TextColor = Color.Gray, InputTransparent = true, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false };
      PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_PendingDevicesEntry, TextGroup.PopupItem);

      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
      m_grid.Children.Add(new FramedLayout(m_PendingDevicesEntry, null, null) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);

      // Enviados
      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Star) });
      m_grid.Children.Add(new FormLabel()
      {
        Text = "Enviados",
        VerticalTextAlignment = TextAlignment.End,
      }, 0, iRow++);

      m_SentDevicesEntry = new CustomEntry() { FontSize = 12, FontFamily = s_defaultFontFamily, TextColor = Color.Gray, InputTransparent = true, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand, UnderLine = false };
      PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_SentDevicesEntry, TextGroup.PopupItem);

      m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
      m_grid.Children.Add(new FramedLayout(m_SentDevicesEntry, null, null) { Padding = new Thickness(10, 0, 0, 0) }, 0, iRow++);
      
      // Lanzar email
      if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.SHOW_SEND_NOTIFICATIONS_EMAIL))
      {
        // This label and switch pair exists only when SHOW_SEND_NOTIFICATIONS_EMAIL is on;
        // otherwise m_emailSwitch stays null and ShowPopup skips it.
        m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Star) });
        m_grid.Children.Add(new FormLabel()
        {
          Text = "Por email",
          VerticalTextAlignment = TextAlignment.End,
        }, 0, iRow++);

        // Disabled, so the switch only reflects the notification's email flag and cannot be
        // toggled.
        m_emailSwitch = new Switch()
        {
          BackgroundColor = Color.Transparent,
          HorizontalOptions = LayoutOptions.Center,
          IsEnabled = false,
          OnColor = AppManager.GetInstance.GetAppConfig().buttonColor,
        };
        // Only Android gets a white thumb; other platforms keep their own thumb colour.
        if (Device.RuntimePlatform == Device.Android) m_emailSwitch.ThumbColor = Color.White;

        m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
        m_grid.Children.Add(new FramedLayout(m_emailSwitch, null, null), 0, iRow++);
      }
      // Lanzar notificación
      if (AppManager.GetInstance.CheckCompanySettings(CompanySettings.SHOW_SEND_NOTIFICATIONS_NOTIF))
      {
        // Follows the email row's pattern, gated by SHOW_SEND_NOTIFICATIONS_NOTIF; when that is
        // off, m_notificationSwitch stays null.
        m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Star) });
        m_grid.Children.Add(new FormLabel()
        {
          Text = "Por notificación",
          VerticalTextAlignment = TextAlignment.End,
        }, 0, iRow++);

        m_notificationSwitch = new Switch()
        {
          BackgroundColor = Color.Transparent,
          HorizontalOptions = LayoutOptions.Center,
          IsEnabled = false,
          OnColor = AppManager.GetInstance.GetAppConfig().buttonColor,
        };
        if (Device.RuntimePlatform == Device.Android) m_notificationSwitch.ThumbColor = Color.White;

        m_grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
        m_grid.Children.Add(new FramedLayout(m_notificationSwitch, null, null), 0, iRow++);
      }

      // Botón de cierre
      m_backBtn = new FramedButton("Volver", Color.White, CancelButton_Clicked, TextGroup.Buttons, Color.Gray);
      m_backBtn.SetTextColor(Color.Gray);
      m_backBtn.GetLabel().FontAttributes = FontAttributes.Bold;
      // These starting bounds are replaced by OnSizeAllocated, which sizes the button from
      // MainPage.GetButtonHeight whenever the popup is visible.
      m_popupLayout.Children.Add(m_backBtn,
        new Rectangle(0.5, 0.985, 0.95, 0.075),
        AbsoluteLayoutFlags.All);


    }
    /// <summary>
    /// Undoes both flags that ShowPopup sets, so the hidden popup is invisible and also lets
    /// touches through.
    /// </summary>
    public void HidePopup()
    {
      IsVisible = false;
      InputTransparent = true;
    }
    /// <summary>
    /// Reloads the data from AppManager on every call, so the fields reflect the notification with
    /// this id at the moment it is shown.
    /// </summary>
    public void ShowPopup(int adviceId)
    {
      m_selectedAdviceId = adviceId;
      
      // Every field is overwritten below; the employee field is always set to blank rather than
      // read from the notification.
      m_currentInfo = AppManager.GetInstance.GetNotificationInfo(m_selectedAdviceId);

      // Datos de la notificación
      m_employeeEntry.Text = "";
      m_statusEntry.Text = NotificationInfo.GetNotificationStatusName(m_currentInfo.status);
      m_titleEntry.Text = m_currentInfo.title;
      m_messageEditor.Text = m_currentInfo.message;
      // send_date is formatted with Base's s_USER_DateTimeFormat.
      m_sendDateEntry.Text = m_currentInfo.send_date.ToString(s_USER_DateTimeFormat);
      m_PendingDevicesEntry.Text = m_currentInfo.devices_pending.ToString();
      m_SentDevicesEntry.Text = m_currentInfo.devices_sent.ToString();
      // The null checks are needed because each switch exists only if its company setting was on
      // when the popup was built.
      if (m_emailSwitch != null) m_emailSwitch.IsToggled = m_currentInfo.email;
      if (m_notificationSwitch != null) m_notificationSwitch.IsToggled = m_currentInfo.notification;

      IsVisible = true;
      InputTransparent = false;
      // Calling OnSizeAllocated directly with the device size places the form and button for the
      // current orientation at once, without waiting for a size change.
      OnSizeAllocated(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
    }

    /// <summary>
    /// Wired to the Volver button; it only hides the popup and does not call the parent's
    /// "Go_Back".
    /// </summary>
    void CancelButton_Clicked(object sender, EventArgs e)
    {
      HidePopup();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
      base.OnSizeAllocated(width, height);

      // m_bRefreshing makes any nested call that arrives while the children are being placed
      // return early instead of laying out again.
      if (m_bRefreshing) return;
      m_bRefreshing = true;

      // Nothing is moved while the popup is hidden or before the layout and back button exist.
      if (IsVisible && m_popupLayout != null && m_backBtn != null)
      {
        double fButtonHeight = MainPage.GetButtonHeight(width, height);
        // Landscape means width strictly greater than height. For 800 × 480, the scroll moves up
        // to y 0.4 and the button narrows to half the width. For 480 × 800, or equal sides, the
        // scroll stays at y 0.5 and the button is 0.95 wide.
        if (width > height)
        {
          // The scroll and button go to Children.Add again with new bounds; the scroll keeps its
          // 0.9 × 0.7 size in both branches and only its y differs.
          m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.4, 0.9, 0.7), AbsoluteLayoutFlags.All);
          // The button height comes from MainPage.GetButtonHeight for this width and height, and
          // its y from MainPage.GetButtonY(0, fButtonHeight).
          m_popupLayout.Children.Add(m_backBtn,
            new Rectangle(0.5, MainPage.GetButtonY(0, fButtonHeight), 0.5, fButtonHeight),
            AbsoluteLayoutFlags.All);
        }
        else
        {
          m_popupLayout.Children.Add(m_scroll, new Rectangle(0.5, 0.5, 0.9, 0.7), AbsoluteLayoutFlags.All);
          m_popupLayout.Children.Add(m_backBtn,
            new Rectangle(0.5, MainPage.GetButtonY(0, fButtonHeight), 0.95, fButtonHeight),
            AbsoluteLayoutFlags.All);
        }
      }

      // Cleared on every path through the method, so the next size change is handled.
      m_bRefreshing = false;
    }
  }
}
