using System;
using System.Windows;
using System.Windows.Input;

namespace EvdeTix
{
    /// <summary>
    /// Plays a video's URL over a screen rectangle (in device-independent units). A click pauses
    /// or resumes; the close button or the end of the video stops it.
    /// </summary>
    public partial class MediaPlayerWindow : Window
    {
        private bool _playing;

        public MediaPlayerWindow()
        {
            InitializeComponent();
        }

        public bool IsPlaying { get { return IsVisible && _playing; } }

        public void Play(Uri source, Rect area)
        {
            Left = area.Left;
            Top = area.Top;
            Width = area.Width;
            Height = area.Height;
            if (player.Source != source)
                player.Source = source;
            Show();
            player.Play();
            _playing = true;
        }

        /// <summary>Pauses a playing video and resumes a paused one.</summary>
        public void Toggle()
        {
            if (_playing)
                player.Pause();
            else
                player.Play();
            _playing = !_playing;
        }

        public void Stop()
        {
            player.Stop();
            player.Source = null;
            _playing = false;
            Hide();
        }

        private void player_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Toggle();
        }

        private void player_MediaEnded(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            Stop();
        }
    }
}
