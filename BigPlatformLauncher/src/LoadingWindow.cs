using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BigPlatformLauncher
{
    /// <summary>
    /// Black fullscreen overlay shown during every transition, so the desktop and the windows
    /// being hidden or started are never seen. Every member may be called from any thread.
    /// </summary>
    public sealed class LoadingWindow : Window
    {
        private readonly MediaElement _video;
        private string _videoPath;

        public LoadingWindow(string videoPath, bool muted)
        {
            _videoPath = videoPath;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            Background = Brushes.Black;
            Left = 0;
            Top = 0;
            Width = SystemParameters.PrimaryScreenWidth;
            Height = SystemParameters.PrimaryScreenHeight;
            _video = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                IsMuted = muted,
                Stretch = Stretch.Uniform
            };
            // Loops for as long as the transition takes.
            _video.MediaEnded += (sender, args) =>
            {
                _video.Position = TimeSpan.Zero;
                _video.Play();
            };
            Content = _video;
        }

        /// <summary>
        /// Completes once the overlay has been rendered, so the switch behind it starts hidden.
        /// A blank or missing video leaves the plain black overlay.
        /// </summary>
        public Task ShowOverlayAsync()
        {
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.InvokeAsync(ShowOverlayAsync).Task.Unwrap();
            }

            Show();
            if (!string.IsNullOrWhiteSpace(_videoPath) && File.Exists(_videoPath))
            {
                _video.Source = new Uri(_videoPath);
                _video.Play();
            }
            else
            {
                _video.Source = null;
            }

            return Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background).Task;
        }

        public void HideOverlay()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(HideOverlay));
                return;
            }

            _video.Stop();
            _video.Source = null;
            Hide();
        }

        /// <summary>
        /// Takes effect from the next show; a running overlay keeps its video.
        /// </summary>
        public void UpdateVideoPath(string videoPath)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateVideoPath(videoPath)));
                return;
            }

            _videoPath = videoPath;
        }
    }
}
