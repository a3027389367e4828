// Stand-in for the phone SDK's System.Windows types: only the members the app and its views use.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Data;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { OK, Cancel }

    public class RoutedEventArgs : EventArgs { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception exception) { ExceptionObject = exception; }
        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }

    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Application
    {
        public Application() { Current = this; }
        public static Application Current { get; private set; }
        public Dictionary<object, object> Resources { get; } = new Dictionary<object, object>();
        public List<object> ApplicationLifetimeObjects { get; } = new List<object>();
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void OnUnhandledException(ApplicationUnhandledExceptionEventArgs e) { UnhandledException?.Invoke(this, e); }

        public static void LoadComponent(object component, Uri resourceLocator) { Xaml.Load(component, resourceLocator); }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    /// <summary>
    /// Prints what the phone would show; with OK and Cancel it reads the answer, "ok" or "cancel", as
    /// the next input line.
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText) { return Show(messageBoxText, "", MessageBoxButton.OK); }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine("MessageBox: " + caption + ": " + messageBoxText);
            if (button == MessageBoxButton.OK)
                return MessageBoxResult.OK;
            return Console.ReadLine()?.Trim() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }
    }

    /// <summary>
    /// An element of the page tree: DataContext is inherited from Parent, and setting either
    /// re-applies the bindings below.
    /// </summary>
    public class FrameworkElement : UIElement
    {
        FrameworkElement parent;
        object dataContext;
        bool hasDataContext;
        internal readonly List<Binding> Bindings = new List<Binding>();

        public string Name { get; set; }

        public FrameworkElement Parent
        {
            get { return parent; }
            internal set { parent = value; Rebind(); }
        }

        public object DataContext
        {
            get { return hasDataContext ? dataContext : parent?.DataContext; }
            set { dataContext = value; hasDataContext = true; Rebind(); }
        }

        public event EventHandler<RoutedEventArgs> Loaded;

        internal void OnLoaded() { Loaded?.Invoke(this, new RoutedEventArgs()); }

        internal virtual IEnumerable<FrameworkElement> Kids { get { yield break; } }

        internal virtual string Describe() { return GetType().Name + (Name == null ? "" : " " + Name); }

        public object FindName(string name)
        {
            // The search covers this element and then its whole tree depth-first, returning the
            // first match, so names inside list rows are found too; the SDK's FindName looks only
            // in the XAML namescope, which does not include template content.
            if (Name == name)
                return this;
            foreach (FrameworkElement kid in Kids)
            {
                object found = kid.FindName(name);
                if (found != null)
                    return found;
            }
            return null;
        }

        void Rebind()
        {
            foreach (Binding binding in Bindings)
                binding.Apply();
            foreach (FrameworkElement kid in Kids)
                kid.Rebind();
        }
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    /// <summary>
    /// A one-way binding of a target's property to a property of its DataContext ("" for the
    /// DataContext itself), following the source's PropertyChanged.
    /// </summary>
    internal class Binding
    {
        object source;
        internal FrameworkElement Target;
        internal PropertyInfo Property;
        internal string Path;
        internal IValueConverter Converter;

        internal void Apply()
        {
            object now = Target.DataContext;
            if (now != source)
            {
                if (source is INotifyPropertyChanged old)
                    old.PropertyChanged -= Changed;
                if (now is INotifyPropertyChanged fresh)
                    fresh.PropertyChanged += Changed;
                source = now;
            }
            if (now == null)
                return;
            // A path that names no property of the source throws here; the SDK's binding does not
            // throw for a bad path and only reports it to the debug output.
            object value = Path == "" ? now : now.GetType().GetProperty(Path).GetValue(now);
            if (Converter != null)
                value = Converter.Convert(value, Property.PropertyType, null, CultureInfo.CurrentCulture);
            Property.SetValue(Target, Xaml.Coerce(value, Property.PropertyType));
        }

        void Changed(object sender, PropertyChangedEventArgs e)
        {
            // Only a change naming exactly this path re-applies the binding; the SDK also
            // refreshes every binding on the source when PropertyName is empty.
            if (e.PropertyName == Path)
                Apply();
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// The phone's one UI thread: runs queued actions in order. An action's exception goes to
    /// Application.UnhandledException and, unless handled there, ends the app.
    /// </summary>
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            new Thread(Run) { IsBackground = true, Name = "UI" }.Start();
        }

        public void BeginInvoke(Action a) { queue.Add(a); }

        internal void Invoke(Action a)
        {
            var done = new ManualResetEventSlim();
            queue.Add(() => { try { a(); } finally { done.Set(); } });
            done.Wait();
        }

        void Run()
        {
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    var args = new ApplicationUnhandledExceptionEventArgs(e);
                    Application.Current?.OnUnhandledException(args);
                    if (!args.Handled)
                    {
                        Console.WriteLine("Unhandled exception: " + e);
                        Environment.Exit(1);
                    }
                }
            }
        }
    }
}

namespace System.Windows.Media
{
    public class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs { }

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }
}

// Placeholders, only so that MainPage.xaml.cs's usings compile.
namespace System.Windows.Ink
{
    internal class Placeholder { }
}

namespace System.Windows.Media.Animation
{
    internal class Placeholder { }
}
