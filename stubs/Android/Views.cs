// Stands in for Xamarin.Android's Android.Views, Android.Widget, Android.Graphics(.Drawables) and Android.Text:
// native views as plain objects that keep what the renderers set; nothing is drawn.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;

namespace Android.Views
{
    [Flags]
    public enum GravityFlags { Center = 0x11, CenterVertical = 0x10, Bottom = 0x50, Start = 0x800003 }

    public enum DescendantFocusability { BeforeDescendants = 0, AfterDescendants = 1, BlockDescendants = 2 }

    [Flags]
    public enum SoftInput { AdjustResize = 0x10 }

    [Flags]
    public enum WindowManagerFlags { DrawsSystemBarBackgrounds = unchecked((int)0x80000000) }

    [Flags]
    public enum StatusBarVisibility { Visible = 0 }

    [Flags]
    public enum SystemUiFlags { LayoutFullscreen = 0x400, LightStatusBar = 0x2000 }

    public enum LayoutInDisplayCutoutMode { Default = 0 }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; private set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public float Elevation { get; set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }

        public event EventHandler Click;

        // True when a click listener ran, as Android's performClick.
        public bool PerformClick()
        {
            if (Click == null)
            {
                return false;
            }
            Click(this, EventArgs.Empty);
            return true;
        }

        public void ClearFocus()
        {
        }

        /// <summary>
        /// Padding is dropped here; Android stores it and lays the view's content out inside it.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom)
        {
        }

        public void SetBackground(Drawable background)
        {
        }

        public void SetBackgroundResource(int resid)
        {
        }

        public void SetFitsSystemWindows(bool fitSystemWindows)
        {
        }

        public void SetOutlineAmbientShadowColor(Color color)
        {
        }

        public void SetOutlineSpotShadowColor(Color color)
        {
        }

        protected virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> m_children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public DescendantFocusability DescendantFocusability { get; set; }
        public int ChildCount { get { return m_children.Count; } }

        public View GetChildAt(int index)
        {
            // An index out of range throws here, while Android's getChildAt returns null for it.
            return m_children[index];
        }

        public void AddView(View child)
        {
            m_children.Add(child);
            // A view that is already a child of a group is added again here; Android throws
            // IllegalStateException when the child already has a parent.
            OnViewAdded(child);
        }

        public virtual void OnViewAdded(View child)
        {
        }

        public virtual void OnViewRemoved(View child)
        {
        }

        protected virtual void OnLayout(bool changed, int l, int t, int r, int b)
        {
        }

        public class LayoutParams : Java.Lang.Object
        {
        }

        public class MarginLayoutParams : LayoutParams
        {
            /// <summary>
            /// The source is ignored here; Android copies its width and height into the new
            /// parameters.
            /// </summary>
            public MarginLayoutParams(LayoutParams source)
            {
            }

            public void SetMargins(int left, int top, int right, int bottom)
            {
            }
        }
    }

    public class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public LayoutInDisplayCutoutMode LayoutInDisplayCutoutMode { get; set; }
    }

    public class Window : Java.Lang.Object
    {
        public View DecorView { get; } = new View(null);
        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();

        public void AddFlags(WindowManagerFlags flags)
        {
        }

        public void SetStatusBarColor(Color color)
        {
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }
        public GravityFlags Gravity { get; set; }
        public InputTypes InputType { get; set; }

        public void SetTextColor(Color color)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public Orientation Orientation { get; set; }
    }

    public class NumberPicker : LinearLayout
    {
        private string[] m_displayedValues;

        public NumberPicker(Context context) : base(context)
        {
        }

        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        /// <summary>
        /// Stored as given here; Android's NumberPicker keeps Value between MinValue and MaxValue,
        /// wrapping or clamping according to WrapSelectorWheel.
        /// </summary>
        public int Value { get; set; }
        public bool WrapSelectorWheel { get; set; }

        public void SetDisplayedValues(string[] displayedValues)
        {
            m_displayedValues = displayedValues;
        }

        public string[] GetDisplayedValues()
        {
            return m_displayedValues;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public static Color Transparent { get { return new Color(0, 0, 0, 0); } }
        public static Color White { get { return new Color(255, 255, 255, 255); } }
        public static Color Gray { get { return new Color(136, 136, 136, 255); } }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
    }

    public class GradientDrawable : Drawable
    {
        public void SetStroke(int width, Color color)
        {
        }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { ClassText = 1, TextFlagNoSuggestions = 0x80000 }
}
