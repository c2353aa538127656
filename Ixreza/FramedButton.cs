/*
 * Builds tappable buttons in three shapes. A text button puts a label inside a FramedLayout. An
 * image button puts an image and a label side by side in a Grid, or only the image when the text
 * is empty. A bare image is shown at 35×35 with no frame. Each constructor attaches a
 * TapGestureRecognizer to the whole button, so a tap anywhere on it raises the given handler. The
 * setters and getters act on whichever of the label, image, frame and grid the chosen constructor
 * created; the rest stay null.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace Ixreza
{
    public class FramedButton : AbsoluteLayout
    {
        public EventHandler tapEvent;
        protected CustomLabel m_label;
        protected Image m_image;
        protected FramedLayout m_frame;
        protected Grid m_grid;

        /// <summary>
        /// Slots callers can use to tag a button; nothing in this class reads them.
        /// </summary>
        public int CustomId = -1;
        public string CustomValue = "";
        public FramedButton(string text, Color btnColor, EventHandler tapEvent,
                            Base.TextGroup resizeGroupId = Base.TextGroup.Buttons,
                            Color? borderColor = null)
        {
            m_label = new CustomLabel
            {
                Text = text,
                FontFamily = Base.s_defaultFontFamily,
                TextColor = Color.White,
                BackgroundColor = Color.Transparent,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                IsTabStop = false,
                ResizeGroup = resizeGroupId,
                ParentHeightMargin = 0.5
            };

            // With bLayout true, the label is hosted in an AbsoluteLayout that fills the frame.
            // The initializer runs after the FramedLayout constructor, so radius 20 replaces its
            // default of 5.
            m_frame = new FramedLayout(m_label, btnColor, borderColor,true)
            {
                CornerRadius = 20
            };
            Children.Add(m_frame, new Rectangle(.5, .5, 1, 1), AbsoluteLayoutFlags.All);
            var tapGestureRecognizer = new TapGestureRecognizer();
            // Only the constructor parameter is subscribed here; the tapEvent field stays
            // unassigned.
            tapGestureRecognizer.Tapped += tapEvent;
            GestureRecognizers.Add(tapGestureRecognizer);
        }
        public FramedButton(string image, string text, Color btnColor, EventHandler tapEvent,
                            Base.TextGroup resizeGroupId = Base.TextGroup.Buttons, 
                            bool ImageFirst = true)
        {
            // Null or empty text selects the image-only layout in the else branch, and m_label
            // stays null there.
            if (!string.IsNullOrEmpty(text))
            {
                m_grid = new Grid
                {
                    ColumnSpacing = 5,
                    HorizontalOptions = LayoutOptions.Center
                };

                m_image = new Image
                {
                    Source = image,
                    Aspect = Aspect.AspectFit,
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                // ImageFirst picks the columns: when it is true, the image goes in column 0 and
                // the label in column 1; when it is false, the two are swapped.
                m_grid.Children.Add(m_image, ImageFirst ? 0 : 1, 0);

                AbsoluteLayout imageLayout = new AbsoluteLayout()
                {

                };
                m_label = new CustomLabel
                {
                    Text = text,
                    FontFamily = Base.s_defaultFontFamily,
                    TextColor = Color.White,
                    BackgroundColor = Color.Transparent,
                    FontSize = 15,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    IsTabStop = true,
                    ResizeGroup = resizeGroupId,
                    ParentHeightMargin = 0.9,
                    ParentWidthMargin = 0.95
                };
                imageLayout.Children.Add(m_label, new Rectangle(.5, .5, 1, 1), AbsoluteLayoutFlags.All);
                m_grid.Children.Add(imageLayout, ImageFirst ? 1 : 0, 0);

                // With bLayout false, the grid becomes the frame's Content directly and gets
                // FramedLayout's 5-unit padding.
                m_frame = new FramedLayout(m_grid, btnColor, null, false);
                Children.Add(m_frame, new Rectangle(.5, .5, 1, 1), AbsoluteLayoutFlags.All);
            }
            else
            {
                m_image = new Image
                {
                    Source = image,
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                };
                AbsoluteLayout imageLayout = new AbsoluteLayout()
                {

                };
                imageLayout.Children.Add(m_image, new Rectangle(.5, .5, 1, 1), AbsoluteLayoutFlags.All);
                m_frame = new FramedLayout(imageLayout, btnColor, null, false);
                Children.Add(m_frame, new Rectangle(.5, .5, 1, 1), AbsoluteLayoutFlags.All);
            }
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += tapEvent;
            GestureRecognizers.Add(tapGestureRecognizer);
        }
        /// <summary>
        /// No label, frame or grid is created here, so only GetImage returns a non-null part.
        /// </summary>
        public FramedButton(string image, EventHandler tapEvent)
        {
            m_image = new Image
            {
                Source = image,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
                HeightRequest = 35,
                WidthRequest = 35
            };
            Children.Add(m_image, new Rectangle(.5, .5, 1, 1), AbsoluteLayoutFlags.All);
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += tapEvent;
            GestureRecognizers.Add(tapGestureRecognizer);
        }
        /// <summary>
        /// This needs a constructor that created a label; it is null for image-only and bare-image
        /// buttons.
        /// </summary>
        public void SetLabelMargins(double widthMargin, double heightMargin)
        {
            m_label.ParentWidthMargin = widthMargin;
            m_label.ParentHeightMargin = heightMargin;

        }
        public void SetTextColor(Color color)
        {
            m_label.TextColor = color;
        }
        /// <summary>
        /// The frame is absent for bare-image buttons.
        /// </summary>
        public void SetColor(Color color)
        {
            m_frame.BackgroundColor = color;
        }
        public void SetText(string text)
        {
            m_label.Text = text;
        }

        /// <summary>
        /// Only the label text is lowercased, so the argument must already be lowercase to match.
        /// For example, with the label "Aceptar", "acep" returns true but "Acep" returns false.
        /// </summary>
        public bool LabelContainsText(string text)
        {
            return m_label.Text.ToLower().Contains(text);
        }
        public CustomLabel GetLabel()
        {
            return m_label;
        }

        /// <summary>
        /// The grid is non-null only when the image-plus-text constructor was given non-empty text.
        /// </summary>
        public Grid GetGrid()
        {
            return m_grid;
        }

        public Frame GetFrame()
        {
            return m_frame;
        }

        public Image GetImage()
        {
            return m_image;
        }
    }
}
