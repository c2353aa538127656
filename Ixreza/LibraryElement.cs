/*
 * Holds one node of a tree of UI element descriptions. Each node has layout, text, colour and tap
 * settings, links to its parent node and page, and the Xamarin.Forms view and tap recognizer built
 * for it. Dispose walks the tree depth-first and marks the node's background task as cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Ixreza
{

    public class LibraryElement
    {

        /// <summary>
        /// Does not stop or await m_task. It only sets m_taskCancelled, which the task's own code
        /// has to check. It then recurses into every child.
        /// </summary>
        public void Dispose()
        {
            if(m_task != null)
            {
                m_taskCancelled = true;
            }
            foreach(LibraryElement element in Children)
            {
                element.Dispose();
            }
        }

        public ElementType MType { get; set; }
        public String Name { get; set; } = "";
        public String Source { get; set; } = "";
        /// <summary>
        /// Colours are kept as names, not Color values. This one defaults to "Transparent".
        /// </summary>
        public String Color = "Transparent";
        public double? FontSize;
        public bool TextResize { get; set; }
        public Nullable<int> TextResizeGroup { get; set; }
        public bool Visible { get; set; } = true;
        public Nullable<LayoutOpt> HorizontalAligment;
        public Nullable<LayoutOpt> VerticalAligment;
        public Nullable<TextOpt> TextHorizontalAligment;
        public Nullable<TextOpt> TextVerticalAligment;
        public Nullable<AspectOpt> Aspect;
        public double PositionX;
        public double PositionY;
        public double MarginX;
        public double MarginY;
        public double Spacing;
        public string TapAction { get; set; } = "";
        public bool TapEnabled { get; set; }
        public String Text { get; set; } = "";
        public String FontName { get; set; } = "";
        public String TextColor = "Black";
        public String TextDecoration = "";
        public String Config = "";
        public int LabelLines = 1;
        /// <summary>
        /// Child nodes. Dispose recurses through this list, so each child is disposed along with
        /// its parent.
        /// </summary>
        public List<LibraryElement> Children = new List<LibraryElement>();
        public double SizeX;
        public double SizeY;
        public Nullable<double> HeightRequest;
        public Nullable<double> WidthRequest;
        public Nullable<double> ParentHeightMargin;
        public Nullable<double> ParentWidthMargin;
        public LibraryElement Parent { get; set; }
        public MainPage PageParent;
        public TapGestureRecognizer m_tapper;
        public View m_visualElement;
        public double Opacity = 1;
        public Task m_task;
        /// <summary>
        /// Set only by Dispose and never reset here.
        /// </summary>
        public bool m_taskCancelled;
    }
}
