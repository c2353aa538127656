// Stands in for Xamarin.Forms Device, DependencyService and the assembly attributes.
// Plain code written from the repo's calls; the host owns the UI thread and drains Device's queue.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string Android = "Android";
        public const string iOS = "iOS";
        public const string UWP = "UWP";

        private static readonly Queue<Action> s_pending = new Queue<Action>();

        public static string RuntimePlatform { get; set; } = Android;

        public static int PendingActionsCount
        {
            get { lock (s_pending) { return s_pending.Count; } }
        }

        // Only enqueues: the host runs the queue on its UI thread with RunPendingActions.
        public static void BeginInvokeOnMainThread(Action action)
        {
            lock (s_pending)
            {
                s_pending.Enqueue(action);
            }
        }

        // Runs queued actions in order, including those queued meanwhile, until none is left; true if any ran.
        public static bool RunPendingActions()
        {
            bool ran = false;
            while (true)
            {
                Action action;
                lock (s_pending)
                {
                    if (s_pending.Count == 0)
                    {
                        return ran;
                    }
                    action = s_pending.Dequeue();
                }
                action();
                ran = true;
            }
        }

        // Each tick enqueues the callback on the UI queue; the timer goes on while the callback returns true.
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    timer.Dispose();
                }
            }), null, interval, Timeout.InfiniteTimeSpan);
        }
    }

    public static class DependencyService
    {
        private static readonly Dictionary<Type, Type> s_types = new Dictionary<Type, Type>();
        private static readonly Dictionary<Type, object> s_instances = new Dictionary<Type, object>();

        public static void Register<T>() where T : class
        {
            Register<T, T>();
        }

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (s_types)
            {
                s_types[typeof(T)] = typeof(TImpl);
            }
        }

        // One shared instance per type: a registered type implementing T, else a [assembly: Dependency] one.
        public static T Get<T>() where T : class
        {
            lock (s_types)
            {
                Type impl = s_types.ContainsKey(typeof(T)) ? s_types[typeof(T)] : s_types.Values.FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
                if (impl == null)
                {
                    impl = AppDomain.CurrentDomain.GetAssemblies()
                        .SelectMany(a => a.GetCustomAttributes<DependencyAttribute>())
                        .Select(d => d.Implementor).FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
                }
                if (impl == null)
                {
                    return null;
                }
                object instance;
                if (!s_instances.TryGetValue(impl, out instance))
                {
                    instance = Activator.CreateInstance(impl);
                    s_instances[impl] = instance;
                }
                return (T)instance;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public Type Implementor { get; private set; }
        public DependencyAttribute(Type implementor) { Implementor = implementor; }
    }

    // Pairs an element type with its platform renderer; as in Xamarin.Forms, Handler is the element type
    // (the first argument) and Target the renderer type (the second).
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ExportRendererAttribute : Attribute
    {
        public Type Handler { get; private set; }
        public Type Target { get; private set; }
        public ExportRendererAttribute(Type handler, Type target) { Handler = handler; Target = target; }
    }
}

namespace Xamarin.Forms.Xaml
{
    // The namespace exists for the files' usings; nothing is compiled from XAML here.
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }
}

namespace Xamarin.Forms.Internals
{
    // The namespace exists for the files' usings.
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}
