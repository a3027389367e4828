// Stand-in for the phone itself: starts the app on the UI thread, takes the user's touches and
// prints the page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace WindowsPhone
{
    public static class Emulator
    {
        static Dispatcher UI { get { return Deployment.Current.Dispatcher; } }

        static FrameworkElement Page { get { return (FrameworkElement)PhoneApplicationFrame.Current.Content; } }

        /// <summary>
        /// Creates the app, raises Launching, navigates the frame to the manifest's start page and
        /// raises that page's Loaded.
        /// </summary>
        public static void Start(Func<Application> create)
        {
            UI.Invoke(() =>
            {
                Assembly app = create().GetType().Assembly;
                PhoneApplicationService.Current.OnLaunching();
                XElement task = XElement.Load(app.GetManifestResourceStream("WMAppManifest.xml")).Descendants().First(e => e.Name.LocalName == "DefaultTask");
                PhoneApplicationFrame.Current.Navigate(new Uri("/" + (string)task.Attribute("NavigationPage"), UriKind.Relative));
                Page.OnLoaded();
            });
        }

        /// <summary>
        /// Does one touch on the UI thread: "type NAME TEXT", "tap NAME", "tap LIST ROW",
        /// "select LIST ROW", "hold LIST ROW HEADER" or "show".
        /// </summary>
        public static void Touch(string touch)
        {
            string[] words = touch.Split(' ');
            string rest = string.Join(" ", words.Skip(words[0] == "hold" ? 3 : 2));
            UI.Invoke(() =>
            {
                switch (words[0])
                {
                    case "type":
                        ((TextBox)Page.FindName(words[1])).Text = rest;
                        break;
                    case "tap":
                        (words.Length == 2 ? (Button)Page.FindName(words[1]) : All(Row(words)).OfType<Button>().First()).OnClick();
                        break;
                    case "select":
                        ((ListBox)Page.FindName(words[1])).SelectedIndex = int.Parse(words[2]);
                        break;
                    case "hold":
                        ContextMenu menu = All(Row(words)).Select(ContextMenuService.GetContextMenu).First(m => m != null);
                        menu.Items.OfType<MenuItem>().First(item => (string)item.Header == rest).OnClick();
                        break;
                    case "show":
                        Print(Page, "");
                        break;
                    default:
                        Console.WriteLine("Unknown touch: " + touch);
                        break;
                }
            });
        }

        /// <summary>
        /// Main: starts the app, then takes a touch a line from standard input until "back" or its
        /// end, and closes the app.
        /// </summary>
        public static void Run(Func<Application> create)
        {
            Start(create);
            string line;
            while ((line = Console.ReadLine()?.Trim()) != null && line != "back")
            {
                if (line != "")
                    Touch(line);
            }
            UI.Invoke(PhoneApplicationService.Current.OnClosing);
        }

        /// <summary>
        /// The phone comes back to the app after a chooser: Deactivated, Activated, then the page's
        /// Loaded again.
        /// </summary>
        internal static void ComeBack()
        {
            UI.BeginInvoke(() =>
            {
                PhoneApplicationService.Current.OnDeactivated();
                PhoneApplicationService.Current.OnActivated();
                Page.OnLoaded();
            });
        }

        static ListBoxItem Row(string[] words)
        {
            return ((ListBox)Page.FindName(words[1])).Rows[int.Parse(words[2])];
        }

        static IEnumerable<FrameworkElement> All(FrameworkElement element)
        {
            return new[] { element }.Concat(element.Kids.SelectMany(All));
        }

        static void Print(FrameworkElement element, string indent)
        {
            if (element.Visibility != Visibility.Visible)
                return;
            Console.WriteLine(indent + element.Describe());
            foreach (FrameworkElement kid in element.Kids)
                Print(kid, indent + "  ");
        }
    }
}
