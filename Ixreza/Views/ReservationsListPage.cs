/*
 * Shows the user's reservations as a vertical list of tappable rows grouped by status. On each
 * appearance the page clears old rows and asks AppManager to queue a reservations request. If the
 * request is queued, a loading indicator is shown, and the list is rebuilt in QueryFinished once
 * no requests remain pending. Otherwise the list is rebuilt at once from the reservations already
 * held by AppManager. Tapping a row stores that reservation's id in AppManager and then navigates
 * to the reservation view page. The page is registered as a query caller only between OnAppearing
 * and OnDisappearing.
 */
using Ixreza.Models;
using Xamarin.Forms;
using System.Linq;
using Xamarin.Essentials;
using static Ixreza.Base;

namespace Ixreza.Views
{
    public class ReservationsListPage : MainPage, IWebQueryCallable
    {
        protected StackLayout m_layout = null;

        public ReservationsListPage(MainPage prevPage) : base(prevPage)
        {
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The layout is fetched once, on first appearance, and its padding and spacing are
            // zeroed so rows and gray separators sit flush. Later appearances only clear it, so
            // rows are not added twice.
            if (m_layout == null)
            {
                m_layout = PageFactory.GetInstance.GetElement("StackLayout").m_visualElement as StackLayout;
                m_layout.Padding = new Thickness(0);
                m_layout.Spacing = 0;
            }
            else
            {
                m_layout.Children.Clear();
            }
            
            // The false argument and the bool result come from AppManager; when this returns true,
            // RefreshList is deferred to QueryFinished.
            if (AppManager.GetInstance.EnqueueRequest(AppManager.GET_USER_RESERVATIONS, false))
            {
                SetLoadingVisible(true);
            }
            else
            {
                RefreshList();
            }
            
            // Registration lets QueryFinished receive request results while the page is visible.
            AppManager.GetInstance.AddCaller(this);
        }

        /// <summary>
        /// Rebuilds every row in a fixed group order. Confirmed reservations come first, by date
        /// ascending. Then come those pending confirmation, newest creation first, then those
        /// pending a survey and those with a confirmed survey, each by date ascending. Rejected and
        /// cancelled come last, newest creation first. A reservation whose status matches none of
        /// these groups is not shown. Nothing happens while the layout has not been created yet.
        /// </summary>
        protected void RefreshList()
        {
            if (m_layout != null)
            {
                m_layout.Children.Clear();

                // The top spacer is 2.5% of the device height; the bottom footer is 15%.
                AbsoluteLayout header = new AbsoluteLayout
                {
                    WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1.0,
                    HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.025
                };

                m_layout.Children.Add(header);

                m_layout.Children.Add(new BoxView() { Color = Color.Gray, WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1.0, HeightRequest = 1 });

                // Each group reads the device list again and filters it separately, so one
                // reservation appears in at most one group.
                foreach (ReservationInfo r in AppManager.GetInstance.GetDeviceReservationList().Where(r => r.status == (int)ReservationStatus.CONFIRMED).OrderBy(r => r.date).ToList())
                {
                    AddReservationInfo(r);
                }

                foreach (ReservationInfo r in AppManager.GetInstance.GetDeviceReservationList().Where(r => r.status == (int)ReservationStatus.PENDING_CONFIRMATION).OrderByDescending(r => r.creation_date).ToList())
                {
                    AddReservationInfo(r);
                }

                foreach (ReservationInfo r in AppManager.GetInstance.GetDeviceReservationList().Where(r => r.status == (int)ReservationStatus.PENDING_SURVEY).OrderBy(r => r.date).ToList())
                {
                    AddReservationInfo(r);
                }

                foreach (ReservationInfo r in AppManager.GetInstance.GetDeviceReservationList().Where(r => r.status == (int)ReservationStatus.SURVEY_CONFIRMED).OrderBy(r => r.date).ToList())
                {
                    AddReservationInfo(r);
                }

                foreach (ReservationInfo r in AppManager.GetInstance.GetDeviceReservationList().Where(r => r.status == (int)ReservationStatus.REJECTED || r.status == (int)ReservationStatus.CANCELLED).OrderByDescending(r => r.creation_date).ToList())
                {
                    AddReservationInfo(r);
                }

                AbsoluteLayout footer = new AbsoluteLayout
                {
                    WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1.0,
                    HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.15
                };

                m_layout.Children.Add(footer);
            }
        }

