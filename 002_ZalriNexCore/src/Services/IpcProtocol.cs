/*
 * Passes single text lines from short-lived client processes to a running instance over a local
 * named pipe. IpcServer accepts one connection at a time in a background loop, reads one UTF-8
 * line and raises MessageReceived with the trimmed text. IpcClient connects, writes one line and
 * reports whether the write went through. Disposing the server cancels the loop and waits for it
 * to finish.
 */
using System.IO.Pipes;
using System.Text;

namespace ZalriNex.Core.Services;

/// <summary>
/// Local single-instance transport used to hand protocol requests to the
/// running client.
/// </summary>
public sealed class IpcServer : IAsyncDisposable
{
    public const string PipeName = "ZalriNex_IPC_Pipe";
    private readonly CancellationTokenSource _cancellation = new();
    private Task? _acceptLoop;

    public event EventHandler<string>? MessageReceived;

    public void Start()
    {
        // Repeated calls keep the first loop instead of starting another.
        _acceptLoop ??= Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cancellation.IsCancellationRequested)
        {
            try
            {
                // A fresh single-instance pipe is created for each connection, so a client
                // connecting while the previous message is still handled waits until the next
                // iteration.
                await using var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(_cancellation.Token).ConfigureAwait(false);
                using var reader = new StreamReader(server, Encoding.UTF8);
                // Only the first line is read; anything after it is discarded when the pipe is
                // closed.
                var message = await reader.ReadLineAsync(_cancellation.Token).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    // Handlers run on the loop's thread-pool thread, and the next connection is
                    // not accepted until they return.
                    MessageReceived?.Invoke(this, message.Trim());
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from DisposeAsync ends the loop here, so awaiting the loop
                // completes normally.
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Another pipe client can fail while connecting. Keep the listener alive.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _cancellation.CancelAsync().ConfigureAwait(false);
        if (_acceptLoop is not null)
        {
            try
            {
                await _acceptLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        _cancellation.Dispose();
    }
}

public static class IpcClient
{
    /// <summary>
    /// Returns false for a blank message or when connecting or writing fails or exceeds the
    /// timeout, which covers both steps together; true means the line was written and flushed, not
    /// that a handler processed it.
    /// </summary>
    public static async Task<bool> SendAsync(string message, int timeoutMilliseconds = 2500)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        try
        {
            using var timeout = new CancellationTokenSource(timeoutMilliseconds);
            await using var client = new NamedPipeClientStream(
                ".",
                IpcServer.PipeName,
                PipeDirection.Out,
                PipeOptions.Asynchronous);
            await client.ConnectAsync(timeout.Token).ConfigureAwait(false);

            await using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            await writer.WriteLineAsync(message.AsMemory(), timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
