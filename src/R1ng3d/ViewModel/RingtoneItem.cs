/*
 * Holds one search result and its download state for binding. Every setter stores the value and
 * raises PropertyChanged through the UI dispatcher, so the view model can update URI, FileName,
 * Progress and IsDownloading from network callback threads.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace R1ng3d.ViewModel
{

    public class RingtoneItem : INotifyPropertyChanged
    {
        string artist;
        string song;
        string uri;
        string filename;
        string toneid;
        /// <summary>
        /// Download percentage written by the view model; it is only updated while the response
        /// length is known.
        /// </summary>
        int progress;
        bool isdownloading;

        public string Artist
        {
            get
            {
                return artist;
            }
            set
            {
                artist = value;
                OnPropertyChanged("Artist");
            }
        }

        public string Song
        {
            get
            {
                return song;
            }
            set
            {
                song = value;
                OnPropertyChanged("Song");
            }
        }

        public string URI
        {
            get
            {
                return uri;
            }
            set
            {
                uri = value;
                OnPropertyChanged("URI");
            }
        }

        public string FileName {
            get
            {
                return filename;
            }
            set
            {
                filename = value;
                OnPropertyChanged("FileName");
            }
        }

        public string ToneID
        {
            get
            {
                return toneid;
            }
            set
            {
                toneid = value;
                OnPropertyChanged("ToneID");
            }
        }

        public int Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public bool IsDownloading
        {
            get
            {
                return isdownloading;
            }
            set
            {
                isdownloading = value;
                OnPropertyChanged("IsDownloading");
            }
        }

        /// <summary>
        /// The empty delegate means the event is never null, so raising it needs no null check even
        /// when nothing listens.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        protected void OnPropertyChanged(string name)
        {
            // Posted with BeginInvoke, the event fires later on the UI thread, not inside the
            // setter; a notification is raised even when the value did not change.
            Deployment.Current.Dispatcher.BeginInvoke(() => PropertyChanged(this, new PropertyChangedEventArgs(name)));
        }
    }
}
