/*
 * Shows a modal message box from any thread by marshalling the call onto the application
 * dispatcher, then parenting the box to a tiny, almost transparent, topmost helper window. The
 * helper is shown, activated and pushed to the foreground before the box opens, and it is closed
 * once the box returns, with the user's choice passed back.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BigPlatformLauncher.Updater
{
    // Shows a message box owned by an activated, topmost helper window so the
    // dialog is brought to the foreground.
    internal static class ForegroundDialog
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr windowHandle);

        public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            // When no Application exists, the call runs on the current thread as it is.
            if(Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
                return Application.Current.Dispatcher.Invoke(() => Show(message, caption, buttons, image));
            var owner = new Window
            {
                Width = 1,
                Height = 1,
                Opacity = 0.01,
                ShowInTaskbar = false,
                ShowActivated = true,
                Topmost = true,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            try
            {
                owner.Show();
                owner.Activate();
                SetForegroundWindow(new WindowInteropHelper(owner).Handle);
                // The helper is passed as owner so the box opens over it, and the finally block
                // closes the helper even if showing the box throws.
                return MessageBox.Show(owner, message, caption, buttons, image);
            }
            finally{owner.Close();}
        }
    }
}
