// Stands in for the device (the Android OS, its screen, touch, FCM and the gallery): starts MainActivity as Android does,
// prints the shown screen as numbered lines and carries out one command a line from standard input.
// Usage: dotnet run --project example [-- SERVER_URL]   (commands: see Help)
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Firebase.Messaging;
using Ixreza;
using Ixreza.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Launcher = Xamarin.Essentials.Launcher;
using AlertDialog = Android.App.AlertDialog;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using EditText = Android.Widget.EditText;
using Intent = Android.Content.Intent;
using NotificationManagerCompat = AndroidX.Core.App.NotificationManagerCompat;
using NumberPicker = Android.Widget.NumberPicker;
using Result = Android.App.Result;

namespace Example
{
    /// <summary>
    /// Program keeps shared static state between Show and Command: every "N" in a command refers to
    /// the numbered lines printed by the most recent Show, so each command must come after the
    /// screen it talks about.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed when a numbered command has no number, a number that is not an integer, a number
        /// outside 1..lines shown, or an unknown verb; for "ok", N is the 1-based button of the
        /// open dialog or alert.
        /// </summary>
        const string Help = "commands: tap N | text N VALUE | pick N INDEX | date N yyyy-MM-dd | time N HH:mm | toggle N | back | ok N | push BODY | image PATH | wait | quit";

        /// <summary>
        /// DataManager must keep a private instance bool field named m_pendingRequest; if it does
        /// not, GetField gives null and the first check in Run throws out of the wait loop.
        /// </summary>
        static readonly FieldInfo s_pendingRequest = typeof(DataManager).GetField("m_pendingRequest", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Index n-1 holds the element printed as line n; Show clears and refills it, so a number
        /// stays valid only until the next screen is printed.
        /// </summary>
        static readonly List<VisualElement> s_lines = new List<VisualElement>();
        static MainActivity s_activity;
        /// <summary>
        /// Counts of Launcher.OpenedUris and NotificationManagerCompat.Posted entries already
        /// printed; Show prints from these positions on and advances them, so each URI or
        /// notification appears once.
        /// </summary>
        static int s_shownUris, s_shownNotifications;

        public static void Main(string[] args)
        {
            // UTF-8 output so page texts outside ASCII print as they are.
            Console.OutputEncoding = Encoding.UTF8;
            // Only the first argument is used, as the server URL; with none, the environment keeps
            // whatever IXREZA_SERVER it already has.
            Start(args.Length > 0 ? args[0] : null);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines and lines starting with # are skipped without an echo, so a script
                // fed on standard input can carry its own notes.
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                // The echo puts each command in the transcript right above the screen it led to.
                Console.WriteLine("> " + line);
                if (line == "quit")
                {
                    break;
                }
                Step(line);
            }
            // Reached on "quit" or at end of input; Environment.Exit ends the process even if
            // other threads are still running.
            Environment.Exit(0);
        }

        // Starts the app as Android does and prints its first screen.
        public static void Start(string server)
        {
            if (server != null)
            {
                Environment.SetEnvironmentVariable("IXREZA_SERVER", server);
            }
            s_activity = new MainActivity();
            // PerformCreate must come first: it installs the UI SyncContext and runs OnCreate
            // before OnStart; the FCM token is handed over last, and inside Run, so its
            // continuations are drained and its errors printed.
            Run(() =>
            {
                s_activity.PerformCreate(null);
                s_activity.PerformStart();
                new MyFirebaseMessagingService().OnNewToken("example-fcm-token");
            });
            Show();
        }

        // Carries out one command and prints the screen it leads to.
        public static void Step(string line)
        {
            // Show runs even when the command failed, since Run only prints the error, so the user
            // always sees the current screen.
            Run(() => Command(line));
            Show();
        }

        // Does the action on the UI thread, then runs the UI queue until no reply is pending and nothing ran for 600 ms (CalendarPage polls a busy DataManager every 500 ms);
        // like a user, it waits a few seconds more while the page shows its loading popup.
        static void Run(Action action)
        {
            try
            {
                // An exception here is printed, not rethrown, and the UI queue is still drained
                // afterwards.
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine("[error] " + e);
            }
            // quiet measures time since the last sign of activity and total caps the whole wait at
            // 60 s, so a page that never settles cannot hold the loop forever.
            Stopwatch quiet = Stopwatch.StartNew(), total = Stopwatch.StartNew();
            // Example: if some action runs every 100 ms, quiet restarts each time and the loop
            // ends only at 60 s; once nothing happens, it ends about 600 ms after the last
            // activity.
            while (quiet.ElapsedMilliseconds < 600 && total.ElapsedMilliseconds < 60000)
            {
                bool ran;
                try
                {
                    // UpdateRenderers follows the queue so elements added by those actions get
                    // renderers before the next command looks for a picker's native control.
                    ran = Device.RunPendingActions();
                    Platform.UpdateRenderers();
                }
                catch (Exception e)
                {
                    Console.WriteLine("[error] " + e);
                    // A throw counts as activity, so the queue gets another pass instead of ending
                    // the wait.
                    ran = true;
                }
                // The LoadingPopup check applies only in the first 5 s; a popup still shown after
                // that no longer restarts the quiet timer.
                if (ran || (bool)s_pendingRequest.GetValue(DataManager.GetInstance) || AppManager.GetInstance.AreTherePendingRequests()
                    || (total.ElapsedMilliseconds < 5000 && Shown(Application.Current?.MainPage).OfType<LoadingPopup>().Any()))
                {
                    quiet.Restart();
                }
                // A 20 ms sleep between passes lets real time pass for timers such as the 500 ms
                // poll.
                Thread.Sleep(20);
            }
        }

