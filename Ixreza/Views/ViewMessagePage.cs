/*
 * Shows one user notification: its bold title, its message, and an optional image or web content.
 * When the notification is still QUEUED or SENT, the page asks the server to mark it as read.
 * Deleting goes through a confirmation popup and then a status request. The page content is built
 * only on the first appearance, guarded by m_deleteLayout. Requests are JSON strings passed to
 * DataManager with a query name, and QueryFinished branches on that name. After a successful
 * delete, the page forces a notifications update and pops itself. After a successful read, it
 * updates the cached status and the message count.
 */
using System;
using Ixreza.Models;
using Xamarin.Forms;
using System.Linq;
using Xamarin.Essentials;
using Newtonsoft.Json;
using static Ixreza.Base;

namespace Ixreza.Views
{
    public class ViewMessagePage : MainPage, IWebQueryCallable
    {
        protected AbsoluteLayout m_deleteLayout = null;
        protected StackLayout m_layout = null;
        protected UserNotificationInfo m_notification = null;

        public ViewMessagePage(MainPage prevPage) : base(prevPage)
        {
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // m_deleteLayout doubles as the built-once flag. Later appearances skip building and
            // keep the notification loaded the first time.
            if (m_deleteLayout == null)
            {
                // The notification is looked up by the current message id held in AppManager.
                m_notification = AppManager.GetInstance.GetUserNotificationInfo(AppManager.GetInstance.GetCurrentMessageId());

                m_deleteLayout = PageFactory.GetInstance.GetElement("DeleteLayout").m_visualElement as AbsoluteLayout;
                m_deleteLayout.IsVisible = true;

                m_layout = PageFactory.GetInstance.GetElement("StackLayout").m_visualElement as StackLayout;

                string title = m_notification.title;

                CustomLabel titleLabel = new CustomLabel
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Start,
                    Text = title,
                    TextColor = Color.Black,
                    FontSize = PageFactory.GetInstance.GetElementFactory().GetResizeGroupSize(TextGroup.Buttons),
                    ResizeGroup = TextGroup.Buttons,
                    FontAttributes = FontAttributes.Bold,
                    CheckSize = false
                };
                m_layout.Children.Add(titleLabel);

                string message = m_notification.message;

                CustomLabel messageLabel = new CustomLabel
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Start,
                    Text = message,
                    TextColor = Color.Black,
                    ResizeGroup = TextGroup.Buttons,
                    CheckSize = false,
                    FontSize = PageFactory.GetInstance.GetElementFactory().GetResizeGroupSize(TextGroup.Buttons)
                };
                m_layout.Children.Add(messageLabel);

                // The html field holds either an image path or web content; an empty or null value
                // adds nothing.
                if (!string.IsNullOrEmpty(m_notification.html))
                {
                    // The match is on the exact ending text, so ".png" and ".jpg" endings become
                    // an image, while something like ".PNG" falls through to the web view.
                    if (m_notification.html.EndsWith(".png") || m_notification.html.EndsWith(".jpg"))
                    {
                        Image limage = new Image
                        {
                            Source = m_notification.html,
                            Aspect = Aspect.AspectFit
                        };

                        m_layout.Children.Add(limage);
                    }
                    else
                    {
                        // Web content goes into a box colored with the app's button color, 90% of
                        // the device width and half its height, with the web view filling the box.
                        AbsoluteLayout htmlLayout = new AbsoluteLayout
                        {
                            BackgroundColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                            HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.5,
                            WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 0.9
                        };
                        m_layout.Children.Add(htmlLayout);

                        TransparentWebView webView = new TransparentWebView()
                        {
                            Source = m_notification.html,
                            HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.5,
                            WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 0.9,
                        };
                        htmlLayout.Children.Add(webView, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
                    }
                }

                // Only QUEUED or SENT notifications are marked read, so reopening an already read
                // one sends no request.
                if (m_notification.status == (int)NotificationStatus.QUEUED || m_notification.status == (int)NotificationStatus.SENT)
                {
                    // Marcarlo como leído
                    string request_string = "{\"action\":\"set_notification_status\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"email\":" + JsonConvert.ToString(AppManager.GetInstance.GetUserId()) + ", \"password\":\"" + CalculateMD5Hash(AppManager.GetInstance.GetUserPass()) + "\",\"notification_id\":" + m_notification.notification_id.ToString() + ",\"status\":" + ((int)NotificationStatus.READED).ToString() + "}";
                    DataManager.GetInstance.StartRequest("set_notification_readed", request_string, this);
                }
            }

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

