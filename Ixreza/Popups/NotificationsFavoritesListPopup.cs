using Ixreza.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using static Ixreza.Base;

namespace Ixreza.Popups
{
    /// <summary>
    /// Lists the favourite notification templates in a filtered, paged grid with one row per
    /// favourite, with buttons to reuse a favourite in the owning send popup or to ask for its
    /// deletion.
    /// </summary>
    public class NotificationsFavoritesListPopup : BasePopup
    {

        //Variables

        protected SendNotificationPopup m_parentPopup;

        /* Table variables */
        protected ComplexDataGrid m_grid;

        /* Body */
        protected ScrollView m_scroll;

        /* Back Button */
        protected FramedButton m_backBtn;

        /// <summary>
        /// One design width per grid column (name, message, actions); each value becomes an
        /// absolute header width in RefreshTableWidths.
        /// </summary>
        private readonly List<int> m_designWidths = new List<int>
        {
            100, 100, 100
        };
        /// <summary>
        /// Rebuilt from m_designWidths on each RefreshTableWidths call; the same list instance is
        /// handed to the grid, both at construction and through SetHeaderWidths.
        /// </summary>
        private readonly List<KeyValuePair<int, GridUnitType>> m_vTableWidths = new List<KeyValuePair<int, GridUnitType>>();


        //End Variables

        public NotificationsFavoritesListPopup(MainPage parent, SendNotificationPopup sendPopup) : base(parent)
        {
            // The send popup is kept so that the reuse button can push the chosen favourite back
            // into it.
            m_parentPopup = sendPopup;
            // Aplicamos el escalado de textos
            RefreshTableWidths(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());

            // Popup surface that fills this view; every other element is placed on it with
            // proportional coordinates.
            m_popupLayout = new AbsoluteLayout()
            {
                BackgroundColor = Color.White
            };
            Children.Add(m_popupLayout, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            // Frame superior (Aquí queremos poner el título del Popup
            Frame vHeaderFrame = new Frame()
            {
                BackgroundColor = new Color(0.957, 0.957, 0.957),
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                CornerRadius = 20,
            };
            // With proportional layout the y position is scaled by the free space, so y = -0.075
            // with height 0.2 gives (1 - 0.2) * -0.075 = -0.06 of the height: the frame spans from
            // -0.06 to 0.14, and its top rounded corners sit above the visible edge.
            m_popupLayout.Children.Add(vHeaderFrame, new Rectangle(0.5, -0.075, 1, 0.2), AbsoluteLayoutFlags.All);

            // Poniendo título al popup
            AbsoluteLayout vTitlePanel = new AbsoluteLayout()
            {
                BackgroundColor = Color.Transparent
            };
            m_popupLayout.Children.Add(vTitlePanel, new Rectangle(0.5, 0, 1, 0.1), AbsoluteLayoutFlags.All);

            Image vArrowImg = new Image()
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("ic_flecha.png"),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // Proportional y of 1.1 with height 0.3 gives (1 - 0.3) * 1.1 = 0.77, so the arrow
            // occupies 0.77 to 1.07 of the title panel, just past its bottom.
            vTitlePanel.Children.Add(vArrowImg, new Rectangle(0.1, 1.1, 0.3, 0.3), AbsoluteLayoutFlags.All);

            TapGestureRecognizer vTapGestureCancel = new TapGestureRecognizer();
            // The arrow goes back through the parent page callback, while the Volver button only
            // hides this popup.
            vTapGestureCancel.Tapped += (object s, EventArgs ex) =>
            {
                m_parent.CustomCallback("Go_Back", "");
            };
            vArrowImg.GestureRecognizers.Add(vTapGestureCancel);

            m_titleLayout = new AbsoluteLayout();

            m_titleLabel = new CustomLabel()
            {
                FontSize = 12,
                FontFamily = s_defaultFontFamily,
                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Text = "Notificaciones Favoritas",
                ResizeGroup = TextGroup.PopupTitle,
                ParentHeightMargin = 1,
                ParentWidthMargin = 1,
                CheckSize = true
            };
            m_titleLayout.Children.Add(m_titleLabel, new Rectangle(0.5, 0.5, 1.0, 1.0), AbsoluteLayoutFlags.All);

            vTitlePanel.Children.Add(m_titleLayout, new Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);
            // The title label shares the arrow's recognizer, so tapping the title also goes back.
            m_titleLabel.GestureRecognizers.Add(vTapGestureCancel);

            /* Preparando la tabla */
            m_grid = new ComplexDataGrid(m_parent, m_vTableWidths, "Filtro")
            {
                GridName = "notif_fav_grid",
                ClickName = "FavNotifClick"
            };
            // List mode and the active filter are set before the first RefreshOrientation so the
            // grid lays itself out with them.
            m_grid.SetListMode(true);
            m_grid.SetFilterActive("Filtro");
            m_grid.RefreshOrientation(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
            // Initial placement only; OnSizeAllocated later re-adds the grid with a height that
            // depends on the button height.
            m_popupLayout.Children.Add(m_grid, new Rectangle(0.5, 0.5, 0.9, 0.7), AbsoluteLayoutFlags.All);

            // Añadiendo las cabeceras a la tabla
            m_grid.AddHeaderView
            (
                new TableHeaderLabel("Nombre", 0, TextAlignment.Start),
                0
            );

            m_grid.AddHeaderView
            (
                new TableHeaderLabel("Mensaje", 1, TextAlignment.Start),
                1
            );
            // The actions header passes -1 as its index, unlike the two data columns, which pass
            // their column numbers.
            m_grid.AddHeaderView
            (
                new TableHeaderLabel("Acciones", -1, TextAlignment.Center),
                2
            );

            // Botón volver
            m_backBtn = new FramedButton("Volver", Color.White, CancelButton_Clicked, TextGroup.Buttons, Color.Gray);
            m_backBtn.SetTextColor(Color.Gray);
            m_backBtn.GetLabel().FontAttributes = FontAttributes.Bold; ;
            // Provisional position; OnSizeAllocated moves and resizes the button once a real size
            // is known.
            m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.5, 0.97, 0.95, 0.05), AbsoluteLayoutFlags.All);
        }

