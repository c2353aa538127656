// Stands in for Xamarin.Forms.Platform.Android: FormsAppCompatActivity, Forms.Init, the renderer base classes and the
// ExportRenderer registry. When a page is shown, each element of the visible tree whose type (or a base type) has an
// exported renderer gets one, handed its element through OnElementChanged, with a plain native view behind Control.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Android.OS;
using Android.Widget;
using AColor = Android.Graphics.Color;
using AContext = Android.Content.Context;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>
        /// Only records the context that renderers are built with, unlike Xamarin.Forms, whose Init
        /// also sets up the platform services.
        /// </summary>
        public static void Init(AContext activity, Bundle bundle)
        {
            Platform.Android.Platform.Context = activity;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            Platform.Start(this);
        }
    }

    public static class Platform
    {
        private static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> s_renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
        private static Dictionary<Type, Type> s_exported;
        private static bool s_started;

        internal static AContext Context { get; set; }

        internal static void Start(AContext context)
        {
            Context = Context ?? context;
            if (!s_started)
            {
                s_started = true;
                Application.PageShown += page => UpdateRenderers();
            }
            UpdateRenderers();
        }

        public static IVisualElementRenderer GetRenderer(VisualElement element)
        {
            IVisualElementRenderer renderer;
            return s_renderers.TryGetValue(element, out renderer) ? renderer : null;
        }

        // Gives a renderer to each element of the visible tree that has none yet (hosts may call it after a change).
        public static void UpdateRenderers()
        {
            if (Application.Current != null)
            {
                Create(Application.Current);
            }
        }

        private static void Create(Element element)
        {
            VisualElement visual = element as VisualElement;
            if (visual != null && GetRenderer(visual) == null)
            {
                Type rendererType = FindRendererType(visual.GetType());
                if (rendererType != null)
                {
                    IVisualElementRenderer renderer = (IVisualElementRenderer)Activator.CreateInstance(rendererType, Context ?? global::Android.App.Application.Context);
                    s_renderers.Add(visual, renderer);
                    renderer.SetElement(visual);
                }
            }
            foreach (Element child in element.LogicalChildren)
            {
                Create(child);
            }
        }

        // [assembly: ExportRenderer(typeof(element), typeof(renderer))] of the loaded assemblies; the nearest base type wins.
        private static Type FindRendererType(Type elementType)
        {
            if (s_exported == null)
            {
                s_exported = new Dictionary<Type, Type>();
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (CustomAttributeData data in assembly.GetCustomAttributesData())
                    {
                        if (data.AttributeType.FullName == "Xamarin.Forms.ExportRendererAttribute")
                        {
                            s_exported[(Type)data.ConstructorArguments[0].Value] = (Type)data.ConstructorArguments[1].Value;
                        }
                    }
                }
            }
            for (Type type = elementType; type != null; type = type.BaseType)
            {
                Type rendererType;
                if (s_exported.TryGetValue(type, out rendererType))
                {
                    return rendererType;
                }
            }
            return null;
        }
    }

    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }
        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; private set; }
        public TElement NewElement { get; private set; }
    }

    public class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        public VisualElementRenderer(AContext context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element { get { return Element; } }

        public void SetElement(VisualElement element)
        {
            TElement oldElement = Element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            }
            Element = (TElement)element;
            if (Element != null)
            {
                Element.PropertyChanged += OnElementPropertyChanged;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        public ViewRenderer(AContext context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            if (e.NewElement != null && Control == null)
            {
                Control = (TNativeView)Activator.CreateInstance(typeof(TNativeView), Context);
            }
            base.OnElementChanged(e);
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, EditText>
    {
        public EntryRenderer(AContext context) : base(context)
        {
        }
    }

    public class EditorRenderer : ViewRenderer<Editor, EditText>
    {
        public EditorRenderer(AContext context) : base(context)
        {
        }
    }

    public class LabelRenderer : ViewRenderer<Label, TextView>
    {
        public LabelRenderer(AContext context) : base(context)
        {
        }
    }

    public class PickerRenderer : ViewRenderer<Picker, EditText>
    {
        public PickerRenderer(AContext context) : base(context)
        {
        }
    }

    public class DatePickerRenderer : ViewRenderer<DatePicker, EditText>
    {
        public DatePickerRenderer(AContext context) : base(context)
        {
        }
    }

    public class TimePickerRenderer : ViewRenderer<TimePicker, EditText>
    {
        public TimePickerRenderer(AContext context) : base(context)
        {
        }
    }

    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color color)
        {
            return new AColor((int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255), (int)(color.A * 255));
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    /// <summary>
    /// Has no behaviour of its own here, unlike Xamarin.Forms, whose renderer carries out pushes
    /// and pops natively.
    /// </summary>
    public class NavigationPageRenderer : VisualElementRenderer<NavigationPage>
    {
        public NavigationPageRenderer(AContext context) : base(context)
        {
        }
    }
}