        /// <summary>
        /// The confirmation popup is tagged "confirm_delete_notification". That tag starts the
        /// delete here and also in OptionsCallback when param is "accept".
        /// </summary>
        public override void CustomCallback(string callback, string param)
        {
            if (callback == "DeleteNotification")
            {
                ShowConfirmPopup("Borrar Mensaje", "¿ Estás seguro de borrar este mensaje ?", "confirm_delete_notification", 0, "No, Volver", "Si, Borrar", AppManager.GetInstance.GetAppConfig().cancelColor);
            }
            else if (callback == "confirm_delete_notification")
            {
                SetLoadingVisible(true, "BORRANDO");
                // The request matches the read request except for the DELETED status and the
                // "set_notification_deleted" query name.
                string request_string = "{\"action\":\"set_notification_status\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"email\":" + JsonConvert.ToString(AppManager.GetInstance.GetUserId()) + ", \"password\":\"" + CalculateMD5Hash(AppManager.GetInstance.GetUserPass()) + "\",\"notification_id\":" + m_notification.notification_id.ToString() + ",\"status\":" + ((int)NotificationStatus.DELETED).ToString() + "}";
                DataManager.GetInstance.StartRequest("set_notification_deleted", request_string, this);
            }
        }

        /// <summary>
        /// An expired session is checked before the query name: the page pops to the root, shows an
        /// alert and returns true. Every other path returns false.
        /// </summary>
        public override bool QueryFinished(string query, int value, string result)
        {
            if (value == (int)ErrorCode.SESSION_EXPIRED)
            {
                PageFactory.GetInstance.TapManagement(this, "Navigate:PopToRoot:-1");
                DisplayAlert("Sesión Cerrada por inactividad", "", "OK");
                return true;
            }

            if (query == "set_notification_deleted")
            {
                SetLoadingVisible(false);

                if (value == (int)ErrorCode.OK)
                {
                    // Forcing the notifications update before popping lets the list page reflect
                    // the deletion.
                    AppManager.GetInstance.ForceUpdate(AppManager.GET_USER_NOTIFICATIONS);
                    PageFactory.GetInstance.TapManagement(this, "Navigate:Pop:-1");
                }
                else
                {
                    // On failure the page stays open, so the user can try again.
                    ShowErrorPopup("Error", "Ha ocurrido un error borrando el mensaje, por favor inténtalo de nuevo.");
                }
            }
            else if (query == "set_notification_readed")
            {
                SetLoadingVisible(false);

                if (value == (int)ErrorCode.OK)
                {
                    // The cached notification is updated only after the server confirms, and only
                    // then is the unread count refreshed.
                    AppManager.GetInstance.GetUserNotificationInfo(m_notification.unique_id).status = (int)NotificationStatus.READED;
                    UpdateMessagesCount();
                }
            }

            return false;
        }

        /// <summary>
        /// The base handler runs first. A delete starts only for the confirmation tag with param
        /// "accept", so any other answer leaves the message as it is.
        /// </summary>
        public override void OptionsCallback(string option, string param, int id)
        {
            base.OptionsCallback(option, param, id);
            if (option == "confirm_delete_notification" && param == "accept")
            {
                SetLoadingVisible(true, "BORRANDO");
                string request_string = "{\"action\":\"set_notification_status\", \"app\":\"" + AppManager.GetInstance.GetGlobalConfig().appName + "\",\"pass\":\"" + AppManager.GetInstance.GetGlobalConfig().pass1 + "\", \"email\":" + JsonConvert.ToString(AppManager.GetInstance.GetUserId()) + ", \"password\":\"" + CalculateMD5Hash(AppManager.GetInstance.GetUserPass()) + "\",\"notification_id\":" + m_notification.notification_id.ToString() + ",\"status\":" + ((int)NotificationStatus.DELETED).ToString() + "}";
                DataManager.GetInstance.StartRequest("set_notification_deleted", request_string, this);
            }
        }
    }
}
