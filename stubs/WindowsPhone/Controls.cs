// Stand-in for the phone SDK's and its toolkit's controls: what the app and its views use, with no
// layout or rendering; Describe() is the line the emulator's "show" prints.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement { }

    public class ContentControl : Control
    {
        object content;

        public object Content
        {
            get { return content; }
            set
            {
                content = value;
                if (value is FrameworkElement element)
                    element.Parent = this;
            }
        }

        internal override IEnumerable<FrameworkElement> Kids
        {
            get
            {
                if (content is FrameworkElement element)
                    yield return element;
            }
        }
    }

    public class UIElementCollection : Collection<FrameworkElement>
    {
        readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner) { this.owner = owner; }

        protected override void InsertItem(int index, FrameworkElement item)
        {
            base.InsertItem(index, item);
            item.Parent = owner;
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        internal override IEnumerable<FrameworkElement> Kids { get { return Children; } }
    }

    public class StackPanel : Panel { }

    public class Button : ContentControl
    {
        public event EventHandler<RoutedEventArgs> Click;
        internal void OnClick() { Click?.Invoke(this, new RoutedEventArgs()); }
        internal override string Describe() { return base.Describe() + (Content is string text ? ": " + text : ""); }
    }

    public class TextBox : Control
    {
        public string Text { get; set; } = "";
        internal override string Describe() { return base.Describe() + ": " + Text; }
    }

    public class TextBlock : FrameworkElement
    {
        /// <summary>
        /// Starts as null here; the phone SDK's TextBlock starts with an empty string.
        /// </summary>
        public string Text { get; set; }
        internal override string Describe() { return base.Describe() + ": " + Text; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        internal override string Describe() { return base.Describe() + " " + (Source as BitmapImage)?.UriSource; }
    }

    public class ProgressBar : Control
    {
        public double Value { get; set; }
        public bool IsIndeterminate { get; set; }
        internal override string Describe() { return base.Describe() + ": " + (IsIndeterminate ? "busy" : Value.ToString()); }
    }

    public class DataTemplate
    {
        internal Func<FrameworkElement> LoadContent;
    }

    public class SelectionChangedEventArgs : RoutedEventArgs { }

    public class ItemContainerGenerator
    {
        readonly List<ListBoxItem> rows;

        internal ItemContainerGenerator(List<ListBoxItem> rows) { this.rows = rows; }

        public FrameworkElement ContainerFromItem(object item) { return rows.Find(row => Equals(row.Content, item)); }
    }

    /// <summary>
    /// Shows a row per item of ItemsSource, made anew from ItemTemplate whenever the source
    /// changes; the selection follows its item and is cleared when the item goes.
    /// </summary>
    public class ListBox : Control
    {
        IEnumerable itemsSource;
        int selectedIndex = -1;
        internal readonly List<ListBoxItem> Rows = new List<ListBoxItem>();

        public ListBox() { ItemContainerGenerator = new ItemContainerGenerator(Rows); }

        public DataTemplate ItemTemplate { get; set; }
        public ItemContainerGenerator ItemContainerGenerator { get; private set; }
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged old)
                    old.CollectionChanged -= ItemsChanged;
                if (value is INotifyCollectionChanged fresh)
                    fresh.CollectionChanged += ItemsChanged;
                itemsSource = value;
                ItemsChanged(null, null);
            }
        }

        public object SelectedItem { get { return selectedIndex < 0 ? null : Rows[selectedIndex].Content; } }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value == selectedIndex)
                    return;
                selectedIndex = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            }
        }

        internal override IEnumerable<FrameworkElement> Kids { get { return Rows; } }

        void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            object selected = SelectedItem;
            Rows.Clear();
            foreach (object item in itemsSource ?? new object[0])
                Rows.Add(new ListBoxItem(item, ItemTemplate.LoadContent()) { Parent = this });
            SelectedIndex = selected == null ? -1 : Rows.FindIndex(row => Equals(row.Content, selected));
        }
    }

    public class ListBoxItem : ContentControl
    {
        readonly FrameworkElement visual;

        internal ListBoxItem(object item, FrameworkElement visual)
        {
            this.visual = visual;
            visual.Parent = this;
            Content = item;
            DataContext = item;
        }

        internal override IEnumerable<FrameworkElement> Kids { get { yield return visual; } }

        internal override string Describe() { return "row " + ((ListBox)Parent).Rows.IndexOf(this); }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : ContentControl { }

    public class PhoneApplicationFrame : ContentControl
    {
        public PhoneApplicationFrame() { Current = this; }

        internal static PhoneApplicationFrame Current { get; private set; }

        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        /// <summary>
        /// Shows a new instance of the page class named by the x:Class of the XAML at source.
        /// </summary>
        public bool Navigate(Uri source)
        {
            // The new page is in place and Navigated has been raised before this returns, and no
            // back stack is kept, whereas the phone's frame navigates asynchronously and raises
            // Navigated later.
            try
            {
                Content = Activator.CreateInstance(Xaml.ClassOf(source));
            }
            catch (Exception e)
            {
                var failed = new NavigationFailedEventArgs(e);
                NavigationFailed?.Invoke(this, failed);
                if (!failed.Handled)
                    throw;
                return false;
            }
            Navigated?.Invoke(this, new NavigationEventArgs());
            return true;
        }
    }

    public class PerformanceProgressBar : ProgressBar { }

    public class ContextMenu : FrameworkElement
    {
        public ContextMenu() { Items = new UIElementCollection(this); }
        public UIElementCollection Items { get; private set; }
    }

    public class MenuItem : FrameworkElement
    {
        public object Header { get; set; }
        public event EventHandler<RoutedEventArgs> Click;
        internal void OnClick() { Click?.Invoke(this, new RoutedEventArgs()); }
    }

    public static class ContextMenuService
    {
        static readonly ConditionalWeakTable<FrameworkElement, ContextMenu> menus = new ConditionalWeakTable<FrameworkElement, ContextMenu>();

        public static ContextMenu GetContextMenu(FrameworkElement element)
        {
            return menus.TryGetValue(element, out ContextMenu menu) ? menu : null;
        }

        /// <summary>
        /// The menu's parent is its owner, so its items share the owner's DataContext.
        /// </summary>
        public static void SetContextMenu(FrameworkElement element, ContextMenu value)
        {
            menus.AddOrUpdate(element, value);
            value.Parent = element;
        }
    }
}
