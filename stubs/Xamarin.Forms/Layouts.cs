// Stands in for Xamarin.Forms layouts (Layout, AbsoluteLayout, Grid, StackLayout, ScrollView, ContentView, Frame).
// Plain containers written from the repo's calls; they draw nothing and give children rough bounds only.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public abstract class Layout : View
    {
        private Thickness m_padding;

        public Thickness Padding { get { return m_padding; } set { if (Set(ref m_padding, value)) InvalidateSelf(); } }

        public IReadOnlyList<Element> Children { get { return LogicalChildren.ToList(); } }

        // The area inside the padding.
        internal Rectangle Inner
        {
            get { return new Rectangle(Padding.Left, Padding.Top, Math.Max(0, Width - Padding.HorizontalThickness), Math.Max(0, Height - Padding.VerticalThickness)); }
        }

        internal static void SetContent<T>(Element owner, ref T field, T value) where T : View
        {
            if (field == value)
            {
                return;
            }
            if (field != null && field.Parent == owner)
            {
                field.Parent = null;
            }
            field = value;
            if (value != null)
            {
                value.Parent = owner;
            }
            ((VisualElement)owner).InvalidateSelf();
        }
    }

    // Children list that sets Parent and lays the layout out again when it changes.
    public class ElementCollection<T> : Collection<T> where T : View
    {
        internal readonly Layout m_owner;

        internal ElementCollection(Layout owner)
        {
            m_owner = owner;
        }

        // A view has one place: added again, here or in another layout, it moves.
        protected override void InsertItem(int index, T item)
        {
            int old = IndexOf(item);
            if (old >= 0)
            {
                base.RemoveItem(old);
                index -= old < index ? 1 : 0;
            }
            else if (item.Parent is Layout<View> other)
            {
                other.Children.Remove(item);
            }
            base.InsertItem(index, item);
            item.Parent = m_owner;
            m_owner.InvalidateSelf();
        }

        protected override void SetItem(int index, T item)
        {
            Unparent(this[index]);
            base.SetItem(index, item);
            item.Parent = m_owner;
            m_owner.InvalidateSelf();
        }

        protected override void RemoveItem(int index)
        {
            T item = this[index];
            base.RemoveItem(index);
            Unparent(item);
            m_owner.InvalidateSelf();
        }

        protected override void ClearItems()
        {
            List<T> old = new List<T>(this);
            base.ClearItems();
            foreach (T item in old)
            {
                Unparent(item);
            }
        }

        private void Unparent(T item)
        {
            if (item != null && item.Parent == m_owner)
            {
                item.Parent = null;
            }
        }
    }

    public abstract class Layout<T> : Layout where T : View
    {
        private readonly ElementCollection<T> m_children;

        protected Layout()
        {
            m_children = CreateChildren();
        }

        internal virtual ElementCollection<T> CreateChildren()
        {
            return new ElementCollection<T>(this);
        }

        public new IList<T> Children { get { return m_children; } }

        public override IEnumerable<Element> LogicalChildren { get { return m_children.ToList(); } }
    }

    [Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8,
        PositionProportional = 3, SizeProportional = 12, All = 15
    }

    public interface IAbsoluteList<T> : IList<T> where T : View
    {
        void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None);
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly double AutoSize = -1;

        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout),
            new Rectangle(0, 0, AutoSize, AutoSize), propertyChanged: (b, o, n) => ((VisualElement)b).InvalidateParent());
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout),
            AbsoluteLayoutFlags.None, propertyChanged: (b, o, n) => ((VisualElement)b).InvalidateParent());

        private class AbsoluteList : ElementCollection<View>, IAbsoluteList<View>
        {
            public AbsoluteList(Layout owner) : base(owner) { }

            public void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None)
            {
                SetLayoutBounds(view, bounds);
                SetLayoutFlags(view, flags);
                Add(view);
            }
        }

        internal override ElementCollection<View> CreateChildren()
        {
            return new AbsoluteList(this);
        }

        public new IAbsoluteList<View> Children { get { return (IAbsoluteList<View>)base.Children; } }

        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) { bindable.SetValue(LayoutBoundsProperty, bounds); }
        public static Rectangle GetLayoutBounds(BindableObject bindable) { return (Rectangle)bindable.GetValue(LayoutBoundsProperty); }
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) { bindable.SetValue(LayoutFlagsProperty, flags); }
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) { return (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty); }

        // Proportional values are fractions of the layout's size, as Xamarin.Forms reads them.
        internal override void ArrangeChildren()
        {
            // Margin, HorizontalOptions and VerticalOptions are ignored, and each child gets its
            // computed rectangle as is. Xamarin.Forms applies the child's margin inside that
            // region.
            Rectangle inner = Inner;
            foreach (View child in base.Children.ToList())
            {
                Rectangle b = GetLayoutBounds(child);
                AbsoluteLayoutFlags f = GetLayoutFlags(child);
                // An AutoSize (negative) width or height takes WidthRequest or HeightRequest, or 0
                // when that is unset, where Xamarin.Forms measures the child. For example, bounds
                // (0, 0, -1, -1) on a view with no requests give a 0 by 0 rectangle.
                double w = f.HasFlag(AbsoluteLayoutFlags.WidthProportional) ? b.Width * inner.Width : b.Width < 0 ? Math.Max(child.WidthRequest, 0) : b.Width;
                double h = f.HasFlag(AbsoluteLayoutFlags.HeightProportional) ? b.Height * inner.Height : b.Height < 0 ? Math.Max(child.HeightRequest, 0) : b.Height;
                double x = f.HasFlag(AbsoluteLayoutFlags.XProportional) ? b.X * (inner.Width - w) : b.X;
                double y = f.HasFlag(AbsoluteLayoutFlags.YProportional) ? b.Y * (inner.Height - h) : b.Y;
                child.Layout(new Rectangle(inner.X + x, inner.Y + y, w, h));
            }
        }
    }

    public enum StackOrientation { Vertical, Horizontal }

    public class StackLayout : Layout<View>
    {
        private StackOrientation m_orientation;
        private double m_spacing = 6;

        public StackOrientation Orientation { get { return m_orientation; } set { if (Set(ref m_orientation, value)) InvalidateSelf(); } }
        public double Spacing { get { return m_spacing; } set { if (Set(ref m_spacing, value)) InvalidateSelf(); } }

        // Children with a size request get it; the others share what is left.
        internal override void ArrangeChildren()
        {
            // Content size and LayoutOptions.Expands play no part here, unlike in Xamarin.Forms,
            // which measures children and gives spare room to expanding ones. For example, take a
            // vertical stack of height 100 and spacing 6 whose children request 40, nothing and
            // nothing: left = 100 - 12 - 40 = 48, each free child gets 24, and the children start
            // at y 0, 46 and 76. When the requests exceed the space, the free children get length
            // 0 and the stack runs past its end.
            Rectangle inner = Inner;
            bool vertical = Orientation == StackOrientation.Vertical;
            List<View> shown = Children.Where(c => c.IsVisible).ToList();
            double total = vertical ? inner.Height : inner.Width;
            double left = total - Spacing * Math.Max(0, shown.Count - 1);
            int free = 0;
            foreach (View c in shown)
            {
                double req = vertical ? c.HeightRequest : c.WidthRequest;
                if (req >= 0) left -= req; else free++;
            }
            double share = free > 0 ? Math.Max(0, left) / free : 0;
            double pos = 0;
            foreach (View c in shown)
            {
                double req = vertical ? c.HeightRequest : c.WidthRequest;
                double len = req >= 0 ? req : share;
                c.Layout(vertical ? new Rectangle(inner.X, inner.Y + pos, inner.Width, len) : new Rectangle(inner.X + pos, inner.Y, len, inner.Height));
                pos += len + Spacing;
            }
        }
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public struct GridLength
    {
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public bool IsAbsolute { get { return GridUnitType == GridUnitType.Absolute; } }
        public bool IsStar { get { return GridUnitType == GridUnitType.Star; } }
        public bool IsAuto { get { return GridUnitType == GridUnitType.Auto; } }
        public static readonly GridLength Auto = new GridLength(1, GridUnitType.Auto);
        public static readonly GridLength Star = new GridLength(1, GridUnitType.Star);
        public static implicit operator GridLength(double absoluteValue) { return new GridLength(absoluteValue); }
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; } = GridLength.Star;
        public RowDefinition() { }
        public RowDefinition(GridLength height) { Height = height; }
    }

    public class ColumnDefinition
    {
        public GridLength Width { get; set; } = GridLength.Star;
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) { Width = width; }
    }

    public class RowDefinitionCollection : List<RowDefinition> { }

    public class ColumnDefinitionCollection : List<ColumnDefinition> { }

    public interface IGridList<T> : IList<T> where T : View
    {
        void Add(View view, int left, int top);
        void Add(View view, int left, int right, int top, int bottom);
    }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = Attached("Row", 0);
        public static readonly BindableProperty ColumnProperty = Attached("Column", 0);
        public static readonly BindableProperty RowSpanProperty = Attached("RowSpan", 1);
        public static readonly BindableProperty ColumnSpanProperty = Attached("ColumnSpan", 1);

        private static BindableProperty Attached(string name, int def)
        {
            return BindableProperty.CreateAttached(name, typeof(int), typeof(Grid), def, propertyChanged: (b, o, n) => ((VisualElement)b).InvalidateParent());
        }

        private double m_rowSpacing = 6, m_columnSpacing = 6;

        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();
        public double RowSpacing { get { return m_rowSpacing; } set { if (Set(ref m_rowSpacing, value)) InvalidateSelf(); } }
        public double ColumnSpacing { get { return m_columnSpacing; } set { if (Set(ref m_columnSpacing, value)) InvalidateSelf(); } }

        private class GridList : ElementCollection<View>, IGridList<View>
        {
            public GridList(Layout owner) : base(owner) { }

            public void Add(View view, int left, int top)
            {
                Add(view, left, left + 1, top, top + 1);
            }

            public void Add(View view, int left, int right, int top, int bottom)
            {
                SetColumn(view, left);
                SetRow(view, top);
                // A span of zero or less becomes 1, and negative cells are accepted. Xamarin.Forms
                // throws ArgumentOutOfRangeException for right <= left, bottom <= top, or a
                // negative left or top.
                SetColumnSpan(view, Math.Max(1, right - left));
                SetRowSpan(view, Math.Max(1, bottom - top));
                Add(view);
            }
        }

        internal override ElementCollection<View> CreateChildren()
        {
            return new GridList(this);
        }

        public new IGridList<View> Children { get { return (IGridList<View>)base.Children; } }

        public static void SetRow(BindableObject bindable, int value) { bindable.SetValue(RowProperty, value); }
        public static void SetColumn(BindableObject bindable, int value) { bindable.SetValue(ColumnProperty, value); }
        public static void SetRowSpan(BindableObject bindable, int value) { bindable.SetValue(RowSpanProperty, value); }
        public static void SetColumnSpan(BindableObject bindable, int value) { bindable.SetValue(ColumnSpanProperty, value); }
        public static int GetRow(BindableObject bindable) { return (int)bindable.GetValue(RowProperty); }
        public static int GetColumn(BindableObject bindable) { return (int)bindable.GetValue(ColumnProperty); }
        public static int GetRowSpan(BindableObject bindable) { return (int)bindable.GetValue(RowSpanProperty); }
        public static int GetColumnSpan(BindableObject bindable) { return (int)bindable.GetValue(ColumnSpanProperty); }

        // Absolute tracks get their value, star and auto tracks share the rest by weight (auto counts as one star).
        private static double[] Tracks(List<GridLength> defs, int count, double total, double spacing)
        {
            while (defs.Count < count)
            {
                defs.Add(GridLength.Star);
            }
            double left = total - spacing * Math.Max(0, defs.Count - 1);
            double stars = 0;
            foreach (GridLength d in defs)
            {
                // Auto tracks are never sized to their content, unlike in Xamarin.Forms. For
                // example, with 200 left to share, one Auto track and one Star track get 100 each.
                if (d.IsAbsolute) left -= d.Value; else stars += d.IsStar ? d.Value : 1;
            }
            double unit = stars > 0 ? Math.Max(0, left) / stars : 0;
            return defs.Select(d => d.IsAbsolute ? d.Value : (d.IsStar ? d.Value : 1) * unit).ToArray();
        }

        internal override void ArrangeChildren()
        {
            Rectangle inner = Inner;
            List<View> children = base.Children.ToList();
            int rows = children.Select(c => GetRow(c) + GetRowSpan(c)).DefaultIfEmpty(1).Max();
            int cols = children.Select(c => GetColumn(c) + GetColumnSpan(c)).DefaultIfEmpty(1).Max();
            double[] heights = Tracks(RowDefinitions.Select(r => r.Height).ToList(), rows, inner.Height, RowSpacing);
            double[] widths = Tracks(ColumnDefinitions.Select(c => c.Width).ToList(), cols, inner.Width, ColumnSpacing);
            double start(double[] t, int i, double sp) => t.Take(i).Sum() + sp * i;
            double span(double[] t, int i, int n, double sp) => t.Skip(i).Take(n).Sum() + sp * (Math.Min(n, t.Length - i) - 1);
            foreach (View c in children)
            {
                int r = GetRow(c), col = GetColumn(c), rs = GetRowSpan(c), cs = GetColumnSpan(c);
                c.Layout(new Rectangle(inner.X + start(widths, col, ColumnSpacing), inner.Y + start(heights, r, RowSpacing),
                    Math.Max(0, span(widths, col, cs, ColumnSpacing)), Math.Max(0, span(heights, r, rs, RowSpacing))));
            }
        }
    }

    // A layout with one Content child (ContentView, ScrollView, Frame).
    public abstract class SingleContentLayout : Layout
    {
        private View m_content;

        public View Content { get { return m_content; } set { SetContent(this, ref m_content, value); } }

        public override IEnumerable<Element> LogicalChildren { get { if (m_content != null) yield return m_content; } }

        internal override void ArrangeChildren()
        {
            m_content?.Layout(ContentBounds(Inner));
        }

        internal virtual Rectangle ContentBounds(Rectangle inner)
        {
            return inner;
        }
    }

    public class ContentView : SingleContentLayout
    {
    }

    public class Frame : ContentView
    {
        private Color m_borderColor = Color.Default;
        private float m_cornerRadius = -1;
        private bool m_hasShadow = true;

        public Frame()
        {
            Padding = 20;
        }

        public Color BorderColor { get { return m_borderColor; } set { Set(ref m_borderColor, value); } }
        public float CornerRadius { get { return m_cornerRadius; } set { Set(ref m_cornerRadius, value); } }
        public bool HasShadow { get { return m_hasShadow; } set { Set(ref m_hasShadow, value); } }
    }

    public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }
    public enum ScrollBarVisibility { Default, Always, Never }
    public enum ScrollToPosition { MakeVisible, Start, Center, End }

    public class ScrolledEventArgs : EventArgs
    {
        public double ScrollX { get; private set; }
        public double ScrollY { get; private set; }
        public ScrolledEventArgs(double x, double y) { ScrollX = x; ScrollY = y; }
    }

    public class ScrollView : SingleContentLayout
    {
        private ScrollOrientation m_orientation;
        private ScrollBarVisibility m_horizontalScrollBarVisibility, m_verticalScrollBarVisibility;
        private double m_scrollX, m_scrollY;

        public event EventHandler<ScrolledEventArgs> Scrolled;

        public ScrollOrientation Orientation { get { return m_orientation; } set { Set(ref m_orientation, value); } }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get { return m_horizontalScrollBarVisibility; } set { Set(ref m_horizontalScrollBarVisibility, value); } }
        public ScrollBarVisibility VerticalScrollBarVisibility { get { return m_verticalScrollBarVisibility; } set { Set(ref m_verticalScrollBarVisibility, value); } }
        public double ScrollX { get { return m_scrollX; } private set { Set(ref m_scrollX, value); } }
        public double ScrollY { get { return m_scrollY; } private set { Set(ref m_scrollY, value); } }

        // Content keeps its own requested size along the scrolling direction.
        internal override Rectangle ContentBounds(Rectangle inner)
        {
            // Along a scrolling direction, content with no request gets the viewport's size, so it
            // never extends past the view. Xamarin.Forms measures the content without a bound in
            // that direction.
            View c = Content;
            bool h = Orientation == ScrollOrientation.Horizontal || Orientation == ScrollOrientation.Both;
            bool v = Orientation != ScrollOrientation.Horizontal && Orientation != ScrollOrientation.Neither;
            return new Rectangle(inner.X, inner.Y, h && c.WidthRequest >= 0 ? c.WidthRequest : inner.Width, v && c.HeightRequest >= 0 ? c.HeightRequest : inner.Height);
        }

        public Task ScrollToAsync(double x, double y, bool animated)
        {
            // The position changes at once with no clamp to the content's size, Scrolled fires
            // exactly once, and animated is ignored. In Xamarin.Forms, the renderer scrolls and
            // reports the position back.
            ScrollX = x;
            ScrollY = y;
            Scrolled?.Invoke(this, new ScrolledEventArgs(x, y));
            return Task.CompletedTask;
        }

        public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated)
        {
            VisualElement v = element as VisualElement;
            // ScrollToPosition is ignored, and the target is the element's X and Y, which are
            // relative to the element's own parent rather than to the content. Xamarin.Forms
            // places the element according to the requested position.
            return ScrollToAsync(v != null ? v.X : 0, v != null ? v.Y : 0, animated);
        }
    }
}
