/*
 * Shows a full-screen picker that downloads a line-per-file list of image names from the
 * configured images server and lays them out as tappable tiles in a four-column grid. Tapping a
 * tile records its full URL in m_selectedImage. Aceptar reports that value to the parent via
 * OptionsCallback("image_selected", ...), and Ninguno reports null instead. Añadir opens the
 * platform photo picker and uploads the chosen file through DataManager. ShowPopup rebuilds the
 * grid on opening and again after a 500 ms timer, and OnSizeAllocated re-places the scroll area
 * and the four buttons for the new size.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using static Ixreza.Base;

namespace Ixreza.Popups
{
    public class SelectImagePopup : BasePopup
    {
        /// <summary>
        /// Rebuilt from scratch by every RefreshImagesGrid call; it is the content of m_scroll.
        /// </summary>
        protected Grid m_imagesGrid;
        protected ScrollView m_scroll;

        protected FramedButton m_backBtn;
        protected FramedButton m_acceptBtn, m_addBtn,m_cancelBtn;
        /// <summary>
        /// Holds the current choice: it starts empty, takes the value passed to ShowPopup, becomes
        /// a tile's full URL when that tile is tapped, and becomes null on Ninguno.
        /// </summary>
        protected string m_selectedImage = "";

        public SelectImagePopup(MainPage parent) : base(parent)
        {
            m_popupLayout = new AbsoluteLayout { BackgroundColor = Color.White };
            Children.Add(m_popupLayout, new Rectangle(.5, .5, 1, 1), AbsoluteLayoutFlags.All);

            // Rounded header frame. With proportional y -0.075 and height 0.2, its top sits at
            // -0.075 × (1 − 0.2) = −6% of the height, so it starts above the layout's top edge and
            // its lower rounded corners end at 14%.
            Frame bg = new Frame { BackgroundColor = new Color(.957, .957,.957), Padding = new Thickness(0), Margin = new Thickness(0), CornerRadius = 20 };
            m_popupLayout.Children.Add(bg, new Rectangle(.5, -0.075, 1, 0.2), AbsoluteLayoutFlags.All);


            AbsoluteLayout topBar = new AbsoluteLayout { BackgroundColor = Color.Transparent};
            m_popupLayout.Children.Add(topBar, new Rectangle(.5, 0, 1, .1), AbsoluteLayoutFlags.All);



            // Back arrow. The proportional x .1 on a .3-wide child puts its left edge at .1 × .7 =
            // 7% of the bar's width.
            topBar.Children.Add(new Image { Aspect = Aspect.AspectFit, Source = GetPath("ic_flecha.png"), HorizontalOptions = LayoutOptions.StartAndExpand }
                    , new Rectangle(.1, 1.1, .3, .3), AbsoluteLayoutFlags.All);
            TapGestureRecognizer backTap = new TapGestureRecognizer();
            // The arrow and the title both raise "Go_Back" on the parent, while the Volver button
            // only hides the popup.
            backTap.Tapped += (s, ex) =>
            {
                m_parent.CustomCallback("Go_Back", "");
            };
            topBar.Children[0].GestureRecognizers.Add(backTap);

            m_titleLayout = new AbsoluteLayout();
            m_titleLabel = new CustomLabel
            {
                FontSize = 12,
                FontFamily = Base.s_defaultFontFamily,
                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Text = "Seleccionar Imágen",
                ResizeGroup = TextGroup.PopupTitle,
                ParentHeightMargin = 1.0,
                ParentWidthMargin = 1.0,
                CheckSize = true
            };
            m_titleLayout.Children.Add(m_titleLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            topBar.Children.Add(m_titleLayout, new Rectangle(.6, 1.1, .8, .3), AbsoluteLayoutFlags.All);
            // The same recognizer instance is reused, so tapping the title behaves like tapping
            // the arrow.
            m_titleLabel.GestureRecognizers.Add(backTap);



            m_imagesGrid = new Grid { Padding = new Thickness(2, 2), Margin = new Thickness(0, 0), BackgroundColor = Color.Transparent};
            m_scroll = new ScrollView { Content = m_imagesGrid, Padding = new Thickness(0, 0, 20, 0), Orientation = ScrollOrientation.Vertical, BackgroundColor = Color.White};
            m_popupLayout.Children.Add(m_scroll, new Rectangle(.5, .5, .9, .7), AbsoluteLayoutFlags.All);           

            // The button height is derived from the device size at construction time.
            // OnSizeAllocated recomputes it with factor 1 instead of .95.
            double length = MainPage.GetButtonHeight(PageFactory.GetInstance.GetDeviceWidth(),PageFactory.GetInstance.GetDeviceHeight(), .95);
            m_addBtn = new FramedButton("Añadir", AppManager.GetInstance.GetAppConfig().buttonColor, AddButton_Clicked, TextGroup.PopupItem);           
            // With proportional flags, a .45-wide child at x .925 starts at .925 × .55 ≈ 50.9% of
            // the width, and one at x .075 starts at ≈ 4.1%. The right and left columns are
            // therefore mirror images. Row 1 holds Ninguno/Añadir and row 0 holds Volver/Aceptar.
            m_popupLayout.Children.Add(m_addBtn, new Rectangle(.925, MainPage.GetButtonY(1,length), .45, length), AbsoluteLayoutFlags.All);

            m_cancelBtn = new FramedButton("Ninguno", AppManager.GetInstance.GetAppConfig().buttonColor, CancelButton_Clicked, TextGroup.PopupItem);
            m_popupLayout.Children.Add(m_cancelBtn, new Rectangle(.075, MainPage.GetButtonY(1, length), .45, length), AbsoluteLayoutFlags.All);

            m_backBtn = new FramedButton("Volver", AppManager.GetInstance.GetAppConfig().buttonColor, BackButton_Clicked, TextGroup.PopupItem);
            m_popupLayout.Children.Add(m_backBtn, new Rectangle(.075, MainPage.GetButtonY(0, length), .45, length), AbsoluteLayoutFlags.All);

            m_acceptBtn = new FramedButton("Aceptar", AppManager.GetInstance.GetAppConfig().buttonColor, AcceptButton_Clicked, TextGroup.PopupItem);
            m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(.925, MainPage.GetButtonY(0, length), .45, length), AbsoluteLayoutFlags.All);


        }
        public void HidePopup()
        {
            IsVisible = false;
            InputTransparent = true;
        }
        /// <summary>
        /// selectedImage becomes the preselected value that Aceptar returns if no tile is tapped.
        /// </summary>
        public void ShowPopup(string selectedImage)
        {            
            m_selectedImage = selectedImage;
            RefreshImagesGrid();

            // The popup is laid out against the full device width and height rather than against a
            // size allocated by a parent.
            OnSizeAllocated(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
            IsVisible = true;
            InputTransparent = false;

            // Device.StartTimer repeats while the callback returns true. Returning false means the
            // grid is rebuilt exactly once more, 500 ms after showing.
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                RefreshImagesGrid();
                return false;
            });
        }
        private void BackButton_Clicked(object sender, EventArgs e)
        {
            HidePopup();
        }
        /// <summary>
        /// A null or empty path from the picker, e.g. a cancelled pick, does nothing. Otherwise the
        /// parent's loading indicator is turned on before the upload starts, with m_parent passed
        /// to SendFile.
        /// </summary>
        private async Task SendFileAsync()
        {
            string filePath = await DependencyService.Get<IPhotoPickerService>().GetImagePathAsync();
            if (!string.IsNullOrEmpty(filePath))
            {
                m_parent.SetLoadingVisible(true);
                DataManager.GetInstance.SendFile("upload_image", filePath, m_parent);
            }
        }
        /// <summary>
        /// async void is required to match the event handler signature. Exceptions from
        /// SendFileAsync surface through the synchronization context rather than to a caller.
        /// </summary>
        private async void AddButton_Clicked(object sender, EventArgs e)
        {
            await SendFileAsync();
        }
        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            // Ninguno always reports null, whatever tile was tapped before.
            m_selectedImage = null;
            m_parent.OptionsCallback("image_selected", m_selectedImage);
            HidePopup();
        }
        private void AcceptButton_Clicked(object sender, EventArgs e)
        {
            m_parent.OptionsCallback("image_selected", m_selectedImage);
            HidePopup();
        }

        /// <summary>
        /// Rebuilds the grid from the images.dict listing. If the download throws, the error popup
        /// is shown, images stays null, and the grid is still cleared and rebuilt. In that case it
        /// ends up with four empty columns and no tiles.
        /// </summary>
        public async void RefreshImagesGrid()
        {
            string images = null;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    images = await wc.DownloadStringTaskAsync(AppManager.GetInstance.GetGlobalConfig().images_server + "images.dict");
                }
            }
            catch
            {
                m_parent.ShowErrorPopup("Error", "Ha ocurrido un error");
            }

            m_imagesGrid.Children.Clear();
            m_imagesGrid.RowDefinitions.Clear();
            m_imagesGrid.ColumnDefinitions.Clear();

            m_imagesGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            m_imagesGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            m_imagesGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            m_imagesGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            try
            {
                // A null download is treated as an empty listing, so the loop below reads no
                // lines.
                StringReader sr = new StringReader(images ?? "");
                string line;
                int i = 0;
                // Each non-empty line is a file name appended to images_server to form the tile
                // URL. Blank lines are skipped without advancing i, so they leave no gap in the
                // grid.
                while ((line = sr.ReadLine()) != null)
                {
                    if (!string.IsNullOrEmpty(line))
                    {
                        string fileUrl = AppManager.GetInstance.GetGlobalConfig().images_server + line;

                        AbsoluteLayout layout = new AbsoluteLayout();
                        Frame border = new Frame { BackgroundColor = Color.White, BorderColor = Color.Gray, Padding = new Thickness(10, 10), CornerRadius = 20, Content = layout };
                        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                        // Each lambda captures its own fileUrl, declared inside the loop body, so
                        // a tap records that tile's URL.
                        tapGestureRecognizer.Tapped += (s, ex) =>
                        {
                            m_selectedImage = fileUrl;
                        };
                        border.GestureRecognizers.Add(tapGestureRecognizer);
                        // CacheValidity of new TimeSpan(0,0,0,1) is one second, so cached copies
                        // of a tile image expire almost immediately.
                        Image im = new Image { Source = new UriImageSource { Uri = new System.Uri(fileUrl), CachingEnabled = true,CacheValidity = new TimeSpan(0,0,0,1) }, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand };
                        layout.Children.Add(im, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

                        // Row-major placement in four columns. For example, i = 5 goes to column
                        // 1, row 1, and i = 8 to column 0, row 2.
                        m_imagesGrid.Children.Add(border, i % 4, i / 4);
                        // A star-height row is added whenever a new row starts (i = 0, 4, 8, ...).
                        // Nine tiles therefore produce three rows.
                        if (i % 4 == 0)
                        {
                            m_imagesGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                        }
                        ++i;
                    }

                }
            }
            catch
            {
                m_parent.ShowErrorPopup("Error", "Ha ocurrido un error");
            }

        }

        /// <summary>
        /// The base handler runs first. The flag then guards the re-placement so that nested size
        /// callbacks triggered by re-adding children return early. It is cleared at the end even
        /// when the popup is hidden.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (m_bRefreshing)
                return;
            
                m_bRefreshing = true;
           
            if (IsVisible)
            {
                if (m_popupLayout != null)
                {
                    // Landscape is detected by width > height. Both branches use the same
                    // rectangles, so only the button height changes with the new size.
                    double length = MainPage.GetButtonHeight(width, height, 1);
                    if (width > height)
                    {
                        // Horizontal 
                        m_popupLayout.Children.Add(m_scroll, new Rectangle(.5, .5, .9, .7), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_cancelBtn, new Rectangle(.075, MainPage.GetButtonY(1, length), .45, length), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_addBtn, new Rectangle(.925, MainPage.GetButtonY(1, length), .45, length), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(.075, MainPage.GetButtonY(0, length), .45, length), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(.925, MainPage.GetButtonY(0, length), .45, length), AbsoluteLayoutFlags.All);
                    }
                    else
                    {
                        // Vertical 
                        m_popupLayout.Children.Add(m_scroll, new Rectangle(.5, .5, .9, .7), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_cancelBtn, new Rectangle(.075, MainPage.GetButtonY(1, length), .45, length), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_addBtn, new Rectangle(.925, MainPage.GetButtonY(1, length), .45, length), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(.075, MainPage.GetButtonY(0, length), .45, length), AbsoluteLayoutFlags.All);
                        m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(.925, MainPage.GetButtonY(0, length), .45, length), AbsoluteLayoutFlags.All);
                    }
                }
            }
            // Reset unconditionally so the next size change can re-place the children.
            m_bRefreshing = false;

        }

        }
}
