/*
 * Exercises ProgramRegistry against real child processes. It covers attaching a launched process,
 * telling an exit the registry was warned about from a crash, and readiness after MarkReady. It
 * also checks that a second live process for the same application is refused and that editor
 * sessions are accepted only for a process whose image name is Unity. The constructor registers
 * one configuration, "platform-a", that every test uses. Each process a test starts is recorded so
 * Dispose can kill it before deleting the per-instance folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BigPlatformLauncher.Models;
using BigPlatformLauncher.Services;
using Xunit;

namespace BigPlatformLauncher.Tests
{
    /// <summary>
    /// Runs real processes: /bin/sleep, and a copy of it named Unity.exe for editor sessions.
    /// </summary>
    public sealed class ProgramRegistryTests : IDisposable
    {
        /// <summary>
        /// This per-instance folder holds the Unity.exe copy. Because each test runs in its own
        /// instance, the File.Copy in StartEditor never meets an existing file.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "bpl-registry-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Start adds every child here, so Dispose can kill any that are still running, including
        /// ones the test never used again.
        /// </summary>
        private readonly List<Process> _started = new List<Process>();
        private readonly ProgramRegistry _registry;
        private readonly ApplicationConfiguration _application = new ApplicationConfiguration { Id = "platform-a", DisplayName = "平台 A" };

        public ProgramRegistryTests()
        {
            Directory.CreateDirectory(_directory);
            // Exits are logged on the process's own thread, so the logs stay out of the folder Dispose deletes.
            _registry = new ProgramRegistry(new FileLogger(Path.Combine(Path.GetTempPath(), "bpl-registry-logs")));
            _registry.UpdateConfigurations(new[] { _application });
        }

        public void Dispose()
        {
            foreach (Process process in _started)
            {
                // Kill throws when the process has already exited. That case is swallowed, and the
                // wait afterwards is capped at 5 seconds.
                try { process.Kill(); process.WaitForExit(5000); } catch { /* 已退出 */ }
            }
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void ProgramThatExitsByItselfIsReportedAsCrashed()
        {
            var exits = new List<string>();
            var raised = new ManualResetEventSlim();
            // The event fires off the test thread. The handler therefore signals a
            // ManualResetEventSlim, and the test blocks on it for up to 10 seconds.
            _registry.UnexpectedExit += (appId, processId, reason) => { exits.Add(appId); raised.Set(); };

            // Started and attached as the controller's StartApplication does it.
            _registry.AttachProcess(_application, Start("/bin/sleep", "0.3"), false);

            Assert.True(raised.Wait(10000));
            Assert.Equal(new[] { "platform-a" }, exits);
            // After an unexpected exit, Snapshot reports the "崩溃" (crashed) state for the
            // application.
            Assert.Equal("崩溃", _registry.Snapshot(new[] { _application })[0].State);
        }

        [Fact]
        public void ExitMarkedAsExpectedIsNotACrash()
        {
            bool raised = false;
            _registry.UnexpectedExit += (appId, processId, reason) => raised = true;
            Process process = Start("/bin/sleep", "0.3");
            _registry.AttachProcess(_application, process, false);
            // This is called right after attaching, well before the 0.3-second sleep ends. The
            // exit that follows is therefore treated as expected.
            _registry.MarkExpectedExit(_application.Id, process.Id);

            // No event signals an expected exit, so the test polls until the registry has dropped
            // the process. Snapshot then shows "未运行" (not running).
            Assert.True(WaitFor(() => _registry.Get(_application.Id).Process == null));
            Assert.False(raised);
            Assert.Equal("未运行", _registry.Snapshot(new[] { _application })[0].State);
        }

        [Fact]
        public void RegisteredProgramBecomesReadyAndASecondLiveProcessIsRefused()
        {
            Process process = Start("/bin/sleep", "30");
            // A registered process is not ready until MarkReady is called with the same
            // application and process id.
            _registry.Register(_application, process.Id, false);
            Assert.False(_registry.IsReady(_application.Id, process.Id));

            Assert.True(_registry.MarkReady(_application.Id, process.Id));
            Assert.True(_registry.IsReady(_application.Id, process.Id));
            Assert.Equal("运行中", _registry.Snapshot(new[] { _application })[0].State);
            // While the first process is alive and ready, attaching another throws.
            // GetRunningProcess still returns the original process.
            Assert.Throws<InvalidOperationException>(
                () => _registry.AttachProcess(_application, Start("/bin/sleep", "30"), true));
            Assert.Equal(process.Id, _registry.GetRunningProcess(_application.Id).Id);
        }

        [Fact]
        public void EditorSessionRegistersOnlyForUnityAndCannotComeBackAfterUnregistering()
        {
            Process editor = StartEditor();
            string session = Guid.NewGuid().ToString();
            // A plain sleep process is refused as an editor session because its image name is not
            // Unity.
            Assert.Throws<InvalidOperationException>(() => _registry.RegisterEditorSession(
                _application, Start("/bin/sleep", "30").Id, true, session));

            _registry.RegisterEditorSession(_application, editor.Id, true, session);
            Assert.True(_registry.IsReady(_application.Id, editor.Id));
            Assert.True(_registry.TryUnregisterEditor(_application.Id, editor.Id, session));
            Assert.Null(_registry.GetRunningProcess(_application.Id));

            // Once a session has unregistered, the same process and session cannot register again,
            // even though the editor is still running.
            Assert.Throws<InvalidOperationException>(
                () => _registry.RegisterEditorSession(_application, editor.Id, true, session));
        }

        [Fact]
        public void UnregisteringAnotherSessionAnswersFalseAndLeavesTheBoundOne()
        {
            Process editor = StartEditor();
            string bound = Guid.NewGuid().ToString();
            _registry.RegisterEditorSession(_application, editor.Id, true, bound);

            // A non-matching session id returns false and leaves the bound session ready and
            // running.
            Assert.False(_registry.TryUnregisterEditor(_application.Id, editor.Id, Guid.NewGuid().ToString()));
            Assert.True(_registry.IsReady(_application.Id, editor.Id));
            Assert.Equal(editor.Id, _registry.GetRunningProcess(_application.Id).Id);

            // The session id comparison ignores case, so the upper-cased GUID still unregisters
            // the bound session.
            Assert.True(_registry.TryUnregisterEditor(_application.Id, editor.Id, bound.ToUpperInvariant()));
            Assert.Null(_registry.GetRunningProcess(_application.Id));
        }

        private Process StartEditor()
        {
            string copy = Path.Combine(_directory, "Unity.exe");
            File.Copy("/bin/sleep", copy);
            Process editor = Start(copy, "30");
            // The child shows its own image name only once exec has run.
            Assert.True(WaitFor(() => Process.GetProcessById(editor.Id).ProcessName == "Unity"));
            return editor;
        }

        private Process Start(string fileName, string arguments)
        {
            // UseShellExecute is false so the file is started directly as a child process, which
            // gives the registry a real process id to track.
            Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            _started.Add(process);
            return process;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // This polls every 50 ms for at most 10 seconds. It returns false instead of throwing,
            // so each caller decides what to assert.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
