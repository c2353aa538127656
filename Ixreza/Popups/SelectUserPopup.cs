/*
 * Shows a full-screen popup that lists users from the app manager in a filterable, paged grid, so
 * the caller can pick one user or toggle several. ShowPopup sets the mode, seeds the selection and
 * forces a size pass. The first visible OnSizeAllocated after that rebuilds the column widths,
 * which also refills the table. Row icon buttons go through SelectButton_Clicked into SelectUser,
 * which toggles the shared m_selectedUsers list. Results reach the parent page through
 * OptionsCallback with the key "user_selected": in single mode the picked id is sent at once, and
 * in multi mode Accept sends -1 and the caller reads GetSelectedUsers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixreza.Models;
using Ixreza.Views;
using Xamarin.Forms;

namespace Ixreza.Popups
{
    //User select popup
    public class SelectUserPopup : BasePopup
    {
        /// <summary>
        /// Holds the filter text, skip count and rows limit that RefreshUsersTable reads to filter
        /// and page the users.
        /// </summary>
        protected ComplexDataGrid m_grid;

        /// <summary>
        /// Keyed by user unique_id; RefreshUsersTable replaces it with an empty dictionary each
        /// time, and SelectUser checks it before acting.
        /// </summary>
        protected Dictionary<int, FramedButton> m_vButtons;
        /// <summary>
        /// Icon buttons keyed by unique_id, filled only in multi-selection mode and rebuilt on
        /// every refresh, so the keys match the rows on the current page.
        /// </summary>
        protected Dictionary<int, FramedButton> m_vIconButtons;

        /// <summary>
        /// Set by ShowPopup; decides whether Accept is visible, whether rows get a select icon, and
        /// whether SelectUser closes the popup at once.
        /// </summary>
        protected bool m_bMultiSelection;
        /// <summary>
        /// ShowPopup and ResetSelectedUsers replace this list rather than clear it, so a list taken
        /// from GetSelectedUsers earlier stops seeing new toggles.
        /// </summary>
        protected List<int> m_selectedUsers = new List<int>();

        /// <summary>
        /// Widths for the three header columns (Nombre, Apellidos, Acciones); RefreshTableWidths
        /// turns them into absolute widths.
        /// </summary>
        private List<int> m_designWidths = new List<int>
        {
            100,
            100,
            50
        };

        /// <summary>
        /// The grid receives this same instance in its constructor, and RefreshTableWidths refills
        /// it in place, so the reference stays shared.
        /// </summary>
        private List<KeyValuePair<int, GridUnitType>> m_vTableWidths = new List<KeyValuePair<int, GridUnitType>>();

        protected FramedButton m_backBtn;
        protected FramedButton m_acceptBtn;

        /// <summary>
        /// Marks that widths and rows were rebuilt for the current showing; ShowPopup clears it so
        /// the next size pass refreshes the table.
        /// </summary>
        protected bool m_bRefreshed = false;

        public SelectUserPopup(MainPage parent) : base(parent)
        {
            // m_grid is still null here, so this call only fills m_vTableWidths for the grid
            // constructor below.
            RefreshTableWidths(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());

            m_popupLayout = new AbsoluteLayout
            {
                BackgroundColor = Color.White
            };

            Children.Add(m_popupLayout, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            Frame topFrame = new Frame
            {
                BackgroundColor = new Color(0.957, 0.957, 0.957),
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                CornerRadius = 20
            };

            // A negative proportional Y places part of this frame above the popup's top edge.
            m_popupLayout.Children.Add(topFrame, new Rectangle(0.5, -0.075, 1, 0.2), AbsoluteLayoutFlags.All);

            AbsoluteLayout topLayout = new AbsoluteLayout
            {
                BackgroundColor = Color.Transparent
            };

            m_popupLayout.Children.Add(topLayout, new Rectangle(0.5, 0, 1, 0.1), AbsoluteLayoutFlags.All);

            Image backImage = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = Base.GetPath("ic_flecha.png"),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            topLayout.Children.Add(backImage, new Rectangle(0.1, 1.1, 0.3, 0.3), AbsoluteLayoutFlags.All);

            TapGestureRecognizer tap = new TapGestureRecognizer();
            // Back does not hide the popup itself; it asks the parent page to handle "Go_Back".
            tap.Tapped += (s, ex) =>
            {
                m_parent.CustomCallback("Go_Back", "");
            };

            backImage.GestureRecognizers.Add(tap);

            m_titleLayout = new AbsoluteLayout();

            m_titleLabel = new CustomLabel
            {
                FontSize = 12,
                FontFamily = Base.s_defaultFontFamily,
                TextColor = AppManager.GetInstance.GetAppConfig().buttonColor,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                Text = "Seleccionar Cliente",
                ResizeGroup = Base.TextGroup.PopupTitle,
                ParentHeightMargin = 1.0,
                ParentWidthMargin = 1.0,
                CheckSize = true
            };

            m_titleLayout.Children.Add(m_titleLabel, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            topLayout.Children.Add(m_titleLayout, new Rectangle(0.6, 1.1, 0.8, 0.3), AbsoluteLayoutFlags.All);

            // The title reuses the back recognizer, so tapping it also goes back.
            m_titleLabel.GestureRecognizers.Add(tap);

            m_grid = new ComplexDataGrid(m_parent, m_vTableWidths, "Filtro")
            {
                GridName = "select_user_grid",
                ClickName = "UserClick"
            };
            m_grid.SetListMode(true);
            m_grid.RefreshOrientation(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
            m_popupLayout.Children.Add(m_grid, new Rectangle(0.5, 0.5, 0.9, 0.725), AbsoluteLayoutFlags.All);

            m_grid.AddHeaderView(new TableHeaderLabel("Nombre", 0), 0);
            m_grid.AddHeaderView(new TableHeaderLabel("Apellidos", 1), 1);
            m_grid.AddHeaderView(new TableHeaderLabel("Acciones", -1, TextAlignment.Center), 2);

            m_grid.SetFilterActive("Filtro");

            // Back runs CancelButton_Clicked, whose callback depends on the selection mode.
            m_backBtn = new FramedButton("Volver", Color.White, CancelButton_Clicked,
                Base.TextGroup.Buttons, Color.Gray);
            m_backBtn.SetTextColor(Color.Gray);
            m_backBtn.GetLabel().FontAttributes = FontAttributes.Bold;
            // These bounds are only the start; OnSizeAllocated places the grid and both buttons
            // again using the computed button height.
            m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.025, 0.985, 0.475, 0.05), AbsoluteLayoutFlags.All);

            m_acceptBtn = new FramedButton("Aceptar", AppManager.GetInstance.GetAppConfig().buttonColor, AcceptButton_Clicked,
                Base.TextGroup.Buttons);
            m_acceptBtn.GetLabel().FontAttributes = FontAttributes.Bold;
            m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(0.975, 0.985, 0.475, 0.05), AbsoluteLayoutFlags.All);
        }

        public void HidePopup()
        {
            IsVisible = false;
            // Making the hidden popup input transparent stops it from taking touches meant for the
            // page underneath.
            InputTransparent = true;
        }

        /// <summary>
        /// In multi mode the given list is copied, so toggles here never change the caller's list;
        /// in single mode it is ignored and the selection starts empty.
        /// </summary>
        public void ShowPopup(bool multiSelection, List<int> selectedList)
        {
            m_bRefreshed = false;
            m_bMultiSelection = multiSelection;
            m_acceptBtn.IsVisible = m_bMultiSelection;

            if (m_bMultiSelection)
                m_selectedUsers = new List<int>(selectedList);
            else
                m_selectedUsers = new List<int>();

            IsVisible = true;
            InputTransparent = false;
            // Because m_bRefreshed is false and the popup is now visible, this direct call runs
            // RefreshTableWidths and so rebuilds the rows for the new mode.
            OnSizeAllocated(PageFactory.GetInstance.GetDeviceWidth(), PageFactory.GetInstance.GetDeviceHeight());
        }

        /// <summary>
        /// In single mode the parent gets -1 to show nothing was chosen; in multi mode the popup
        /// just hides, and m_selectedUsers keeps its toggles.
        /// </summary>
        void CancelButton_Clicked(object sender, EventArgs e)
        {
            if (!m_bMultiSelection)
                m_parent.OptionsCallback("user_selected", "", -1);

            HidePopup();
        }

        /// <summary>
        /// Accept is visible only in multi mode, where the parent then reads the ids from
        /// GetSelectedUsers.
        /// </summary>
        void AcceptButton_Clicked(object sender, EventArgs e)
        {
            m_parent.OptionsCallback("user_selected", "", -1); //Accepted without id
            HidePopup();
        }

        public void ResetSelectedUsers()
        {
            m_selectedUsers = new List<int>();
        }

        public List<int> GetSelectedUsers()
        {
            // Returns the live list, not a copy.
            return m_selectedUsers;
        }

        /// <summary>
        /// Rebuilds the widths as 100, 100 and 50 absolute units; the grid steps run only once
        /// m_grid exists, so not during the constructor.
        /// </summary>
        protected void RefreshTableWidths(double width, double height)
        {
            m_vTableWidths.Clear();

            foreach (int x in m_designWidths)
                m_vTableWidths.Add(new KeyValuePair<int, GridUnitType>(x, GridUnitType.Absolute));

            if (m_grid != null)
            {
                m_grid.SetHeaderWidths(m_vTableWidths);
                m_grid.SetListMode(true);
                m_grid.RefreshOrientation(width, height);
                RefreshUsersTable();
            }
        }

        /// <summary>
        /// Filters by a lowercase substring match on the complete name, then takes one page. For
        /// example, skip 20 and limit 10 with 25 matches shows matches 20 to 24.
        /// </summary>
        public void RefreshUsersTable()
        {
            List<UserInfo> vUsers = AppManager.GetInstance.GetUsersList();
            List<UserInfo> vFilteredUsers = vUsers.Where(m =>
                m.GetCompleteName().ToLower().Contains(m_grid.GetFilterText().ToLower())).ToList();
            int i = 0;

            // Clearing the body and both button maps drops buttons and ids left from the previous
            // page or filter.
            m_grid.CleanBody();
            m_vButtons = new Dictionary<int, FramedButton>();
            m_vIconButtons = new Dictionary<int, FramedButton>();

            foreach (UserInfo client in vFilteredUsers.Skip(m_grid.GetSkipCount()).Take(m_grid.GetRowsLimit()))
            {
                TableRowGrid row = new TableRowGrid
                {
                    Padding = new Thickness(0, 0),
                    Margin = new Thickness(0, 0),
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.Center,
                    RowId = client.unique_id,
                    WidthRequest = PageFactory.GetInstance.GetDeviceWidth() * ComplexDataGrid.s_bodyWidthScale
                };

                // Two star columns split each row 4:6 between the caption and the value.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });

                // r counts the stacked sub-rows; after name and surname it is 2.
                int r = 0;
                row.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new TableLabel("Nombre", TextAlignment.Start) { HorizontalOptions = LayoutOptions.FillAndExpand }, 0, r);
                row.Children.Add(new TableLabel(client.name, TextAlignment.Start) { HorizontalOptions = LayoutOptions.FillAndExpand }, 1, r++);

                row.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new TableLabel("Apellidos", TextAlignment.Start) { HorizontalOptions = LayoutOptions.FillAndExpand }, 0, r);
                row.Children.Add(new TableLabel(client.surname, TextAlignment.Start) { HorizontalOptions = LayoutOptions.FillAndExpand }, 1, r++);

                if (m_bMultiSelection)
                {
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    AbsoluteLayout al = new AbsoluteLayout
                    {
                        Padding = new Thickness(0, 0, 10, 0)
                    };

                    // The icon cell covers column 2 and rows 0 up to r, so it spans both sub-rows.
                    row.Children.Add(al, 2, 3, 0, r);

                    // The icon comes from the current selection, so users picked earlier still
                    // show as selected after paging or filtering.
                    FramedButton addBtn = new FramedButton(m_bMultiSelection && m_selectedUsers.Contains(client.unique_id) ? "ic_lista_seleccionar_ON.png" : "ic_lista_seleccionar_gris.png", "",
                        Color.Transparent, SelectButton_Clicked,
                        Base.TextGroup.Buttons, true)
                    {
                        Margin = new Thickness(0, 0),
                        CustomId = client.unique_id
                    };

                    al.Children.Add(addBtn, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

                    // Dictionary.Add throws if two users on one page share a unique_id.
                    m_vIconButtons.Add(client.unique_id, addBtn);
                }

                // The last argument grows with the number of sub-rows: 0.6 × 2 = 1.2 here.
                m_grid.AddBodyRow(i, row, 0.6 * r);

                i++;
            }

            // The end index is clamped with Math.Min: skip 20, limit 10 and 25 matches gives 20 to
            // 25 of 25.
            m_grid.SetDataResumeInfo(m_grid.GetSkipCount(), Math.Min(m_grid.GetSkipCount() + m_grid.GetRowsLimit(), vFilteredUsers.Count), vFilteredUsers.Count, vUsers.Count(), true);
        }

        /// <summary>
        /// Toggles the id only when it has a button on the current page; in multi mode an id not
        /// shown there leaves the selection as it is.
        /// </summary>
        public void SelectUser(int id)
        {
            if (m_vButtons.ContainsKey(id))
            {
                if (m_selectedUsers.Contains(id))
                    m_selectedUsers.Remove(id);
                else
                    m_selectedUsers.Add(id);

                // Selected entries get cancelColor and "Quitar", others get buttonColor and
                // "Añadir", or "Seleccionar" in single mode.
                m_vButtons[id].SetColor(m_selectedUsers.Contains(id) ? AppManager.GetInstance.GetAppConfig().cancelColor : AppManager.GetInstance.GetAppConfig().buttonColor);
                m_vButtons[id].SetText(m_bMultiSelection ?
                    (m_selectedUsers.Contains(id) ? "Quitar" : "Añadir")
                    : "Seleccionar");
            }

            if (m_vIconButtons.ContainsKey(id))
            {
                if (m_selectedUsers.Contains(id))
                    m_selectedUsers.Remove(id);
                else
                    m_selectedUsers.Add(id);

                // Swaps the icon to match the new state of the id.
                m_vIconButtons[id].GetImage().Source = m_selectedUsers.Contains(id) ? "ic_lista_seleccionar_ON.png" : "ic_lista_seleccionar_gris.png";
            }

            // Single mode starts from an empty list in ShowPopup, so after one pick the list holds
            // just this id, which is then sent and the popup closes.
            if (!m_bMultiSelection)
            {
                m_selectedUsers.Add(id);
                m_parent.OptionsCallback("user_selected", "", id);
                HidePopup();
            }
        }

        protected void SelectButton_Clicked(object sender, EventArgs e)
        {
            // CustomId holds the row's unique_id, set when the icon button was built.
            SelectUser((sender as FramedButton).CustomId);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // m_bRefreshing blocks re-entry while this pass refreshes the table and places the
            // children again.
            if (m_bRefreshing)
                return;

            m_bRefreshing = true;

            if (IsVisible)
            {
                if (width > 0)
                {
                    if (m_popupLayout != null)
                    {
                        // The table is rebuilt only on the first visible pass after ShowPopup;
                        // later size changes only move the controls.
                        if (!m_bRefreshed)
                        {
                            m_bRefreshed = true;
                            RefreshTableWidths(width, height);
                        }

                        if (m_acceptBtn != null)
                        {
                            // The grid height shrinks by the button height: 0.8 - acceptHeight.
                            double acceptHeight = MainPage.GetButtonHeight(width, height, 1.0);

                            if (width > height)
                            {
                                // Back and Accept sit at proportional X 0.075 and 0.925, each 0.45
                                // wide, on the row given by GetButtonY.
                                m_popupLayout.Children.Add(m_grid, new Rectangle(0.5, 0.6, ComplexDataGrid.s_bodyWidthScale, 0.8 - acceptHeight), AbsoluteLayoutFlags.All);
                                m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, MainPage.GetButtonY(0, acceptHeight), 0.45, acceptHeight), AbsoluteLayoutFlags.All);
                                m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(0.925, MainPage.GetButtonY(0, acceptHeight), 0.45, acceptHeight), AbsoluteLayoutFlags.All);
                            }
                            else
                            {
                                m_popupLayout.Children.Add(m_grid, new Rectangle(0.5, 0.6, ComplexDataGrid.s_bodyWidthScale, 0.8 - acceptHeight), AbsoluteLayoutFlags.All);
                                m_popupLayout.Children.Add(m_backBtn, new Rectangle(0.075, MainPage.GetButtonY(0, acceptHeight), 0.45, acceptHeight), AbsoluteLayoutFlags.All);
                                m_popupLayout.Children.Add(m_acceptBtn, new Rectangle(0.925, MainPage.GetButtonY(0, acceptHeight), 0.45, acceptHeight), AbsoluteLayoutFlags.All);
                            }
                        }
                    }
                }
            }

            // Cleared whether or not the popup was visible, so the next size pass can run.
            m_bRefreshing = false;
        }
    }
}
