/*
 * Displays a fixed-size, centred window with a status line above a progress bar. Callers update
 * both through Set and close the window through CloseSafely. Either method can be called from any
 * thread, because each re-invokes itself on the window's dispatcher.
 */
using System.Windows;
using System.Windows.Controls;

namespace BigPlatformLauncher.Updater
{
    internal sealed class UpdateProgressWindow : Window
    {
        private readonly TextBlock _text;
        private readonly ProgressBar _progress;

        public UpdateProgressWindow(string displayName)
        {
            Title = "正在更新 " + displayName;
            Width = 430;
            Height = 145;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var panel = new StackPanel { Margin = new Thickness(20) };
            _text = new TextBlock { Margin = new Thickness(0,0,0,12) };
            // The range is 0 to 1, so values passed to Set are fractions: 0.25 fills a quarter of
            // the bar.
            _progress = new ProgressBar { Height = 20, Minimum = 0, Maximum = 1 };
            panel.Children.Add(_text);
            panel.Children.Add(_progress);
            Content = panel;
        }
        public void Set(string text, double value)
        {
            // Invoke blocks the calling thread until the UI thread has applied the update.
            if(!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => Set(text,value)); return; }
            _text.Text = text; _progress.Value = value;
        }
        public void CloseSafely()
        {
            if(!Dispatcher.CheckAccess()) { Dispatcher.Invoke(CloseSafely); return; }
            Close();
        }
    }
}
