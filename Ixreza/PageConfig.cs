/*
 * Per-page settings read from JSON: name, title text and color, and title bar visibility.
 */
using Xamarin.Forms;

namespace Ixreza
{
    public class PageConfig
    {
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public string TitleColor { get; set; } = "Black";
        public bool ShowTitleBar { get; set; }
    }
}
