using Xamarin.Forms;

namespace Ixreza
{
    // Label whose font size follows its resize group (ElementFactory.OnCustomLabelSizeChanged)
    public class CustomLabel : Label
    {
        public Base.TextGroup? ResizeGroup { get; set; }
        public bool CheckSize { get; set; }
        public double ParentHeightMargin { get; set; } = 1;
        public double ParentWidthMargin { get; set; } = 1;
        public LibraryElement ParentNode { get; set; }

        /// <summary>
        /// The handler is attached to every label and ParentNode is checked on each resize, so
        /// setting ParentNode after construction still takes effect.
        /// </summary>
        public CustomLabel()
        {
            // Labels built from JSON (ParentNode set) are wired by ElementFactory itself
            SizeChanged += (sender, e) =>
            {
                if (ParentNode == null)
                {
                    PageFactory.GetInstance.GetElementFactory().OnCustomLabelSizeChanged(sender, e);
                }
            };
        }
    }
}
