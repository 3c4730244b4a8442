/*
 * Coordinates the managed programs. It loads configuration, tracks processes through
 * ProgramRegistry, answers named-pipe messages from those programs, and runs switches, starts,
 * restarts, stops and close-all. A single integer flag, taken by compare-exchange and cleared in
 * FinishTransition, lets only one of these operations hold the launcher at a time; pipe-triggered
 * work is reserved on the calling thread and then run on Task.Run with the release in a finally.
 * Starting a program follows one path: StartApplication, WaitUntilReadyAsync polling the registry,
 * WaitForMainWindowAsync, and NativeMethods activation. The configuration reference is swapped
 * under a lock, and each operation reads one snapshot of it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BigPlatformLauncher.Interop;
using BigPlatformLauncher.Models;

namespace BigPlatformLauncher.Services
{
    public sealed partial class LauncherController : IDisposable
    {
        private readonly ConfigService _configService;
        private readonly ProgramRegistry _registry;
        private readonly FileLogger _logger;
        private readonly LoadingWindow _loadingWindow;
        private RootConfiguration _configuration;
        private MainWindow _mainWindow;
        private NamedPipeServer _pipeServer;
        /// <summary>
        /// Nonzero while a switch, start, restart, stop or close-all owns the launcher; set only
        /// through TryReserveTransition and cleared only in FinishTransition.
        /// </summary>
        private int _transitionActive;
        /// <summary>
        /// PID of the process the current transition is starting or activating, or 0 when idle.
        /// Registry_OnUnexpectedExit ignores exits of this PID while the flag is set, because the
        /// wait loops report that failure themselves.
        /// </summary>
        private int _transitionTargetProcessId;
        private bool _disposed;
        /// <summary>
        /// Guards only the _configuration reference. The RootConfiguration it points to is not
        /// locked; readers take the reference through GetConfiguration.
        /// </summary>
        private readonly object _configurationSync = new object();

        public LauncherController(
            ConfigService configService,
            RootConfiguration configuration,
            ProgramRegistry registry,
            FileLogger logger,
            LoadingWindow loadingWindow)
        {
            _configService = configService;
            _configuration = configuration;
            _registry = registry;
            _logger = logger;
            _loadingWindow = loadingWindow;
        }

        public string ConfigPath
        {
            get { return _configService.ConfigPath; }
        }

        public string LogDirectory
        {
            get { return _logger.LogDirectory; }
        }

        public void AttachMainWindow(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        /// <summary>
        /// Loads the configured applications into the registry and scans for processes that are
        /// already running. Only then does it hook the exit event and open the pipe, so incoming
        /// messages find a populated registry.
        /// </summary>
        public void Start()
        {
            RootConfiguration configuration = GetConfiguration();
            _registry.UpdateConfigurations(configuration.Applications);
            _registry.DiscoverRunningProcesses(
                configuration.Applications,
                _configService.ResolveExecutablePath);
            // Unsubscribed in Dispose.
            _registry.UnexpectedExit += Registry_OnUnexpectedExit;

            _pipeServer = new NamedPipeServer(
                configuration.Launcher.PipeName,
                HandleIpcMessage,
                _logger);
            _pipeServer.Start();
            _logger.Info("启动器启动完成");
        }

        public IList<ProgramStatusRow> GetProgramRows()
        {
            RootConfiguration configuration = GetConfiguration();
            return _registry.Snapshot(configuration.Applications);
        }

        public IList<RouteStatusRow> GetRouteRows()
        {
            RootConfiguration configuration = GetConfiguration();
            return configuration.Routes.Select(route => new RouteStatusRow
            {
                Id = route.Id,
                DisplayName = route.DisplayName,
                Source = GetApplicationDisplayName(configuration, route.SourceAppId),
                Target = GetApplicationDisplayName(configuration, route.TargetAppId),
                SourceAction = GetSourceActionDisplayName(route.SourceAction),
                TimeoutSeconds = GetTimeoutSeconds(configuration, route)
            }).ToList();
        }

        public void ShowManagement(string message)
        {
            if (_mainWindow != null)
            {
                _mainWindow.ShowManagement(message);
            }
        }

        /// <summary>
        /// Refuses while any transition holds the flag and only reports that in the status bar. If
        /// Load throws, the old configuration stays in place and the error goes to the management
        /// window.
        /// </summary>
        public void ReloadConfiguration()
        {
            if (Volatile.Read(ref _transitionActive) != 0)
            {
                SetStatus("切换进行中，暂时不能重新加载配置");
                return;
            }

            try
            {
                // The current snapshot is kept to compare pipe names after the swap. The running
                // pipe server is not recreated, so a changed pipe name is only reported.
                RootConfiguration current = GetConfiguration();
                RootConfiguration latest = _configService.Load();
                lock (_configurationSync)
                {
                    _configuration = latest;
                }

                _loadingWindow.UpdateVideoPath(
                    _configService.ResolvePath(latest.Launcher.LoadingVideoPath));
                _registry.UpdateConfigurations(latest.Applications);
                _registry.DiscoverRunningProcesses(
                    latest.Applications,
                    _configService.ResolveExecutablePath);

                bool pipeChanged = !string.Equals(
                    current.Launcher.PipeName,
                    latest.Launcher.PipeName,
                    StringComparison.Ordinal);
                string message = pipeChanged
                    ? "配置已加载；管道名称修改需要重启启动器后生效"
                    : "配置已重新加载";
                SetStatus(message);
                _logger.Info(message);
            }
            catch (Exception exception)
            {
                _logger.Error("重新加载配置失败", exception);
                ShowManagement("配置加载失败：" + exception.Message);
            }
        }

        /// <summary>
        /// fromManagement is true, so the route's source-app check is skipped. On success the flag
        /// is held, and the finally releases it whether the route succeeds or throws.
        /// </summary>
        public async Task ExecuteRouteFromManagementAsync(string routeId)
        {
            RouteConfiguration route;
            string error;
            if (!TryReserveRoute(routeId, null, true, out route, out error))
            {
                ShowManagement(error);
                return;
            }

            try
            {
                await ExecuteRouteAsync(route);
            }
            finally
            {
                FinishTransition();
            }
        }

        /// <summary>
        /// Starts the program if the registry has no running process for it, and waits for
        /// readiness with the launcher's default timeout. A running program skips straight to
        /// window activation. The outer finally releases the flag even on the early return for an
        /// unknown appId.
        /// </summary>
        public async Task ActivateOrStartApplicationCoreAsync(string appId)
        {
            if (!TryReserveTransition())
            {
                ShowManagement("已有切换任务正在执行，本次请求已拒绝");
                return;
            }

            try
            {
                ApplicationConfiguration application = FindApplication(appId);
                if (application == null)
                {
                    ShowManagement("找不到程序配置：" + appId);
                    return;
                }

                HideManagement();
                await _loadingWindow.ShowOverlayAsync();
                SetStatus("正在启动或激活 " + application.DisplayName);
                try
                {
                    Process process = _registry.GetRunningProcess(appId);
                    if (process == null)
                    {
                        process = StartApplication(application);
                        // Recording the PID keeps a crash during startup from also showing as an
                        // unexpected-exit message; WaitUntilReadyAsync throws instead.
                        _transitionTargetProcessId = process.Id;
                        await WaitUntilReadyAsync(
                            application,
                            process,
                            GetConfiguration().Launcher.DefaultTimeoutSeconds);
                    }

                    IntPtr windowHandle = await WaitForMainWindowAsync(application.Id, process, 10);
                    if (!NativeMethods.ActivateProcessWindow(process, windowHandle))
                    {
                        throw new InvalidOperationException("无法将程序窗口切换到前台");
                    }

                    // Reached only after a successful activation. Any exception above goes to the
                    // catch, which hides the overlay, marks the app in error and shows management.
                    _registry.SetWindowState(application.Id, process.Id, "运行中");
                    _loadingWindow.HideOverlay();
                    _logger.Info("已激活程序 " + application.Id);
                }
                catch (Exception exception)
                {
                    _loadingWindow.HideOverlay();
                    _registry.SetError(application.Id, exception.Message);
                    _logger.Error("启动或激活程序 " + application.Id + " 失败", exception);
                    ShowManagement("操作失败：" + exception.Message);
                }
            }
            finally
            {
                FinishTransition();
            }
        }

        public async Task StopApplicationAsync(string appId)
        {
            // Reserves the launcher like a transition, so no switch can start while the stop runs.
            if (!TryReserveTransition())
            {
                ShowManagement("切换进行中，暂时不能关闭程序");
                return;
            }

            // These lookups run after the reservation, so the early return below must release the
            // flag itself; it sits outside the try/finally.
            ApplicationConfiguration application = FindApplication(appId);
            Process process = _registry.GetRunningProcess(appId);
            if (application == null || process == null)
            {
                FinishTransition();
                SetStatus("程序未运行：" + appId);
                return;
            }

            try
            {
                // Exceptions are reported, and the finally releases the flag.
                await ForceStopAsync(application, process);
                SetStatus("已强制关闭 " + application.DisplayName);
            }
            catch (Exception exception)
            {
                _logger.Error("关闭程序 " + appId + " 失败", exception);
                ShowManagement("关闭失败：" + exception.Message);
            }
            finally
            {
                FinishTransition();
            }
        }

        /// <summary>
        /// Any running instance is force-stopped first, then a new one is started and awaited with
        /// the default timeout. StartApplication rescans before starting and returns any matching
        /// process it still finds instead of launching another.
        /// </summary>
        public async Task RestartApplicationCoreAsync(string appId)
        {
            if (!TryReserveTransition())
            {
                ShowManagement("已有切换任务正在执行，本次请求已拒绝");
                return;
            }

            try
            {
                ApplicationConfiguration application = FindApplication(appId);
                if (application == null)
                {
                    ShowManagement("找不到程序配置：" + appId);
                    return;
                }

                HideManagement();
                await _loadingWindow.ShowOverlayAsync();
                try
                {
                    Process existingProcess = _registry.GetRunningProcess(appId);
                    if (existingProcess != null)
                    {
                        await ForceStopAsync(application, existingProcess);
                    }

                    Process process = StartApplication(application);
                    _transitionTargetProcessId = process.Id;
                    await WaitUntilReadyAsync(
                        application,
                        process,
                        GetConfiguration().Launcher.DefaultTimeoutSeconds);
                    IntPtr windowHandle = await WaitForMainWindowAsync(application.Id, process, 10);
                    if (!NativeMethods.ActivateProcessWindow(process, windowHandle))
                    {
                        throw new InvalidOperationException("无法将程序窗口切换到前台");
                    }

                    _registry.SetWindowState(application.Id, process.Id, "运行中");
                    _loadingWindow.HideOverlay();
                    _logger.Info("已重新启动程序 " + appId);
                }
                catch (Exception exception)
                {
                    _loadingWindow.HideOverlay();
                    _registry.SetError(appId, exception.Message);
                    _logger.Error("重新启动程序 " + appId + " 失败", exception);
                    ShowManagement("重新启动失败：" + exception.Message);
                }
            }
            finally
            {
                FinishTransition();
            }
        }

        /// <summary>
        /// Dispose runs first so the pipe stops and the exit handler is unhooked before the window
        /// closes. Shutdown uses Application.Current, so this must run on the UI thread;
        /// RequestExitAfterCloseAll dispatches there.
        /// </summary>
        public void ExitLauncher()
        {
            Dispose();
            if (_mainWindow != null)
            {
                _mainWindow.CloseForExit();
            }

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Repeat calls return at once because of _disposed. It stops the pipe and detaches the
        /// exit handler but leaves the managed programs running.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _registry.UnexpectedExit -= Registry_OnUnexpectedExit;
            if (_pipeServer != null)
            {
                _pipeServer.Dispose();
                _pipeServer = null;
            }

            _logger.Info("启动器正在退出");
        }

        /// <summary>
        /// The type is normalized before matching: null becomes empty, then it is trimmed and
        /// lowercased invariantly, so " Ready " matches "ready". Any exception from a handler
        /// becomes an error response with the exception message instead of reaching the pipe
        /// server.
        /// </summary>
        private IpcResponse HandleIpcMessage(IpcMessage message)
        {
            string type = (message.Type ?? string.Empty).Trim().ToLowerInvariant();
            try
            {
                switch (type)
                {
                    // Register and heartbeat are handled the same way: both record the session
                    // without the ready flag.
                    case "register":
                    case "heartbeat":
                        return HandleRegistration(message, false);
                    case "ready":
                        return HandleRegistration(message, true);
                    case "switch":
                        return HandleSwitchRequest(message);
                    case "closeall":
                        return HandleCloseAllRequest(message);
                    case "show":
                        // Returns success as soon as ActivateFirstApplication returns; the reply
                        // does not report how the activation turned out.
                        ActivateFirstApplication();
                        return IpcResponse.Ok(message.RequestId, "已启动首个程序");
                    case "exiting":
                        return HandleExpectedExitMessage(message);
                    case "unregister":
                        return HandleEditorUnregisterMessage(message);
                    default:
                        return IpcResponse.Error(message.RequestId, "不支持的消息类型：" + message.Type);
                }
            }
            catch (Exception exception)
            {
                _logger.Error("IPC 消息处理失败：" + type, exception);
                return IpcResponse.Error(message.RequestId, exception.Message);
            }
        }

        /// <summary>
        /// Rejects an unconfigured appId or a ProcessId of 0 or less before touching the registry.
        /// With ready true, the session is recorded as ready, which is what WaitUntilReadyAsync
        /// polls for through IsReady.
        /// </summary>
        private IpcResponse HandleRegistration(IpcMessage message, bool ready)
        {
            ApplicationConfiguration application = FindApplication(message.AppId);
            if (application == null)
            {
                return IpcResponse.Error(message.RequestId, "未配置程序：" + message.AppId);
            }
            if (message.ProcessId <= 0)
            {
                return IpcResponse.Error(message.RequestId, "ProcessId 无效");
            }

            _registry.RegisterEditorSession(application, message.ProcessId, ready, message.EditorSessionId);
            if (ready)
            {
                _logger.Info("程序已就绪：" + application.Id + " (PID " + message.ProcessId + ")");
            }

            return IpcResponse.Ok(message.RequestId, ready ? "已记录就绪状态" : "已注册");
        }

        private IpcResponse HandleSwitchRequest(IpcMessage message)
        {
            // The sender is registered as ready before the route is checked, so this registration
            // stays even when the switch is then refused.
            if (message.ProcessId > 0)
            {
                ApplicationConfiguration registeredApplication = FindApplication(message.AppId);
                if (registeredApplication != null)
                {
                    _registry.RegisterEditorSession(
                        registeredApplication, message.ProcessId, true, message.EditorSessionId);
                }
            }

            RouteConfiguration route;
            string error;
            // Reservation happens on the calling thread, so the reply can say whether the switch
            // was accepted. The route itself then runs on the thread pool, and the reply returns
            // without waiting for it.
            if (!TryReserveRoute(message.RouteId, message.AppId, false, out route, out error))
            {
                return IpcResponse.Error(message.RequestId, error);
            }

            Task.Run(async () =>
            {
                try
                {
                    await ExecuteRouteAsync(route);
                }
                finally
                {
                    FinishTransition();
                }
            });
            return IpcResponse.Ok(message.RequestId, "切换请求已接受");
        }

        private IpcResponse HandleCloseAllRequest(IpcMessage message)
        {
            // Reserved synchronously so that a second close-all or a running switch gets an
            // immediate error reply.
            if (!TryReserveTransition())
            {
                return IpcResponse.Error(message.RequestId, "已有切换任务正在执行，本次请求已拒绝");
            }

            Task.Run(async () =>
            {
                try
                {
                    await CloseAllApplicationsCoreAsync();
                }
                finally
                {
                    FinishTransition();
                }

                // Runs after the flag is released, and also when some programs failed to close. If
                // CloseAllApplicationsCoreAsync throws, the exception leaves the task before this
                // line and no exit is requested.
                RequestExitAfterCloseAll();
            });
            return IpcResponse.Ok(message.RequestId, "关闭全部程序请求已接受");
        }

        private IpcResponse HandleExpectedExitMessage(IpcMessage message)
        {
            // Messages with a ProcessId of 0 or less change nothing, yet still get a success
            // reply.
            if (message.ProcessId > 0)
            {
                _registry.MarkExpectedExit(message.AppId, message.ProcessId);
            }

            return IpcResponse.Ok(message.RequestId, "已记录正常退出");
        }

        /// <summary>
        /// Checks run in order: route lookup, then the source-app match, then reservation. The flag
        /// is taken only when the first two pass, so failed checks need no release. For example, a
        /// route with SourceAppId "Editor" called with appId "editor" passes because the comparison
        /// ignores case.
        /// </summary>
        private bool TryReserveRoute(
            string routeId,
            string sourceAppId,
            bool fromManagement,
            out RouteConfiguration route,
            out string error)
        {
            route = FindRoute(routeId);
            if (route == null)
            {
                error = "找不到切换规则：" + routeId;
                return false;
            }

            if (!fromManagement && !string.Equals(
                route.SourceAppId,
                sourceAppId,
                StringComparison.OrdinalIgnoreCase))
            {
                error = "规则 " + route.Id + " 不允许由程序 " + sourceAppId + " 调用";
                return false;
            }

            if (!TryReserveTransition())
            {
                error = "已有切换任务正在执行，本次请求已拒绝";
                return false;
            }

            error = null;
            return true;
        }

        private bool TryReserveTransition()
        {
            // Atomically changes 0 to 1. Only the caller that saw 0 gets true, so two requests
            // arriving together cannot both proceed.
            return Interlocked.CompareExchange(ref _transitionActive, 1, 0) == 0;
        }

        private void FinishTransition()
        {
            // The target PID is cleared before the flag drops. A new transition can only set the
            // flag afterwards, so it never sees an old PID.
            _transitionTargetProcessId = 0;
            Interlocked.Exchange(ref _transitionActive, 0);
        }

        /// <summary>
        /// Handles the source program according to the route's action, then starts or reuses the
        /// target, waits for it, and brings its window to the front. On any failure it logs the
        /// error, marks the target in error, and kills the target only if this call started it. It
        /// then tries to restore the source and shows the combined message in the management
        /// window.
        /// </summary>
        internal async Task ExecuteRouteCoreAsync(RouteConfiguration route)
        {
            RootConfiguration configuration = GetConfiguration();
            ApplicationConfiguration sourceApplication = FindApplication(configuration, route.SourceAppId);
            ApplicationConfiguration targetApplication = FindApplication(configuration, route.TargetAppId);
            if (sourceApplication == null || targetApplication == null)
            {
                ShowManagement("规则中的程序配置不存在：" + route.Id);
                return;
            }

            Process sourceProcess = _registry.GetRunningProcess(sourceApplication.Id);
            bool sourceWasRunning = sourceProcess != null;
            bool sourceWasClosed = false;
            Process targetProcess = null;
            bool targetWasRunning = false;

            HideManagement();
            await _loadingWindow.ShowOverlayAsync();
            SetStatus("正在执行切换：" + route.DisplayName);
            _logger.Info("开始执行切换规则 " + route.Id);

            Exception transitionException = null;
            try
            {
                // When source and target are the same app, the source is left as it is and the
                // route only activates it.
                if (sourceProcess != null &&
                    !string.Equals(sourceApplication.Id, targetApplication.Id, StringComparison.OrdinalIgnoreCase))
                {
                    // A null action is treated as Hide. Values are compared case-insensitively,
                    // and a value matching none of Close, Hide or Minimize (for example Keep)
                    // leaves the source untouched.
                    string sourceAction = route.SourceAction ?? "Hide";
                    if (string.Equals(sourceAction, "Close", StringComparison.OrdinalIgnoreCase))
                    {
                        await ForceStopAsync(sourceApplication, sourceProcess);
                        // Set only after the stop succeeds. If ForceStopAsync throws, rollback
                        // treats the source as not closed and does not restart it.
                        sourceWasClosed = true;
                    }
                    else if (string.Equals(sourceAction, "Hide", StringComparison.OrdinalIgnoreCase))
                    {
                        IntPtr sourceWindow = await WaitForMainWindowAsync(
                            sourceApplication.Id,
                            sourceProcess,
                            5);
                        if (!NativeMethods.HideProcessWindow(sourceProcess, sourceWindow))
                        {
                            throw new InvalidOperationException(
                                "无法隐藏来源程序窗口：" + sourceApplication.DisplayName);
                        }

                        _registry.SetWindowState(sourceApplication.Id, sourceProcess.Id, "已隐藏");
                        _logger.Info("已隐藏来源程序 " + sourceApplication.Id + " 的窗口和任务栏图标");
                    }
                    else if (string.Equals(sourceAction, "Minimize", StringComparison.OrdinalIgnoreCase))
                    {
                        IntPtr sourceWindow = await WaitForMainWindowAsync(
                            sourceApplication.Id,
                            sourceProcess,
                            5);
                        if (!NativeMethods.MinimizeProcessWindow(sourceProcess, sourceWindow))
                        {
                            throw new InvalidOperationException(
                                "无法最小化来源程序窗口：" + sourceApplication.DisplayName);
                        }

                        _registry.SetWindowState(sourceApplication.Id, sourceProcess.Id, "已最小化");
                        _logger.Info("已最小化来源程序 " + sourceApplication.Id);
                    }
                }

                // Checked after the source is handled, so a target that is the same app as a
                // closed source would be started fresh.
                targetProcess = _registry.GetRunningProcess(targetApplication.Id);
                targetWasRunning = targetProcess != null;
                if (targetProcess == null)
                {
                    targetProcess = StartApplication(targetApplication);
                    _transitionTargetProcessId = targetProcess.Id;
                    // The wait uses the route's own timeout, which falls back to the launcher
                    // default when it is 0 or less.
                    await WaitUntilReadyAsync(
                        targetApplication,
                        targetProcess,
                        GetTimeoutSeconds(configuration, route));
                }
                else
                {
                    // An already-running target is recorded too, so its exit during window
                    // activation is not reported as a crash.
                    _transitionTargetProcessId = targetProcess.Id;
                }

                IntPtr targetWindow = await WaitForMainWindowAsync(
                    targetApplication.Id,
                    targetProcess,
                    10);
                if (!NativeMethods.ActivateProcessWindow(targetProcess, targetWindow))
                {
                    throw new InvalidOperationException("无法将目标程序窗口切换到前台");
                }

                _registry.SetWindowState(targetApplication.Id, targetProcess.Id, "运行中");
                _loadingWindow.HideOverlay();
                _logger.Info("切换规则 " + route.Id + " 执行成功");
            }
            catch (Exception exception)
            {
                transitionException = exception;
            }

            if (transitionException == null)
            {
                return;
            }

            _logger.Error("切换规则 " + route.Id + " 执行失败", transitionException);
            // The error is recorded against the target even when the failure came from hiding or
            // closing the source.
            _registry.SetError(targetApplication.Id, transitionException.Message);

            // Only a target this transition started is killed. A program that was already running
            // before the switch stays up after a failure.
            if (!targetWasRunning && targetProcess != null && IsProcessAlive(targetProcess))
            {
                try
                {
                    await ForceStopAsync(targetApplication, targetProcess);
                }
                catch (Exception stopException)
                {
                    _logger.Error("清理启动失败的目标程序时出错", stopException);
                }
            }

            // The rollback always returns a message, even on failure, and that text is added to
            // the management message.
            string rollbackResult = await RollBackToSourceAsync(
                sourceApplication,
                sourceProcess,
                sourceWasRunning,
                sourceWasClosed);
            _loadingWindow.HideOverlay();
            ShowManagement("切换失败：" + transitionException.Message + "；" + rollbackResult);
        }

        /// <summary>
        /// Chooses how to bring the source back. If it was not running before the switch, nothing
        /// is done. If the registry has a running instance, that one is reactivated. If the source
        /// was closed and none is running, it is restarted and awaited with the default timeout.
        /// Otherwise the original process is reused if still alive. Exceptions become an error
        /// entry and a failure message, not a throw.
        /// </summary>
        private async Task<string> RollBackToSourceAsync(
            ApplicationConfiguration sourceApplication,
            Process originalSourceProcess,
            bool sourceWasRunning,
            bool sourceWasClosed)
        {
            if (!sourceWasRunning)
            {
                return "原程序切换前未运行";
            }

            try
            {
                Process sourceProcess = _registry.GetRunningProcess(sourceApplication.Id);
                if (sourceProcess == null && sourceWasClosed)
                {
                    SetStatus("目标程序启动失败，正在重新启动 " + sourceApplication.DisplayName);
                    sourceProcess = StartApplication(sourceApplication);
                    // The restarted source becomes the tracked PID, so its crash during the wait
                    // is left to WaitUntilReadyAsync to report.
                    _transitionTargetProcessId = sourceProcess.Id;
                    await WaitUntilReadyAsync(
                        sourceApplication,
                        sourceProcess,
                        GetConfiguration().Launcher.DefaultTimeoutSeconds);
                }
                else if (sourceProcess == null && IsProcessAlive(originalSourceProcess))
                {
                    sourceProcess = originalSourceProcess;
                }

                if (sourceProcess == null)
                {
                    return "原程序无法恢复";
                }

                IntPtr sourceWindow = await WaitForMainWindowAsync(
                    sourceApplication.Id,
                    sourceProcess,
                    10);
                NativeMethods.ActivateProcessWindow(sourceProcess, sourceWindow);
                _registry.SetWindowState(sourceApplication.Id, sourceProcess.Id, "运行中");
                return sourceWasClosed ? "原程序已自动重启" : "已返回原程序";
            }
            catch (Exception exception)
            {
                _registry.SetError(sourceApplication.Id, exception.Message);
                _logger.Error("恢复原程序 " + sourceApplication.Id + " 失败", exception);
                return "原程序恢复失败：" + exception.Message;
            }
        }

        /// <summary>
        /// Rescans first so that matching processes started outside the launcher are closed too.
        /// Failures are collected per program and do not stop the loop. For example, with three
        /// running and one failing, the status lists that one failure and omits the closed count.
        /// </summary>
        private async Task CloseAllApplicationsCoreAsync()
        {
            RootConfiguration configuration = GetConfiguration();
            List<string> failures = new List<string>();
            int closedCount = 0;

            HideManagement();
            SetStatus("正在关闭所有受管理程序");
            _registry.DiscoverRunningProcesses(
                configuration.Applications,
                _configService.ResolveExecutablePath);

            foreach (ApplicationConfiguration application in configuration.Applications)
            {
                Process process = _registry.GetRunningProcess(application.Id);
                if (process == null)
                {
                    continue;
                }

                try
                {
                    await ForceStopAsync(application, process);
                    closedCount++;
                }
                catch (Exception exception)
                {
                    failures.Add(application.DisplayName + "：" + exception.Message);
                    _registry.SetError(application.Id, exception.Message);
                    _logger.Error("关闭全部程序时，" + application.Id + " 关闭失败", exception);
                }
            }

            if (failures.Count > 0)
            {
                SetStatus("部分程序关闭失败：" + string.Join("；", failures));
                return;
            }

            string message = "关闭全部程序完成，共关闭 " + closedCount + " 个程序";
            SetStatus(message);
            _logger.Info(message);
        }

        /// <summary>
        /// The scan is limited to this one application. If a matching process is already running,
        /// it is returned and no new process starts, so callers may get an existing PID.
        /// </summary>
        private Process StartApplication(ApplicationConfiguration application)
        {
            _registry.DiscoverRunningProcesses(
                new[] { application },
                _configService.ResolveExecutablePath);
            Process existingProcess = _registry.GetRunningProcess(application.Id);
            if (existingProcess != null)
            {
                return existingProcess;
            }

            string executablePath = _configService.ResolveExecutablePath(application);
            // Fails before launching when the resolved path has no file; the exception carries the
            // path.
            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException(
                    "找不到程序 " + application.DisplayName + " 的可执行文件",
                    executablePath);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = application.Arguments ?? string.Empty,
                WorkingDirectory = _configService.ResolveWorkingDirectory(application),
                UseShellExecute = true
            };

            // With UseShellExecute true, Process.Start can return null instead of a process; that
            // case is turned into an exception here.
            Process process = Process.Start(startInfo);
            if (process == null)
            {
                throw new InvalidOperationException(
                    "Windows 未能创建程序进程：" + application.DisplayName);
            }

            _registry.AttachProcess(application, process, false);
            _logger.Info("已启动程序 " + application.Id + " (PID " + process.Id + ")");
            return process;
        }

        /// <summary>
        /// Polls every 100 ms until the registry reports this PID ready, the process dies, or the
        /// deadline passes. The deadline is at least one second: a timeoutSeconds of 0 still waits
        /// 1 s, though the timeout message shows 0.
        /// </summary>
        private async Task WaitUntilReadyAsync(
            ApplicationConfiguration application,
            Process process,
            int timeoutSeconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, timeoutSeconds));
            while (DateTime.UtcNow < deadline)
            {
                if (!IsProcessAlive(process))
                {
                    throw new InvalidOperationException(
                        application.DisplayName + " 在加载完成前退出");
                }
                if (_registry.IsReady(application.Id, process.Id))
                {
                    return;
                }

                await Task.Delay(100);
            }

            throw new TimeoutException(
                application.DisplayName + " 在 " + timeoutSeconds + " 秒内没有发送加载完成通知");
        }

        /// <summary>
        /// Each poll first tries the handle the registry already holds for this PID. If that handle
        /// is no longer valid, it searches the process's windows. A nonzero result is stored back
        /// in the registry and returned, and a zero result waits 100 ms and retries. The timeout
        /// has the same one-second minimum as WaitUntilReadyAsync.
        /// </summary>
        private async Task<IntPtr> WaitForMainWindowAsync(
            string appId,
            Process process,
            int timeoutSeconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, timeoutSeconds));
            while (DateTime.UtcNow < deadline)
            {
                if (!IsProcessAlive(process))
                {
                    throw new InvalidOperationException("程序在窗口创建完成前退出");
                }

                IntPtr windowHandle = _registry.GetWindowHandle(appId, process.Id);
                if (!NativeMethods.IsWindowHandleValid(windowHandle))
                {
                    windowHandle = NativeMethods.FindProcessWindow(process);
                }
                if (windowHandle != IntPtr.Zero)
                {
                    _registry.RememberWindowHandle(appId, process.Id, windowHandle);
                    return windowHandle;
                }

                await Task.Delay(100);
            }

            throw new TimeoutException(
                "程序已就绪，但在 " + timeoutSeconds + " 秒内未找到主窗口");
        }

        /// <summary>
        /// A dead or missing process returns at once. Otherwise the exit is marked expected in the
        /// registry before Kill, and up to 5000 ms of waiting runs on the thread pool so the
        /// caller's thread is not blocked. A process still alive after that throws.
        /// </summary>
        private async Task ForceStopAsync(ApplicationConfiguration application, Process process)
        {
            if (!IsProcessAlive(process))
            {
                return;
            }

            int processId = process.Id;
            _registry.MarkExpectedExit(application.Id, processId);
            process.Kill();
            await Task.Run(() => process.WaitForExit(5000));
            if (IsProcessAlive(process))
            {
                throw new InvalidOperationException("进程未能在 5 秒内退出：" + application.DisplayName);
            }

            _logger.Info("已强制关闭程序 " + application.Id + " (PID " + processId + ")");
        }

        /// <summary>
        /// Stays quiet only while a transition is active and the exited PID is its target. For
        /// example, if target PID 4120 dies during WaitUntilReadyAsync, this returns and the
        /// transition reports the failure. Any other exit hides the overlay and shows a crash
        /// message in the management window.
        /// </summary>
        private void Registry_OnUnexpectedExit(string appId, int processId, string message)
        {
            if (Volatile.Read(ref _transitionActive) != 0 &&
                processId == _transitionTargetProcessId)
            {
                return;
            }

            _loadingWindow.HideOverlay();
            ShowManagement("程序崩溃：" + GetApplicationDisplayName(GetConfiguration(), appId) +
                "（PID " + processId + "）");
        }

        private RootConfiguration GetConfiguration()
        {
            // Returns the current reference under the lock. A method that calls this once works
            // with the same configuration even if ReloadConfiguration swaps it meanwhile.
            lock (_configurationSync)
            {
                return _configuration;
            }
        }

        private ApplicationConfiguration FindApplication(string appId)
        {
            return FindApplication(GetConfiguration(), appId);
        }

        private static ApplicationConfiguration FindApplication(
            RootConfiguration configuration,
            string appId)
        {
            // Ids match case-insensitively. With duplicate ids, the first entry in the list wins,
            // and a null or unknown id yields null.
            return configuration.Applications.FirstOrDefault(application =>
                string.Equals(application.Id, appId, StringComparison.OrdinalIgnoreCase));
        }

        private RouteConfiguration FindRoute(string routeId)
        {
            return GetConfiguration().Routes.FirstOrDefault(route =>
                string.Equals(route.Id, routeId, StringComparison.OrdinalIgnoreCase));
        }

        private static string GetApplicationDisplayName(
            RootConfiguration configuration,
            string appId)
        {
            ApplicationConfiguration application = FindApplication(configuration, appId);
            return application != null ? application.DisplayName : appId;
        }

        private static int GetTimeoutSeconds(
            RootConfiguration configuration,
            RouteConfiguration route)
        {
            // For example, a route timeout of 0 or -5 uses the launcher default, while 15 stays
            // 15.
            return route.TimeoutSeconds <= 0
                ? configuration.Launcher.DefaultTimeoutSeconds
                : route.TimeoutSeconds;
        }

        private static string GetSourceActionDisplayName(string sourceAction)
        {
            // Null and unrecognized values display as the hide label.
            switch ((sourceAction ?? "Hide").ToLowerInvariant())
            {
                case "keep": return "保留";
                case "minimize": return "最小化";
                case "close": return "关闭";
                default: return "隐藏";
            }
        }

        /// <summary>
        /// HasExited can throw, for instance when no process is associated or access is denied.
        /// Such a process is treated as not alive, so the wait loops fail fast instead of throwing
        /// from here.
        /// </summary>
        private static bool IsProcessAlive(Process process)
        {
            if (process == null)
            {
                return false;
            }

            try
            {
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        private void HideManagement()
        {
            if (_mainWindow == null)
            {
                return;
            }

            // On the UI thread the window hides immediately. From any other thread the hide is
            // queued and this returns without waiting for it.
            if (_mainWindow.Dispatcher.CheckAccess())
            {
                _mainWindow.Hide();
            }
            else
            {
                _mainWindow.Dispatcher.BeginInvoke(new Action(_mainWindow.Hide));
            }
        }

        private void SetStatus(string message)
        {
            if (_mainWindow != null)
            {
                _mainWindow.SetStatus(message);
            }
        }
    }
}
