/*
 * Keeps one ManagedProgram per configured application id, compared without case, and tracks the
 * Process attached to it. Processes arrive through AttachProcess, called directly, by PID through
 * Register, by matching running executables in DiscoverRunningProcesses, or through
 * RegisterEditorSession, which also checks for a Unity.exe process and binds a session id. Each
 * attached process's Exited event leads to OnProcessExited, which clears the entry and raises
 * UnexpectedExit unless MarkExpectedExit flagged it first. Methods taking a PID act only when it
 * matches the attached process. IsSameProcess also requires that process to be running, while
 * MatchesProcessId checks the id only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BigPlatformLauncher.Interop;
using BigPlatformLauncher.Models;

namespace BigPlatformLauncher.Services
{
    public sealed class ProgramRegistry
    {
        /// <summary>
        /// Guards _programs, the ManagedProgram fields changed here and the sealed session set.
        /// RegisterEditorSession calls Register while holding it, so AttachProcess takes it again
        /// on the same thread, which Monitor allows.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Dictionary<string, ManagedProgram> _programs = new Dictionary<string, ManagedProgram>(StringComparer.OrdinalIgnoreCase);
        private readonly FileLogger _logger;
        /// <summary>
        /// Created at the first seal. Keys come from EditorSessionKey and are only ever added, so a
        /// sealed session stays sealed for the registry's lifetime.
        /// </summary>
        private HashSet<string> _sealedEditorSessions;

        /// <summary>
        /// Arguments are the application id, the PID (0 if it could not be read) and the reason
        /// text. It is raised on the thread delivering Process.Exited, after the lock is released.
        /// </summary>
        public event Action<string, int, string> UnexpectedExit;

        public ProgramRegistry(FileLogger logger)
        {
            _logger = logger;
        }

        public void UpdateConfigurations(IEnumerable<ApplicationConfiguration> configurations)
        {
            lock (_sync)
            {
                // Ids of the new list, used after the update pass to find entries whose
                // configuration is gone.
                var incoming = new HashSet<string>(configurations.Select(c => c.Id), StringComparer.OrdinalIgnoreCase);
                foreach (var configuration in configurations)
                {
                    ManagedProgram program;
                    if (!_programs.TryGetValue(configuration.Id, out program))
                    {
                        // New entries start with no process, in the not-running state.
                        _programs[configuration.Id] = new ManagedProgram { Configuration = configuration, State = "未运行" };
                    }
                    else
                    {
                        program.Configuration = configuration;
                    }
                }

                // Keys are copied first because entries are removed inside the loop.
                foreach (var removed in _programs.Keys.Where(id => !incoming.Contains(id)).ToList())
                {
                    // An entry whose configuration was dropped is kept while its process still
                    // runs, so that process stays tracked. It is removed on a later update once
                    // the process is gone.
                    if (!IsAlive(_programs[removed].Process))
                    {
                        _programs.Remove(removed);
                    }
                }
            }
        }

        public ManagedProgram AttachProcess(ApplicationConfiguration configuration, Process process, bool ready)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (process == null) throw new ArgumentNullException(nameof(process));

            lock (_sync)
            {
                ManagedProgram program;
                if (!_programs.TryGetValue(configuration.Id, out program))
                {
                    program = new ManagedProgram { Configuration = configuration };
                    _programs[configuration.Id] = program;
                }

                // The same running PID is already attached. Readiness can only go from false to
                // true here, and the window handle is replaced only when a window is found.
                if (IsSameProcess(program.Process, process.Id))
                {
                    program.IsReady = program.IsReady || ready;
                    var discoveredHandle = NativeMethods.FindProcessWindow(process);
                    if (discoveredHandle != IntPtr.Zero) program.WindowHandle = discoveredHandle;
                    program.State = program.IsReady ? "运行中" : "启动中";
                    // The entry keeps its own object for this PID, so a second one is released here.
                    if (!ReferenceEquals(program.Process, process)) process.Dispose();
                    return program;
                }

                // A different process is still running for this id, so a second instance is
                // refused. An exited process whose Exited handler has not run yet does not block
                // and is replaced below.
                if (IsAlive(program.Process))
                {
                    throw new InvalidOperationException($"程序 {configuration.Id} 已有实例正在运行（PID {program.Process.Id}）");
                }

                program.Process = process;
                program.IsReady = ready;
                program.ExpectedExit = false;
                // May be IntPtr.Zero while the process has no window yet; MarkReady and a repeated
                // AttachProcess look again.
                program.WindowHandle = NativeMethods.FindProcessWindow(process);
                program.State = ready ? "运行中" : "启动中";
                program.LastError = null;
                // Attached after Process is set so the handler is recorded on this entry.
                AttachExitHandler(configuration.Id, process);
                return program;
            }
        }

        public ManagedProgram Register(ApplicationConfiguration configuration, int processId, bool ready)
        {
            // Zero and negative ids are rejected before any lookup; GetProcessById throws
            // ArgumentException when no process with that id is running.
            if (processId <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
            var process = Process.GetProcessById(processId);
            return AttachProcess(configuration, process, ready);
        }

        public bool MarkReady(string appId, int processId)
        {
            lock (_sync)
            {
                ManagedProgram program;
                // False for an unknown id or when the PID is not the running attached process;
                // nothing changes then.
                if (!_programs.TryGetValue(appId, out program) || !IsSameProcess(program.Process, processId)) return false;
                program.IsReady = true;
                var discoveredHandle = NativeMethods.FindProcessWindow(program.Process);
                if (discoveredHandle != IntPtr.Zero) program.WindowHandle = discoveredHandle;
                program.State = "运行中";
                return true;
            }
        }

        public ManagedProgram Get(string appId)
        {
            lock (_sync)
            {
                ManagedProgram program;
                return _programs.TryGetValue(appId, out program) ? program : null;
            }
        }

        public Process GetRunningProcess(string appId)
        {
            var program = Get(appId);
            // Null when nothing is attached, or when the attached process has exited but its exit
            // has not been handled yet.
            return (program != null && IsAlive(program.Process)) ? program.Process : null;
        }

        public bool IsReady(string appId, int processId)
        {
            lock (_sync)
            {
                ManagedProgram program;
                return _programs.TryGetValue(appId, out program) && IsSameProcess(program.Process, processId) && program.IsReady;
            }
        }

        public void MarkExpectedExit(string appId, int processId)
        {
            lock (_sync)
            {
                ManagedProgram program;
                // Must happen before the process exits. OnProcessExited reads ExpectedExit to
                // choose between the not-running state and a crash report.
                if (_programs.TryGetValue(appId, out program) && IsSameProcess(program.Process, processId))
                {
                    program.ExpectedExit = true;
                    program.State = "正在关闭";
                }
            }
        }

        public void SetError(string appId, string error)
        {
            lock (_sync)
            {
                ManagedProgram program;
                // Stored even when no process is attached; unknown ids are ignored.
                if (_programs.TryGetValue(appId, out program)) program.LastError = error;
            }
        }

        public IntPtr GetWindowHandle(string appId, int processId)
        {
            lock (_sync)
            {
                ManagedProgram program;
                // Uses MatchesProcessId rather than IsSameProcess, so the handle stays readable
                // between the process exiting and its exit being handled.
                if (_programs.TryGetValue(appId, out program) && MatchesProcessId(program.Process, processId))
                {
                    return program.WindowHandle;
                }
                return IntPtr.Zero;
            }
        }

        public void RememberWindowHandle(string appId, int processId, IntPtr windowHandle)
        {
            // A zero handle never overwrites a known one.
            if (windowHandle == IntPtr.Zero) return;
            lock (_sync)
            {
                ManagedProgram program;
                if (_programs.TryGetValue(appId, out program) && MatchesProcessId(program.Process, processId))
                {
                    program.WindowHandle = windowHandle;
                }
            }
        }

        public void SetWindowState(string appId, int processId, string state)
        {
            lock (_sync)
            {
                ManagedProgram program;
                if (_programs.TryGetValue(appId, out program) && MatchesProcessId(program.Process, processId))
                {
                    program.State = state;
                }
            }
        }

        public IList<ProgramStatusRow> Snapshot(IEnumerable<ApplicationConfiguration> configurations)
        {
            lock (_sync)
            {
                var rows = new List<ProgramStatusRow>();
                foreach (var configuration in configurations)
                {
                    ManagedProgram program;
                    _programs.TryGetValue(configuration.Id, out program);
                    var process = program == null ? null : program.Process;
                    // Rows follow the order of the passed configurations, and entries not in that
                    // list are left out.
                    var alive = IsAlive(process);
                    // A dead process shows as crashed only if the exit handler recorded a crash;
                    // otherwise it shows as not running. For example, an entry still in the
                    // running state whose process has exited, but whose Exited event has not been
                    // handled yet, is reported as not running with PID 0.
                    rows.Add(new ProgramStatusRow
                    {
                        Id = configuration.Id,
                        DisplayName = configuration.DisplayName,
                        State = program == null
                            ? "未运行"
                            : (alive ? program.State : (program.State == "崩溃" ? "崩溃" : "未运行")),
                        ProcessId = alive ? SafeGetProcessId(process) : 0,
                        ExecutablePath = configuration.ExecutablePath,
                        LastError = program == null ? null : program.LastError
                    });
                }
                return rows;
            }
        }

        public void DiscoverRunningProcesses(IEnumerable<ApplicationConfiguration> configurations, Func<ApplicationConfiguration, string> pathResolver)
        {
            foreach (var configuration in configurations)
            {
                try
                {
                    // Applications that already have a running process are skipped.
                    if (GetRunningProcess(configuration.Id) != null) continue;
                    var path = pathResolver(configuration);
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    // Candidates are found by image name, the file name without extension
                    // (C:\Apps\Viewer.exe gives Viewer), then confirmed by comparing full paths
                    // without case.
                    var imageName = Path.GetFileNameWithoutExtension(path);
                    var processes = Process.GetProcessesByName(imageName);
                    Process attached = null;
                    foreach (var process in processes)
                    {
                        try
                        {
                            // Reading MainModule can throw for processes this one cannot inspect;
                            // such a process is disposed in the catch and skipped.
                            var processPath = process.MainModule == null ? null : process.MainModule.FileName;
                            if (processPath == null) processPath = string.Empty;
                            // An unreadable path becomes empty, which makes GetFullPath throw, so
                            // that process also lands in the catch.
                            if (string.Equals(Path.GetFullPath(processPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                            {
                                attached = process;
                                AttachProcess(configuration, process, false);
                                // Only the first matching process is attached.
                                break;
                            }
                        }
                        catch
                        {
                            process.Dispose();
                        }
                    }

                    // Every other process object of the scan is released; AttachProcess keeps or
                    // releases the attached one.
                    foreach (var process in processes)
                    {
                        if (!ReferenceEquals(process, attached)) process.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one application is logged, and the scan moves on to the next.
                    _logger.Warn("扫描程序 " + configuration.Id + " 失败：" + ex.Message);
                }
            }
        }

        private void AttachExitHandler(string appId, Process process)
        {
            try
            {
                // Exited is raised only after EnableRaisingEvents is set.
                process.EnableRaisingEvents = true;
                // The handler captures this Process object, so OnProcessExited can compare it with
                // what the entry holds at exit time.
                EventHandler exitHandler = delegate
                {
                    OnProcessExited(appId, process);
                };
                process.Exited += exitHandler;
                ManagedProgram program;
                // The handler is stored only when this object is the one on the entry, so
                // TryUnregisterEditor can later detach it.
                if (_programs.TryGetValue(appId, out program) && ReferenceEquals(program.Process, process))
                {
                    program.RegisteredExitHandler = exitHandler;
                }
            }
            catch (Exception ex)
            {
                // If monitoring cannot be enabled, the registry does not observe this process's
                // exit.
                _logger.Warn("无法监控进程 " + process.Id + "：" + ex.Message);
            }
        }

        private void OnProcessExited(string appId, Process exitedProcess)
        {
            int pid = 0;
            // Reading Id can throw once the process is gone; pid then stays 0 for the match and
            // the log.
            try { pid = exitedProcess.Id; } catch { /* 已退出 */ }

            bool expected;
            string reason;
            lock (_sync)
            {
                ManagedProgram program;
                // An exit from a process that has since been replaced on the entry changes
                // nothing.
                if (!_programs.TryGetValue(appId, out program) || !MatchesProcessId(program.Process, pid))
                {
                    return;
                }
                // After MarkExpectedExit, the entry ends in the not-running state with no error.
                // Without it, the state becomes crashed, LastError holds the reason and
                // UnexpectedExit fires. In both cases the process, readiness, flag and window
                // handle are cleared.
                expected = program.ExpectedExit;
                reason = expected ? "程序已按启动器指令关闭" : "程序异常退出";
                program.State = expected ? "未运行" : "崩溃";
                program.LastError = expected ? null : reason;
                program.Process = null;
                program.IsReady = false;
                program.ExpectedExit = false;
                program.WindowHandle = IntPtr.Zero;
            }

            // Logging and the event run after the lock is released, so other threads are not
            // blocked while handlers run.
            _logger.Info(appId + " (PID " + pid + ") " + reason);
            if (!expected)
            {
                // Copied to a local so a handler removed on another thread between the check and
                // the call cannot cause a null invocation.
                var handler = UnexpectedExit;
                if (handler != null) handler(appId, pid, reason);
            }
            // Disposed only on this path; an exit that did not match returns above and leaves the
            // object alone.
            exitedProcess.Dispose();
        }

        private static bool IsSameProcess(Process process, int processId)
        {
            // Non-positive ids never match. HasExited can throw, for example when the process
            // cannot be queried, and that counts as no match.
            if (process == null || processId <= 0) return false;
            try { return process.Id == processId && !process.HasExited; }
            catch { return false; }
        }

        /// <summary>
        /// 判断进程 Id 是否匹配（不检查 HasExited）。
        /// 用于异常退出处理，此时进程已退出，HasExited 会返回 true。
        /// </summary>
        private static bool MatchesProcessId(Process process, int processId)
        {
            if (process == null || processId <= 0) return false;
            try { return process.Id == processId; }
            catch { return false; }
        }

        private static bool IsAlive(Process process)
        {
            if (process == null) return false;
            // A process whose state cannot be read counts as not running.
            try { return !process.HasExited; }
            catch { return false; }
        }

        private static int SafeGetProcessId(Process process)
        {
            try { return process.Id; } catch (Exception) { return 0; }
        }

        internal static string NormalizeEditorSessionId(string editorSessionId)
        {
            // Accepts any format the Guid constructor parses and returns 32 lowercase hex digits.
            // For example, {0F8FAD5B-D9CB-469F-A165-70867728950E} becomes
            // 0f8fad5bd9cb469fa16570867728950e, so braces or hyphens yield one key. Null, or text
            // that is not a Guid, throws.
            return new Guid(editorSessionId).ToString("N");
        }

        internal static string EditorSessionKey(string appId, int processId, string normalizedSessionId)
        {
            // Upper-casing the app id mirrors the case-insensitive dictionary. For example, viewer
            // with PID 4120 gives VIEWER|4120| followed by the normalized session id.
            return appId.ToUpperInvariant() + "|" + processId + "|" + normalizedSessionId;
        }

        internal void SealEditorSession(string sessionKey)
        {
            // Takes no lock itself; within this class it is called while _sync is held.
            if (_sealedEditorSessions == null) _sealedEditorSessions = new HashSet<string>();
            _sealedEditorSessions.Add(sessionKey);
        }

        internal static bool IsUnityEditorSessionProcess(Process process, int processId)
        {
            try
            {
                // The process must be the running one with this PID, be named Unity and have
                // Unity.exe as its main module file. Any exception, such as an unreadable
                // MainModule, yields false.
                return IsSameProcess(process, processId)
                    && string.Equals(process.ProcessName, "Unity", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFileName(process.MainModule.FileName), "Unity.exe", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks a process looked up only for this check and releases it; a process that has
        /// already exited is no editor process.
        /// </summary>
        private static bool IsUnityEditorSessionProcess(int processId)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process with this id is running,
                // and that is reported as false.
                using (var process = Process.GetProcessById(processId))
                {
                    return IsUnityEditorSessionProcess(process, processId);
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        internal ManagedProgram RegisterEditorSession(ApplicationConfiguration configuration, int processId, bool ready, string editorSessionId)
        {
            // Without a session id this is an ordinary registration, with neither the Unity check
            // nor the seal check.
            if (string.IsNullOrEmpty(editorSessionId)) return Register(configuration, processId, ready);

            lock (_sync)
            {
                // A malformed session id throws here, before anything is registered.
                var normalizedSessionId = NormalizeEditorSessionId(editorSessionId);
                var sessionKey = EditorSessionKey(configuration.Id, processId, normalizedSessionId);
                // A sealed key means this app, PID and session were unregistered before and cannot
                // register again.
                if ((_sealedEditorSessions == null || !_sealedEditorSessions.Contains(sessionKey))
                    && IsUnityEditorSessionProcess(processId))
                {
                    // Exceptions from Register propagate and leave EditorSessionId unset.
                    var program = Register(configuration, processId, ready);
                    program.EditorSessionId = normalizedSessionId;
                    return program;
                }
                throw new InvalidOperationException("Unity 预览会话已失效或进程身份不符");
            }
        }

        /// <summary>
        /// Seals the given session even when it is not the one currently bound, and returns true only
        /// when the bound session was cleared.
        /// </summary>
        internal bool TryUnregisterEditor(string appId, int processId, string editorSessionId)
        {
            lock (_sync)
            {
                ManagedProgram program;
                if (string.IsNullOrEmpty(appId) || processId <= 0 || string.IsNullOrEmpty(editorSessionId)
                    || !_programs.TryGetValue(appId, out program)
                    || !IsUnityEditorSessionProcess(processId))
                {
                    // Nothing is sealed when an argument is missing, the id is unknown or the PID
                    // is not a running Unity editor.
                    return false;
                }

                var normalizedSessionId = NormalizeEditorSessionId(editorSessionId);
                // Sealed before the binding check, so even a session id that is not the bound one
                // can no longer register for this PID.
                SealEditorSession(EditorSessionKey(appId, processId, normalizedSessionId));

                // Only the currently bound session of this same process is cleared; its exit
                // handler is removed and its process object released, so a later exit does not
                // report a crash.
                if (IsSameProcess(program.Process, processId) && program.EditorSessionId == normalizedSessionId && program.RegisteredExitHandler != null)
                {
                    program.Process.Exited -= program.RegisteredExitHandler;
                    program.Process.Dispose();
                    program.RegisteredExitHandler = null;
                    program.Process = null;
                    program.IsReady = false;
                    program.ExpectedExit = false;
                    program.WindowHandle = IntPtr.Zero;
                    program.State = "未运行";
                    program.LastError = null;
                    program.EditorSessionId = null;
                    return true;
                }
                return false;
            }
        }
    }
}
