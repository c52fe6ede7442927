/*
 * Keeps one authenticated WebSocket from the device to the backend open until disposal.
 * ConnectAsync builds the ws or wss address, starts RunAsync on the thread pool and waits only for
 * the outcome of the first attempt. RunAsync owns the socket from then on: it reads text messages
 * through ReceiveUntilClosedAsync and retries every three seconds after a failure or a drop. Every
 * event passes through Raise, which goes quiet once the shared cancellation source is cancelled,
 * and it runs on the loop's thread-pool thread rather than the caller's.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;

namespace ZalreFen.Services
{
    /// <summary>
    /// The device's live connection to {BaseUrl}/api/devices/ws. The first connect is awaited by
    /// ConnectAsync and throws on failure; after that a background loop reconnects whenever the
    /// socket is down, until DisposeAsync. No event is raised once DisposeAsync has returned.
    /// </summary>
    public sealed class DeviceWsClient : IAsyncDisposable
    {
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Its token ends the loop's connect, receive and delay, and its cancelled state is what
        /// Raise checks to suppress events.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private Task? _loop;
        /// <summary>
        /// Swapped atomically from 0 to 1, so a second or concurrent DisposeAsync returns at once.
        /// </summary>
        private int _disposed;

        public event Action<bool>? ConnectedChanged;
        public event Action<string>? Error;
        public event Action<string>? ServerMessage;

        public async Task ConnectAsync(string baseUrl, string serialNumber, string apiKey)
        {
            var uri = BuildWsUri(baseUrl);
            // The loop sets a result on the first successful connect, an exception if the first
            // attempt fails, or a cancellation if the loop stops first; asynchronous continuations
            // keep the caller's code from running inline inside RunAsync.
            var firstAttempt = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _loop = Task.Run(() => RunAsync(uri, serialNumber, apiKey, firstAttempt));
            // If this throws, the loop still retries in the background, so DisposeAsync is still
            // needed to stop it.
            await firstAttempt.Task.ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            // Cancelling first silences Raise and ends whatever the loop awaits; awaiting the loop
            // then proves it has exited.
            _cts.Cancel();
            if (_loop is not null)
                await _loop.ConfigureAwait(false);
        }

        private async Task RunAsync(Uri uri, string serialNumber, string apiKey, TaskCompletionSource firstAttempt)
        {
            var token = _cts.Token;
            while (!token.IsCancellationRequested)
            {
                var connected = false;
                // A ClientWebSocket connects only once, so every attempt builds a new one with the
                // device headers.
                using (var socket = new ClientWebSocket())
                {
                    socket.Options.SetRequestHeader("X-Device-Serial", serialNumber);
                    socket.Options.SetRequestHeader("X-Device-ApiKey", apiKey);
                    try
                    {
                        await socket.ConnectAsync(uri, token).ConfigureAwait(false);
                        connected = true;
                        firstAttempt.TrySetResult();
                        Logger.Info("WS connected: " + uri);
                        Raise(() => ConnectedChanged?.Invoke(true));

                        // This returns on a close frame or when the socket leaves Open; throwing
                        // sends that end down the same drop path as a network error.
                        await ReceiveUntilClosedAsync(socket, token).ConfigureAwait(false);
                        throw new WebSocketException("Connection closed by the server.");
                    }
                    catch (Exception) when (token.IsCancellationRequested)
                    {
                        // Cancellation from DisposeAsync leaves without events or a delay,
                        // whatever exception it caused.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Failed reconnect attempts stay quiet; only a first failure or a drop is reported.
                        if (!firstAttempt.TrySetException(ex) && connected)
                        {
                            // Example: connect, drop, two refused retries, then success gives
                            // false and one Error, with no events for the refused retries, then
                            // true again.
                            Logger.Warning("WS connection lost", ex);
                            Raise(() => ConnectedChanged?.Invoke(false));
                            Raise(() => Error?.Invoke("WS connection lost: " + ex.Message));
                        }
                    }
                }

                try { await Task.Delay(ReconnectDelay, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            // If disposal stopped the loop before any attempt finished, this releases a waiting
            // ConnectAsync; otherwise the task is already complete and this has no effect.
            firstAttempt.TrySetCanceled();
        }

        private async Task ReceiveUntilClosedAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return;

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                // Bytes are read only up to Length, because GetBuffer returns the backing array
                // without copying it. Binary messages are assembled the same way but never raised.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                if (result.MessageType == WebSocketMessageType.Text)
                    Raise(() => ServerMessage?.Invoke(text));
            }
        }

        private void Raise(Action raise)
        {
            if (_cts.IsCancellationRequested) return;
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                Logger.Warning("WS event handler failed", ex);
            }
        }

        private static Uri BuildWsUri(string baseUrl)
        {
            if (!Uri.TryCreate((baseUrl ?? "").Trim(), UriKind.Absolute, out var baseUri))
                throw new Exception($"BaseUrl is not a valid absolute URL: '{baseUrl}'");

            var builder = new UriBuilder(baseUri.AbsoluteUri.TrimEnd('/') + "/api/devices/ws")
            {
                Scheme = baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws"
            };
            return builder.Uri;
        }
    }
}
