/*
 * Shows a modal error overlay: a dimmed black backdrop fills the whole area, and a white rounded
 * card centered on it holds a bold title, a message and an "Aceptar" button. The overlay starts
 * hidden and input-transparent, so taps reach the page underneath. ShowPopup fills both texts and
 * makes the overlay visible and touch-blocking, and HidePopup undoes both. Tapping the button
 * first notifies the owning MainPage through CustomCallback and then hides the overlay.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace Ixreza
{
    public class ErrorPopup : AbsoluteLayout
    {

        protected AbsoluteLayout m_popupLayout;
        protected MainPage m_parent;
        protected CustomLabel m_titleLabel;

        protected CustomLabel m_messageLabel;
        public ErrorPopup( MainPage parent )
        {
            m_parent = parent;
            // Hiding alone is not relied on; input transparency is also set so the idle overlay
            // can never swallow taps meant for the page.
            this.IsVisible = false;
            this.InputTransparent = true;
            AbsoluteLayout popBg = new AbsoluteLayout { BackgroundColor = Color.Black, Opacity = 0.8 };
            // The proportional rectangle (0, 0, 1, 1) with all flags stretches the 80%-opaque
            // backdrop over the entire overlay.
            this.Children.Add(popBg, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            m_popupLayout = new AbsoluteLayout { BackgroundColor = Color.Transparent };
            Frame frame = new Frame { BackgroundColor = Color.White, Padding = new Thickness(0,0), CornerRadius=20, Content = m_popupLayout };
            // The card is centered and takes 90% of the overlay's width and 30% of its height.
            this.Children.Add(frame, new Rectangle(.5, .5, .9, .3), AbsoluteLayoutFlags.All);

            //ERROR DE LA APP
            AbsoluteLayout errorAppLayout = new AbsoluteLayout();

            m_titleLabel = new CustomLabel
            {
                FontFamily = Base.s_defaultFontFamily,
                VerticalTextAlignment = TextAlignment.Start,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "",
                TextColor = Color.Gray,
                FontAttributes = FontAttributes.Bold,
                ResizeGroup = Base.TextGroup.ErrorLabel,
                CheckSize = true,
            };

            // The title strip spans the card's full width and 12.5% of its height, sitting 20% of
            // the way down the card's free vertical space.
            m_popupLayout.Children.Add(errorAppLayout, new Rectangle(.5, .2, 1, .125), AbsoluteLayoutFlags.All);
            errorAppLayout.Children.Add(m_titleLabel, new Rectangle(.5, .5, 1, 1), AbsoluteLayoutFlags.All);

            AbsoluteLayout messageLayout = new AbsoluteLayout();
            m_messageLabel = new CustomLabel
            {
                FontFamily = Base.s_defaultFontFamily,
                VerticalTextAlignment = TextAlignment.Start,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                Text = "",
                TextColor = Color.Gray,
                ResizeGroup = Base.TextGroup.ErrorLabel,
                CheckSize = false
            };
            // The message area is 90% wide and 60% tall.
            m_popupLayout.Children.Add(messageLayout, new Rectangle(.5, .25, .9, .6), AbsoluteLayoutFlags.All);
            messageLayout.Children.Add(m_messageLabel, new Rectangle(.5, .5, 1, 1), AbsoluteLayoutFlags.All);

            FramedButton acceptButton = new FramedButton("Aceptar",
                                                        AppManager.GetInstance.GetAppConfig().buttonColor,
                                                        AcceptButton_Clicked,
                                                                 Base.TextGroup.ErrorLabel);
            acceptButton.GetLabel().FontAttributes = FontAttributes.Bold;
            acceptButton.GetLabel().ParentHeightMargin = 0.55;
            acceptButton.HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.6;
            // The button is placed near the bottom of the card at 70% of the card's width and 20%
            // of its height.
            m_popupLayout.Children.Add(acceptButton, new Rectangle(.5, .9, .7, 0.2), AbsoluteLayoutFlags.All);
        }

        public void HidePopup()
        {
            this.IsVisible = false;
            this.InputTransparent = true;
        }

        /// <summary>
        /// Both texts are replaced on every call, so leftover text from an earlier error never
        /// shows.
        /// </summary>
        public void ShowPopup(bool bError, string title, string message)
        {
            m_titleLabel.Text = title;
            m_messageLabel.Text = message;
            this.IsVisible = true;
            this.InputTransparent = false;
        }

        void AcceptButton_Clicked(object sender, EventArgs e)
        {
            // The parent is told first, under the "HideErrorPopup" key with an empty value, and
            // the overlay hides afterwards.
            m_parent.CustomCallback("HideErrorPopup", "");
            HidePopup();
        }

    }
}
