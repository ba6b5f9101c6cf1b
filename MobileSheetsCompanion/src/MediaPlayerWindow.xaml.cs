using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for MediaPlayerWindow.xaml
    /// </summary>
    public partial class MediaPlayerWindow : Window
    {
        private Image _pauseImage = new Image();
        private bool _paused;
        private Song _song;
        private DispatcherTimer _timer;
        /// <summary>
        /// Set just before the code moves the slider itself, so the ValueChanged that raises is not
        /// taken as a user seek, and cleared just after in case the value did not change.
        /// </summary>
        private bool _tickEvent;

        public MediaPlayerWindow()
        {
            InitializeComponent();

            // the pause image is only shown inside the play button, so take it out of the grid
            myGrid.Children.Remove( pauseImage );
        }

        private void CurrentTimeInvalidated( Object sender, EventArgs e )
        {
            _tickEvent = true;
            // Zero is skipped so a tick right after Stop does not overwrite the reset display.
            if ( musicPlayer.Position.TotalMilliseconds != 0 )
            {
                durationSlider.Value = musicPlayer.Position.TotalMilliseconds;
                // Whole minutes plus zero-padded seconds, e.g. 125 s shows as "2:05".
                timeText.Text = musicPlayer.Position.Minutes.ToString() + ":" + musicPlayer.Position.Seconds.ToString( "00" );
            }
            _tickEvent = false;
        }

        public void PlaySong( Song song )
        {
            try
            {
                _song = song;
                // Only the first audio file is played; an empty list or a relative path lands in
                // the catch below.
                musicPlayer.Source = new Uri( song.AudioFiles[0], UriKind.Absolute );
                musicPlayer.Play();
            }
            catch ( Exception )
            {
                MessageBox.Show( "Unable to load song: " + ( song.AudioFiles.Count > 0 ? song.AudioFiles[0] : song.Title ), "Error Loading Song", MessageBoxButton.OK, MessageBoxImage.Error );
            }
        }

        private void playButton_Click( object sender, RoutedEventArgs e )
        {
            // A position of zero means nothing has played yet, or play was stopped, so this press
            // always starts playback.
            if ( musicPlayer.Position.Ticks != 0 )
            {
                if ( _paused )
                {
                    playButton.Content = pauseImage;
                    pauseImage.Visibility = Visibility.Visible;
                    playImage.Visibility = Visibility.Hidden;
                    _paused = false;
                    musicPlayer.Play();
                }
                else
                {
                    _paused = true;
                    playButton.Content = playImage;
                    pauseImage.Visibility = Visibility.Hidden;
                    playImage.Visibility = Visibility.Visible;
                    musicPlayer.Pause();
                }
            }
            else
            {
                musicPlayer.Play();
                playButton.Content = pauseImage;
                pauseImage.Visibility = Visibility.Visible;
                playImage.Visibility = Visibility.Hidden;
            }
        }

        private void stopButton_Click( object sender, RoutedEventArgs e )
        {
            _paused = false;
            musicPlayer.Stop();
            playButton.Content = playImage;

            // Suppresses the seek that setting the slider to zero would otherwise trigger.
            _tickEvent = true;
            durationSlider.Value = 0;
            _tickEvent = false;
            timeText.Text = "0:00";

            pauseImage.Visibility = Visibility.Hidden;
            playImage.Visibility = Visibility.Visible;
        }

        private void durationSlider_ValueChanged( object sender, RoutedPropertyChangedEventArgs<double> e )
        {
            if ( _tickEvent )
            {
                _tickEvent = false;
                return;
            }

            // The slider works in milliseconds, so its value maps straight to a position, e.g.
            // 65000 gives 1:05.
            int ms = (int)durationSlider.Value;
            var span = new TimeSpan( 0, 0, 0, 0, ms );
            musicPlayer.Position = span;
        }

        private void musicPlayer_MediaEnded( object sender, RoutedEventArgs e )
        {
            // back to the start, so the next press of play replays the song
            musicPlayer.Stop();
            playButton.Content = playImage;

            _tickEvent = true;
            durationSlider.Value = 0;
            _tickEvent = false;
            timeText.Text = "0:00";

            pauseImage.Visibility = Visibility.Hidden;
            playImage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs once per opened source; each open replaces the previous timer.
        /// </summary>
        private void musicPlayer_MediaOpened( object sender, RoutedEventArgs e )
        {
            if ( _timer != null )
                _timer.Stop();
            // since we don't get a timer tick event on the MediaElement, make our own that ticks every 100 milliseconds
            _timer = new DispatcherTimer( new TimeSpan( 0, 0, 0, 0, 100 ),
                DispatcherPriority.Normal, CurrentTimeInvalidated, Dispatcher.CurrentDispatcher );
            _timer.Start();

            // NaturalDuration has a time span only once media is open, which is why this runs here
            // and not in PlaySong.
            titleText.Text = _song.Title + " (" + musicPlayer.NaturalDuration.TimeSpan.Minutes.ToString() + ":" + musicPlayer.NaturalDuration.TimeSpan.Seconds.ToString( "00" ) + ")";
            artistText.Text = _song.Artist;
            bookText.Text = _song.Book;

            durationSlider.Maximum = musicPlayer.NaturalDuration.TimeSpan.TotalMilliseconds;
        }

        protected override void OnClosed( EventArgs e )
        {
            // a running timer would keep ticking, and keep this window alive, after it is closed
            if ( _timer != null )
                _timer.Stop();
            base.OnClosed( e );
        }
    }
}
