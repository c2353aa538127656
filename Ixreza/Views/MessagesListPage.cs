using System;
using System.Linq;
using Xamarin.Forms;
using Ixreza.Models;

namespace Ixreza.Views
{
    public class MessagesListPage : MainPage, IWebQueryCallable
    {
        protected StackLayout m_layout;
        public MessagesListPage (MainPage prevPage) : base (prevPage)
        {
        }
        protected override void OnAppearing ()
        {
            base.OnAppearing ();
            // The StackLayout is fetched once; on later appearances it is reused and emptied so
            // old rows are not shown while the new request runs.
            if (m_layout == null)
            {
                m_layout = PageFactory.GetInstance.GetElement ("StackLayout").m_visualElement as StackLayout;
            }
            else
            {
                m_layout.Children.Clear ();
            }
            // When a notifications request is queued, the spinner shows and the list is built
            // later in QueryFinished; otherwise it is drawn at once from what
            // GetUserNotificationsList already holds.
            if (AppManager.GetInstance.EnqueueRequest (AppManager.GET_USER_NOTIFICATIONS, false))
            {
                SetLoadingVisible (true, null);
            }
            else
            {
                RefreshList ();
            }
            // Paired with RemoveCaller in OnDisappearing.
            AppManager.GetInstance.AddCaller (this);
        }
        /// <summary>
        /// Row container that carries the notification id for the shared tap handler; -1 means no
        /// id was assigned.
        /// </summary>
        private class NotificationLayout : AbsoluteLayout
        {
            public int notificationId = -1;
            public NotificationLayout ()
            {

            }
        }
        /// <summary>
        /// Rebuilds from scratch: a top spacer of 2.5% of screen height, a separator, one row plus
        /// separator per notification newest first, then a bottom spacer of 20%. On an
        /// 800-unit-tall screen each row is 60 high and the bottom spacer 160.
        /// </summary>
        private void RefreshList ()
        {
            // m_layout is still null if this runs before the first OnAppearing, and then nothing
            // is drawn.
            if (m_layout != null)
            {
                m_layout.Children.Clear ();
                m_layout.Children.Add (new AbsoluteLayout () { WidthRequest = PageFactory.GetInstance.GetDeviceWidth (false) * 1, HeightRequest = PageFactory.GetInstance.GetDeviceHeight (false) * 0.025 });
                m_layout.Children.Add (new BoxView() { Color = Color.Gray, WidthRequest = PageFactory.GetInstance.GetDeviceWidth (false) * 1, HeightRequest = 1 });
                foreach (UserNotificationInfo userNotification in AppManager.GetInstance.GetUserNotificationsList ().OrderByDescending(n => n.send_date))
                {
                    NotificationLayout messageLayout = new NotificationLayout
                    {
                        WidthRequest = PageFactory.GetInstance.GetDeviceWidth (false) * 0.9, HeightRequest = PageFactory.GetInstance.GetDeviceHeight (false) * 0.075, notificationId = userNotification.unique_id,
                        HorizontalOptions = LayoutOptions.CenterAndExpand
                    };
                    m_layout.Children.Add (messageLayout);
                    TapGestureRecognizer messageTG = new TapGestureRecognizer ();
                    // The handler reads the id from the tapped sender, not the loop variable, so
                    // each row opens its own notification.
                    messageTG.Tapped += (sender, e) =>
                    {
                        AppManager.GetInstance.SetMessageId ((sender as NotificationLayout).notificationId);
                        PageFactory.GetInstance.TapManagement (this, "Navigate:CustomPush:ViewMessagePage");
                    };
                    messageLayout.GestureRecognizers.Add (messageTG);
                    m_layout.Children.Add (new BoxView () { Color = Color.Gray, WidthRequest = PageFactory.GetInstance.GetDeviceWidth (false) * 1, HeightRequest = 1 });

                    // QUEUED and SENT both count as unread and get the new-message icon; any other
                    // status shows the opened icon.
                    Image messageImage = new Image ()
                    {
                        Source = userNotification.status == (int)NotificationStatus.QUEUED || userNotification.status == (int)NotificationStatus.SENT ? Base.GetPath ("ic_mensaje_nuevo.png") : Base.GetPath ("ic_mensaje_abierto.png"),
                        Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Start
                    };
                    // Proportional placement: icon at 5% across, vertically centred, sized 30% of
                    // the row in each direction.
                    messageLayout.Children.Add (messageImage, new Rectangle (0.05, 0.5, 0.3, 0.3), AbsoluteLayoutFlags.All);

                    string titleText = userNotification.title;
                    AbsoluteLayout titleLayout = new AbsoluteLayout ();
                    CustomLabel titleLabel =
                        new CustomLabel
                        {
                            HorizontalTextAlignment = TextAlignment.Start, VerticalTextAlignment = TextAlignment.Start,
                            Text = titleText, TextColor = Color.Gray,
                            ResizeGroup = Base.TextGroup.MenuButton, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation, CheckSize = true,
                            ParentHeightMargin = 0.75
                        };
                    titleLayout.Children.Add (titleLabel, new Rectangle (0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
                    messageLayout.Children.Add (titleLayout, new Rectangle (0.5, 0.25, 0.7, 0.55), AbsoluteLayoutFlags.All);

                    AbsoluteLayout dateLayout = new AbsoluteLayout ();
                    CustomLabel dateLabel =
                        new CustomLabel
                        {
                            HorizontalTextAlignment = TextAlignment.Start, VerticalTextAlignment = TextAlignment.End,
                            Text = userNotification.send_date.ToString("dd-MM-yyyy HH:mm"), TextColor = Color.Gray, ResizeGroup = Base.TextGroup.MenuButton,
                            CheckSize = true,
                            ParentHeightMargin = 0.75
                        };
                    dateLayout.Children.Add (dateLabel, new Rectangle (0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);
                    messageLayout.Children.Add (dateLayout, new Rectangle (0.5, 0.8, 0.7, 0.55), AbsoluteLayoutFlags.All);
                }
                m_layout.Children.Add (new AbsoluteLayout () { WidthRequest = PageFactory.GetInstance.GetDeviceWidth (false) * 1, HeightRequest = PageFactory.GetInstance.GetDeviceHeight (false) * 0.2 });
            }
        }
        private void Message_Clicked (object sender, EventArgs e)
        {
            AppManager.GetInstance.SetMessageId ((sender as FramedButton).CustomId);
            PageFactory.GetInstance.TapManagement (this, "Navigate:CustomPush:ViewMessagePage");
        }
        protected override void OnDisappearing ()
        {
            base.OnDisappearing ();
            AppManager.GetInstance.RemoveCaller (this);
        }
        public override void OnLoadFinished ()
        {
            base.OnLoadFinished ();
        }
        public override void CustomCallback(string callback, string param)
        {

        }
        /// <summary>
        /// Session expiry pops to the root page and returns true; every other reply returns false.
        /// The list is redrawn only once no requests remain pending, not once per reply.
        /// </summary>
        public override bool QueryFinished (string query, int value, string result)
        {
            if (value == (int)ErrorCode.SESSION_EXPIRED)
            {
                PageFactory.GetInstance.TapManagement (this, "Navigate:PopToRoot:-1");
                DisplayAlert ("Sesión Cerrada por inactividad", "", "OK");
                return true;
            }
            if (query == AppManager.GET_USER_NOTIFICATIONS)
            {
                UpdateMessagesCount ();
            }
            if (!AppManager.GetInstance.AreTherePendingRequests ())
            {
                SetLoadingVisible (false, null);
                RefreshList ();
            }
            return false;
        }
    }
}
