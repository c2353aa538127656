/*
 * Table header label that, when given a non-negative order index, asks its parent grid to sort by
 * that index when tapped.
 */
using System;

using Xamarin.Forms;

namespace Ixreza
{
    class TableHeaderLabel : TableLabel
    {
        protected ComplexDataGrid m_parent;
        readonly int m_orderIndex = -1;

        public TableHeaderLabel(string text, int orderIndex, TextAlignment hAligment = TextAlignment.Start)
         : base (text, hAligment)
        {
            // Replaces the base left margin of 10 with 5.
            this.Margin = new Thickness(5, 0, 0, 0);

            m_orderIndex = orderIndex;
            // A negative index leaves the header not tappable.
            if (m_orderIndex >= 0)
            {
                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += TapGestureRecognizer_Tapped;
                this.GestureRecognizers.Add(tapGestureRecognizer);
            }
        }

        public void SetParentGrid(ComplexDataGrid parent)
        {
            m_parent = parent;
        }

        void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Taps before SetParentGrid is called are ignored.
            if (m_parent != null)
            {
                m_parent.SortData(m_orderIndex);
            }
        }
    }
}
