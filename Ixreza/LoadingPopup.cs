/*
 * Shows a modal loading overlay: a translucent gray backdrop over the whole area and a centered
 * white rounded card with a title and a spinning image. ShowPopup makes it visible, blocks input
 * and, if no spin is running, starts a rotation loop tagged with a new id. HidePopup sets the
 * cancel flag and clears the task. The loop checks the flag and the id before every full turn, so
 * a spin ends after its current turn once hidden or once a later show starts.
 */
using System;
using System.Threading.Tasks;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Ixreza
{
    public class LoadingPopup : AbsoluteLayout
    {
        protected AbsoluteLayout m_popupLayout;
        protected MainPage m_parent;
        protected CustomLabel m_titleLabel;
        protected Image m_loadingImage;
        protected bool m_loadingTaskCancelled;
        protected Task m_loadingTask;
        protected int m_loadingTaskId;

        public LoadingPopup(MainPage parent)
        {
            m_parent = parent;
            // Hidden and input-transparent at first, so touches reach the page below.
            this.IsVisible = false;
            this.InputTransparent = true;

            //Background Layout
            AbsoluteLayout backgroundLayout = new AbsoluteLayout
            {
                BackgroundColor = Color.Gray,
                Opacity = 0.8
            };

            this.Children.Add(backgroundLayout, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            
            m_popupLayout = new AbsoluteLayout
            {
                BackgroundColor = Color.Transparent
            };

            // Added below with proportional bounds (0.5, 0.5, 0.5, 0.2): centered, half the
            // overlay's width and a fifth of its height.
            Frame frame = new Frame
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(0, 0),
                CornerRadius = 20,
                Content = m_popupLayout
            };

            //Popup Layout
            this.Children.Add(frame, new Rectangle(0.5, 0.5, 0.5, 0.2), AbsoluteLayoutFlags.All);

            // Message line label
            AbsoluteLayout titleLabelLayout = new AbsoluteLayout();
            m_titleLabel = new CustomLabel
            {
                FontFamily = Base.s_defaultFontFamily,
                VerticalTextAlignment = TextAlignment.Start,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "CARGANDO",
                TextColor = Color.Gray,
                FontAttributes = FontAttributes.Bold,
                ResizeGroup = Base.TextGroup.ErrorLabel,
                CheckSize = true,
                ParentHeightMargin = 0.95,
                ParentWidthMargin = 0.95
            };
            m_popupLayout.Children.Add(titleLabelLayout, new Rectangle(0.5, 0.25, 1, 0.2), AbsoluteLayoutFlags.All);
            titleLabelLayout.Children.Add(m_titleLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            // Loading Image
            m_loadingImage = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = Base.GetPath("loading.png"),
                Aspect = Aspect.AspectFit,
                IsVisible = true
            };

            m_loadingTaskCancelled = false;
            m_loadingTask = null;
            m_popupLayout.Children.Add(m_loadingImage, new Rectangle(0.5, 0.75, 0.25, 0.25), AbsoluteLayoutFlags.All);
        }

        protected async Task RotateImageContinously(int taskId)
        {
            // Hiding and then showing again resets the cancel flag, but the old loop still holds
            // id 1 while the field is now 2, so it exits.
            while (m_loadingImage != null && !m_loadingTaskCancelled && taskId == m_loadingTaskId)
            {
                for (int i = 1; i < 7; i++)
                {
                    // After a full turn the rotation is 360; resetting it to 0 makes the next step
                    // go forward from 0 to 60 instead of back from 360.
                    if (m_loadingImage.Rotation >= 360)
                    {
                        m_loadingImage.Rotation = 0;
                    }
                    // Six 60-degree steps of 250 ms make one linear turn every 1.5 seconds.
                    await m_loadingImage.RotateTo(i * 60, 250, Xamarin.Forms.Easing.Linear);
                }
            }
        }

        public void HidePopup()
        {
            m_loadingTaskCancelled = true;
            m_loadingTask = null;
            this.IsVisible = false;
            this.InputTransparent = true;
        }

        public void ShowPopup(string sText)
        {
            // While a spin runs, repeated calls only change the text.
            if (m_loadingTask == null)
            {
                m_loadingTaskCancelled = false;
                m_loadingImage.Rotation = 0;
                int taskId = ++m_loadingTaskId;
                m_loadingTask = Task.Run(() =>
                {
                    return RotateImageContinously(taskId);
                });
            }
            // Null or empty text falls back to the default title.
            m_titleLabel.Text = String.IsNullOrEmpty(sText) ? "CARGANDO" : sText;
            this.IsVisible = true;
            this.InputTransparent = false;
        }

        private void AcceptButton_Clicked(object sender, EventArgs e)
        {
            HidePopup();
        }
    }
}
