using System.Collections.Generic;
using Xamarin.Forms;

namespace Ixreza
{
    // Picker whose items carry an id
    public class CustomPicker : Picker
    {
        /// <summary>
        /// Kept parallel to Items, so index i in both refers to one entry. Add and clear only
        /// through these methods.
        /// </summary>
        protected List<int> m_ids = new List<int>();

        public void AddItem(int id, string text)
        {
            m_ids.Add(id);
            Items.Add(text);
        }

        public void ClearItems()
        {
            SelectedIndex = -1;
            m_ids.Clear();
            Items.Clear();
        }

        public void SetSelectedId(int id)
        {
            // An unknown id makes IndexOf return -1, which clears the selection.
            SelectedIndex = m_ids.IndexOf(id);
        }

        public int GetSelectedId()
        {
            return SelectedIndex >= 0 && SelectedIndex < m_ids.Count ? m_ids[SelectedIndex] : -1;
        }

        public void SetSelectedValue(string text)
        {
            SelectedIndex = Items.IndexOf(text);
        }
    }
}
