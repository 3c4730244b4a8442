/*
 * Handles the editor's unregister message and forwards activation, route execution and restart
 * requests to LaunchUpdateGate, passing this controller as the first argument. It also queues
 * launcher exit onto the main window's dispatcher once a close-all finishes. The gate receives the
 * controller, so its handling runs against the same registry, configuration and transition flag as
 * the rest of the class.
 */
using System;
using System.Threading.Tasks;
using BigPlatformLauncher.Models;
using BigPlatformLauncher.Updater;

namespace BigPlatformLauncher.Services
{
    public sealed partial class LauncherController
    {
        internal IpcResponse HandleEditorUnregisterMessage(IpcMessage message)
        {
            var application = FindApplication(message.AppId);
            // Succeeds only when the application is configured and the registry accepts the
            // unregister for this app, process and session. Any other case returns an error, and
            // the registration stays as it was.
            if (application != null && _registry.TryUnregisterEditor(
                message.AppId, message.ProcessId, message.EditorSessionId))
            {
                return IpcResponse.Ok(message.RequestId, "Unity 预览会话已注销");
            }

            return IpcResponse.Error(
                message.RequestId, "没有匹配的 Unity 预览会话，登记未改变");
        }

        internal void ActivateFirstApplication()
        {
            LaunchUpdateGate.ActivateDefaultApplication(this);
        }

        public Task ActivateOrStartApplicationAsync(string appId)
        {
            return LaunchUpdateGate.ActivateApplicationAsync(this, appId);
        }

        private Task ExecuteRouteAsync(RouteConfiguration route)
        {
            return LaunchUpdateGate.ExecuteRouteAsync(this, route);
        }

        public Task RestartApplicationAsync(string appId)
        {
            return LaunchUpdateGate.RestartApplicationAsync(this, appId);
        }

        internal void RequestExitAfterCloseAll()
        {
            if (_mainWindow != null)
            {
                // Called from the close-all thread-pool task. BeginInvoke queues ExitLauncher onto
                // the UI thread and returns without waiting. When no main window is attached, no
                // exit is requested.
                _mainWindow.Dispatcher.BeginInvoke(new Action(ExitLauncher));
            }
        }
    }
}
