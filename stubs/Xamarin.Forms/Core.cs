// Stands in for Xamarin.Forms (core object model: bindable objects, elements, views, values).
// Plain objects written from the repo's calls; it draws nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

    public sealed class BindableProperty
    {
        public string PropertyName { get; private set; }
        public object DefaultValue { get; private set; }
        internal BindingPropertyChangedDelegate Changed;

        /// <summary>
        /// The declaringType and defaultBindingMode arguments are not stored, so the property keeps
        /// no return type, owner or binding mode. In Xamarin.Forms, BindableProperty exposes all
        /// three.
        /// </summary>
        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null)
        {
            if (defaultValue == null && returnType.IsValueType)
            {
                defaultValue = Activator.CreateInstance(returnType);
            }
            return new BindableProperty { PropertyName = propertyName, DefaultValue = defaultValue, Changed = propertyChanged };
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null)
        {
            return Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged);
        }
    }

    public interface IElementController
    {
        void SetValueFromRenderer(BindableProperty property, object value);
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        private readonly Dictionary<BindableProperty, object> m_values = new Dictionary<BindableProperty, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        public object GetValue(BindableProperty property)
        {
            object value;
            return m_values.TryGetValue(property, out value) ? value : property.DefaultValue;
        }

        /// <summary>
        /// The value's type is never checked against the property, so a wrong type is stored and
        /// fails only at a later cast, such as IsFocused's cast to bool. Xamarin.Forms throws
        /// ArgumentException at once, and it also raises PropertyChanging, which never happens
        /// here.
        /// </summary>
        public void SetValue(BindableProperty property, object value)
        {
            object old = GetValue(property);
            m_values[property] = value;
            if (!Equals(old, value))
            {
                property.Changed?.Invoke(this, old, value);
                OnPropertyChanged(property.PropertyName);
            }
        }

        public void SetValueFromRenderer(BindableProperty property, object value)
        {
            SetValue(property, value);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Sets a field-backed property and raises PropertyChanged when the value changes.
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    public class Element : BindableObject, IElementController
    {
        private Element m_parent;

        public Element Parent
        {
            get { return m_parent; }
            set { Set(ref m_parent, value); }
        }

        /// <summary>
        /// This plain auto-property can be set any number of times. Xamarin.Forms throws
        /// InvalidOperationException on a second assignment.
        /// </summary>
        public string AutomationId { get; set; }

        // The children a host walks to see the visible tree, in order.
        public virtual IEnumerable<Element> LogicalChildren { get { yield break; } }
    }

    public struct SizeRequest
    {
        public Size Request { get; }
        public SizeRequest(Size request) { Request = request; }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsFocusedProperty = BindableProperty.Create(nameof(IsFocused), typeof(bool), typeof(VisualElement), false);

        /// <summary>
        /// These fields back plain properties that raise PropertyChanged but have no
        /// BindableProperty, so GetValue, SetValue and bindings cannot reach them; of these, only
        /// IsFocused is bindable here. In Xamarin.Forms, each of them is a BindableProperty.
        /// </summary>
        private bool m_isVisible = true, m_inputTransparent, m_isEnabled = true, m_isTabStop = true;
        private double m_opacity = 1, m_widthRequest = -1, m_heightRequest = -1, m_minimumWidthRequest = -1;
        private double m_rotation, m_x, m_y, m_width = -1, m_height = -1;
        private bool m_arranging, m_arrangeAgain;
        private Color m_backgroundColor = Color.Default;

        public event EventHandler SizeChanged;

        public bool IsVisible { get { return m_isVisible; } set { if (Set(ref m_isVisible, value)) InvalidateParent(); } }
        public bool InputTransparent { get { return m_inputTransparent; } set { Set(ref m_inputTransparent, value); } }
        public bool IsEnabled { get { return m_isEnabled; } set { Set(ref m_isEnabled, value); } }
        public bool IsTabStop { get { return m_isTabStop; } set { Set(ref m_isTabStop, value); } }
        public double Opacity { get { return m_opacity; } set { Set(ref m_opacity, value); } }
        public Color BackgroundColor { get { return m_backgroundColor; } set { Set(ref m_backgroundColor, value); } }
        public double WidthRequest { get { return m_widthRequest; } set { if (Set(ref m_widthRequest, value)) InvalidateParent(); } }
        public double HeightRequest { get { return m_heightRequest; } set { if (Set(ref m_heightRequest, value)) InvalidateParent(); } }
        public double MinimumWidthRequest { get { return m_minimumWidthRequest; } set { Set(ref m_minimumWidthRequest, value); } }
        public double Rotation { get { return m_rotation; } set { Set(ref m_rotation, value); } }
        public bool IsFocused { get { return (bool)GetValue(IsFocusedProperty); } }

        public double X { get { return m_x; } private set { Set(ref m_x, value); } }
        public double Y { get { return m_y; } private set { Set(ref m_y, value); } }
        public double Width { get { return m_width; } private set { Set(ref m_width, value); } }
        public double Height { get { return m_height; } private set { Set(ref m_height, value); } }

        // The INavigation of the NavigationPage this element is shown in.
        public INavigation Navigation
        {
            // The getter walks the Parent chain to the nearest NavigationPage, falls back to the
            // application's MainPage, and throws when neither is one. Xamarin.Forms returns a
            // navigation proxy here without throwing.
            get
            {
                for (Element e = this; e != null; e = e.Parent)
                {
                    if (e is NavigationPage)
                    {
                        return (NavigationPage)e;
                    }
                }
                NavigationPage main = Application.Current?.MainPage as NavigationPage;
                if (main == null)
                {
                    throw new InvalidOperationException("Navigation needs a NavigationPage.");
                }
                return main;
            }
        }

        private static VisualElement s_focused;

        // The element takes the focus from the one that had it.
        public bool Focus()
        {
            // Focus is granted with no renderer involved: one static field holds the single
            // focused element, the previous one gets IsFocused false, and the call always returns
            // true. Xamarin.Forms sends a focus request to the platform and returns whether it was
            // handled.
            if (s_focused != null && s_focused != this)
            {
                s_focused.SetValue(IsFocusedProperty, false);
            }
            s_focused = this;
            SetValue(IsFocusedProperty, true);
            return true;
        }

        // Gives the element its bounds; a changed size reaches OnSizeAllocated, the children and SizeChanged.
        public void Layout(Rectangle bounds)
        {
            SetBounds(bounds, false);
        }

        internal void SetBounds(Rectangle bounds, bool force)
        {
            X = bounds.X;
            Y = bounds.Y;
            bool changed = bounds.Width != Width || bounds.Height != Height;
            if (changed || force)
            {
                Width = bounds.Width;
                Height = bounds.Height;
                OnSizeAllocated(bounds.Width, bounds.Height);
                InvalidateSelf();
                if (changed)
                {
                    SizeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        protected virtual void OnSizeAllocated(double width, double height)
        {
        }

        // Lays the children out inside the current size (no real layout engine: see the layouts).
        internal virtual void ArrangeChildren()
        {
        }

        // Lays the children out again once this element has a size; a change made meanwhile (by a
        // SizeChanged handler) gives another pass instead of a nested one.
        internal void InvalidateSelf()
        {
            if (Width < 0)
            {
                return;
            }
            if (m_arranging)
            {
                m_arrangeAgain = true;
                return;
            }
            m_arranging = true;
            try
            {
                for (int pass = 0; pass < 5; pass++)
                {
                    m_arrangeAgain = false;
                    ArrangeChildren();
                    if (!m_arrangeAgain)
                    {
                        break;
                    }
                }
            }
            finally
            {
                m_arranging = false;
            }
        }

        internal void InvalidateParent()
        {
            (Parent as VisualElement)?.InvalidateSelf();
        }

        // Non-public as in Xamarin.Forms; pages call it by reflection.
        protected void InvalidateMeasure()
        {
            // This only lays the parent out again and raises no MeasureInvalidated event, which
            // Xamarin.Forms raises.
            InvalidateParent();
        }

        public SizeRequest Measure(double widthConstraint, double heightConstraint)
        {
            return OnMeasure(widthConstraint, heightConstraint);
        }

        protected virtual SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            // The constraints are ignored and no content is measured: the result is WidthRequest
            // by HeightRequest, with an unset (-1) side becoming 0, so a view with no requests
            // measures 0 by 0. Xamarin.Forms asks the platform renderer for a native size.
            return new SizeRequest(new Size(Math.Max(WidthRequest, 0), Math.Max(HeightRequest, 0)));
        }
    }

    public class View : VisualElement
    {
        private LayoutOptions m_horizontalOptions = LayoutOptions.Fill, m_verticalOptions = LayoutOptions.Fill;
        private Thickness m_margin;

        public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();
        public LayoutOptions HorizontalOptions { get { return m_horizontalOptions; } set { Set(ref m_horizontalOptions, value); } }
        public LayoutOptions VerticalOptions { get { return m_verticalOptions; } set { Set(ref m_verticalOptions, value); } }
        public Thickness Margin { get { return m_margin; } set { Set(ref m_margin, value); } }
    }

    // Animations jump to their end value and finish after their length (a loop of them does not spin).
    public static class ViewExtensions
    {
        public static async Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null)
        {
            view.Rotation = rotation;
            await Task.Delay((int)length);
            return true;
        }
    }

    public class Easing
    {
        public static readonly Easing Linear = new Easing();
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
    }

    public class OnPlatform<T>
    {
        public T Default { get; set; }
        public IList<On> Platforms { get; } = new List<On>();

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            foreach (On on in onPlatform.Platforms)
            {
                if (on.Platform != null && on.Platform.Contains(Device.RuntimePlatform))
                {
                    return (T)on.Value;
                }
            }
            return onPlatform.Default;
        }
    }

    public class On
    {
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    public struct LayoutOptions
    {
        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public struct Color
    {
        private readonly bool m_isSet;
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        public bool IsDefault { get { return !m_isSet; } }

        public Color(double r, double g, double b, double a)
        {
            R = Clamp(r);
            G = Clamp(g);
            B = Clamp(b);
            A = Clamp(a);
            m_isSet = true;
        }

        public Color(double r, double g, double b) : this(r, g, b, 1)
        {
        }

        private static double Clamp(double v) { return Math.Min(1, Math.Max(0, v)); }

        public static Color FromRgba(double r, double g, double b, double a) { return new Color(r, g, b, a); }
        public static Color FromRgba(int r, int g, int b, int a) { return new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0); }

        // "#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB".
        public static Color FromHex(string hex)
        {
            hex = (hex ?? "").TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
            {
                string wide = "";
                foreach (char c in hex)
                {
                    wide += new string(c, 2);
                }
                hex = wide;
            }
            if (hex.Length == 6)
            {
                hex = "FF" + hex;
            }
            if (hex.Length != 8)
            {
                return Default;
            }
            int v(int i) => Convert.ToInt32(hex.Substring(i, 2), 16);
            return FromRgba(v(2), v(4), v(6), v(0));
        }

        public string ToHex()
        {
            int c(double v) => (int)Math.Round(v * 255);
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c(A), c(R), c(G), c(B));
        }

        public override string ToString() { return IsDefault ? "Default" : ToHex(); }

        public static bool operator ==(Color a, Color b) { return a.Equals(b); }
        public static bool operator !=(Color a, Color b) { return !a.Equals(b); }
        public override bool Equals(object obj)
        {
            if (!(obj is Color))
            {
                return false;
            }
            Color c = (Color)obj;
            return c.m_isSet == m_isSet && c.R == R && c.G == G && c.B == B && c.A == A;
        }

        public override int GetHashCode() { return (R, G, B, A).GetHashCode(); }

        /// <summary>
        /// default(Color) leaves R, G, B and A at 0, with IsDefault true. In Xamarin.Forms,
        /// Color.Default reports -1 for each channel.
        /// </summary>
        public static readonly Color Default = default(Color);
        public static readonly Color Transparent = new Color(1, 1, 1, 0);
        public static readonly Color Black = new Color(0, 0, 0);
        public static readonly Color White = new Color(1, 1, 1);
        public static readonly Color Gray = FromRgba(128, 128, 128, 255);
        public static readonly Color LightGray = FromRgba(211, 211, 211, 255);
        public static readonly Color Red = new Color(1, 0, 0);
        public static readonly Color Orange = FromRgba(255, 165, 0, 255);
    }

    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public Size(double width, double height) { Width = width; Height = height; }
    }

    public struct Rectangle
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Rectangle(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public override string ToString() { return string.Format("{{X={0} Y={1} Width={2} Height={3}}}", X, Y, Width, Height); }
    }

    public struct Thickness
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double HorizontalThickness { get { return Left + Right; } }
        public double VerticalThickness { get { return Top + Bottom; } }
        public static implicit operator Thickness(double uniform) { return new Thickness(uniform); }
    }

    public enum Aspect { AspectFit, AspectFill, Fill }
    public enum TextAlignment { Start, Center, End }
    [Flags]
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    [Flags]
    public enum TextDecorations { None = 0, Underline = 1, Strikethrough = 2 }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public enum ReturnType { Default, Done, Go, Next, Search, Send }
}
