/*
 * Wraps user32 and kernel32 calls used to register hotkeys and to find, hide, minimize and bring
 * forward the top-level window of a child process. Each window operation gets its handle from
 * ResolveWindowHandle. That keeps a caller-supplied handle while IsWindow still accepts it and
 * otherwise asks FindProcessWindow, which tries the process's MainWindowHandle and then enumerates
 * unowned top-level windows of that process id. Activation grants the process foreground rights
 * and passes the window to WindowActivationPolicy.ShowProcessWindow. It then briefly attaches this
 * thread's input to the foreground thread while raising and focusing the window. A zero handle
 * means no window was found, and every window operation returns false in that case.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BigPlatformLauncher.Interop
{
    internal static class NativeMethods
    {
        /// <summary>
        /// WM_HOTKEY message id and the Alt and Ctrl modifier flags that RegisterHotKey expects.
        /// </summary>
        internal const int WmHotKey = 0x0312;
        internal const uint ModAlt = 0x0001;
        internal const uint ModControl = 0x0002;
        /// <summary>
        /// Command values passed to ShowWindow.
        /// </summary>
        internal const int SwHide = 0;
        internal const int SwMinimize = 6;
        internal const int SwRestore = 9;
        /// <summary>
        /// GW_OWNER for GetWindow: a nonzero result means the window has an owner, such as a
        /// dialog, and the enumeration skips it.
        /// </summary>
        private const uint GwOwner = 4;
        /// <summary>
        /// Callback shape for EnumWindows; returning false stops the enumeration early.
        /// </summary>
        private delegate bool EnumWindowsCallback(IntPtr windowHandle, IntPtr parameter);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool RegisterHotKey(IntPtr windowHandle, int id, uint modifiers, uint virtualKey);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterHotKey(IntPtr windowHandle, int id);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr windowHandle);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr windowHandle);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr windowHandle, int command);

        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr windowHandle);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Thread-id-only form: callers pass IntPtr.Zero so no process id is written.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, IntPtr processId);

        /// <summary>
        /// Same entry point with an out parameter, used during enumeration to read which process
        /// owns a window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessIdForEnum(IntPtr windowHandle, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr windowHandle);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr windowHandle);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr windowHandle, uint command);

        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr windowHandle);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        internal static IntPtr FindProcessWindow(Process process)
        {
            if (process == null) return IntPtr.Zero;
            try
            {
                // Refresh drops cached process data so MainWindowHandle is read again rather than
                // reused from an earlier query.
                process.Refresh();
                var mainWindow = process.MainWindowHandle;
                if (mainWindow != IntPtr.Zero && IsWindow(mainWindow)) return mainWindow;

                // 进程创建后的早期阶段 MainWindowHandle 往往仍为空；按进程枚举无所有者的顶级窗口。
                var targetProcessId = unchecked((uint)process.Id);
                // fallback keeps the first unowned top-level window of the process, and found
                // keeps the first one with a non-empty title. A titled window therefore wins even
                // if an untitled splash came earlier in the enumeration, and the splash is
                // returned only when no titled window exists.
                IntPtr fallback = IntPtr.Zero;
                IntPtr found = IntPtr.Zero;
                EnumWindows((candidate, parameter) =>
                {
                    uint ownerProcessId;
                    GetWindowThreadProcessIdForEnum(candidate, out ownerProcessId);
                    // Windows of other processes and owned windows are passed over; returning true
                    // continues the enumeration.
                    if (ownerProcessId != targetProcessId || GetWindow(candidate, GwOwner) != IntPtr.Zero) return true;
                    if (fallback == IntPtr.Zero) fallback = candidate;
                    if (GetWindowTextLength(candidate) > 0)
                    {
                        found = candidate;
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);
                return found != IntPtr.Zero ? found : fallback;
            }
            catch
            {
                // Any failure, such as the process having exited so that reading Id throws, is
                // reported as no window.
                return IntPtr.Zero;
            }
        }

        internal static bool HideProcessWindow(Process process, IntPtr knownWindowHandle)
        {
            var windowHandle = ResolveWindowHandle(process, knownWindowHandle);
            if (windowHandle == IntPtr.Zero) return false;
            ShowWindow(windowHandle, SwHide);
            // Reports whether the window is hidden afterwards instead of ShowWindow's result,
            // which describes the previous visibility.
            return !IsWindowVisible(windowHandle);
        }

        internal static bool MinimizeProcessWindow(Process process, IntPtr knownWindowHandle)
        {
            var windowHandle = ResolveWindowHandle(process, knownWindowHandle);
            if (windowHandle == IntPtr.Zero) return false;
            ShowWindow(windowHandle, SwMinimize);
            // True as soon as a handle was found; the minimize result itself is not checked.
            return true;
        }

        internal static bool ActivateProcessWindow(Process process, IntPtr knownWindowHandle)
        {
            if (process == null) return false;
            try
            {
                var windowHandle = ResolveWindowHandle(process, knownWindowHandle);
                if (windowHandle == IntPtr.Zero) return false;

                // 允许目标进程获得前台权限，并在安全检查后最大化/置顶窗口。
                AllowSetForegroundWindow(process.Id);
                BigPlatformLauncher.WindowActivation.WindowActivationPolicy.ShowProcessWindow(windowHandle, 3, process);

                var foreground = GetForegroundWindow();
                // Thread of the current foreground window, or 0 when there is none.
                var foregroundThread = foreground == IntPtr.Zero ? 0 : GetWindowThreadProcessId(foreground, IntPtr.Zero);
                var currentThread = GetCurrentThreadId();

                // Input is attached only when another thread owns the foreground, so the raise and
                // focus calls below run with that thread's input state shared.
                if (foregroundThread != 0 && foregroundThread != currentThread)
                {
                    AttachThreadInput(currentThread, foregroundThread, true);
                }

                try
                {
                    BringWindowToTop(windowHandle);
                    SetForegroundWindow(windowHandle);
                    SetFocus(windowHandle);
                }
                finally
                {
                    // Detaches under the same condition as the attach, and in a finally, so a
                    // throwing call cannot leave the two threads joined.
                    if (foregroundThread != 0 && foregroundThread != currentThread)
                    {
                        AttachThreadInput(currentThread, foregroundThread, false);
                    }
                }

                // Success means the calls were made; whether the window actually took the
                // foreground is not checked.
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsWindowHandleValid(IntPtr windowHandle)
        {
            return windowHandle != IntPtr.Zero && IsWindow(windowHandle);
        }

        private static IntPtr ResolveWindowHandle(Process process, IntPtr knownWindowHandle)
        {
            // A cached handle still known to the system is used as is; otherwise the process is
            // searched again.
            return IsWindowHandleValid(knownWindowHandle) ? knownWindowHandle : FindProcessWindow(process);
        }
    }
}
