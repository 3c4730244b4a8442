/*
 * Serves a line-based request and reply protocol on a named pipe. Start launches an accept loop
 * that creates a new pipe instance for each client and hands each connected stream to its own
 * background task. That task reads one JSON line as an IpcMessage, passes it to the supplied
 * delegate and writes back one JSON IpcResponse line before closing. Because clients are handled
 * concurrently, the delegate can run on several threads at once. Dispose cancels the pending wait
 * and waits briefly for the loop.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using BigPlatformLauncher.Models;

namespace BigPlatformLauncher.Services
{
    public sealed class NamedPipeServer : IDisposable
    {
        private readonly string _pipeName;
        private readonly Func<IpcMessage, IpcResponse> _messageHandler;
        private readonly FileLogger _logger;
        /// <summary>
        /// Shared by the accept loop and Dispose; cancelling it ends a pending connection wait.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private Task _acceptLoop;

        public NamedPipeServer(string pipeName, Func<IpcMessage, IpcResponse> messageHandler, FileLogger logger)
        {
            _pipeName = pipeName;
            _messageHandler = messageHandler;
            _logger = logger;
        }

        public void Start()
        {
            // Runs the loop on the thread pool so Start returns at once.
            _acceptLoop = Task.Run(() => AcceptLoopAsync(_cancellation.Token));
            _logger.Info("命名管道服务已启动：" + _pipeName);
        }

        public void Dispose()
        {
            _cancellation.Cancel();
            // Waits up to one second for the loop; client tasks already running are not tracked or
            // awaited.
            try { if (_acceptLoop != null) _acceptLoop.Wait(1000); } catch { /* 退出阶段忽略 */ }
            _cancellation.Dispose();
        }

        private async Task AcceptLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Set back to null once ownership passes to a client task, so the catch blocks
                // dispose only a stream that never connected.
                NamedPipeServerStream server = null;
                try
                {
                    // 为每个子进程提供独立管道实例。PipeOptions.Asynchronous 让等待连接可以被取消。
                    server = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    var connectedServer = server;
                    server = null;
                    // Not awaited, so a slow client does not hold up accepting the next one; not
                    // cancellable either, so a connected stream always reaches HandleClient.
                    Task.Run(() => HandleClient(connectedServer));
                }
                catch (OperationCanceledException)
                {
                    if (server != null) server.Dispose();
                    break;
                }
                catch (Exception ex)
                {
                    if (server != null) server.Dispose();
                    _logger.Error("命名管道监听失败", ex);
                    // The half-second pause keeps repeated failures from spinning. If cancellation
                    // arrives during it, the cancellation exception leaves the loop and the task
                    // ends cancelled.
                    await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private void HandleClient(NamedPipeServerStream server)
        {
            // The reader and writer leave the stream open on their own disposal, and the outer
            // using closes the pipe after both. The writer's encoding emits no byte order mark, so
            // the reply starts directly with JSON.
            using (server)
            using (var reader = new StreamReader(server, Encoding.UTF8, false, 4096, true))
            using (var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
            {
                try
                {
                    // Exactly one request per connection; ReadLine returns null if the client
                    // closes without sending a line.
                    var requestJson = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(requestJson)) return;
                    var serializer = new JavaScriptSerializer();
                    var request = serializer.Deserialize<IpcMessage>(requestJson);
                    // A body of null deserializes to null and gets an error reply without a
                    // request id.
                    var response = request == null
                        ? IpcResponse.Error(null, "消息格式无效")
                        : _messageHandler(request);
                    writer.WriteLine(serializer.Serialize(response));
                }
                catch (Exception ex)
                {
                    _logger.Error("处理命名管道消息失败", ex);
                    try
                    {
                        var serializer = new JavaScriptSerializer();
                        // Error replies carry the exception text and a null request id, since the
                        // request may not have been parsed.
                        writer.WriteLine(serializer.Serialize(IpcResponse.Error(null, ex.Message)));
                    }
                    catch { /* 管道可能已断开 */ }
                }
            }
        }
    }
}
