/*
 * Grid for one table row with caller-set column widths and a width that follows orientation
 * changes.
 */
using System.Collections.Generic;

using Xamarin.Forms;

namespace Ixreza
{
    public class TableRowGrid : Grid
    {
        public int RowId = -1;
        public string CustomValue = "";
        public bool RefreshOrientationEnabled = true;

        public TableRowGrid()
        {
            this.ColumnSpacing = 0;
        }

        public void SetWidths(List<KeyValuePair<int, GridUnitType>> widthsList)
        {
            this.ColumnDefinitions.Clear();
            foreach (KeyValuePair<int, GridUnitType> values in widthsList)
            {
                // Each pair is size then unit, e.g. (2, Star) and (1, Star) split the row into
                // two-thirds and one-third.
                this.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(values.Key, values.Value) });
            }
        }

        public void RefreshOrientation(double width, double height)
        {
            // Keeps 97.5% of the given width, e.g. 400 gives 390.
            if (RefreshOrientationEnabled)
                this.WidthRequest = width * 0.975;
        }
    }
}
