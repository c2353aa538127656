/*
 * Turns a tree of LibraryElement nodes into Xamarin.Forms views. Create walks the tree depth
 * first, builds each node's view with a type-specific method, stores it in the node's
 * m_visualElement and attaches it to its parent container. Every builder first runs
 * ApplyCommonConfiguration for margins, visibility, taps, device-relative sizing, alignment and
 * background, then applies its own text, font, image or frame settings, mostly read from the
 * node's Config string. Custom labels report size changes to OnCustomLabelSizeChanged, which finds
 * the largest font that fits the parent area and shares the smallest such size across the views of
 * the same TextGroup. That group state lives in three dictionaries: OnCustomLabelSizeChanged and
 * AddSizeElement fill them, and Reset clears or invalidates them.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Ixreza
{
    using static Base;

    /// <summary>
    /// The group dictionaries belong to the instance, so views only share a group size when their
    /// labels report to the same factory object.
    /// </summary>
    public class ElementFactory
    {
        /// <summary>
        /// Current shared font size of each text group; -1 marks a group whose size has not been
        /// measured yet or was invalidated by Reset(false).
        /// </summary>
        private Dictionary<TextGroup, double> m_resizeGroupSizes = new Dictionary<TextGroup, double>();
        /// <summary>
        /// The label whose measurement set the group's current size; that label may later raise the
        /// size again, while other labels can only lower it.
        /// </summary>
        private Dictionary<TextGroup, CustomLabel> m_resizeMinLabels = new Dictionary<TextGroup, CustomLabel>();
        /// <summary>
        /// Every view whose FontSize follows the group size; Contains checks before each add keep
        /// duplicates out of these lists.
        /// </summary>
        private Dictionary<TextGroup, List<View>> m_resizeGroupViews = new Dictionary<TextGroup, List<View>>();

        public ElementFactory()
        {
        }

        /// <summary>
        /// With cleanElements true, all groups, members and owning labels are dropped. With false,
        /// membership is kept and every size goes back to -1, so the next label size change sets
        /// the group size afresh.
        /// </summary>
        public void Reset(bool cleanElements)
        {
            if (cleanElements)
            {
                m_resizeGroupSizes = new Dictionary<TextGroup, double>();
                m_resizeMinLabels = new Dictionary<TextGroup, CustomLabel>();
                m_resizeGroupViews = new Dictionary<TextGroup, List<View>>();
            }
            else
            {
                // Iterates over a copy of the keys so the loop does not enumerate the same
                // dictionary whose entries it writes.
                foreach (var key in new List<TextGroup>(m_resizeGroupSizes.Keys))
                {
                    m_resizeGroupSizes[key] = -1;
                }
            }
        }

        /// <summary>
        /// Returns 0 for a group never seen and -1 for a group that is registered but not yet
        /// measured, so callers can tell the two apart.
        /// </summary>
        public double GetResizeGroupSize(TextGroup index)
        {
            if (m_resizeGroupSizes.ContainsKey(index))
            {
                return m_resizeGroupSizes[index];
            }
            return 0;
        }

        /// <summary>
        /// Builds root and, recursively, its children. Nothing is returned; the result is left in
        /// root.m_visualElement. Containers create their own view before the children so that each
        /// child view can be added right after it is built. Node types outside these cases create
        /// no view.
        /// </summary>
        public void Create(LibraryElement root, MainPage page)
        {
            switch (root.MType)
            {
                case ElementType.HorizontalStackLayout:
                    CreateStackLayout(root, page, StackOrientation.Horizontal);
                    // Children are added in list order, which becomes their stacking order in the
                    // layout.
                    foreach (LibraryElement e in root.Children)
                    {
                        Create(e, page);
                        ((StackLayout)root.m_visualElement).Children.Add(e.m_visualElement);
                    }
                    break;
                case ElementType.VerticalStackLayout:

                    CreateStackLayout(root, page, StackOrientation.Vertical);
                    foreach (LibraryElement e in root.Children)
                    {
                        Create(e, page);
                        ((StackLayout)root.m_visualElement).Children.Add(e.m_visualElement);
                    }
                    break;
                case ElementType.AbsoluteLayout:
                    CreateAbsoluteLayout(root, page);
                    foreach (LibraryElement e in root.Children)
                    {
                        // Each child is built before its bounds are set. With
                        // AbsoluteLayoutFlags.All, x, y, width and height are proportions of the
                        // layout, e.g. PositionX 0.5 with SizeX 0.25 gives a child a quarter of
                        // the layout wide, centered horizontally.
                        Create(e, page);
                        ((AbsoluteLayout)root.m_visualElement).Children.Add(e.m_visualElement,
                            new Rectangle(e.PositionX, e.PositionY, e.SizeX, e.SizeY), AbsoluteLayoutFlags.All);
                    }
                    break;
                case ElementType.ScrollView:
                    CreateScrollView(root, page);
                    // A ScrollView holds a single Content, so each child replaces the previous one
                    // and only the last child remains as content.
                    foreach (LibraryElement e in root.Children)
                    {
                        Create(e, page);
                        ((ScrollView)root.m_visualElement).Content = e.m_visualElement;
                    }
                    break;
                case ElementType.CustomLabel:
                    CreateCustomLabel(root, page);
                    break;
                // Builds the same CustomLabel type as the case above, but without the auto-sizing
                // and group wiring.
                case ElementType.Label:
                    CreateLabel(root, page);
                    break;
                case ElementType.Image:
                    CreateImage(root, page);
                    break;
                case ElementType.Button:
                    CreateButton(root, page);
                    break;
                case ElementType.Entry:
                    CreateEntry(root, page);
                    break;
                case ElementType.DatePicker:
                    CreateDatePicker(root, page);
                    break;
                case ElementType.Picker:
                    CreatePicker(root, page);
                    break;
                case ElementType.TimePicker:
                    CreateTimePicker(root, page);
                    break;
                case ElementType.Browser:
                    CreateBrowser(root, page);
                    break;
                case ElementType.Frame:
                    CreateFrame(root, page);
                    // A Frame also takes one Content; only the first child is built, and any
                    // further children are ignored.
                    if (root.Children.Count >= 1)
                    {
                        Create(root.Children[0], page);
                        ((Frame)root.m_visualElement).Content = root.Children[0].m_visualElement;
                    }
                    break;
                default:
                    break;
            }
        }

        private View CreateAbsoluteLayout(LibraryElement node, MainPage page)
        {
            node.m_visualElement = new AbsoluteLayout();
            ApplyCommonConfiguration(node, page);
            return node.m_visualElement;
        }

        private View CreateStackLayout(LibraryElement node, MainPage page, StackOrientation orientation)
        {
            // Spacing is set before the common configuration, which does not touch it.
            node.m_visualElement = new StackLayout { Orientation = orientation };
            ((StackLayout)node.m_visualElement).Spacing = node.Spacing;
            ApplyCommonConfiguration(node, page);
            return node.m_visualElement;
        }

        private View CreateBrowser(LibraryElement node, MainPage page)
        {
            node.m_visualElement = new TransparentWebView();
            ApplyCommonConfiguration(node, page);
            // When Config is non-empty, it is passed unchanged to PageFactory's navigation start
            // and end callbacks, so the page can react to navigation in this view; without Config
            // no handlers are attached.
            if (node.Config.Length > 0)
            {
                (node.m_visualElement as TransparentWebView).Navigating += (sender, e) =>
                {
                    PageFactory.GetInstance.OnWebViewNavigationStart(node.Config);
                };
                (node.m_visualElement as TransparentWebView).Navigated += (sender, e) =>
                {
                    Ixreza.PageFactory.GetInstance.OnWebViewNavigationEnd(node.Config, e);
                };
            }
            // A Source string takes precedence and is used as a URL; only when Source is empty is
            // Text loaded as inline HTML.
            if(node.Source.Length > 0)
            {
                (node.m_visualElement as TransparentWebView).Source = node.Source;
            }
            else if (node.Text.Length > 0)
            {
                HtmlWebViewSource source = new HtmlWebViewSource();
                source.Html = node.Text;
                (node.m_visualElement as TransparentWebView).Source = source;
            }
            return node.m_visualElement;
        }

        private View CreatePicker(LibraryElement node, MainPage page)
        {
            node.m_visualElement = new Picker { TextColor = Color.Black };
            ApplyCommonConfiguration(node, page);
            //Android requires this
            (node.m_visualElement as Picker).Title = node.Text;
            (node.m_visualElement as Picker).Margin = new Thickness(0);//remove automatic padding on iOS
            //Only for dynamic (unknown in advance) list of items.
            if (node.Config.Length > 0)
            {
                // A Config of "A;B;C" adds three items, A, B and C, in that order. The Bold/Italic
                // check below reads the same string, so a Config of exactly Bold both adds an item
                // named Bold and bolds the text.
                foreach (string item in node.Config.Split(';'))
                {
                    (node.m_visualElement as Picker).Items.Add(item);
                }
            }
            // The font is looked up by FontName in the application resources and cast to
            // OnPlatform<string>, which supplies the per-platform family name; the resource has to
            // exist with that type.
            if (node.FontName.Length > 0)
            {
                (node.m_visualElement as Picker).FontFamily = (OnPlatform<string>)Application.Current.Resources[node.FontName];
            }
            if (node.FontSize.HasValue)
            {
                (node.m_visualElement as Picker).FontSize = node.FontSize.Value;
            }
            if (node.Config == "Bold")
            {
                (node.m_visualElement as Picker).FontAttributes = FontAttributes.Bold;
            }
            else if (node.Config == "Italic")
            {
                (node.m_visualElement as Picker).FontAttributes = FontAttributes.Italic;
            }
            (node.m_visualElement as Picker).TextColor = Base.GetColor(node.TextColor);
            (node.m_visualElement as Picker).Margin = new Thickness(0);//remove automatic padding on iOS
            return node.m_visualElement;
        }

        private View CreateDatePicker(LibraryElement node, MainPage page)
        {
            // The initial black text color is replaced by Base.GetColor(node.TextColor) further
            // down; the display pattern comes from s_USER_DateFormat, imported through the static
            // using of Base.
            node.m_visualElement = new DatePicker { Format = s_USER_DateFormat, TextColor = Color.Black };
            ApplyCommonConfiguration(node, page);
            if (node.FontName.Length > 0)
            {
                (node.m_visualElement as DatePicker).FontFamily = (OnPlatform<string>)Application.Current.Resources[node.FontName];
            }
            if (node.FontSize.HasValue)
            {
                (node.m_visualElement as DatePicker).FontSize = node.FontSize.Value;
            }
            // Only a Config of exactly Bold or Italic changes FontAttributes; any other value
            // leaves the default.
            if (node.Config == "Bold")
            {
                (node.m_visualElement as DatePicker).FontAttributes = FontAttributes.Bold;
            }
            else if (node.Config == "Italic")
            {
                (node.m_visualElement as DatePicker).FontAttributes = FontAttributes.Italic;
            }
            (node.m_visualElement as DatePicker).TextColor = Base.GetColor(node.TextColor);
            (node.m_visualElement as DatePicker).Margin = new Thickness(0);//remove automatic padding on iOS
            return node.m_visualElement;
        }

        private View CreateTimePicker(LibraryElement node, MainPage page)
        {
            // Same setup as the date picker, with the display pattern taken from
            // s_USER_TimeFormat.
            node.m_visualElement = new TimePicker { Format = s_USER_TimeFormat, TextColor = Color.Black };
            ApplyCommonConfiguration(node, page);
            if (node.FontName.Length > 0)
            {
                (node.m_visualElement as TimePicker).FontFamily = (OnPlatform<string>)Application.Current.Resources[node.FontName];
            }
            if (node.FontSize.HasValue)
            {
                (node.m_visualElement as TimePicker).FontSize = node.FontSize.Value;
            }
            if (node.Config == "Bold")
            {
                (node.m_visualElement as TimePicker).FontAttributes = FontAttributes.Bold;
            }
            else if (node.Config == "Italic")
            {
                (node.m_visualElement as TimePicker).FontAttributes = FontAttributes.Italic;
            }
            (node.m_visualElement as TimePicker).TextColor = Base.GetColor(node.TextColor);
            (node.m_visualElement as TimePicker).Margin = new Thickness(0);//remove automatic padding on iOS
            return node.m_visualElement;
        }

        private View CreateFrame(LibraryElement node, MainPage page)
        {
            node.m_visualElement = new Frame();
            ApplyCommonConfiguration(node, page);
            // For AspectFit with both fractions set, the frame becomes a square with the smaller
            // of the two device-scaled sides, overriding the sizes ApplyCommonConfiguration just
            // set. Example: a device 800 high and 400 wide, with both fractions 0.5, gives 400 and
            // 200, so the frame is 200 by 200.
            if (node.Aspect == AspectOpt.AspectFit &&
                    node.HeightRequest.HasValue && node.WidthRequest.HasValue)
            {
                double height = 0;
                double width = 0;
                height = PageFactory.GetInstance.GetDeviceHeight(false) * node.HeightRequest.Value;
                width = PageFactory.GetInstance.GetDeviceWidth(false) * node.WidthRequest.Value;
                node.m_visualElement.HeightRequest = Math.Min(height, width);
                node.m_visualElement.WidthRequest = Math.Min(height, width);
            }
            // A non-empty Config also turns on the shadow and zeroes the margin that
            // ApplyCommonConfiguration set earlier.
            if (node.Config.Length > 0)
            {
                (node.m_visualElement as Frame).HasShadow = true;
                (node.m_visualElement as Frame).Margin = new Thickness(0);//mobile fix
                // Config is read as padding;cornerRadius;borderColor. For example, "10;8" gives
                // padding 10 on all sides and corner radius 8. The first two parts go through
                // int.Parse, so non-integer text there throws a FormatException.
                var splitValues = node.Config.Split(';');
                if (splitValues.Length >= 1)
                {
                    //remove the 'margin' automatic given by the 'Device.RuntimePlatform == Device.iOS ? 10 : 0'
                    (node.m_visualElement as Frame).Padding = new Thickness(int.Parse(splitValues[0]), int.Parse(splitValues[0]));
                }
                if (splitValues.Length >= 2)
                {
                    (node.m_visualElement as Frame).CornerRadius = int.Parse(splitValues[1]);
                }
                if (splitValues.Length >= 3)
                {
                    (node.m_visualElement as Frame).BorderColor = Base.GetColor(splitValues[2]);
                }
            }
            return node.m_visualElement;
        }

        private View CreateButton(LibraryElement node, MainPage page)
        {
            node.m_visualElement = new Button();
            // node.Text is used as a localization key; the button shows whatever
            // LocalizationManager returns for it.
            ApplyCommonConfiguration(node, page);
            (node.m_visualElement as Button).Text = Ixreza.LocalizationManager.GetInstance.GetLocalizedString(node.Text);
            if (node.FontSize.HasValue)
            {
                (node.m_visualElement as Button).FontSize = node.FontSize.Value;
            }
            if (node.FontName.Length > 0)
            {
                (node.m_visualElement as Button).FontFamily = (OnPlatform<string>)Application.Current.Resources[node.FontName];
            }
            (node.m_visualElement as Button).TextColor = Base.GetColor(node.TextColor);
            return node.m_visualElement;
        }

        private View CreateImage(LibraryElement node, MainPage page)
        {
            node.m_visualElement = new Image();
            ApplyCommonConfiguration(node, page);
            ApplyImageConfiguration(node);
            return node.m_visualElement;
        }

        /// <summary>
        /// Builds the auto-sizing label. ApplyLabelConfiguration sets the text and font, then
        /// MaxLines, the back reference, the CheckSize flag, the optional group and the SizeChanged
        /// handler are set, so each later layout pass reaches OnCustomLabelSizeChanged.
        /// </summary>
        private View CreateCustomLabel(LibraryElement node, MainPage page)
        {
            node.m_visualElement = new CustomLabel();
            ApplyCommonConfiguration(node, page);
            ApplyLabelConfiguration(node);
            (node.m_visualElement as CustomLabel).MaxLines = node.LabelLines;
            (node.m_visualElement as CustomLabel).ParentNode = node;
            (node.m_visualElement as CustomLabel).CheckSize = node.TextResize;
            // TextResizeGroup is stored as a number on the node and cast to the TextGroup enum
            // here.
            if (node.TextResizeGroup.HasValue)
            {
                (node.m_visualElement as CustomLabel).ResizeGroup = (TextGroup)node.TextResizeGroup.Value;
            }
            (node.m_visualElement as CustomLabel).SizeChanged += OnCustomLabelSizeChanged;
            //configuration parameters
            var splitValues = node.Config.Split(';');
            // Config is read as style;heightFraction;widthFraction. ApplyLabelConfiguration
            // compares the whole Config to Bold, so with "Bold;0.9" the bold style is set only by
            // this branch.
            if (splitValues.Length > 0)
            {
                if (splitValues[0] == "Bold")
                {
                    (node.m_visualElement as CustomLabel).FontAttributes = FontAttributes.Bold;
                }
                else if (splitValues[0] == "Italic")
                {
                    (node.m_visualElement as CustomLabel).FontAttributes = FontAttributes.Italic;
                }
                // The second part is the share of the parent height the text may fill; dots are
                // turned into commas before double.Parse reads it.
                if (splitValues.Length > 1)
                {
                    (node.m_visualElement as CustomLabel).ParentHeightMargin = double.Parse(splitValues[1].Replace(".", ","));
                    // Values above 1 are divided by 10 until they are at most 1, so "85" becomes
                    // 8.5 and then 0.85, while a value of exactly 1 is kept.
                    while ((node.m_visualElement as CustomLabel).ParentHeightMargin > 1)
                    {
                        (node.m_visualElement as CustomLabel).ParentHeightMargin /= 10;
                    }
                    //horizontal offset
                    if (splitValues.Length > 2)
                    {
                        (node.m_visualElement as CustomLabel).ParentWidthMargin = double.Parse(splitValues[2].Replace(".", ","));
                        // The width part is scaled down the same way, e.g. "9" becomes 0.9.
                        while ((node.m_visualElement as CustomLabel).ParentWidthMargin > 1)
                        {
                            (node.m_visualElement as CustomLabel).ParentWidthMargin /= 10;
                        }
                    }
                }
            }
            return node.m_visualElement;
        }

        /// <summary>
        /// Without the SizeChanged handler, CheckSize or a group, this label keeps its configured
        /// font size. It only follows a group if it is passed to AddSizeElement.
        /// </summary>
        private View CreateLabel(LibraryElement node, MainPage page)
        {
            node.m_visualElement = new CustomLabel();
            ApplyCommonConfiguration(node, page);
            ApplyLabelConfiguration(node);
            (node.m_visualElement as CustomLabel).ParentNode = node;
            return node.m_visualElement;
        }

        private View CreateEntry(LibraryElement node, MainPage page)
        {
            // The black text color is replaced by the node's color in ApplyEntryConfiguration.
            node.m_visualElement = new Entry { TextColor = Color.Black };
            ApplyCommonConfiguration(node, page);
            ApplyEntryConfiguration(node);
            return node.m_visualElement;
        }

        private View CreateScrollView(LibraryElement node, MainPage page)
        {
            node.m_visualElement = new ScrollView { Orientation = ScrollOrientation.Vertical };
            ApplyCommonConfiguration(node, page);
            return node.m_visualElement;
        }

        /// <summary>
        /// Sets the properties shared by every view type. It has to run right after m_visualElement
        /// is assigned, and the builders then override what they need, such as the Frame margin and
        /// size. It does nothing when no view was created.
        /// </summary>
        private void ApplyCommonConfiguration(LibraryElement node, MainPage page)
        {
            if (node.m_visualElement != null)
            {
                node.PageParent = page;
                // This Thickness(MarginX, MarginY) form applies MarginX to left and right and
                // MarginY to top and bottom.
                node.m_visualElement.Margin = new Thickness(node.MarginX, node.MarginY);
                node.m_visualElement.IsVisible = node.Visible;
                node.m_visualElement.Opacity = node.Opacity;
                if (node.TapEnabled)
                {
                    // A tap-enabled node without a TapAction gets no recognizer but is not made
                    // input transparent, so it still takes touches without reacting to them.
                    if (node.TapAction.Length > 0)
                    {
                        node.m_tapper = new TapGestureRecognizer();
                        node.m_tapper.Tapped += (sender, e) =>
                        {
                            try
                            {
                                // node.PageParent is read when the tap fires, not when the handler
                                // is created. Any exception from the tap handling is written to
                                // the console and goes no further than this handler.
                                PageFactory.GetInstance.TapManagement(node.PageParent, node.TapAction);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex);
                            }
                        };
                        node.m_visualElement.GestureRecognizers.Add(node.m_tapper);
                    }
                }
                else
                {
                    /* This was added to avoid the undesired opacity of the frames;
                     * if the frame is only for decorative purposes, avoid setting the opacity up above 1.
                     */
                    node.m_visualElement.InputTransparent = true;
                }
                // HeightRequest and WidthRequest are fractions of the device size; for example,
                // 0.1 on a device 800 high requests 80 units.
                if (node.HeightRequest.HasValue)
                {
                    node.m_visualElement.HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * node.HeightRequest.Value;
                }
                if (node.WidthRequest.HasValue)
                {
                    node.m_visualElement.WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * node.WidthRequest.Value;
                }
                if (node.HorizontalAligment.HasValue)
                {
                    // Each AndExpand option maps to the same alignment with expands set to true;
                    // the plain options pass false.
                    switch (node.HorizontalAligment.Value)
                    {
                        case LayoutOpt.Start:
                            node.m_visualElement.HorizontalOptions = new LayoutOptions(LayoutAlignment.Start, false);
                            break;
                        case LayoutOpt.Center:
                            node.m_visualElement.HorizontalOptions = new LayoutOptions(LayoutAlignment.Center, false);
                            break;
                        case LayoutOpt.End:
                            node.m_visualElement.HorizontalOptions = new LayoutOptions(LayoutAlignment.End, false);
                            break;
                        case LayoutOpt.Fill:
                            node.m_visualElement.HorizontalOptions = new LayoutOptions(LayoutAlignment.Fill, false);
                            break;
                        case LayoutOpt.StartAndExpand:
                            node.m_visualElement.HorizontalOptions = new LayoutOptions(LayoutAlignment.Start, true);
                            break;
                        case LayoutOpt.CenterAndExpand:
                            node.m_visualElement.HorizontalOptions = new LayoutOptions(LayoutAlignment.Center, true);
                            break;
                        case LayoutOpt.EndAndExpand:
                            node.m_visualElement.HorizontalOptions = new LayoutOptions(LayoutAlignment.End, true);
                            break;
                        case LayoutOpt.FillAndExpand:
                            node.m_visualElement.HorizontalOptions = new LayoutOptions(LayoutAlignment.Fill, true);
                            break;
                        default:
                            break;
                    }
                }
                if (node.VerticalAligment.HasValue)
                {
                    switch (node.VerticalAligment.Value)
                    {
                        case LayoutOpt.Start:
                            node.m_visualElement.VerticalOptions = new LayoutOptions(LayoutAlignment.Start, false);
                            break;
                        case LayoutOpt.Center:
                            node.m_visualElement.VerticalOptions = new LayoutOptions(LayoutAlignment.Center, false);
                            break;
                        case LayoutOpt.End:
                            node.m_visualElement.VerticalOptions = new LayoutOptions(LayoutAlignment.End, false);
                            break;
                        case LayoutOpt.Fill:
                            node.m_visualElement.VerticalOptions = new LayoutOptions(LayoutAlignment.Fill, false);
                            break;
                        case LayoutOpt.StartAndExpand:
                            node.m_visualElement.VerticalOptions = new LayoutOptions(LayoutAlignment.Start, true);
                            break;
                        case LayoutOpt.CenterAndExpand:
                            node.m_visualElement.VerticalOptions = new LayoutOptions(LayoutAlignment.Center, true);
                            break;
                        case LayoutOpt.EndAndExpand:
                            node.m_visualElement.VerticalOptions = new LayoutOptions(LayoutAlignment.End, true);
                            break;
                        case LayoutOpt.FillAndExpand:
                            node.m_visualElement.VerticalOptions = new LayoutOptions(LayoutAlignment.Fill, true);
                            break;
                        default:
                            break;
                    }
                }
                // The background color is applied last and on every call, from whatever
                // Base.GetColor returns for node.Color.
                node.m_visualElement.BackgroundColor = Base.GetColor(node.Color);
            }
        }


        /// <summary>
        /// Spins the view in six 60-degree steps of 250 ms each, a full turn every 1.5 seconds,
        /// until node.m_taskCancelled becomes true; the flag is only checked after a full turn.
        /// </summary>
        private async Task RotateImageContinously(LibraryElement node)
        {
            while (node != null && !node.m_taskCancelled)
            {
                for (int i = 1; i <= 6; i++)
                {
                    // rotation is declared inside the loop so each queued lambda captures its own
                    // target: 60, 120, up to 360.
                    int rotation = i * 60;
                    // The animation is queued to the UI thread because this loop runs on the
                    // thread-pool task started by Task.Run.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // After a turn ends at 360, the rotation is reset to 0 before animating to
                        // 60; otherwise RotateTo would animate backwards from 360 to 60.
                        if (node.m_visualElement.Rotation >= 360)
                        {
                            node.m_visualElement.Rotation = 0.0;
                        }
                        node.m_visualElement.RotateTo(rotation, 250u, Easing.Linear);
                    });
                    // Waiting as long as each animation keeps the steps from overlapping.
                    await Task.Delay(250);
                }
            }
        }

        private void ApplyImageConfiguration(LibraryElement node)
        {
            Image image = node.m_visualElement as Image;
            if (image != null)
            {
                // Any source containing http: or https: anywhere is loaded as a remote URI;
                // everything else is resolved through Base.GetPath.
                if (node.Source.Contains("http:") || node.Source.Contains("https:"))
                {
                    image.Source = ImageSource.FromUri(new System.Uri(node.Source));
                }
                else
                {
                    image.Source = Base.GetPath(node.Source);
                }
                if (node.Aspect.HasValue)
                {
                    switch (node.Aspect.Value)
                    {
                        case AspectOpt.AspectFit:
                            image.Aspect = Aspect.AspectFit;
                            break;
                        case AspectOpt.AspectFill:
                            image.Aspect = Aspect.AspectFill;
                            break;
                        case AspectOpt.Fill:
                            image.Aspect = Aspect.Fill;
                            break;
                        default:
                            break;
                    }
                }
                // m_taskCancelled is cleared before starting, so a flag left set earlier does not
                // end the new loop at once; the running task is kept in node.m_task.
                if (node.Config.Length > 0 && node.Config == "Rotate")
                {
                    node.m_taskCancelled = false;
                    node.m_task = Task.Run(() => RotateImageContinously(node));
                }
            }
        }

        private void ApplyLabelConfiguration(LibraryElement node)
        {
            if (node.m_visualElement != null)
            {
                // The cast to Label also covers CustomLabel; word wrap is set for every label
                // built here.
                Label label = node.m_visualElement as Label;
                label.LineBreakMode = LineBreakMode.WordWrap;
                if (node.FontName.Length > 0)
                {
                    label.FontFamily = (OnPlatform<string>)Application.Current.Resources[node.FontName];
                }
                if (node.FontSize.HasValue)
                {
                    label.FontSize = node.FontSize.Value;
                }
                // The whole Config is compared, so a Config with extra parts after the style sets
                // no attribute here.
                if (node.Config == "Bold")
                {
                    label.FontAttributes = FontAttributes.Bold;
                }
                else if (node.Config == "Italic")
                {
                    label.FontAttributes = FontAttributes.Italic;
                }
                // Only Underline and Strikethrough are recognized; other values leave the
                // decorations unchanged.
                if (!(string.IsNullOrEmpty(node.TextDecoration)))
                {
                    if (node.TextDecoration == "Underline")
                    {
                        label.TextDecorations = (TextDecorations.Underline);
                    }
                    else if (node.TextDecoration == "Strikethrough")
                    {
                        label.TextDecorations = (TextDecorations.Strikethrough);
                    }
                }

                // node.Text is a localization key, and the localized string becomes the label
                // text.
                label.Text = Ixreza.LocalizationManager.GetInstance.GetLocalizedString(node.Text);
                label.TextColor = Base.GetColor(node.TextColor);
                if (node.TextHorizontalAligment.HasValue)
                {
                    switch (node.TextHorizontalAligment.Value)
                    {
                        case TextOpt.Start:
                            label.HorizontalTextAlignment = TextAlignment.Start;
                            break;
                        case TextOpt.Center:
                            label.HorizontalTextAlignment = TextAlignment.Center;
                            break;
                        case TextOpt.End:
                            label.HorizontalTextAlignment = TextAlignment.End;
                            break;
                        default:
                            break;
                    }
                }
                if (node.TextVerticalAligment.HasValue)
                {
                    switch (node.TextVerticalAligment.Value)
                    {
                        case TextOpt.Start:
                            label.VerticalTextAlignment = TextAlignment.Start;
                            break;
                        case TextOpt.Center:
                            label.VerticalTextAlignment = TextAlignment.Center;
                            break;
                        case TextOpt.End:
                            label.VerticalTextAlignment = TextAlignment.End;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        private void ApplyEntryConfiguration(LibraryElement node)
        {
            if (node.m_visualElement != null)
            {
                Entry entry = node.m_visualElement as Entry;
                if (node.FontName.Length > 0)
                {
                    entry.FontFamily = (OnPlatform<string>)Application.Current.Resources[node.FontName];
                }
                if (node.FontSize.HasValue)
                {
                    entry.FontSize = node.FontSize.Value;
                }
                // As with the other inputs, only a Config of exactly Bold or Italic changes the
                // font attributes.
                if (node.Config == "Bold")
                {
                    entry.FontAttributes = FontAttributes.Bold;
                }
                else if (node.Config == "Italic")
                {
                    entry.FontAttributes = FontAttributes.Italic;
                }
                // The entry starts with the localized form of node.Text as its initial content.
                entry.Text = Ixreza.LocalizationManager.GetInstance.GetLocalizedString(node.Text);
                entry.TextColor = Base.GetColor(node.TextColor);
                if (node.TextHorizontalAligment.HasValue)
                {
                    switch (node.TextHorizontalAligment.Value)
                    {
                        case TextOpt.Start:
                            entry.HorizontalTextAlignment = TextAlignment.Start;
                            break;
                        case TextOpt.Center:
                            entry.HorizontalTextAlignment = TextAlignment.Center;
                            break;
                        case TextOpt.End:
                            entry.HorizontalTextAlignment = TextAlignment.End;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a view to a text group so that its font follows the group size. In an existing
        /// group, a new view gets the current group size at once, which is -1 if no label has
        /// measured yet; a view already present is ignored. A new group registers the view with
        /// size -1 and leaves its font untouched until a label measures.
        /// </summary>
        public void AddSizeElement(View view, TextGroup groupId)
        {
            if (m_resizeGroupViews.ContainsKey(groupId))
            {
                if (!m_resizeGroupViews[groupId].Contains(view))
                {
                    m_resizeGroupViews[groupId].Add(view);
                    // Only Label, Entry, Editor, Picker, DatePicker and TimePicker get their
                    // FontSize set; other views join the list unchanged.
                    if (view as Label != null)
                    {
                        (view as Label).FontSize = m_resizeGroupSizes[groupId];
                    }
                    else if (view as Entry != null)
                    {
                        (view as Entry).FontSize = m_resizeGroupSizes[groupId];
                    }
                    else if (view as Editor != null)
                    {
                        (view as Editor).FontSize = m_resizeGroupSizes[groupId];
                    }
                    else if (view as Picker != null)
                    {
                        (view as Picker).FontSize = m_resizeGroupSizes[groupId];
                    }
                    else if (view as DatePicker != null)
                    {
                        (view as DatePicker).FontSize = m_resizeGroupSizes[groupId];
                    }
                    else if (view as TimePicker != null)
                    {
                        (view as TimePicker).FontSize = m_resizeGroupSizes[groupId];
                    }
                }
            }
            else
            {
                m_resizeGroupViews[groupId] = new List<View>() { view };
                m_resizeGroupSizes[groupId] = -1;
            }
        }

        /// <summary>
        /// Runs on each SizeChanged of a CustomLabel and picks its font size in one of three ways:
        /// a measured fit when CheckSize is set, the stored group size when the label's group is
        /// known, or else its current FontSize. For a group member, the result is then reconciled
        /// with the group so all members share the smallest fitted size.
        /// </summary>
        public void OnCustomLabelSizeChanged(object sender, EventArgs args)
        {
            CustomLabel label = (CustomLabel)sender;
            double size = 0;
            if (label.CheckSize)
            {
                var parentLayout = label.Parent as AbsoluteLayout;
                // Measuring needs an AbsoluteLayout parent with a real size. Before layout, width
                // or height is 0 and the handler changes nothing, waiting for a later size change.
                if (parentLayout == null || parentLayout.Width <= 0 || parentLayout.Height <= 0)
                {
                    return;
                }
                // Binary search between sizes 1 and 100. Each probe is a FontCalc for that size
                // and the allowed width, which is the parent width times ParentWidthMargin. A
                // probe whose TextHeight exceeds the parent height times ParentHeightMargin
                // becomes the new upper bound, and otherwise the lower bound, until the two differ
                // by at most 1. The first probe is 50.5; if it is too tall, the range becomes 1 to
                // 50.5 and the next probe is 25.75.
                var min = new FontCalc(label, 1, parentLayout.Width * label.ParentWidthMargin);
                var max = new FontCalc(label, 100, parentLayout.Width * label.ParentWidthMargin);
                while (max.FontSize - min.FontSize > 1)
                {
                    var next = (min.FontSize + max.FontSize) / 2;
                    var prob = new FontCalc(label, next, parentLayout.Width * label.ParentWidthMargin);
                    if (prob.TextHeight > parentLayout.Height * label.ParentHeightMargin)
                    {
                        max = prob;
                    }
                    else
                    {
                        min = prob;
                    }
                }
                // The kept size is the largest probe that fit, scaled by Base.TextScaleFactor.
                size = min.FontSize * Base.TextScaleFactor;
            }
            else if (label.ResizeGroup.HasValue && m_resizeGroupSizes.ContainsKey(label.ResizeGroup.Value))
            {
                size = m_resizeGroupSizes[label.ResizeGroup.Value];
            }
            else
            {
                size = label.FontSize;
            }
            if (label.ResizeGroup.HasValue)
            {
                TextGroup groupId = (TextGroup)label.ResizeGroup;
                if (m_resizeGroupSizes.ContainsKey(groupId))
                {
                    // The group takes this size when it has none yet (-1), when this size is
                    // smaller, or when this label set the current size. The group therefore keeps
                    // the smallest fit, and only its owning label can raise it. A size of -1 is
                    // replaced by the stored group size before it is stored.
                    if (m_resizeGroupSizes[groupId] == -1 ||
                       m_resizeGroupSizes[groupId] > size ||
                       label == m_resizeMinLabels[groupId])
                    {
                        if (size == -1)
                        {
                            size = m_resizeGroupSizes[groupId];
                        }
                        m_resizeGroupSizes[groupId] = size;
                        m_resizeMinLabels[groupId] = label;
                        // Pushes the new size to every member, with the same type checks as
                        // AddSizeElement.
                        foreach (var item in m_resizeGroupViews[groupId])
                        {
                            if (item as Label != null)
                            {
                                (item as Label).FontSize = size;
                            }
                            else if (item as Entry != null)
                            {
                                (item as Entry).FontSize = size;
                            }
                            else if (item as Editor != null)
                            {
                                (item as Editor).FontSize = size;
                            }
                            else if (item as Picker != null)
                            {
                                (item as Picker).FontSize = size;
                            }
                            else if (item as DatePicker != null)
                            {
                                (item as DatePicker).FontSize = size;
                            }
                            else if (item as TimePicker != null)
                            {
                                (item as TimePicker).FontSize = size;
                            }
                        }
                        if (!(m_resizeGroupViews[groupId].Contains(label)))
                        {
                            m_resizeGroupViews[groupId].Add(label);
                        }
                    }
                    else
                    {
                        // A larger size loses to the group: this label takes the group size
                        // instead, and it joins the group list so later changes reach it.
                        size = m_resizeGroupSizes[groupId];
                        if (!(m_resizeGroupViews[groupId].Contains(label)))
                        {
                            m_resizeGroupViews[groupId].Add(label);
                        }
                    }
                }
                else
                {
                    // A group first seen here is created with this label as its owner. The size is
                    // stored only if it was measured; otherwise it stays -1 so the next measured
                    // label sets it.
                    m_resizeGroupSizes[groupId] = label.CheckSize ? size : -1;
                    m_resizeMinLabels[groupId] = label;
                    m_resizeGroupViews[groupId] = new List<View>() {
                                label
                            };
                }
            }
            // The label ends with the chosen size, which for a group member whose own fit was
            // larger is the group size.
            label.FontSize = size;
        }
    }
}
