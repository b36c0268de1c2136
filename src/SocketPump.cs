/*
 * Keeps a WebSocket client connected to one url and passes each complete text message, decoded as
 * strict UTF-8, to the frame callback on a background thread. Start launches a single receive
 * loop, which reconnects three seconds after every failed connect or closed connection. Dispose
 * cancels that loop, and a Start after Dispose throws. The loop clears the shared source under the
 * same lock when it ends.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace ValvoDex.Supermarket {
    internal sealed class SocketPump : IDisposable {
        private const int MaxMessageBytes = 1024 * 1024;
        /// <summary>
        /// Throws on invalid bytes, so a malformed message is logged and skipped rather than
        /// decoded with replacement characters.
        /// </summary>
        private static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);

        private readonly Uri url;
        private readonly Action<string> frame;
        private readonly EventLog log;
        private readonly object gate = new object();
        private CancellationTokenSource stopping;
        private bool disposed;

        public SocketPump(Uri url, Action<string> frame, EventLog log) {
            this.url = url;
            this.frame = frame;
            this.log = log;
        }

        public void Start() {
            lock (gate) {
                if (disposed) throw new ObjectDisposedException("SocketPump");
                // A second Start while the loop runs does nothing.
                if (stopping != null) return;

                stopping = new CancellationTokenSource();
                // The loop gets its own source to dispose, even if the field is cleared or
                // replaced later.
                var source = stopping;
                Task.Run(() => RunAsync(source));
            }
        }

        public void Dispose() {
            lock (gate) {
                disposed = true;
                if (stopping != null) stopping.Cancel();
            }
        }

        private async Task RunAsync(CancellationTokenSource source) {
            var token = source.Token;

            try {
                while (!token.IsCancellationRequested) {
                    bool connected = false;

                    try {
                        using (var socket = new ClientWebSocket()) {
                            using (var connection = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                                // Bounds each connect attempt to ten seconds, while Dispose can
                                // still cancel it through the linked token.
                                connection.CancelAfter(TimeSpan.FromSeconds(10d));
                                await socket.ConnectAsync(url, connection.Token).ConfigureAwait(false);
                            }

                            connected = true;
                            log.Audit("TikFinity connected to " + url.Authority);
                            await ReadMessagesAsync(socket, token).ConfigureAwait(false);
                        }
                    } catch (Exception error) {
                        // Errors caused by Dispose's cancellation are expected and not logged.
                        if (!token.IsCancellationRequested)
                            log.Warn("TikFinity " + (connected ? "receive" : "connection") + " failed: " + error.Message);
                    } finally {
                        if (connected) log.Audit("TikFinity disconnected");
                    }

                    // On cancellation this delay throws, which ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(3d), token).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) {
            } finally {
                lock (gate) {
                    stopping = null;
                    source.Dispose();
                }
            }
        }

        private async Task ReadMessagesAsync(ClientWebSocket socket, CancellationToken token) {
            // Messages larger than this buffer arrive in several fragments, which are collected in
            // the stream below.
            var buffer = new ArraySegment<byte>(new byte[8192]);

            using (var message = new System.IO.MemoryStream()) {
                bool oversized = false;

                while (!token.IsCancellationRequested) {
                    var frame = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);

                    if (frame.MessageType == WebSocketMessageType.Close) {
                        await socket.CloseOutputAsync(
                            frame.CloseStatus ?? WebSocketCloseStatus.NormalClosure,
                            string.Empty,
                            token
                        ).ConfigureAwait(false);
                        return;
                    }

                    if (frame.MessageType != WebSocketMessageType.Text) continue;

                    if (!oversized) {
                        // With 1,044,480 bytes already held, an 8,192-byte fragment makes
                        // 1,052,672, which is over 1,048,576, so every later fragment is dropped
                        // until the message ends.
                        oversized = message.Length + frame.Count > MaxMessageBytes;
                        if (!oversized) message.Write(buffer.Array, buffer.Offset, frame.Count);
                    }

                    if (!frame.EndOfMessage) continue;

                    if (oversized) {
                        log.Warn("Ignored a TikFinity message larger than 1 MiB");
                    } else if (!token.IsCancellationRequested) {
                        try {
                            // The length bounds the valid bytes, because the stream's buffer can
                            // be larger than its content. An error from decoding or from the
                            // callback drops only this message.
                            this.frame(Utf8.GetString(message.GetBuffer(), 0, (int)message.Length));
                        } catch (Exception error) {
                            log.Warn("Ignored a TikFinity message: " + error.Message);
                        }
                    }

                    // Clears the stream for the next message and keeps its capacity.
                    message.SetLength(0L);
                    oversized = false;
                }
            }
        }
    }
}