        public void HidePopup()
        {
            IsVisible = false;
            // Making the hidden popup input-transparent keeps it from catching touches meant for
            // views underneath.
            InputTransparent = true;
        }
        public void ShowPopup()
        {
            IsVisible = true;
            InputTransparent = false;
            // The table is rebuilt on each show so it reflects the current favourites list and
            // filter text.
            RefreshFavoritesTable();
            // Forces a layout pass with the device size so the grid and button are positioned even
            // if the platform has not reallocated the size.
            OnSizeAllocated(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
        }

        // Cuando se pulsa el botón de Cancelar
        void CancelButton_Clicked(object sender, EventArgs e)
        {
            // Same effect as HidePopup, without going through the parent page.
            IsVisible = false;
            InputTransparent = true;
        }
        /// <summary>
        /// Called from the constructor before m_grid exists, so only the width list is built there;
        /// later calls also push the widths to the grid, reapply list mode and orientation, and
        /// rebuild the rows.
        /// </summary>
        protected void RefreshTableWidths(double width, double height)
        {
            m_vTableWidths.Clear();
            foreach (int designWidth in m_designWidths)
            {
                m_vTableWidths.Add(new KeyValuePair<int, GridUnitType>(designWidth, GridUnitType.Absolute));
            }
            if (m_grid != null)
            {
                m_grid.SetHeaderWidths(m_vTableWidths);
                m_grid.SetListMode(true);
                m_grid.RefreshOrientation(width, height);
                RefreshFavoritesTable();
            }
        }
        public void RefreshFavoritesTable()
        {
            int i = 0;
            // Rows from the previous page or filter are removed before the new page is added.
            m_grid.CleanBody();
            // Matches the filter text case-insensitively against both title and message; a
            // favourite is kept if either contains it.
            List<NotificationTemplateInfo> vList = AppManager.GetInstance
                                                             .GetFavoriteNotificationsList()
                                                             .Where(
                                                                    e =>
                                                                       (e.title.ToLower().Contains(m_grid.GetFilterText().ToLower())) ||
                                                                       (e.message.ToLower().Contains(m_grid.GetFilterText().ToLower()))
                                                                   )
                                                             .ToList();

            // Paging: with 25 matches, a skip count of 10 and a limit of 10, rows 11 to 20 are
            // drawn; with skip 20, only rows 21 to 25.
            foreach (NotificationTemplateInfo vFavorite in vList.Skip(m_grid.GetSkipCount()).Take(m_grid.GetRowsLimit()))
            {
                TableRowGrid vTableRow = new TableRowGrid()
                {
                    Padding = new Thickness(0, 0),
                    Margin = new Thickness(0, 0),
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.Center,
                    RowId = vFavorite.unique_id,
                    WidthRequest = (PageFactory.GetInstance.GetDeviceWidth()) * ComplexDataGrid.s_bodyWidthScale
                };
                // Column stars 3:6:3 give the label, value and actions columns 25%, 50% and 25% of
                // the row width.
                vTableRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                vTableRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
                vTableRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });

                // j counts the label/value rows inside one table row; it ends at 2 and then sets
                // both the button span and the row height.
                int j = 0;
                vTableRow.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                vTableRow.Children.Add(
                    new TableLabel(
                        "Nombre",
                        TextAlignment.Start
                    ),
                    0,
                    j
                );
                vTableRow.Children.Add(
                    new TableLabel(
                        vFavorite.title.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\r", " ").Replace("\n", " "),
                        TextAlignment.Start
                    )
                    {
                        MaxLines = 1,
                        LineBreakMode = LineBreakMode.TailTruncation
                    },
                    1,
                    j++
                );

                vTableRow.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                vTableRow.Children.Add(
                    new TableLabel(
                        "Mensaje",
                        TextAlignment.Start
                    ),
                    0,
                    j
                );
                vTableRow.Children.Add(
                    new TableLabel(
                        vFavorite.message.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\r", " ").Replace("\n", " "),
                        TextAlignment.Start
                    )
                    {
                        MaxLines = 1,
                        LineBreakMode = LineBreakMode.TailTruncation
                    },
                    1,
                    j++
                );

                AbsoluteLayout vBtnsPanel = new AbsoluteLayout();
                // Spans column 2 and rows 0 to j (2), so the action buttons sit beside both the
                // name and the message lines.
                vTableRow.Children.Add(vBtnsPanel, 2, 3, 0, j);

                // Each button carries the favourite's unique_id in CustomId; the click handlers
                // read it back from the sender.
                FramedButton vNotifUse = new FramedButton("ic_lista_reenviar_gris.png", "", Color.Transparent, Favorite_UseButton_Clicked, TextGroup.Buttons, true)
                {
                    Margin = new Thickness(0, 0),
                    CustomId = vFavorite.unique_id
                };
                vBtnsPanel.Children.Add(vNotifUse, new Rectangle(0, 0.5, 0.5, 0.9), AbsoluteLayoutFlags.All);

                FramedButton vNotifDelete = new FramedButton("ic_eliminar_campos_form.png", "", Color.Transparent, Favorite_DeleteButton_Clicked, TextGroup.Buttons, true)
                {
                    Margin = new Thickness(0, 0),
                    CustomId = vFavorite.unique_id
                };
                vBtnsPanel.Children.Add(vNotifDelete, new Rectangle(1, 0.5, 0.5, 0.9), AbsoluteLayoutFlags.All);

                // i is the position within the current page, starting at 0; the height weight is
                // 0.6 per inner line, 1.2 for two lines.
                m_grid.AddBodyRow(i, vTableRow, 0.6 * j);

                i++;
            }
            // Summary of the visible range: skip 10, limit 10 and 25 matches give 10, min(20, 25)
            // = 20, 25; skip 20 gives 20, min(30, 25) = 25, 25.
            m_grid.SetDataResumeInfo(m_grid.GetSkipCount(), Math.Min(m_grid.GetSkipCount() + m_grid.GetRowsLimit(), vList.Count), vList.Count, vList.Count(), true);


        }

