/*
 * Plain data types for the launcher: settings, application entries and route entries grouped under
 * RootConfiguration, the request and reply objects carried over the named pipe, the
 * per-application runtime record kept by ProgramRegistry, and rows for status display. The only
 * behavior is on IpcResponse, whose two factories build acknowledgements.
 */
using System;
using System.Collections.Generic;

namespace BigPlatformLauncher.Models
{
    public sealed class RootConfiguration
    {
        public LauncherConfiguration Launcher { get; set; }
        public List<ApplicationConfiguration> Applications { get; set; }
        public List<RouteConfiguration> Routes { get; set; }
    }

    public sealed class LauncherConfiguration
    {
        public const string DefaultPipeName = "BigPlatformLauncherPipe";

        public string PipeName { get; set; }
        public string LoadingVideoPath { get; set; }
        public string LogDirectory { get; set; }
        public int DefaultTimeoutSeconds { get; set; }
        public bool LoadingVideoMuted { get; set; }
    }

    public sealed class ApplicationConfiguration
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string ExecutablePath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Arguments { get; set; }
    }

    public sealed class RouteConfiguration
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string SourceAppId { get; set; }
        public string TargetAppId { get; set; }
        public string SourceAction { get; set; }
        public bool CloseSource { get; set; }
        public int TimeoutSeconds { get; set; }
    }

    /// <summary>
    /// NamedPipeServer deserializes this from one JSON line per connection. Properties missing from
    /// that line keep their defaults: null for strings and 0 for ProcessId.
    /// </summary>
    public sealed class IpcMessage
    {
        public string Type { get; set; }
        public string RequestId { get; set; }
        public string AppId { get; set; }
        public string RouteId { get; set; }
        public int ProcessId { get; set; }
        /// <summary>
        /// When non-empty, ProgramRegistry parses this as a Guid; a null or empty value makes
        /// RegisterEditorSession fall back to a plain registration.
        /// </summary>
        public string EditorSessionId { get; set; }
    }

    public sealed class IpcResponse
    {
        public string Type { get; set; }
        public string RequestId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Both factories set Type to ack, and only Success differs. NamedPipeServer passes a null
        /// request id when the request could not be read.
        /// </summary>
        public static IpcResponse Ok(string requestId, string message)
        {
            return new IpcResponse { Type = "ack", RequestId = requestId, Success = true, Message = message };
        }

        public static IpcResponse Error(string requestId, string message)
        {
            return new IpcResponse { Type = "ack", RequestId = requestId, Success = false, Message = message };
        }
    }

    /// <summary>
    /// Runtime record that ProgramRegistry keeps for one application id; Process is null when
    /// nothing is attached.
    /// </summary>
    public sealed class ManagedProgram
    {
        /// <summary>
        /// Kept so the exit handler can be unsubscribed when an editor session unregisters; raw
        /// <see cref="System.Diagnostics.Process.Id"/> can be reused by Windows, so a leftover handler
        /// must not raise a false unexpected-exit for a different process later.
        /// </summary>
        internal EventHandler RegisteredExitHandler;

        /// <summary>
        /// Canonical session identity of a preview Unity.exe, bound at validated registration and
        /// cleared when that session unregisters.
        /// </summary>
        internal string EditorSessionId;

        public ApplicationConfiguration Configuration { get; set; }
        public System.Diagnostics.Process Process { get; set; }
        public bool IsReady { get; set; }
        /// <summary>
        /// Read by ProgramRegistry when the process exits. True means the exit is logged as
        /// requested and no UnexpectedExit is raised.
        /// </summary>
        public bool ExpectedExit { get; set; }
        /// <summary>
        /// IntPtr.Zero when no window is known yet.
        /// </summary>
        public IntPtr WindowHandle { get; set; }
        public string State { get; set; }
        public string LastError { get; set; }
    }

    /// <summary>
    /// Built by ProgramRegistry.Snapshot, one row per configured application; ProcessId is 0 unless
    /// the attached process is still running.
    /// </summary>
    public sealed class ProgramStatusRow
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string State { get; set; }
        public int ProcessId { get; set; }
        public string ExecutablePath { get; set; }
        public string LastError { get; set; }
    }

    public sealed class RouteStatusRow
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string SourceAction { get; set; }
        public int TimeoutSeconds { get; set; }
    }
}
