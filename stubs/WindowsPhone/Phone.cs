// Stand-in for the phone's shell, its tasks and its media player: what the app uses, printing what
// the phone would show or play.
using System;
using WindowsPhone;

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }

    public class LaunchingEventArgs : EventArgs { }

    public class ActivatedEventArgs : EventArgs { }

    public class DeactivatedEventArgs : EventArgs { }

    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }

        public static PhoneApplicationService Current { get; private set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void OnLaunching() { Launching?.Invoke(this, new LaunchingEventArgs()); }
        internal void OnActivated() { Activated?.Invoke(this, new ActivatedEventArgs()); }
        internal void OnDeactivated() { Deactivated?.Invoke(this, new DeactivatedEventArgs()); }
        internal void OnClosing() { Closing?.Invoke(this, new ClosingEventArgs()); }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class SaveRingtoneTask
    {
        public bool IsShareable { get; set; }
        public Uri Source { get; set; }
        public string DisplayName { get; set; }

        public void Show()
        {
            Console.WriteLine("SaveRingtoneTask: " + DisplayName + " from " + Source);
            Emulator.ComeBack();
        }
    }
}

namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        /// <summary>
        /// Does nothing here; XNA's FrameworkDispatcher.Update dispatches the framework's pending
        /// events, such as MediaPlayer's state changes.
        /// </summary>
        public static void Update() { }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public enum MediaState { Stopped, Playing }

    public class Song
    {
        internal Uri Uri;

        public static Song FromUri(string name, Uri uri) { return new Song { Uri = uri }; }
    }

    public static class MediaPlayer
    {
        public static MediaState State { get; private set; }

        /// <summary>
        /// Always true here; on the phone it is false while the user's own music is playing.
        /// </summary>
        public static bool GameHasControl { get { return true; } }

        public static void Play(Song song)
        {
            State = MediaState.Playing;
            Console.WriteLine("MediaPlayer: playing " + song.Uri);
        }

        public static void Stop()
        {
            State = MediaState.Stopped;
            Console.WriteLine("MediaPlayer: stopped");
        }
    }
}