        private void Favorite_DeleteButton_Clicked(object sender, EventArgs e)
        {
            // Deletion is not done here: the parent shows a confirmation tagged
            // "confirm_delete_favorite" and carries the favourite id with it.
            m_parent.ShowConfirmPopup("Borrar favorito", "¿Estás seguro de borrar esta notificación?", "confirm_delete_favorite", (sender as FramedButton).CustomId, "No, Volver", "Si, Borrar", AppManager.GetInstance.GetAppConfig().cancelColor);
        }

        private void Favorite_UseButton_Clicked(object sender, EventArgs e)
        {
            // The id is handed to the send popup before hiding, so the favourite is applied to the
            // form the user returns to.
            m_parentPopup.ApplyFavoriteInfo((sender as FramedButton).CustomId);
            HidePopup();
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // The flag stops a nested call, such as one set off by re-adding children below, from
            // running this block again while a pass is under way.
            if (!m_bRefreshing)
            {
                m_bRefreshing = true;
                // Skips placement until there is a real width and the layout and button have been
                // built.
                if (width > 0 && m_popupLayout != null && m_backBtn != null)
                {
                    // The button height feeds both the button rectangle and the grid height, 0.8
                    // minus that height, so the two do not overlap.
                    double realButtonHeight = MainPage.GetButtonHeight(width, height, 1);
                    if (width > height)
                    {
                        // Grid placement is the same in both orientations; only the back button
                        // width differs.
                        m_popupLayout.Children.Add(m_grid, new Rectangle(0.5, 0.6, ComplexDataGrid.s_bodyWidthScale, 0.8 - realButtonHeight), AbsoluteLayoutFlags.All);
                        // In landscape the back button takes half the width.
                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.5,   (MainPage.GetButtonY( 0, realButtonHeight)), 0.5, realButtonHeight), AbsoluteLayoutFlags.All);
                    }
                    else
                    {
                        m_popupLayout.Children.Add(m_grid, new Rectangle(0.5, 0.6, ComplexDataGrid.s_bodyWidthScale, 0.8 - realButtonHeight), AbsoluteLayoutFlags.All);
                        // In portrait the back button matches the grid's width scale.
                        m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.5, (MainPage.GetButtonY(      0, realButtonHeight)), ComplexDataGrid.s_bodyWidthScale, realButtonHeight), AbsoluteLayoutFlags.All);
                    }
                }
                m_bRefreshing = false;
            }
        }
    }
}
