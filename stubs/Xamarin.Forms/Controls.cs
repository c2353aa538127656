// Stands in for Xamarin.Forms controls (Label, Button, Entry, Editor, Image, pickers, Switch, WebView, gestures).
// Plain objects written from the repo's calls; they draw nothing. Setting a property raises its change event.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Xamarin.Forms
{
    public class Span : BindableObject
    {
        private string m_text;
        private Color m_textColor = Color.Default, m_backgroundColor = Color.Default;
        private double m_fontSize = -1;
        private string m_fontFamily;
        private FontAttributes m_fontAttributes;
        private TextDecorations m_textDecorations;

        public string Text { get { return m_text; } set { Set(ref m_text, value); } }
        public Color TextColor { get { return m_textColor; } set { Set(ref m_textColor, value); } }
        public Color BackgroundColor { get { return m_backgroundColor; } set { Set(ref m_backgroundColor, value); } }
        public double FontSize { get { return m_fontSize; } set { Set(ref m_fontSize, value); } }
        public string FontFamily { get { return m_fontFamily; } set { Set(ref m_fontFamily, value); } }
        public FontAttributes FontAttributes { get { return m_fontAttributes; } set { Set(ref m_fontAttributes, value); } }
        public TextDecorations TextDecorations { get { return m_textDecorations; } set { Set(ref m_textDecorations, value); } }
    }

    public class FormattedString
    {
        public IList<Span> Spans { get; } = new List<Span>();
        public override string ToString() { return string.Concat(Spans.Select(s => s.Text)); }
        public static implicit operator FormattedString(string text) { FormattedString f = new FormattedString(); f.Spans.Add(new Span { Text = text }); return f; }
    }

    public class Label : View
    {
        private string m_text;
        private FormattedString m_formattedText;
        private Color m_textColor = Color.Default;
        private double m_fontSize = 14;
        private string m_fontFamily;
        private FontAttributes m_fontAttributes;
        private TextAlignment m_horizontalTextAlignment, m_verticalTextAlignment;
        private LineBreakMode m_lineBreakMode = LineBreakMode.WordWrap;
        private TextDecorations m_textDecorations;
        private int m_maxLines = -1;
        private Thickness m_padding;

        // As in Xamarin.Forms, setting one of Text and FormattedText clears the other
        public string Text { get { return m_text; } set { if (Set(ref m_text, value) && value != null) FormattedText = null; } }
        public FormattedString FormattedText { get { return m_formattedText; } set { if (Set(ref m_formattedText, value) && value != null) Text = null; } }
        public Color TextColor { get { return m_textColor; } set { Set(ref m_textColor, value); } }
        public double FontSize { get { return m_fontSize; } set { Set(ref m_fontSize, value); } }
        public string FontFamily { get { return m_fontFamily; } set { Set(ref m_fontFamily, value); } }
        public FontAttributes FontAttributes { get { return m_fontAttributes; } set { Set(ref m_fontAttributes, value); } }
        public TextAlignment HorizontalTextAlignment { get { return m_horizontalTextAlignment; } set { Set(ref m_horizontalTextAlignment, value); } }
        public TextAlignment VerticalTextAlignment { get { return m_verticalTextAlignment; } set { Set(ref m_verticalTextAlignment, value); } }
        public LineBreakMode LineBreakMode { get { return m_lineBreakMode; } set { Set(ref m_lineBreakMode, value); } }
        public TextDecorations TextDecorations { get { return m_textDecorations; } set { Set(ref m_textDecorations, value); } }
        public int MaxLines { get { return m_maxLines; } set { Set(ref m_maxLines, value); } }
        public Thickness Padding { get { return m_padding; } set { Set(ref m_padding, value); } }

        // Rough text size: a character is half the font size wide, a line 1.2 font sizes high.
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            string text = Text ?? FormattedText?.ToString() ?? "";
            double charWidth = FontSize * 0.5;
            double width = 0;
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                double w = line.Length * charWidth;
                // Each line needs ceil(w / widthConstraint) lines, cut at any character rather
                // than at words; e.g. "Hello world" at size 14 is 11 × 7 = 77 wide, so a
                // constraint of 40 gives 2 lines, width 40 and height 2 × 16.8 = 33.6 before
                // padding. Xamarin.Forms instead measures the text through the platform's own text
                // layout.
                int n = double.IsInfinity(widthConstraint) || widthConstraint <= 0 || LineBreakMode != LineBreakMode.WordWrap ? 1 : Math.Max(1, (int)Math.Ceiling(w / widthConstraint));
                lines += n;
                width = Math.Max(width, n > 1 ? widthConstraint : w);
            }
            if (MaxLines > 0)
            {
                lines = Math.Min(lines, MaxLines);
            }
            return new SizeRequest(new Size(width + Padding.HorizontalThickness, lines * FontSize * 1.2 + Padding.VerticalThickness));
        }
    }

    public class Button : View
    {
        private string m_text, m_fontFamily;
        private Color m_textColor = Color.Default;
        private double m_fontSize = 14;
        private FontAttributes m_fontAttributes;

        public event EventHandler Clicked;

        public string Text { get { return m_text; } set { Set(ref m_text, value); } }
        public Color TextColor { get { return m_textColor; } set { Set(ref m_textColor, value); } }
        public double FontSize { get { return m_fontSize; } set { Set(ref m_fontSize, value); } }
        public string FontFamily { get { return m_fontFamily; } set { Set(ref m_fontFamily, value); } }
        public FontAttributes FontAttributes { get { return m_fontAttributes; } set { Set(ref m_fontAttributes, value); } }

        // Host side: a tap on the button.
        public void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public string OldTextValue { get; private set; }
        public string NewTextValue { get; private set; }
        public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
    }

    public class Keyboard
    {
        private readonly string m_name;
        private Keyboard(string name) { m_name = name; }
        public override string ToString() { return m_name; }

        public static Keyboard Default { get; } = new Keyboard("Default");
        public static Keyboard Email { get; } = new Keyboard("Email");
        public static Keyboard Numeric { get; } = new Keyboard("Numeric");
        public static Keyboard Telephone { get; } = new Keyboard("Telephone");
    }

    public abstract class InputView : View
    {
        private string m_text, m_placeholder, m_fontFamily;
        private Color m_textColor = Color.Default, m_placeholderColor = Color.Default;
        private double m_fontSize = 14;
        private FontAttributes m_fontAttributes;
        private Keyboard m_keyboard = Keyboard.Default;
        private int m_maxLength = int.MaxValue;

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler Completed;

        public string Text
        {
            get { return m_text; }
            set
            {
                string old = m_text;
                if (Set(ref m_text, value))
                {
                    TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
                }
            }
        }

        public string Placeholder { get { return m_placeholder; } set { Set(ref m_placeholder, value); } }
        public Color PlaceholderColor { get { return m_placeholderColor; } set { Set(ref m_placeholderColor, value); } }
        public Color TextColor { get { return m_textColor; } set { Set(ref m_textColor, value); } }
        public double FontSize { get { return m_fontSize; } set { Set(ref m_fontSize, value); } }
        public string FontFamily { get { return m_fontFamily; } set { Set(ref m_fontFamily, value); } }
        public FontAttributes FontAttributes { get { return m_fontAttributes; } set { Set(ref m_fontAttributes, value); } }
        public Keyboard Keyboard { get { return m_keyboard; } set { Set(ref m_keyboard, value); } }
        public int MaxLength { get { return m_maxLength; } set { Set(ref m_maxLength, value); } }

        // Host side: the return key was pressed (editing finished).
        public void SendCompleted()
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Entry : InputView
    {
        private bool m_isPassword;
        private ReturnType m_returnType;
        private TextAlignment m_horizontalTextAlignment, m_verticalTextAlignment = TextAlignment.Center;

        public bool IsPassword { get { return m_isPassword; } set { Set(ref m_isPassword, value); } }
        public ReturnType ReturnType { get { return m_returnType; } set { Set(ref m_returnType, value); } }
        public TextAlignment HorizontalTextAlignment { get { return m_horizontalTextAlignment; } set { Set(ref m_horizontalTextAlignment, value); } }
        public TextAlignment VerticalTextAlignment { get { return m_verticalTextAlignment; } set { Set(ref m_verticalTextAlignment, value); } }
    }

    public class Editor : InputView
    {
    }

    public abstract class ImageSource : Element
    {
        public static ImageSource FromFile(string file) { return new FileImageSource { File = file }; }
        public static ImageSource FromUri(Uri uri) { return new UriImageSource { Uri = uri }; }

        // Absolute non-file URIs become UriImageSource, anything else a file name.
        public static implicit operator ImageSource(string source)
        {
            Uri uri;
            return source != null && Uri.TryCreate(source, UriKind.Absolute, out uri) && uri.Scheme != "file" ? FromUri(uri) : FromFile(source);
        }
    }

    public class FileImageSource : ImageSource
    {
        public string File { get; set; }
        public override string ToString() { return File; }
    }

    public class UriImageSource : ImageSource
    {
        public Uri Uri { get; set; }
        public bool CachingEnabled { get; set; } = true;
        public TimeSpan CacheValidity { get; set; } = TimeSpan.FromDays(1);
        public override string ToString() { return Uri?.ToString(); }
    }

    public class Image : View
    {
        private ImageSource m_source;
        private Aspect m_aspect;

        public ImageSource Source { get { return m_source; } set { Set(ref m_source, value); } }
        public Aspect Aspect { get { return m_aspect; } set { Set(ref m_aspect, value); } }
    }

    public class BoxView : View
    {
        private Color m_color = Color.Default;

        public Color Color { get { return m_color; } set { Set(ref m_color, value); } }
    }

    public class ToggledEventArgs : EventArgs
    {
        public bool Value { get; private set; }
        public ToggledEventArgs(bool value) { Value = value; }
    }

    public class Switch : View
    {
        private bool m_isToggled;
        private Color m_onColor = Color.Default, m_thumbColor = Color.Default;

        public event EventHandler<ToggledEventArgs> Toggled;

        public bool IsToggled { get { return m_isToggled; } set { if (Set(ref m_isToggled, value)) Toggled?.Invoke(this, new ToggledEventArgs(value)); } }
        public Color OnColor { get { return m_onColor; } set { Set(ref m_onColor, value); } }
        public Color ThumbColor { get { return m_thumbColor; } set { Set(ref m_thumbColor, value); } }
    }

    public class DateChangedEventArgs : EventArgs
    {
        public DateTime OldDate { get; private set; }
        public DateTime NewDate { get; private set; }
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate) { OldDate = oldDate; NewDate = newDate; }
    }

    public class DatePicker : View
    {
        private DateTime m_date = DateTime.Today;
        private string m_format = "d", m_fontFamily;
        private Color m_textColor = Color.Default;
        private double m_fontSize = 14;
        private FontAttributes m_fontAttributes;

        public event EventHandler<DateChangedEventArgs> DateSelected;

        // The date is kept without its time, as Xamarin.Forms does.
        public DateTime Date
        {
            get { return m_date; }
            set
            {
                DateTime old = m_date;
                // Any date is accepted here; Xamarin.Forms coerces Date into the picker's
                // MinimumDate to MaximumDate range, which this stub does not have.
                if (Set(ref m_date, value.Date))
                {
                    DateSelected?.Invoke(this, new DateChangedEventArgs(old, m_date));
                }
            }
        }

        public string Format { get { return m_format; } set { Set(ref m_format, value); } }
        public Color TextColor { get { return m_textColor; } set { Set(ref m_textColor, value); } }
        public double FontSize { get { return m_fontSize; } set { Set(ref m_fontSize, value); } }
        public string FontFamily { get { return m_fontFamily; } set { Set(ref m_fontFamily, value); } }
        public FontAttributes FontAttributes { get { return m_fontAttributes; } set { Set(ref m_fontAttributes, value); } }
    }

    public class TimePicker : View
    {
        private TimeSpan m_time;
        private string m_format = "t", m_fontFamily;
        private Color m_textColor = Color.Default;
        private double m_fontSize = 14;
        private FontAttributes m_fontAttributes;

        /// <summary>
        /// Any TimeSpan is kept here, negative ones or 24 hours and more included; Xamarin.Forms
        /// rejects such a Time with an ArgumentException.
        /// </summary>
        public TimeSpan Time { get { return m_time; } set { Set(ref m_time, value); } }
        public string Format { get { return m_format; } set { Set(ref m_format, value); } }
        public Color TextColor { get { return m_textColor; } set { Set(ref m_textColor, value); } }
        public double FontSize { get { return m_fontSize; } set { Set(ref m_fontSize, value); } }
        public string FontFamily { get { return m_fontFamily; } set { Set(ref m_fontFamily, value); } }
        public FontAttributes FontAttributes { get { return m_fontAttributes; } set { Set(ref m_fontAttributes, value); } }
    }

    public class Picker : View
    {
        /// <summary>
        /// Xamarin.Forms coerces SelectedIndex into -1 to Items.Count - 1, but this property stores
        /// any int; e.g. 5 with three items is kept, SelectedItem then gives null, and the value is
        /// only pulled back to 2 once the items change.
        /// </summary>
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1,
            propertyChanged: (b, o, n) => ((Picker)b).SelectedIndexChanged?.Invoke(b, EventArgs.Empty));

        private string m_title, m_fontFamily;
        private Color m_textColor = Color.Default, m_titleColor = Color.Default;
        private double m_fontSize = 14;
        private FontAttributes m_fontAttributes;

        public event EventHandler SelectedIndexChanged;

        public Picker()
        {
            ObservableCollection<string> items = new ObservableCollection<string>();
            items.CollectionChanged += (s, e) => { if (SelectedIndex >= Items.Count) SelectedIndex = Items.Count - 1; };
            Items = items;
        }

        public IList<string> Items { get; private set; }
        public int SelectedIndex { get { return (int)GetValue(SelectedIndexProperty); } set { SetValue(SelectedIndexProperty, value); } }
        public object SelectedItem { get { return SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex] : null; } set { SelectedIndex = Items.IndexOf(value as string); } }
        public string Title { get { return m_title; } set { Set(ref m_title, value); } }
        public Color TitleColor { get { return m_titleColor; } set { Set(ref m_titleColor, value); } }
        public Color TextColor { get { return m_textColor; } set { Set(ref m_textColor, value); } }
        public double FontSize { get { return m_fontSize; } set { Set(ref m_fontSize, value); } }
        public string FontFamily { get { return m_fontFamily; } set { Set(ref m_fontFamily, value); } }
        public FontAttributes FontAttributes { get { return m_fontAttributes; } set { Set(ref m_fontAttributes, value); } }
    }

    public abstract class WebViewSource : BindableObject
    {
        public static implicit operator WebViewSource(string url) { return new UrlWebViewSource { Url = url }; }
    }

    public class UrlWebViewSource : WebViewSource
    {
        public string Url { get; set; }
    }

    public class HtmlWebViewSource : WebViewSource
    {
        public string Html { get; set; }
    }

    public enum WebNavigationResult { Success = 1, Cancel, Timeout, Failure }

    public class WebNavigatingEventArgs : EventArgs
    {
        public string Url { get; private set; }
        public bool Cancel { get; set; }
        public WebNavigatingEventArgs(string url) { Url = url; }
    }

    public class WebNavigatedEventArgs : EventArgs
    {
        public string Url { get; private set; }
        public WebNavigationResult Result { get; private set; }
        public WebNavigatedEventArgs(string url, WebNavigationResult result) { Url = url; Result = result; }
    }

    public class WebView : View
    {
        private WebViewSource m_source;

        public event EventHandler<WebNavigatingEventArgs> Navigating;
        public event EventHandler<WebNavigatedEventArgs> Navigated;

        public WebViewSource Source { get { return m_source; } set { Set(ref m_source, value); } }

        // Host side: a page load starts and ends (returns false when the app cancelled it).
        public bool SendNavigating(string url)
        {
            WebNavigatingEventArgs args = new WebNavigatingEventArgs(url);
            Navigating?.Invoke(this, args);
            return !args.Cancel;
        }

        public void SendNavigated(string url, WebNavigationResult result)
        {
            Navigated?.Invoke(this, new WebNavigatedEventArgs(url, result));
        }
    }

    public interface IGestureRecognizer
    {
    }

    public class GestureRecognizer : Element, IGestureRecognizer
    {
    }

    public class TapGestureRecognizer : GestureRecognizer
    {
        public event EventHandler Tapped;


        // Host side: the view carrying this recognizer was tapped.
        public void SendTapped(View sender)
        {
            // Handlers get EventArgs.Empty here; Xamarin.Forms passes TappedEventArgs carrying
            // CommandParameter and also runs the recognizer's Command, so a handler that casts its
            // arguments to TappedEventArgs fails with this stub.
            Tapped?.Invoke(sender, EventArgs.Empty);
        }
    }
}
