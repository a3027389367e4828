/*
 * Fetches ringtone search results and tone pages over HTTP, previews tones through the XNA media
 * player, downloads tones into isolated storage and hands stored files to the system
 * ringtone-saving task. Network calls use BeginGetResponse and parse the page text with a regular
 * expression on the callback thread. They post work that touches Items, isoStore or controls back
 * through Deployment.Current.Dispatcher. A download first runs BeginDownload to resolve the file
 * URL and name, then DownloadRingTone to fetch or reuse the file. Both take the page's progress
 * bar as an object and clear it on completion or on an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Phone.Controls;
using System.Threading;

namespace R1ng3d.ViewModel
{
    public class RingtoneViewModel
    {
        public RingtoneViewModel()
        {
            // Both collections are created once here; UpdateIsoStore refills isoStore in place,
            // while SearchRingTone replaces Items.
            this.Items = new ObservableCollection<RingtoneItem>();
            this.isoStore = new ObservableCollection<string>();
        }

        /// <summary>
        /// A collection for ItemViewModel objects.
        /// </summary>
        public ObservableCollection<RingtoneItem> Items { get; private set; }

        /// <summary>
        /// Names of files at the root of the application's isolated store, kept in step by
        /// UpdateIsoStore, DeleteFileFromIsoStore and the end of a successful download.
        /// </summary>
        public ObservableCollection<string> isoStore { get; private set; }

        public void UpdateIsoStore()
        {
            // The whole refresh is posted to the UI dispatcher because isoStore raises
            // collection-change events that bound lists handle on the UI thread; the method
            // returns before the list is filled.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // Refills the same collection, so the list bound to it keeps showing it.
                if (isoStore.Count > 0)
                    isoStore.Clear();

                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // GetFileNames with no pattern lists only the store's root directory, which is
                    // where downloads are written.
                    foreach (string fileName in isf.GetFileNames())
                        isoStore.Add(fileName);

                }

            });
        }

        public void GetSongURI(string ToneID,object playButton)
        {
            // Requests the tone's page at the same address BeginDownload uses, and parses it with
            // the same pattern.
            var req = WebRequest.CreateHttp("http://audiko.net/my?add&ring=" + ToneID + "&type=mp3");
            req.BeginGetResponse(asyncresult =>
            {
                string content = "";
                try
                {
                    // Network and HTTP errors are caught and shown below.
                    var resp = (HttpWebResponse)req.EndGetResponse(asyncresult);
                    using (var reader = new StreamReader(resp.GetResponseStream()))
                    {
                        content = reader.ReadToEnd();
                    }

                    // The greedy leading .* makes group 1 start at the last "http" on the matching
                    // line that is still followed by "';", and group 1 runs up to the last "';" on
                    // that line.
                    var urlRegex = new Regex("preview_url.*(http.*)';");
                    Match matchResults = urlRegex.Match(content);
                    if (matchResults.Success)
                    {
                        // PreviewSongStart touches the button and MediaPlayer, so it runs on the
                        // UI thread; when nothing matches, the tap has no effect.
                        Deployment.Current.Dispatcher.BeginInvoke(() => PreviewSongStart(new Uri(matchResults.Groups[1].Value),playButton));
                        
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            }, req);
            
           
            
        }

        public void PreviewSongStart(Uri uri,object playButton)
        {
            // A tap while anything is playing stops playback, whichever tone started it, and swaps
            // this button's icon; it does not start the newly tapped tone.
            if (MediaPlayer.State == MediaState.Playing)
            {
                
                Button button = playButton as Button;
                Image image = button.Content as Image;
                BitmapImage bitmap = image.Source as BitmapImage;

                        MediaPlayer.Stop();
                        // The icon toggles on its current source: a path containing "play" becomes
                        // the stop image, and any other path becomes the play image.
                        image.Source = bitmap.UriSource.ToString().IndexOf("play") != -1 ? new BitmapImage(new Uri("/appbar.stop.png", UriKind.Relative)) : new BitmapImage(new Uri("/appbar.play.png", UriKind.Relative));
                        
                        
                   
            }
            else
            {
                // GameHasControl is false while the user's own music is playing, and in that case
                // the tap is ignored rather than interrupting that music.
                if (MediaPlayer.GameHasControl)
                {
                    try
                    {
                        Song song = Song.FromUri("temp", uri);
                        // XNA media calls from a Silverlight app need FrameworkDispatcher.Update
                        // to have run before MediaPlayer is used.
                        FrameworkDispatcher.Update();
                        MediaPlayer.Play(song);

                        //change the icon
                        Button button = playButton as Button;
                        Image image = button.Content as Image;
                        BitmapImage bitmap = image.Source as BitmapImage;
                        image.Source = bitmap.UriSource.ToString().IndexOf("play") != -1 ? new BitmapImage(new Uri("/appbar.stop.png", UriKind.Relative)) : new BitmapImage(new Uri("/appbar.play.png", UriKind.Relative));
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Called from the page's delete menu on the UI thread. The file is deleted first and its
        /// name removed second, so the list drops the name only if DeleteFile did not throw.
        /// </summary>
        public void DeleteFileFromIsoStore(string filename)
        {
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                isf.DeleteFile(filename);
                isoStore.Remove(filename);
            }
        }

        /// <summary>
        /// A null name arrives when the stored-file list's selection is cleared, and it is ignored;
        /// otherwise the system save-ringtone screen opens for that file.
        /// </summary>
        public void SaveRingTone(string filename)
        {
            if (filename != null)
            {
                SaveRingtoneTask saveRingtoneTask = new SaveRingtoneTask();

                // allow the ringtone to be shared
                saveRingtoneTask.IsShareable = true;

                // path to the ringtone in isolated storage
                saveRingtoneTask.Source = new Uri("isostore:/" + filename);

                // title shown for the ringtone
                saveRingtoneTask.DisplayName = filename;

                // and initiate the task 
                saveRingtoneTask.Show();
            }
        }

        public void SearchRingTone(string query, object progressBar)
        {
            // Items gets a fresh, empty collection on every search, so earlier results disappear;
            // the caller must rebind to it, as MainPage's search handler does.
            App.ViewModel.Items = new ObservableCollection<RingtoneItem>();
            PerformanceProgressBar progLoading = progressBar as PerformanceProgressBar;
            progLoading.IsIndeterminate = true;
            // A null query is treated as empty, and the text is escaped so spaces and symbols
            // survive in the query string.
            var req = WebRequest.CreateHttp("http://audiko.net/search?q=" + Uri.EscapeDataString(query ?? ""));
            req.BeginGetResponse(asyncresult => {
                string content ="";
                try
                {
                    var resp = (HttpWebResponse)req.EndGetResponse(asyncresult);
                    using (var reader = new StreamReader(resp.GetResponseStream()))
                    {
                        content = reader.ReadToEnd();
                    }

                    // Group 1 holds the tone id digits plus the closing quote, group 2 the link
                    // text used as the song, and group 3 the artist span.
                    var urlRegex = new Regex("ring=(\\d+\")>(.*)</a> <span class=\"artist\">(.*)</span>");
                    Match matchResults = urlRegex.Match(content);

                    // Only the first match is found on this thread; NextMatch and the Items adds
                    // run on the UI thread because Items is bound to the list.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {

                        if (!matchResults.Success)
                        {
                            MessageBox.Show("Search returned no results");
                        }
                        // With no match, the loop is skipped, so showing the message and clearing
                        // the indicator are the only effects.
                        while (matchResults.Success)
                        {
                            // Replace strips the quote captured with the digits; for example
                            // 12345" becomes 12345. The initializer's setters queue their
                            // notifications on the dispatcher.
                            Items.Add(new RingtoneItem() { Artist = matchResults.Groups[3].Value, Song = matchResults.Groups[2].Value, ToneID = matchResults.Groups[1].Value.Replace("\"", ""), IsDownloading=false,Progress=0 });
                            matchResults = matchResults.NextMatch();
                        }
                        progLoading.IsIndeterminate = false;
                    });
                }
                catch (Exception ex)
                {
                    // A failed request is reported and clears the indicator too.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show(ex.Message);
                        progLoading.IsIndeterminate = false;
                    });
                }
            }, req);
            


      }

        public void BeginDownload(RingtoneItem item,object progressBar)
        {
            // Resolves the real file address from the tone page, then hands over to
            // DownloadRingTone; the caller has already started the progress bar.
            var req = WebRequest.CreateHttp("http://audiko.net/my?add&ring=" + item.ToneID + "&type=mp3");
            req.BeginGetResponse(asyncresult =>
            {
                string content = "";
                try
                {
                    var resp = (HttpWebResponse)req.EndGetResponse(asyncresult);
                    using (var reader = new StreamReader(resp.GetResponseStream()))
                    {
                        content = reader.ReadToEnd();
                    }

                    var urlRegex = new Regex("preview_url.*(http.*)';");
                    Match matchResults = urlRegex.Match(content);
                    if (matchResults.Success)
                    {
                        // The item is updated from the callback thread; its setters post the
                        // change events to the UI thread.
                        item.URI = matchResults.Groups[1].Value;
                        // The file name is the eighth '/'-separated piece of the URL (index 7)
                        // with any '?' query removed; a URL with fewer pieces throws, and the
                        // catch below handles it.
                        item.FileName = matchResults.Groups[1].Value.Split(new Char[] { '/' })[7].Split(new char[] { '?' })[0];
                        // DownloadRingTone opens a launcher task and starts another request, so it
                        // is started on the UI thread.
                        Deployment.Current.Dispatcher.BeginInvoke(() => DownloadRingTone(item,progressBar));                        

                    }
                }
                catch (Exception ex)
                {
                    // This catches network errors, HTTP error statuses thrown by EndGetResponse,
                    // and a malformed URL; the message and the indicator reset go through the
                    // dispatcher.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show(ex.Message);
                        (progressBar as PerformanceProgressBar).IsIndeterminate = false;
                    });
                }

            }, req);

            
        }

        public void DownloadRingTone(RingtoneItem item,object progressBar)
        {
            using (var isoFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A file already stored under the same name is reused: the save task opens at once
                // and nothing is downloaded.
                if (isoFile.FileExists(item.FileName))
                {                    
                        SaveRingtoneTask saveRingtoneTask = new SaveRingtoneTask();

                        // allow the ringtone to be shared
                        saveRingtoneTask.IsShareable = true;

                        // path to the ringtone in isolated storage
                        saveRingtoneTask.Source = new Uri("isostore:/" + item.FileName);

                        // title shown for the ringtone
                        saveRingtoneTask.DisplayName = item.FileName;

                        // and initiate the task 
                        saveRingtoneTask.Show();
                   
                }
                else
                {
                   
                        var req = WebRequest.CreateHttp(item.URI);
                        req.BeginGetResponse(asyncresult =>
                        {
                            try
                            {
                                var resp = (HttpWebResponse)req.EndGetResponse(asyncresult);
                                using (var webStream = resp.GetResponseStream())
                                {
                                    // ContentLength is -1 when the server sends no length, and the
                                    // progress update below is skipped in that case.
                                    int totalLength = (int)resp.ContentLength;
                                    using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                                    {
                                        if (isf.FileExists(item.FileName))
                                        {
                                            isf.DeleteFile(item.FileName);
                                        }
                                        item.IsDownloading = true;

                                        // Copies the data in 1024-byte chunks so that Progress
                                        // moves as data arrives rather than only at the end.
                                        byte[] bytes = new byte[1024];
                                        using (IsolatedStorageFileStream file = isf.OpenFile(item.FileName, FileMode.Create))
                                        {
                                            int length = 0;
                                            int totalRead = 0;
                                            while ((length = webStream.Read(bytes, 0, bytes.Length)) > 0)
                                            {
                                                file.Write(bytes, 0, length);
                                                totalRead += length;
                                                // The long cast keeps totalRead * 100 from
                                                // overflowing an int past about 21 million bytes.
                                                // For example, 512 of 2048 bytes gives 51200 / 2048
                                                // = 25.
                                                if (totalLength > 0)
                                                    item.Progress = (int)((long)totalRead * 100 / totalLength);
                                            }
                                        }
                                        // Reached only when the copy finished without an
                                        // exception; otherwise the catch resets the flag.
                                        item.IsDownloading = false;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed or cut-off transfer leaves no partial file to be offered later.
                                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                                {
                                    if (isf.FileExists(item.FileName))
                                        isf.DeleteFile(item.FileName);
                                }
                                item.IsDownloading = false;
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    MessageBox.Show(ex.Message);
                                    (progressBar as PerformanceProgressBar).IsIndeterminate = false;
                                });
                                // Returning skips the completion block below, so the save task
                                // never opens for a failed transfer.
                                return;
                            }

                            // Runs on the UI thread: it reports completion, clears the indicator,
                            // opens the save task for the new file and adds the file's name to
                            // isoStore.
                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                MessageBox.Show("Download of " + item.FileName + " complete");
                                (progressBar as PerformanceProgressBar).IsIndeterminate = false;
                                // Sleep blocks the UI thread for half a second between the message
                                // box closing and the save task opening.
                                Thread.Sleep(500);
                                //ask user to set the ring tone choice 
                                SaveRingtoneTask saveRingtoneTask = new SaveRingtoneTask();

                                // allow the ringtone to be shared
                                saveRingtoneTask.IsShareable = true;

                                // path to the ringtone in isolated storage
                                saveRingtoneTask.Source = new Uri("isostore:/" + item.FileName);

                                // title shown for the ringtone
                                saveRingtoneTask.DisplayName = item.FileName;

                                // and initiate the task 
                                saveRingtoneTask.Show();
                                // The new file appears in the stored list without a full
                                // UpdateIsoStore refresh.
                                isoStore.Add(item.FileName);
                            });
                        }, req);
                   
                }
                }
        } 




    }
}
