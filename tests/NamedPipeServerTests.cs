/*
 * Runs a NamedPipeServer on a pipe name unique to each test instance and talks to it as a client:
 * one JSON line goes in and one JSON line comes back. The handler stores the parsed IpcMessage and
 * answers with IpcResponse.Ok, echoing the message type. Tests can then check both what the server
 * parsed and what it returned. xUnit builds a new instance for each test, so every test gets its
 * own started server, which Dispose shuts down.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;
using BigPlatformLauncher.Models;
using BigPlatformLauncher.Services;
using Xunit;

namespace BigPlatformLauncher.Tests
{
    public sealed class NamedPipeServerTests : IDisposable
    {
        private readonly string _pipeName = "bpl-test-" + Guid.NewGuid().ToString("N");
        private readonly NamedPipeServer _server;
        /// <summary>
        /// Stays null until the handler runs. The malformed-input test relies on this to show that
        /// bad input never reached the handler.
        /// </summary>
        private IpcMessage _received;

        public NamedPipeServerTests()
        {
            _server = new NamedPipeServer(
                _pipeName,
                message =>
                {
                    _received = message;
                    return IpcResponse.Ok(message.RequestId, "收到 " + message.Type);
                },
                new FileLogger(Path.Combine(Path.GetTempPath(), "bpl-pipe-logs")));
            _server.Start();
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public void RequestLineReachesTheHandlerAndTheResponseComesBackAsOneLine()
        {
            string sessionId = Guid.NewGuid().ToString();
            IpcResponse response = Send(
                "{\"Type\":\"unregister\",\"RequestId\":\"r1\",\"AppId\":\"editor\",\"ProcessId\":42,\"EditorSessionId\":\"" + sessionId + "\"}");

            Assert.Equal("unregister", _received.Type);
            Assert.Equal("editor", _received.AppId);
            Assert.Equal(42, _received.ProcessId);
            Assert.Equal(sessionId, _received.EditorSessionId);
            Assert.Equal("ack", response.Type);
            Assert.Equal("r1", response.RequestId);
            Assert.True(response.Success);
            Assert.Equal("收到 unregister", response.Message);
        }

        [Fact]
        public void MalformedLineGetsAnErrorResponse()
        {
            IpcResponse response = Send("not json");

            // A line that is not JSON never reaches the handler, yet the client still gets an
            // "ack" with Success false instead of no answer.
            Assert.Null(_received);
            Assert.Equal("ack", response.Type);
            Assert.False(response.Success);
        }

        private IpcResponse Send(string line)
        {
            using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut))
            {
                // The call waits up to 5000 ms for the server to accept and throws if it does not.
                client.Connect(5000);
                // UTF8Encoding(false) writes no byte-order mark, so the first bytes the server
                // reads are the JSON itself. AutoFlush sends each line immediately, so the server
                // does not wait on buffered data.
                var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
                var reader = new StreamReader(client, Encoding.UTF8);
                writer.WriteLine(line);
                // ReadLine blocks until the server has written one complete newline-ended reply.
                return new JavaScriptSerializer().Deserialize<IpcResponse>(reader.ReadLine());
            }
        }
    }
}
