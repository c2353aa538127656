// Stands in for Xamarin.Forms pages and navigation (Application, Page, ContentPage, NavigationPage, INavigation, alerts).
// Plain objects written from the repo's calls; nothing is drawn: a host watches Application.PageShown and Alert.Open.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Application : Element
    {
        private Page m_mainPage;

        public static Application Current { get; set; }

        // Raised with the page that becomes the visible one (for a NavigationPage, its current page).
        public static event Action<Page> PageShown;

        public Application()
        {
            Current = this;
        }

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public Page MainPage
        {
            get { return m_mainPage; }
            set
            {
                Page old = m_mainPage;
                if (!Set(ref m_mainPage, value))
                {
                    return;
                }
                if (old != null)
                {
                    old.SendDisappearing();
                    old.Parent = null;
                }
                if (value != null)
                {
                    value.Parent = this;
                    value.SendShown();
                    RaisePageShown(value);
                }
            }
        }

        public override IEnumerable<Element> LogicalChildren { get { if (m_mainPage != null) yield return m_mainPage; } }

        internal static void RaisePageShown(Page page)
        {
            NavigationPage nav = page as NavigationPage;
            PageShown?.Invoke(nav != null && nav.CurrentPage != null ? nav.CurrentPage : page);
        }
    }

    // An alert shown by Page.DisplayAlert, kept in Open until the host answers it.
    public class Alert
    {
        public static List<Alert> Open { get; } = new List<Alert>();

        private readonly TaskCompletionSource<bool> m_result = new TaskCompletionSource<bool>();

        public Page Page { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Accept { get; set; }
        public string Cancel { get; set; }

        internal Task<bool> Result { get { return m_result.Task; } }

        internal static Alert Show(Alert alert)
        {
            lock (Open)
            {
                Open.Add(alert);
            }
            return alert;
        }

        // Accept (true) or Cancel (false).
        public void Answer(bool accepted)
        {
            lock (Open)
            {
                if (!Open.Remove(this))
                {
                    return;
                }
            }
            m_result.TrySetResult(accepted);
        }
    }

    public class Page : VisualElement
    {
        public static double ScreenWidth = 360;
        public static double ScreenHeight = 640;

        private string m_title;
        private Thickness m_padding;

        public string Title { get { return m_title; } set { Set(ref m_title, value); } }
        public Thickness Padding { get { return m_padding; } set { if (Set(ref m_padding, value)) InvalidateSelf(); } }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() { return false; }

        internal void SendAppearing()
        {
            OnAppearing();
        }

        internal virtual void SendDisappearing()
        {
            OnDisappearing();
        }

        // Host side: the device's back key.
        public virtual bool SendBackButtonPressed()
        {
            return OnBackButtonPressed();
        }

        // The page becomes visible: OnAppearing, then the screen size through OnSizeAllocated.
        internal virtual void SendShown()
        {
            SendAppearing();
            SetBounds(new Rectangle(0, 0, ScreenWidth, ScreenHeight), true);
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return Alert.Show(new Alert { Page = this, Title = title, Message = message, Cancel = cancel }).Result;
        }

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return Alert.Show(new Alert { Page = this, Title = title, Message = message, Accept = accept, Cancel = cancel }).Result;
        }

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform
        {
            return new PlatformElementConfiguration<T, Page>();
        }
    }

    public class ContentPage : Page
    {
        private View m_content;

        public View Content { get { return m_content; } set { Xamarin.Forms.Layout.SetContent(this, ref m_content, value); } }

        public override IEnumerable<Element> LogicalChildren { get { if (m_content != null) yield return m_content; } }

        internal override void ArrangeChildren()
        {
            m_content?.Layout(new Rectangle(Padding.Left, Padding.Top, Math.Max(0, Width - Padding.HorizontalThickness), Math.Max(0, Height - Padding.VerticalThickness)));
        }
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        void InsertPageBefore(Page page, Page before);
        void RemovePage(Page page);
    }

    // A real page stack; the top page is the visible one while this is the application's MainPage.
    public class NavigationPage : Page, INavigation
    {
        private readonly List<Page> m_stack = new List<Page>();

        public NavigationPage()
        {
        }

        public NavigationPage(Page root)
        {
            m_stack.Add(root);
            root.Parent = this;
        }

        public Page CurrentPage { get { return m_stack.LastOrDefault(); } }
        public IReadOnlyList<Page> NavigationStack { get { return m_stack.ToList(); } }

        public override IEnumerable<Element> LogicalChildren { get { if (CurrentPage != null) yield return CurrentPage; } }

        private bool IsOnScreen { get { return Application.Current != null && Application.Current.MainPage == this; } }

        internal override void SendShown()
        {
            base.SendAppearing();
            CurrentPage?.SendShown();
            SetBounds(new Rectangle(0, 0, ScreenWidth, ScreenHeight), true);
        }

        internal override void SendDisappearing()
        {
            CurrentPage?.SendDisappearing();
            base.SendDisappearing();
        }

        internal override void ArrangeChildren()
        {
            CurrentPage?.Layout(new Rectangle(0, 0, Width, Height));
        }

        public override bool SendBackButtonPressed()
        {
            if (CurrentPage != null && CurrentPage.SendBackButtonPressed())
            {
                return true;
            }
            if (OnBackButtonPressed())
            {
                return true;
            }
            if (m_stack.Count > 1)
            {
                PopAsync();
                return true;
            }
            return false;
        }

        // Moves from the old top page to the new one: OnDisappearing, OnAppearing, size, PageShown.
        private void ChangeTop(Page oldTop)
        {
            Page top = CurrentPage;
            if (top == oldTop)
            {
                return;
            }
            OnPropertyChanged(nameof(CurrentPage));
            if (IsOnScreen)
            {
                oldTop?.SendDisappearing();
                if (top != null)
                {
                    top.SendShown();
                    if (CurrentPage == top)
                    {
                        Application.RaisePageShown(top);
                    }
                }
            }
        }

        public Task PushAsync(Page page)
        {
            return PushAsync(page, true);
        }

        /// <summary>
        /// The animated argument is ignored and the task returned here is already complete, unlike
        /// Xamarin.Forms, where the task finishes only after the push and any animation are done.
        /// </summary>
        public Task PushAsync(Page page, bool animated)
        {
            Page old = CurrentPage;
            m_stack.Add(page);
            page.Parent = this;
            ChangeTop(old);
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync()
        {
            return PopAsync(true);
        }

        /// <summary>
        /// The animated argument is ignored here too and the pop happens before the method returns,
        /// while in Xamarin.Forms the returned task completes when the pop and any animation
        /// finish.
        /// </summary>
        public Task<Page> PopAsync(bool animated)
        {
            if (m_stack.Count <= 1)
            {
                return Task.FromResult<Page>(null);
            }
            Page old = CurrentPage;
            m_stack.Remove(old);
            ChangeTop(old);
            old.Parent = null;
            return Task.FromResult(old);
        }

        public Task PopToRootAsync()
        {
            return PopToRootAsync(true);
        }

        public Task PopToRootAsync(bool animated)
        {
            if (m_stack.Count <= 1)
            {
                return Task.CompletedTask;
            }
            Page old = CurrentPage;
            List<Page> removed = m_stack.Skip(1).ToList();
            m_stack.RemoveRange(1, m_stack.Count - 1);
            ChangeTop(old);
            foreach (Page p in removed)
            {
                p.Parent = null;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// This stub does not check whether page is already in the stack or is null; Xamarin.Forms
        /// throws an ArgumentException for a page already on the stack and an ArgumentNullException
        /// for null.
        /// </summary>
        public void InsertPageBefore(Page page, Page before)
        {
            int index = m_stack.IndexOf(before);
            if (index < 0)
            {
                throw new ArgumentException("before must be in the navigation stack");
            }
            m_stack.Insert(index, page);
            page.Parent = this;
        }

        public void RemovePage(Page page)
        {
            Page old = CurrentPage;
            if (m_stack.Count <= 1 || !m_stack.Remove(page))
            {
                return;
            }
            ChangeTop(old);
            page.Parent = null;
        }
    }

    // Platform-specific configuration, as far as the pages ask for iOS safe-area insets.
    public interface IConfigPlatform { }

    public interface IPlatformElementConfiguration<out TConsumer, out TElement> where TConsumer : IConfigPlatform where TElement : Element
    {
    }

    internal class PlatformElementConfiguration<TConsumer, TElement> : IPlatformElementConfiguration<TConsumer, TElement> where TConsumer : IConfigPlatform where TElement : Element
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class iOS : IConfigPlatform { }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    using FormsElement = Xamarin.Forms.Page;

    public static class Page
    {
        // No notch on this device: insets are zero.
        public static Thickness SafeAreaInsets(this IPlatformElementConfiguration<iOS, FormsElement> config)
        {
            // This always returns a fresh zero Thickness, whereas Xamarin.Forms reads the page's
            // SafeAreaInsets bindable property, which the iOS renderer sets from the device's
            // actual insets.
            return new Thickness(0);
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    // The namespace exists for the files' usings.
    public enum WindowSoftInputModeAdjust { Pan, Resize, Unspecified }
}