        /// <summary>
        /// Each reservation adds two children to the stack: a row 90% of the device width and 7.5%
        /// of its height, then a one-unit gray separator.
        /// </summary>
        private void AddReservationInfo(ReservationInfo r)
        {
            ReservationLayout rl = new ReservationLayout
            {
                WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 0.9,
                HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.075,
                reservationId = r.unique_id,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
                    
            m_layout.Children.Add(rl);

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            // The id is read from the tapped sender rather than from the captured reservation,
            // since the row carries its own reservationId.
            tapGestureRecognizer.Tapped += (sender, e) =>
            {
                AppManager.GetInstance.SetReservationId((sender as ReservationLayout).reservationId);
                PageFactory.GetInstance.TapManagement(this, "Navigate:CustomPush:ViewReservationPage");
            };
            rl.GestureRecognizers.Add(tapGestureRecognizer);

            m_layout.Children.Add(new BoxView() { Color = Color.Gray, WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1.0, HeightRequest = 1 });

            // Fecha
            AbsoluteLayout dateLayout = new AbsoluteLayout();
            CustomLabel dateLabel = new CustomLabel
            {
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                Text = r.date.ToString("dd-MM-yyyy HH:mm"),
                TextColor = Color.Gray,
                ResizeGroup = TextGroup.Buttons,
                CheckSize = false
            };
            // With AbsoluteLayoutFlags.All, x places the box at x times the free width. For a
            // 360-wide row, the half-width date box starts at (360-180)*0.1=18.
            rl.Children.Add(dateLayout, new Rectangle(0.1, 0.5, 0.5, 0.55), AbsoluteLayoutFlags.All);
            dateLayout.Children.Add(dateLabel, new Rectangle(0, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            // Estado
            AbsoluteLayout statusLayout = new AbsoluteLayout();
            CustomLabel statusLabel = new CustomLabel
            {
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                Text = ReservationInfo.GetReservationStatusString(r.status),
                TextColor = Color.Gray,
                ResizeGroup = TextGroup.Buttons,
                CheckSize = true
            };
            // By the same rule, the status box starts at (360-180)*0.95=171 and ends at 351, so
            // its end-aligned text sits near the right edge.
            rl.Children.Add(statusLayout, new Rectangle(0.95, 0.5, 0.5, 0.6), AbsoluteLayoutFlags.All);
            statusLayout.Children.Add(statusLabel, new Rectangle(0, 0.5, 1, 1), AbsoluteLayoutFlags.All);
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
        /// Clearing the reservation id to -1 before opening the calendar leaves no previously
        /// tapped reservation selected.
        /// </summary>
        public override void CustomCallback(string callback, string param)
        {
            if (callback == "AskReservation")
            {
                AppManager.GetInstance.SetReservationId(-1);
                PageFactory.GetInstance.TapManagement(this, "Navigate:CustomPush:CalendarPage");
            }
        }

        /// <summary>
        /// The list is redrawn only when every pending request has finished, whatever the query or
        /// value. The method returns false in every case.
        /// </summary>
        public override bool QueryFinished(string query, int value, string result)
        {
            if (!AppManager.GetInstance.AreTherePendingRequests())
            {
                SetLoadingVisible(false);
                RefreshList();
            }

            return false;
        }

        /// <summary>
        /// A row type that holds its reservation id so the tap handler can read it from the sender.
        /// The -1 default means no reservation.
        /// </summary>
        private class ReservationLayout : AbsoluteLayout
        {
            public int reservationId = -1;
        }
    }
}
