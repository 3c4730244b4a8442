using System;
using System.Diagnostics;
using BigPlatformLauncher.Interop;
using BigPlatformLauncher.MultiPlatform;

namespace BigPlatformLauncher.WindowActivation
{
    /// <summary>
    /// Shows another process's window only after checking that the handle still belongs to that
    /// process, because Windows reuses the handles of closed windows.
    /// </summary>
    internal static class WindowActivationPolicy
    {
        internal static void ShowProcessWindow(IntPtr windowHandle, int command, Process process)
        {
            uint ownerProcessId;
            WindowDisplay.GetWindowThreadProcessId(windowHandle, out ownerProcessId);
            if (ownerProcessId != unchecked((uint)process.Id))
            {
                throw new InvalidOperationException("窗口已不属于目标进程：" + process.Id);
            }

            // A window the switch panel stretched over a screen keeps those bounds; maximizing it
            // would undo the switch.
            WindowDisplay.ShowWindow(
                windowHandle,
                WindowDisplay.IsFullscreen(windowHandle) ? NativeMethods.SwRestore : command);
        }
    }
}
