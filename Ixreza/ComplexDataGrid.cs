/*
 * A Xamarin.Forms grid that shows a paged, sortable and optionally filterable table in three
 * stacked rows: a header, a vertically scrolling body with an empty-table label drawn over it, and
 * a footer with a range label, previous/next page buttons and optional filter controls. It never
 * loads data itself. Paging, sorting and filter edits change the page index, sort column and
 * direction, or filter text, then call m_parent.OptionsCallback("datagrid_refresh", GridName, -1).
 * The receiver is expected to read GetSkipCount, GetRowsLimit, GetSortIndex, IsSortAscending and
 * GetFilterText, rebuild the body with CleanBody and AddBodyRow, and then report the shown range
 * through SetDataResumeInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Ixreza
{

    public class ComplexDataGrid : Grid
    {
        protected MainPage              m_parent;
        public Grid                     HeaderGrid;
        protected FramedLayout          m_headerLayout;
        protected FramedLayout          m_footerLayout;
        /// <summary>
        /// When true, UpdateRowDefinitions collapses the header row to 1 unit and SetListMode hides
        /// the header views.
        /// </summary>
        protected bool                  ListMode;
        public Grid                     BodyGrid;
        protected CustomScrollView      m_headerScroll;
        protected CustomScrollView      m_bodyScroll;
        protected Grid                  FooterGrid;
        /// <summary>
        /// Every row added through AddBodyRow or AddCustomBodyRow since the last CleanBody, kept so
        /// UpdateTableWidths and RefreshOrientation can reach each row.
        /// </summary>
        private List<TableRowGrid>      m_rows = new List<TableRowGrid>();
        protected TableLabel            m_footerLabel;
        /// <summary>
        /// Set once by SetFilterActive and not cleared in this class, so the filter controls are
        /// built at most once and the footer row stays at its taller height.
        /// </summary>
        protected bool                  m_bFilterActive;
        protected Entry                 m_filterEntry;
        protected Image                 m_filterCleanImage;
        protected Label                 m_emptyTableLabel;
        /// <summary>
        /// The start, end and total values last passed to SetDataResumeInfo; m_iTotalIndexes is the
        /// bound NextGroupButton_Clicked checks against.
        /// </summary>
        protected int                   m_iStartIndex = 0;
        protected int                   m_iEndIndex = 0;
        protected int                   m_iTotalIndexes = 0;
        /// <summary>
        /// Zero-based page index; the rows to skip are RowsLimit times this value.
        /// </summary>
        protected int                   m_iGroupIndex = 0;
        protected FramedButton          m_prevGroupBtn;
        protected FramedButton          m_nextGroupBtn;
        /// <summary>
        /// When set, header and body both take this fixed width; when null, BodyGrid_SizeChanged
        /// matches them to each other's measured width.
        /// </summary>
        protected double?               m_bodyWidth;
        
        public string           GridName = "";
        public string           ClickName = "TableClick";
        public bool             RefreshOrientationEnabled = true;
        /// <summary>
        /// Fraction of the device or page width the grid requests.
        /// </summary>
        public static double    s_bodyWidthScale = 0.975;
        protected static double s_filterHeight = 50;
        /// <summary>
        /// Page size used by GetSkipCount and the next-page bound.
        /// </summary>
        protected int           RowsLimit = 50;
        /// <summary>
        /// -1 means no sort column has been chosen; SortData only requests a refresh for indexes of
        /// 0 or more.
        /// </summary>
        protected int           m_sortIndex = -1;
        protected bool          m_bAscSorting = true;
        protected double        normalHeaderMargin = 30;
        protected double        normalBodyMargin = 15;

        public ComplexDataGrid(MainPage parent, List<KeyValuePair<int, GridUnitType>> widthsList, string filter = null, double? BodyWidth = null, bool bScrollEnabled = false)
        {
        	m_parent = parent;

            BackgroundColor = Color.Transparent;
            // Requests 90% of the device height and 97.5% of its width, given the default
            // s_bodyWidthScale.
            HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.9;
            WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * s_bodyWidthScale;
            ColumnSpacing = 0;
            RowSpacing = 0;
            
            Padding = new Thickness(0, 0);
            Margin = new Thickness(0, 0);
            HorizontalOptions = LayoutOptions.Center;
            VerticalOptions = LayoutOptions.Start;

            // A single star column, so the header, body and footer stack in rows 0, 1 and 2.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)});        
            // Runs before the filter is set up, so the rows start at 50 absolute, star, and 37.5
            // absolute (s_filterHeight * 0.75).
            UpdateRowDefinitions();

            HeaderGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center,
                ColumnSpacing = 0,
                IsVisible = false
            };

            m_headerLayout = new FramedLayout(HeaderGrid, Color.Gray, Color.Gray)
            {
                Margin = new Thickness(0, 0, 0, 0), 
            };

            // In scroll mode the header sits in a horizontal scroll view that stays disabled until
            // SetScrollEnabled(true); its offset is mirrored to the body.
            if (bScrollEnabled)
            {
                m_headerScroll = new CustomScrollView()
                {
                    Content = m_headerLayout,
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 0),
                    BackgroundColor = Color.Transparent,
                    Orientation = ScrollOrientation.Horizontal,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Never,
                    IsEnabled = false
                };

                m_headerScroll.Scrolled += HeaderScroll_Scrolled;

                Children.Add(m_headerScroll, 0, 0);
            }
            else
            {
                Children.Add(m_headerLayout, 0, 0);
            }

            // Key is the size and Value the unit; for example (2, Star) and (1, Star) give columns
            // taking 2/3 and 1/3 of the width.
            for (int i = 0; i < widthsList.Count; i++)
            {
                HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widthsList[i].Key, widthsList[i].Value) });
            }

            m_bodyWidth = BodyWidth;

            BodyGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Start,
                ColumnSpacing = 0,
                RowSpacing = 2
            };

            // Each body resize re-syncs the header and body widths.
            BodyGrid.SizeChanged += BodyGrid_SizeChanged;

            m_bodyScroll = new CustomScrollView()
            {
                Content = BodyGrid,
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0),
                BackgroundColor = Color.Transparent,
                Orientation = ScrollOrientation.Vertical,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            m_bodyScroll.Scrolled += BodyScroll_Scrolled;

            Children.Add(m_bodyScroll, 0, 1);

            m_emptyTableLabel = new Label
            {
                Text = "No hay datos almacenados",
                FontFamily = Base.s_defaultFontFamily,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = 12,
                IsVisible = false
            };

            // Shares row 1 with the body scroll and is drawn over it; SetDataResumeInfo toggles it
            // when the data count is zero.
            Children.Add(m_emptyTableLabel, 0, 1);

            FooterGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center,
                MinimumWidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * s_bodyWidthScale
            };

            FooterGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star)});
            
            // A second footer row is added only when a filter field name is given, to hold the
            // filter controls.
            if (!string.IsNullOrEmpty(filter))
                FooterGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star)});
            
            // Seven equal columns: the range label spans 0–3 and the page buttons sit in 5 and 6;
            // the filter row uses 0–2 for its label, 3 for the icon and 4–6 for the entry.
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)});
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)});
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)});
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)});
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)});
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)});
            FooterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)});

            m_footerLayout = new FramedLayout(FooterGrid, Color.LightGray, Color.LightGray)
            {
                Margin = new Thickness(0, 0, 0, 0),
                HasShadow = false
            };

            Children.Add(m_footerLayout, 0, 2);

            m_footerLabel = new TableLabel("", TextAlignment.Start);
            // The span form takes left, right, top and bottom with exclusive ends: columns 0 to 3,
            // row 0.
            FooterGrid.Children.Add(m_footerLabel, 0, 4, 0, 1);

            m_prevGroupBtn = new FramedButton("ic_flecha_izq_doble.png", "", AppManager.GetInstance.GetAppConfig().buttonColor, PrevGroupButton_Clicked, Base.TextGroup.Arrows, true)
            {
                IsVisible = false,
                Margin = new Thickness(0, 2, 2, 2)
            };
            m_prevGroupBtn.GetImage().Margin = new Thickness(5);
            FooterGrid.Children.Add(m_prevGroupBtn, 5, 0);

            m_nextGroupBtn = new FramedButton("ic_flecha_der_doble.png", "", AppManager.GetInstance.GetAppConfig().buttonColor, NextGroupButton_Clicked, Base.TextGroup.Arrows, true)
            {
                IsVisible = false,
                Margin = new Thickness(0, 2, 2, 2)
            };
            m_nextGroupBtn.GetImage().Margin = new Thickness(5);
            FooterGrid.Children.Add(m_nextGroupBtn, 6, 0);
            
            // Runs last because it adds to FooterGrid and re-runs UpdateRowDefinitions to enlarge
            // the footer; a null or empty filter leaves the footer alone.
            SetFilterActive(filter);
        }

        /// <summary>
        /// Rebuilds all three rows from ListMode and m_bFilterActive. The header row is 50, or 1 in
        /// list mode; the footer row is 37.5, or 62.5 with the filter active.
        /// </summary>
        private void UpdateRowDefinitions()
        {
            RowDefinitions.Clear();
                        
            if (!ListMode)
                RowDefinitions.Add(new RowDefinition { Height = new GridLength(s_filterHeight, GridUnitType.Absolute)});
            else
                RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute)});

            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star)});

            if (!m_bFilterActive)
                RowDefinitions.Add(new RowDefinition { Height = new GridLength(s_filterHeight * 0.75, GridUnitType.Absolute)});
            else
                RowDefinitions.Add(new RowDefinition { Height = new GridLength(s_filterHeight * 1.25, GridUnitType.Absolute)});
        }

        /// <summary>
        /// Only stores the width; it takes effect on the next body size change or
        /// RefreshOrientation, and CleanBody overwrites it.
        /// </summary>
        public void ForceBodyWidth(double? width)
        {
            m_bodyWidth = width;
        }

        /// <summary>
        /// With a fixed width, both grids get it. Otherwise the wider one wins. For example, with
        /// the header at 400 and the body at 350, the body is asked for 400. On the resize that
        /// follows, the widths are equal, so the else branch copies the body width to the header
        /// and reveals it.
        /// </summary>
        private void BodyGrid_SizeChanged(object sender, EventArgs e)
        {
            if (BodyGrid != null)
            {                
                if (m_bodyWidth != null)
                {
                    HeaderGrid.WidthRequest = m_bodyWidth.Value;
                    BodyGrid.WidthRequest = m_bodyWidth.Value;
                    if (BodyGrid.Width > 0)
                    {
                        HeaderGrid.IsVisible = true;
                    }
                }
                else
                {
                    if (HeaderGrid.Width > BodyGrid.Width)
                    {
                        BodyGrid.WidthRequest = HeaderGrid.Width;
                    }
                    else
                    {
                        HeaderGrid.WidthRequest = BodyGrid.Width;
                        
                        if (BodyGrid.Width > 0)
                        {
                            HeaderGrid.IsVisible = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies only the horizontal offset to the header, whose vertical offset stays 0; the
        /// header scroll exists only when bScrollEnabled was passed.
        /// </summary>
        private async void BodyScroll_Scrolled(object sender, ScrolledEventArgs e)
        {
            if (m_headerScroll != null && m_bodyScroll != null)
                await m_headerScroll.ScrollToAsync(m_bodyScroll.ScrollX, 0, false);
        }

        private async void HeaderScroll_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Keeps the body's own vertical position while following the header horizontally.
            if (m_headerScroll != null && m_bodyScroll != null)
                await m_bodyScroll.ScrollToAsync(m_headerScroll.ScrollX, m_bodyScroll.ScrollY, false);
        }

        /// <summary>
        /// Enabled lets the body scroll both ways and the header accept input. Disabled returns
        /// both to the origin before restricting the body to vertical scrolling again.
        /// </summary>
        public void SetScrollEnabled(bool enabled)
        {
            if (m_headerScroll != null)
                m_headerScroll.IsEnabled = enabled;

            if (enabled)
            {
                m_bodyScroll.Orientation = ScrollOrientation.Both;
            }
            else
            {
                if (m_headerScroll != null)                
                    m_headerScroll.ScrollToAsync(0, 0, false);
                
                m_bodyScroll.ScrollToAsync(0, 0, false);

                m_bodyScroll.Orientation = ScrollOrientation.Vertical;
            }
        }

        public int GetRowsLimit()
        {
            return RowsLimit;
        }

        public void SetRowsLimit(int limit)
        {
            RowsLimit = limit;
        }

        /// <summary>
        /// For example, RowsLimit 50 at group index 2 skips 100 rows.
        /// </summary>
        public int GetSkipCount()
        {
            return RowsLimit * m_iGroupIndex; 
        }

        /// <summary>
        /// Does not request a refresh; the caller decides when to reload.
        /// </summary>
        public void ResetGroupIndex()
        {
            m_iGroupIndex = 0;
        }

        /// <summary>
        /// Replaces the column definitions only; views already placed keep their column indexes.
        /// </summary>
        public void SetHeaderWidths(List<KeyValuePair<int, GridUnitType>> widthsList)
        {
            if (HeaderGrid != null)
            {
                HeaderGrid.ColumnDefinitions.Clear();

                foreach (var i in widthsList)
                {
                    HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(i.Key, i.Value) });
                }
            }
        }

        /// <summary>
        /// Lower-cased for comparison; an empty string when there is no filter entry or it is
        /// blank.
        /// </summary>
        public string GetFilterText()
        {
            if (m_filterEntry != null && !string.IsNullOrEmpty(m_filterEntry.Text))
                return m_filterEntry.Text.ToLower();
            
            return "";
        }

        private void PrevGroupButton_Clicked(object sender, EventArgs e)
        {
            // A no-op on the first page.
            if (m_iGroupIndex > 0)
            {
                m_iGroupIndex--;
                m_parent.OptionsCallback("datagrid_refresh", GridName, -1);
            }
        }

        private void NextGroupButton_Clicked(object sender, EventArgs e)
        {
            // Moves on only while the next page's first row is below the total. With 50 per page
            // and a total of 120, index 1 moves to 2 (100 < 120), but index 2 stops (150 is not
            // below 120).
            if ((m_iGroupIndex + 1)  * RowsLimit < m_iTotalIndexes)
            {
                m_iGroupIndex++;
                m_parent.OptionsCallback("datagrid_refresh", GridName, -1);
            }
        }

        public void SetEmptyTableText(string text)
        {
            m_emptyTableLabel.Text = text;
        }

        /// <summary>
        /// Call after the page index has settled, since the previous button's visibility is read
        /// from m_iGroupIndex. The next button hides once end equals total.
        /// </summary>
        public void SetDataResumeInfo(int start, int end, int total, int listTotal, bool bVisible = true)
        {
            m_iStartIndex = start;
            m_iEndIndex = end;
            m_iTotalIndexes = total;
            m_emptyTableLabel.IsVisible = (listTotal == 0);
            m_prevGroupBtn.IsVisible = (m_iGroupIndex > 0);
            m_nextGroupBtn.IsVisible = (end != total);
            m_footerLabel.IsVisible = bVisible;

            // Adds the listTotal count only when the filter entry exists.
            if (m_filterEntry != null)
                m_footerLabel.Text = "Del " + start.ToString() + " al " + end.ToString() + " de " + total.ToString() + " (Total: " + listTotal.ToString() + ")";
            else
                m_footerLabel.Text = "Del " + start.ToString() + " al " + end.ToString() + " de " + total.ToString();
        }

        public void SetFilterActive(string fieldName)
        {
            // The guard stops a second call from adding duplicate filter controls.
            if (!m_bFilterActive && !string.IsNullOrEmpty(fieldName))
            {
                m_bFilterActive = true;
                UpdateRowDefinitions();

                var filterLabelLayout = new AbsoluteLayout();
                var filterLabel = new TableLabel(fieldName, TextAlignment.Start) {CheckSize = true};
                // The proportional rectangle (0.5, 0.5, 1, 1) with AbsoluteLayoutFlags.All makes
                // the label fill its layout, centered.
                filterLabelLayout.Children.Add(filterLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

                FooterGrid.Children.Add(filterLabelLayout, 0, 3, 1, 2);

                var filterLogo = new Image 
                {
                    Source = "ic_buscador_filtro.png", 
                    Aspect = Aspect.AspectFit, 
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Margin = new Thickness(3, 3, 3, 3)
                };

                FooterGrid.Children.Add(filterLogo, 3, 1);

                m_filterEntry = new CustomEntry 
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 12,
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.Gray,
                    Margin = new Thickness(5, 0, 0, 0),
                    UnderLine = false,
                    ResetPadding = true,
                };
                PageFactory.GetInstance.GetElementFactory().AddSizeElement(m_filterEntry, Base.TextGroup.TableLabel);
                // Each edit returns the grid to the first page and requests a refresh.
                m_filterEntry.TextChanged += FilterEntry_TextChanged;

                var framedFilter = new FramedLayout(m_filterEntry, Color.White, Color.Transparent) {Margin = new Thickness(0, 0, 5, 5), HasShadow = false};
                // Right padding of 30 leaves room for the clear image, which is added on top in
                // the same cells 4–6.
                framedFilter.GetLayout().Padding = new Thickness(0, 0, 30, 0);
                FooterGrid.Children.Add(framedFilter, 4, 7, 1, 2);

                m_filterCleanImage = new Image 
                {
                    Source = "ic_limpiar_filtro.png", 
                    Aspect = Aspect.AspectFit, 
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Margin = new Thickness(5, 2, 10, 7)
                };

                var cleanFilterTapper = new TapGestureRecognizer();
                cleanFilterTapper.Tapped += CleanFilterTapper_Tapped;
                m_filterCleanImage.GestureRecognizers.Add(cleanFilterTapper);
                FooterGrid.Children.Add(m_filterCleanImage, 4, 7, 1, 2);
            }
        }

        private void FilterEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Resets to the first page so a narrower result set is never shown from a page past
            // its end.
            m_iGroupIndex = 0;
            m_parent.OptionsCallback("datagrid_refresh", GridName, -1);
        }

        void CleanFilterTapper_Tapped(object sender, EventArgs e)
        {
            // Clearing a non-empty text raises TextChanged, which resets the page and refreshes.
            m_filterEntry.Text = "";
        }

        public void CleanBody(double? BodyWidth = null)
        {
            // Calling with no argument also clears any width set by ForceBodyWidth.
            m_bodyWidth = BodyWidth;

            // Header views are left in place; only the body rows and their tracking list are
            // emptied.
            m_rows.Clear();
            BodyGrid.RowDefinitions.Clear();
            BodyGrid.Children.Clear();
        }

        public void AddHeaderView(View child, int posX)
        {
            HeaderGrid.Children.Add(child, posX, 0);
            // Only TableHeaderLabel children get a reference back to this grid; other views are
            // placed without it.
            var view = child as TableHeaderLabel;
            if (view != null)
            {
                view.SetParentGrid(this);
            }
        }

        public void AddBodyRow(int rowIndex, TableRowGrid grid, double heightFactor = 1)
        {
            // Each call appends a row definition whatever rowIndex is, so after CleanBody the
            // indexes should run 0, 1, 2 in order. A heightFactor of 1.5 gives 75 units.
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(s_filterHeight * heightFactor, GridUnitType.Absolute)});
            
            var framedLayout = new FramedLayout(grid, Color.White, Color.LightGray)
            {
                HorizontalOptions  = LayoutOptions.CenterAndExpand
            };
            
            var rowTapper = new TapGestureRecognizer();

            // The lambda captures grid and reads RowId when tapped, so the callback reports the
            // tapped row's id.
            rowTapper.Tapped += (s, ex) => 
                {
                    RowTapper_Tapped(grid.RowId);
                };

            framedLayout.GestureRecognizers.Add(rowTapper);

            BodyGrid.Children.Add(framedLayout, 0, rowIndex);
            m_rows.Add(grid);
        }

        void RowTapper_Tapped(int id)
		{
            // The id is passed as text, under the name held in ClickName.
            m_parent.CustomCallback(ClickName, id.ToString());
        }

        /// <summary>
        /// Same as AddBodyRow but without the frame or tap handling; the row is still tracked for
        /// width and orientation updates.
        /// </summary>
        public void AddCustomBodyRow(int rowIndex, TableRowGrid grid, double heightFactor = 1)
        {
            BodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(s_filterHeight * heightFactor, GridUnitType.Absolute)});
            BodyGrid.Children.Add(grid, 0, rowIndex);
            m_rows.Add(grid);
        }

        public void SortData(int columnId)
        {
            // A new column starts ascending and the same column toggles direction: SortData(2)
            // twice gives ascending then descending, and SortData(3) then gives ascending again.
            if (m_sortIndex != columnId)
            {
                m_bAscSorting = true;
            }
            else
            {
                m_bAscSorting = !m_bAscSorting;
            }

            m_sortIndex = columnId;

            // Negative ids store the state without refreshing.
            if (m_sortIndex >= 0)
                m_parent.OptionsCallback("datagrid_refresh", GridName, -1);
        }

        public int GetSortIndex()
        {
            return m_sortIndex;
        }

        public bool IsSortAscending()
        {
            return m_bAscSorting;
        }

        /// <summary>
        /// Applies the same widths to the header and every tracked row, and sets whether
        /// RefreshOrientation may resize the body.
        /// </summary>
        public void UpdateTableWidths(List<KeyValuePair<int, GridUnitType>> tableWidths, bool orientationEnabled)
        {
            SetHeaderWidths(tableWidths);
            foreach (var row in m_rows)
            {
                row.SetWidths(tableWidths);
            }
            RefreshOrientationEnabled = orientationEnabled;
        }

        public void RefreshOrientation(double width, double height)
        {
            if (width > height) 
            {
                this.HeightRequest = height * 0.9;
            }
            else 
            {
                this.HeightRequest = height * 0.9;
            }
            // Height is 90% in both orientations; the width is scaled by s_bodyWidthScale.
            this.WidthRequest = width * s_bodyWidthScale;

            if (RefreshOrientationEnabled)
            {
                // Without a fixed width, the body is 10 units narrower than the grid; a width of
                // 800 requests 780 for the grid and 770 for the body.
                BodyGrid.WidthRequest = m_bodyWidth ?? this.WidthRequest - 10;
                m_bodyScroll.WidthRequest = this.WidthRequest;
                foreach (var row in m_rows)
                {
                    row.RefreshOrientation(BodyGrid.WidthRequest, height);
                }

                // Only the FramedLayout wrappers from AddBodyRow are resized here; custom rows get
                // the new width through row.RefreshOrientation.
                foreach (var childView in BodyGrid.Children)
                {
                    var framedLayout = childView as FramedLayout;
                    if (framedLayout != null)
                    { 
                        framedLayout.WidthRequest = m_bodyWidth ?? BodyGrid.WidthRequest;
                    }
                }
            }
        }
        
        /// <summary>
        /// Hides the header in list mode and rebuilds the rows so the header row shrinks to 1 unit.
        /// </summary>
        public void SetListMode(bool bListMode)
        {
            ListMode = bListMode;

            if (m_headerScroll != null)
                m_headerScroll.IsVisible = !ListMode;

            if (m_headerLayout != null)
                m_headerLayout.IsVisible = !ListMode;

            UpdateRowDefinitions();
        }
    }
}
