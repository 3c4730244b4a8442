using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BigPlatformLauncher.Models;
using BigPlatformLauncher.Services;

namespace BigPlatformLauncher.Updater
{
    /// <summary>
    /// Every launch passes here before the controller's own start: a staged update in the
    /// program's "update" folder is offered and installed while the program is not running, so a
    /// running program is never updated under itself.
    /// </summary>
    public static class LaunchUpdateGate
    {
        private const string UpdateFolderName = "update";

        public static async Task ActivateApplicationAsync(LauncherController controller, string appId)
        {
            if (await PassUpdateGateAsync(controller, appId))
            {
                await controller.ActivateOrStartApplicationCoreAsync(appId);
            }
        }

        public static async Task RestartApplicationAsync(LauncherController controller, string appId)
        {
            if (await PassUpdateGateAsync(controller, appId))
            {
                await controller.RestartApplicationCoreAsync(appId);
            }
        }

        public static async Task ExecuteRouteAsync(LauncherController controller, RouteConfiguration route)
        {
            if (await PassUpdateGateAsync(controller, route.TargetAppId))
            {
                await controller.ExecuteRouteCoreAsync(route);
            }
        }

        /// <summary>
        /// Called from the pipe thread for "show"; the launch runs on the pool so the pipe's reply
        /// is not held up by the update dialog or the start.
        /// </summary>
        public static void ActivateDefaultApplication(LauncherController controller)
        {
            ProgramStatusRow first = controller.GetProgramRows().FirstOrDefault();
            if (first == null)
            {
                controller.ShowManagement("没有配置任何程序");
                return;
            }

            Task.Run(() => ActivateApplicationAsync(controller, first.Id));
        }

        /// <summary>
        /// False only when an installation failed part-way, so a half-copied program is never
        /// started; a declined update keeps the old files and its folder for next time.
        /// </summary>
        private static async Task<bool> PassUpdateGateAsync(LauncherController controller, string appId)
        {
            ProgramStatusRow row = controller.GetProgramRows().FirstOrDefault(candidate =>
                string.Equals(candidate.Id, appId, StringComparison.OrdinalIgnoreCase));
            if (row == null || row.ProcessId != 0 || string.IsNullOrWhiteSpace(row.ExecutablePath))
            {
                return true;
            }

            string executablePath = new ConfigService(controller.ConfigPath).ResolvePath(row.ExecutablePath);
            string programDirectory = Path.GetDirectoryName(executablePath);
            string updateDirectory = Path.Combine(programDirectory, UpdateFolderName);
            if (!Directory.Exists(updateDirectory))
            {
                return true;
            }

            MessageBoxResult answer = ForegroundDialog.Show(
                "发现 " + row.DisplayName + " 的更新，是否现在安装？",
                "程序更新",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
            {
                return true;
            }

            // Created through the application's dispatcher because the gate also runs on pipe and
            // pool threads; the window marshals its own updates afterwards.
            UpdateProgressWindow progressWindow = Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new UpdateProgressWindow(row.DisplayName);
                window.Show();
                return window;
            });
            Exception failure = null;
            try
            {
                await Task.Run(() => InstallUpdate(updateDirectory, programDirectory, progressWindow));
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                progressWindow.CloseSafely();
            }

            if (failure == null)
            {
                return true;
            }

            ForegroundDialog.Show(
                row.DisplayName + " 更新失败，本次不启动：" + failure.Message,
                "程序更新",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Runs off the UI thread; the update folder is removed only after every file was copied,
        /// so a failed installation can be tried again.
        /// </summary>
        private static void InstallUpdate(string updateDirectory, string programDirectory, UpdateProgressWindow progressWindow)
        {
            string[] files = Directory.GetFiles(updateDirectory, "*", SearchOption.AllDirectories);
            for (int index = 0; index < files.Length; index++)
            {
                string relativePath = files[index].Substring(updateDirectory.Length + 1);
                progressWindow.Set("正在复制 " + relativePath, (double)index / files.Length);
                string destination = Path.Combine(programDirectory, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(files[index], destination, true);
            }

            progressWindow.Set("更新完成", 1);
            Directory.Delete(updateDirectory, true);
        }
    }
}
