/*
 * Starts a WPF application that keeps running until it is shut down explicitly. At startup it
 * loads the configuration and builds the logger, registry, loading overlay, controller and
 * management window from it. It then hands the controller to Bootstrap, and on exit it releases
 * the two in reverse order.
 */
using System;
using System.IO;
using System.Windows;
using BigPlatformLauncher.Models;
using BigPlatformLauncher.MultiPlatform;
using BigPlatformLauncher.Services;

namespace BigPlatformLauncher
{
    /// <summary>
    /// The launcher's start. Closing the management window only hides it, so the program ends
    /// only through LauncherController.ExitLauncher, which shuts the application down explicitly.
    /// </summary>
    public sealed class App : Application
    {
        private LauncherController _controller;

        [STAThread]
        public static void Main()
        {
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var configService = new ConfigService(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json"));
            RootConfiguration configuration;
            try
            {
                configuration = configService.Load();
            }
            catch (Exception exception)
            {
                // A configuration that fails to load ends the process with exit code 1 before any
                // logger or window exists, so this message box is the only report of the failure.
                MessageBox.Show("配置加载失败：" + exception.Message, "启动器", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            LauncherConfiguration launcher = configuration.Launcher;
            // The log directory is resolved against the configuration file's folder, and Load has
            // already replaced a blank value with "logs".
            var logger = new FileLogger(configService.ResolvePath(launcher.LogDirectory));
            var registry = new ProgramRegistry(logger);
            var loadingWindow = new LoadingWindow(
                configService.ResolvePath(launcher.LoadingVideoPath),
                launcher.LoadingVideoMuted);
            _controller = new LauncherController(configService, configuration, registry, logger, loadingWindow);
            var mainWindow = new MainWindow(_controller);
            MainWindow = mainWindow;
            // The controller gets the window before Start runs, and the window is shown only after
            // Start returns; Bootstrap.Attach comes last.
            _controller.AttachMainWindow(mainWindow);
            _controller.Start();
            mainWindow.Show();
            Bootstrap.Attach(_controller);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Bootstrap.Detach();
            // This is null when loading failed, because Shutdown(1) returned before the controller
            // was built, and OnExit still runs in that case.
            if (_controller != null)
            {
                _controller.Dispose();
            }

            base.OnExit(e);
        }
    }
}