        static void Command(string line)
        {
            // At most three parts, so "text 4 hello world" keeps "hello world" whole as the value.
            string[] parts = line.Split(' ', 3);
            // rest is everything after the verb, trimmed, for the commands that take no line
            // number; "push Hello there" gives "Hello there".
            string rest = line.Substring(parts[0].Length).Trim();
            switch (parts[0])
            {
                // Does nothing itself; Run still drains the queue, so delayed work shows on the
                // next screen.
                case "wait":
                    return;
                case "back":
                    Application.Current.MainPage.SendBackButtonPressed();
                    return;
                case "ok":
                    // A non-numeric argument makes int.Parse throw, which Run prints.
                    Ok(int.Parse(rest));
                    return;
                case "push":
                    // The notification body is rest, sent with an empty data dictionary.
                    new MyFirebaseMessagingService().OnMessageReceived(new RemoteMessage(rest, new Dictionary<string, string>()));
                    return;
                case "image":
                    Gallery(rest);
                    return;
            }
            // From here on every command needs a line number from the last screen.
            if (parts.Length < 2 || !int.TryParse(parts[1], out int n) || n < 1 || n > s_lines.Count)
            {
                Console.WriteLine(Help);
                return;
            }
            VisualElement element = s_lines[n - 1];
            // A missing value becomes "", so "pick 3" with no index fails in int.Parse and Run
            // prints the error.
            string value = parts.Length > 2 ? parts[2] : "";
            switch (parts[0])
            {
                case "tap":
                    Tap(element);
                    break;
                // The casts in these cases throw when line N is of another kind; Run prints the
                // exception.
                case "text":
                    ((InputView)element).Text = value;
                    break;
                case "pick":
                    Pick((Picker)element, int.Parse(value));
                    break;
                // The date must be exactly yyyy-MM-dd, e.g. "date 5 2024-03-09"; it sets the date
                // directly without opening a dialog.
                case "date":
                    ((DatePicker)element).Date = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    break;
                // For a TimeSpan, "hh" is hours 0–23, so "time 6 14:30" gives 14 h 30 min.
                case "time":
                    ((TimePicker)element).Time = TimeSpan.ParseExact(value, "hh\\:mm", CultureInfo.InvariantCulture);
                    break;
                // Flips the switch whatever its current state.
                case "toggle":
                    ((Switch)element).IsToggled = !((Switch)element).IsToggled;
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        // A tap reaches the element itself, or the nearest one around it that takes taps.
        static void Tap(VisualElement element)
        {
            if (element is Button button)
            {
                button.SendClicked();
                return;
            }
            if (element is Switch toggle)
            {
                toggle.IsToggled = !toggle.IsToggled;
                return;
            }
            // A picker takes the tap through its native control only if it has a PickerRenderer
            // and the click is handled; otherwise the search for tap gestures below runs.
            if (element is Picker picker && PickerControl(picker)?.PerformClick() == true)
            {
                return;
            }
            // Walks outward through the parents; the first element with any tap recognizer gets
            // all of them fired, with itself as sender. If no ancestor has one, the tap does
            // nothing and prints nothing.
            for (Element e = element; e != null; e = e.Parent)
            {
                List<TapGestureRecognizer> taps = Taps(e);
                if (taps.Count > 0)
                {
                    // The cast holds because Taps returns recognizers only for a View.
                    taps.ForEach(t => t.SendTapped((View)e));
                    return;
                }
            }
        }

        // Through the renderer's dialog where it opens one (CustomPickerRenderer), else as the platform picker does.
        static void Pick(Picker picker, int index)
        {
            EditText control = PickerControl(picker);
            // The order matters: the click must open a dialog, leaving AlertDialog.Current set,
            // before the wheel is looked for in it.
            if (control != null && control.PerformClick() && AlertDialog.Current != null)
            {
                AlertDialog dialog = AlertDialog.Current;
                NumberPicker wheel = FindView<NumberPicker>(dialog.View);
                // A dialog without a NumberPicker is still answered with its positive button,
                // leaving the index unused.
                if (wheel != null)
                {
                    wheel.Value = index;
                }
                dialog.Answer(Android.Content.DialogButtonType.Positive);
            }
            else
            {
                // No renderer dialog opened, so the index is set on the Forms picker directly.
                picker.SelectedIndex = index;
            }
        }

        static void Ok(int n)
        {
            // A native dialog takes precedence over a Forms alert; n is 1-based, so "ok 2" answers
            // the button at index 1.
            if (AlertDialog.Current != null)
            {
                AlertDialog.Current.Answer(n - 1);
                return;
            }
            Alert alert = Alert.Open.LastOrDefault();
            // Answers the most recent alert; true only for button 1 of a two-button alert. A
            // one-button alert always gets false, whatever n is, and with no alert open nothing
            // happens.
            alert?.Answer(alert.Accept != null && n == 1);
        }

        // The gallery's answer: a picked file (as a media document), or cancelled when no path is given.
        static void Gallery(string path)
        {
            if (s_activity.PendingRequestCode != MainActivity.PickImageId)
            {
                Console.WriteLine("(no gallery pick is pending)");
                return;
            }
            // "image" with nothing after it cancels the pick with no data.
            if (path.Length == 0)
            {
                s_activity.PerformActivityResult(MainActivity.PickImageId, Result.Canceled, null);
                return;
            }
            // The document id is "image:" followed by the full path; a relative path is resolved
            // against the current directory.
            Intent intent = new Intent { Data = Android.Provider.DocumentsContract.BuildDocumentUri("com.android.providers.media.documents", "image:" + Path.GetFullPath(path)) };
            s_activity.PerformActivityResult(MainActivity.PickImageId, Result.Ok, intent);
        }

        static void Show()
        {
            s_lines.Clear();
            Page page = Application.Current?.MainPage;
            // For a NavigationPage, the page on top of its stack is shown instead of the
            // container.
            page = page is NavigationPage navigation ? navigation.CurrentPage : page;
            Console.WriteLine("== " + (page == null ? "(no page)" : page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : " " + Q(page.Title))));
            if (page != null)
            {
                Print(page, "");
            }
            // Alert buttons are numbered in the same order Ok reads them: [1] Accept, [2] Cancel,
            // or [1] Cancel alone.
            foreach (Alert alert in Alert.Open.ToList())
            {
                string[] buttons = alert.Accept != null ? new[] { alert.Accept, alert.Cancel } : new[] { alert.Cancel };
                Console.WriteLine("   ALERT " + Q(alert.Title) + " " + Q(alert.Message) + Buttons(buttons));
            }
            AlertDialog dialog = AlertDialog.Current;
            if (dialog != null)
            {
                // When the dialog holds a NumberPicker, its displayed values are listed so the
                // user can choose an index for "pick".
                string[] values = FindView<NumberPicker>(dialog.View)?.GetDisplayedValues();
                Console.WriteLine("   DIALOG " + Q(dialog.Title) + (values == null ? "" : " " + string.Join(" | ", values)) + Buttons(dialog.ButtonTexts));
            }
            for (; s_shownUris < Launcher.OpenedUris.Count; s_shownUris++)
            {
                Console.WriteLine("   OPENED " + Launcher.OpenedUris[s_shownUris]);
            }
            for (; s_shownNotifications < NotificationManagerCompat.Posted.Count; s_shownNotifications++)
            {
                Android.App.Notification notification = NotificationManagerCompat.Posted[s_shownNotifications].Notification;
                Console.WriteLine("   NOTIFICATION " + Q(notification.ContentTitle) + " " + Q(notification.ContentText));
            }
            if (s_activity.PendingRequestCode == MainActivity.PickImageId)
            {
                Console.WriteLine("   GALLERY open: answer with 'image PATH' (or 'image' to cancel)");
            }
        }

        // Visible elements in order; a tappable layout is one line with its texts, followed by the inputs inside it.
        static void Print(Element element, string indent)
        {
            // An invisible element hides its whole subtree, both from printing and from numbering.
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            string text = Describe(element);
            if (text != null)
            {
                // Only elements that Describe turns into text get a number, and only they deepen
                // the indent of their children.
                s_lines.Add((VisualElement)element);
                Console.WriteLine($"{s_lines.Count,3}. {indent}{text}");
                indent += "  ";
            }
            // A layout that got its own line (a tappable one) already shows its texts there, so
            // only children that contain inputs are printed beneath it.
            bool summarized = text != null && element is Layout;
            foreach (Element child in element.LogicalChildren)
            {
                if (!summarized || HasInput(child))
                {
                    Print(child, indent);
                }
            }
        }

        /// <summary>
        /// Visible elements in pre-order, the element before its children; Run uses it to spot a
        /// LoadingPopup.
        /// </summary>
        static IEnumerable<Element> Shown(Element element)
        {
            if (element == null || (element is VisualElement visual && !visual.IsVisible))
            {
                return Enumerable.Empty<Element>();
            }
            return new[] { element }.Concat(element.LogicalChildren.SelectMany(Shown));
        }

        static string Describe(Element element)
        {
            string kind = element.GetType().Name;
            string tap = Taps(element).Count > 0 ? " [tap]" : "";
            switch (element)
            {
                case Button button:
                    return kind + " " + Q(button.Text) + " [tap]";
                case Label label:
                    string text = label.Text ?? label.FormattedText?.ToString();
                    // Labels with neither text nor a tap get no line; FormattedText is used when
                    // Text is null.
                    return string.IsNullOrEmpty(text) && tap == "" ? null : kind + " " + Q(text) + tap;
                case InputView input:
                    return kind + " " + Q(input.Text) + (string.IsNullOrEmpty(input.Placeholder) ? "" : " (" + input.Placeholder + ")") + " [text]";
                case Picker picker:
                    // Items are listed with their indexes for "pick"; a selected item that is not
                    // a string shows as "".
                    return kind + " " + Q(picker.Title) + " = " + Q(picker.SelectedItem as string) + " {" + string.Join(" | ", picker.Items.Select((s, i) => i + ":" + s)) + "} [pick]";
                case DatePicker date:
                    return kind + " " + date.Date.ToString("yyyy-MM-dd") + " [date]";
                case TimePicker time:
                    return kind + " " + time.Time.ToString("hh\\:mm") + " [time]";
                case Switch toggle:
                    return kind + " " + (toggle.IsToggled ? "on" : "off") + " [toggle]";
                case Image image:
                    // Images get a line only when tappable or loaded from a URI.
                    return tap != "" || image.Source is UriImageSource ? kind + " " + Source(image.Source) + tap : null;
                default:
                    // Any other element gets a line only when it takes taps; its line carries the
                    // texts of its visible descendants joined by spaces.
                    return tap == "" ? null : kind + " " + Q(string.Join(" ", Texts(element))) + tap;
            }
        }

        static string Source(ImageSource source)
        {
            return source is UriImageSource uri ? uri.Uri?.ToString() : source?.ToString();
        }

        static IEnumerable<string> Texts(Element element)
        {
            // Invisible children are dropped together with their subtrees; for each visible child
            // its own text comes before the texts nested inside it.
            foreach (Element child in element.LogicalChildren.Where(c => !(c is VisualElement v) || v.IsVisible))
            {
                string text = (child as Label)?.Text ?? (child as Button)?.Text ?? Source((child as Image)?.Source);
                if (!string.IsNullOrEmpty(text))
                {
                    yield return text;
                }
                foreach (string inner in Texts(child))
                {
                    yield return inner;
                }
            }
        }

        static bool HasInput(Element element)
        {
            // True for a visible input control, a tappable element, or any element with such a
            // descendant; an invisible element is false even if it contains inputs.
            return (!(element is VisualElement v) || v.IsVisible) && (element is Button || element is InputView || element is Picker || element is DatePicker
                || element is TimePicker || element is Switch || Taps(element).Count > 0 || element.LogicalChildren.Any(HasInput));
        }

        static List<TapGestureRecognizer> Taps(Element element)
        {
            // A non-View element gives an empty list, never null.
            return (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() ?? new List<TapGestureRecognizer>();
        }

        static EditText PickerControl(Picker picker)
        {
            // Null when the picker has no renderer yet or its renderer is not a PickerRenderer.
            return (Platform.GetRenderer(picker) as PickerRenderer)?.Control;
        }

        /// <summary>
        /// Depth-first: the view itself, then each child in order; the first match wins.
        /// </summary>
        static T FindView<T>(AView view) where T : AView
        {
            if (view is T found)
            {
                return found;
            }
            for (int i = 0; view is AViewGroup group && i < group.ChildCount; i++)
            {
                T inner = FindView<T>(group.GetChildAt(i));
                if (inner != null)
                {
                    return inner;
                }
            }
            return null;
        }

        static string Buttons(IEnumerable<string> buttons)
        {
            // 1-based button numbers, the same numbers "ok N" takes.
            return string.Concat(buttons.Select((b, i) => "  [" + (i + 1) + "] " + b));
        }

        static string Q(string text)
        {
            // Null becomes "" and newlines become spaces, so each element stays on one printed
            // line.
            return "\"" + (text ?? "").Replace("\n", " ") + "\"";
        }
    }
}
