/*
 * End-to-end tests that run the app against a local catalogue web host and drive it through
 * Emulator touch commands. The static constructor starts the host on a free loopback port, sends
 * all WebRequest traffic through it as the default proxy, and redirects Console output into one
 * shared writer. Each test resets isolated storage and launches App through Start, then checks
 * printed lines and page controls. WaitFor polls these conditions on the UI dispatcher. Through
 * swaps the proxy for one block of steps so requests fail or reach a hand-written listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Common.ValueConverters;
using Microsoft.Extensions.Hosting;
using Microsoft.Xna.Framework.Media;
using R1ng3d.ViewModel;
using WindowsPhone;
using Xunit;

namespace R1ng3d.Tests
{
    /// <summary>
    /// Starts the catalogue stand-in, then the app on the phone stand-in as the phone does, and
    /// drives it with touches, reading the page and what the phone prints.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Tests clear its builder before a step, so the Contains checks that follow see only what
        /// the app printed after that point.
        /// </summary>
        static readonly StringWriter phone = new StringWriter();

        static JobTests()
        {
            // Port 0 lets the system choose a free port, and catalogue.Urls then holds the address
            // actually bound after Start.
            var catalogue = Catalogue.Site.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" });
            catalogue.Start();
            // Because the catalogue is set as the proxy rather than as the target, the app's
            // requests to its usual hosts reach the catalogue with their URLs unchanged.
            WebRequest.DefaultWebProxy = new WebProxy(catalogue.Urls.First());
            // From here on, message boxes, media player states and shown elements are read from
            // what the phone prints to Console.
            Console.SetOut(phone);
        }

        /// <summary>
        /// Empties the app's isolated storage, puts the given files in it and starts the app.
        /// </summary>
        static void Start(params string[] files)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Every file is deleted first, so a test begins with exactly the named files, each
                // one byte long.
                foreach (string name in store.GetFileNames())
                    store.DeleteFile(name);
                foreach (string name in files)
                    using (var file = store.CreateFile(name))
                        file.WriteByte(1);
            }
            Emulator.Start(() => new App());
            // The condition runs on the dispatcher after the app's startup work has been queued,
            // and clearing the output there drops the lines printed during startup.
            WaitFor(() => { phone.GetStringBuilder().Clear(); return true; });
        }

        static FrameworkElement Page
        {
            get { return (FrameworkElement)((App)Application.Current).RootFrame.Content; }
        }

        static bool Listed(string name)
        {
            // ContainerFromItem returns null until the list box has built a container for the
            // item, so this is false both for an absent file and for one not yet rendered. Callers
            // therefore only use it inside WaitFor.
            return ((ListBox)Page.FindName("lstisostore")).ItemContainerGenerator.ContainerFromItem(name) != null;
        }

        static bool Stored(string name)
        {
            // Storage is read directly rather than through the list, so tests can check the file
            // and its listing separately.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                return store.FileExists(name);
        }

        static ProgressBar Loading
        {
            get { return (ProgressBar)Page.FindName("progLoading"); }
        }

        static void Search(string text)
        {
            Emulator.Touch("type txtSearch " + text);
            Emulator.Touch("tap btnSearch");
            // The search counts as finished once the progress bar leaves indeterminate mode.
            WaitFor(() => !Loading.IsIndeterminate);
        }

        /// <summary>
        /// Runs the steps with the web reached through the given proxy instead of the catalogue.
        /// </summary>
        static void Through(string proxy, Action steps)
        {
            // The previous proxy is restored in finally, so a failed assertion inside steps does
            // not leave later tests pointed at the wrong proxy.
            IWebProxy catalogue = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy(proxy);
            try
            {
                steps();
            }
            finally
            {
                WebRequest.DefaultWebProxy = catalogue;
            }
        }

        /// <summary>
        /// Used as a proxy address that the app cannot reach, so its requests take the error path
        /// that shows a message box.
        /// </summary>
        const string Offline = "http://127.0.0.1:1";

        /// <summary>
        /// Waits, for at most 30 seconds, until the condition holds on the UI thread.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                bool done = false;
                using (var checkedOnUI = new ManualResetEventSlim())
                {
                    // Conditions read UI objects, so they run on the dispatcher while the test
                    // thread blocks on the event until the result is set.
                    Deployment.Current.Dispatcher.BeginInvoke(() => { done = condition(); checkedOnUI.Set(); });
                    checkedOnUI.Wait();
                }
                if (done)
                    return;
                // The assertion fails the test once 30 seconds have passed. With a 50 ms sleep
                // between rounds, that allows roughly 600 checks at most.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void StartShowsMainPageListingTheStoredFiles()
        {
            Start("stored.mp3");
            var app = (App)Application.Current;
            Assert.IsType<MainPage>(app.RootFrame.Content);
            // The root visual must be the same frame object that holds the page.
            Assert.Same(app.RootFrame, app.RootVisual);
            WaitFor(() => Listed("stored.mp3"));
        }

        [Fact]
        public void SearchListsEachHitOrSaysThereIsNone()
        {
            Start();
            Search("bells");
            // "show" prints the visible elements as lines such as "TextBlock: Morning Bells",
            // which the assertions below search.
            Emulator.Touch("show");
            foreach (string text in new[] { "Morning Bells", "The Chimes", "Evening Bells", "Harbour Lights" })
                Assert.Contains("TextBlock: " + text, phone.ToString());
            Assert.DoesNotContain("Desert Wind", phone.ToString());

            Search("no such tone");
            // The empty caption shows as nothing between the two colons. ItemsSource must be an
            // empty sequence, not null, or Cast would throw.
            Assert.Contains("MessageBox: : Search returned no results", phone.ToString());
            Assert.Empty(((ListBox)Page.FindName("MainListBox")).ItemsSource.Cast<object>());

            phone.GetStringBuilder().Clear();
            Through(Offline, () => Search("bells"));
            // Only the prefix is checked, so any caption or text from the failed request passes.
            Assert.Contains("MessageBox: ", phone.ToString());
        }

        [Fact]
        public void PlayPreviewsTheToneAndATapWhilePlayingStopsIt()
        {
            Start();
            Search("bells");
            Emulator.Touch("tap MainListBox 1");
            // Tapping index 1 plays the preview URI of the second hit, which is printed as shown.
            WaitFor(() => phone.ToString().Contains("MediaPlayer: playing http://audiko.net/tones/102/preview/mp3/evening-bells.mp3?type=mp3"));
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
            Emulator.Touch("show");
            // While playing, the app bar shows the stop icon.
            Assert.Contains("Image /appbar.stop.png", phone.ToString());

            phone.GetStringBuilder().Clear();
            // A second tap on the same item stops it rather than restarting it.
            Emulator.Touch("tap MainListBox 1");
            WaitFor(() => phone.ToString().Contains("MediaPlayer: stopped"));
            Assert.Equal(MediaState.Stopped, MediaPlayer.State);
            Emulator.Touch("show");
            Assert.DoesNotContain("appbar.stop.png", phone.ToString());

            phone.GetStringBuilder().Clear();
            Through(Offline, () =>
            {
                Emulator.Touch("tap MainListBox 1");
                WaitFor(() => phone.ToString().Contains("MessageBox: "));
            });
            // With the network unreachable, an error is shown and nothing starts playing.
            Assert.DoesNotContain("MediaPlayer: playing", phone.ToString());
        }

        [Fact]
        public void SelectingAHitDownloadsItOnceAndOffersItAsRingtone()
        {
            Start();
            Search("bells");
            Emulator.Touch("select MainListBox 0");
            // Selecting a hit downloads it, then hands the stored file to SaveRingtoneTask by its
            // isostore path.
            WaitFor(() => phone.ToString().Contains("SaveRingtoneTask: morning-bells.mp3 from isostore:/morning-bells.mp3"));
            Assert.Contains("MessageBox: : Download of morning-bells.mp3 complete", phone.ToString());
            WaitFor(() => Listed("morning-bells.mp3"));
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stored = new MemoryStream())
            {
                using (Stream file = store.OpenFile("morning-bells.mp3", FileMode.Open))
                    file.CopyTo(stored);
                // The stored bytes must match the file the catalogue served from the test output's
                // tones folder.
                Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "tones", "morning-bells.mp3")), stored.ToArray());
            }

            Emulator.Touch("select MainListBox 1");
            WaitFor(() => Listed("evening-bells.mp3") && Listed("morning-bells.mp3"));
            // A finished download leaves that item's progress at 100.
            Assert.Equal(100, App.ViewModel.Items[1].Progress);

            phone.GetStringBuilder().Clear();
            Emulator.Touch("select MainListBox 0");
            WaitFor(() => phone.ToString().Contains("SaveRingtoneTask: morning-bells.mp3 from isostore:/morning-bells.mp3"));
            // Reselecting an item that is already stored goes straight to the save task, with no
            // second download message.
            Assert.DoesNotContain("Download of", phone.ToString());
        }

        [Fact]
        public void AFailedDownloadIsReportedAndLeavesNoFile()
        {
            Start();
            Search("bells");
            Through(Offline, () =>
            {
                Emulator.Touch("select MainListBox 0");
                WaitFor(() => !Loading.IsIndeterminate);
            });
            Assert.Contains("MessageBox: ", phone.ToString());

            // A transfer cut off after 5000 of the 100000 bytes it announced.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            listener.AcceptTcpClientAsync().ContinueWith(accepted =>
            {
                using (TcpClient client = accepted.Result)
                using (var request = new StreamReader(client.GetStream()))
                {
                    // Request headers are read up to the blank line before the reply is sent.
                    while (request.ReadLine() != "") { }
                    // The reply declares 100000 bytes but sends 5000, and disposing the client
                    // closes the connection with the body short.
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n" + new string('x', 5000));
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            });
            phone.GetStringBuilder().Clear();
            // The item is built by hand, so the download goes through the listener set as the
            // proxy below and not through a search hit.
            var item = new RingtoneItem { FileName = "cut.mp3", URI = "http://audiko.net/tones/101/preview/mp3/cut.mp3?type=mp3" };
            Through("http://" + listener.LocalEndpoint, () =>
            {
                // Both calls touch the page's controls, so they run on the dispatcher. The end of
                // the download is then detected by the progress bar leaving indeterminate mode.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    ((MainPage)Page).SetProgressBar();
                    App.ViewModel.DownloadRingTone(item, Loading);
                });
                WaitFor(() => !Loading.IsIndeterminate);
            });
            listener.Stop();
            Assert.Contains("MessageBox: ", phone.ToString());
            Assert.DoesNotContain("SaveRingtoneTask", phone.ToString());
            // A cut-off transfer must not leave a partial file in storage or in the list.
            Assert.False(Stored("cut.mp3"));
            WaitFor(() => !Listed("cut.mp3"));
        }

        [Fact]
        public void TappingAStoredFileOffersItAsRingtone()
        {
            Start("stored.mp3");
            WaitFor(() => Listed("stored.mp3"));
            Emulator.Touch("select lstisostore 0");
            // This is checked right after the touch with no wait, so the save task must be printed
            // during the select itself.
            Assert.Contains("SaveRingtoneTask: stored.mp3 from isostore:/stored.mp3", phone.ToString());
        }

        [Fact]
        public void DeleteRemovesTheFileOnlyWhenConfirmed()
        {
            Start("stored.mp3");
            WaitFor(() => Listed("stored.mp3"));
            // Each confirmation reads one answer line, in order: "cancel" for the first delete and
            // "ok" for the second.
            Console.SetIn(new StringReader("cancel\nok\n"));
            Emulator.Touch("hold lstisostore 0 delete");
            // The confirmation shows the file name, with "Delete" as its caption.
            Assert.Contains("MessageBox: Delete: Do you wish to delete stored.mp3?", phone.ToString());
            // After a cancel, the file stays both listed and stored.
            WaitFor(() => Listed("stored.mp3") && Stored("stored.mp3"));

            Emulator.Touch("hold lstisostore 0 delete");
            // After an ok, the file leaves both the list and storage.
            WaitFor(() => !Listed("stored.mp3") && !Stored("stored.mp3"));
        }

        [Fact]
        public void VisibilityConverterShowsTrueHidesFalseInvertsWithAParameterAndTakesOnlyBools()
        {
            var converter = new VisibilityConverter();
            Assert.Equal(Visibility.Visible, converter.Convert(true, typeof(Visibility), null, null));
            Assert.Equal(Visibility.Collapsed, converter.Convert(false, typeof(Visibility), null, null));
            // The "invert" parameter flips the mapping, so true gives Collapsed.
            Assert.Equal(Visibility.Collapsed, converter.Convert(true, typeof(Visibility), "invert", null));
            Assert.Equal(Visibility.Visible, converter.Convert(false, typeof(Visibility), "invert", null));
            // A string is rejected with ArgumentException even when its text reads "true".
            Assert.Throws<ArgumentException>(() => converter.Convert("true", typeof(Visibility), null, null));
        }
    }
}
