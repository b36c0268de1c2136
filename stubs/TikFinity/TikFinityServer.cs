// Small working replacement for TikFinity's local event feed: a WebSocket server on loopback that
// sends each frame its caller hands it, as one text message, to every connected client. It makes
// up no frames of its own.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TikFinity
{
    public sealed class TikFinityServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<WebSocket> clients = new List<WebSocket>();
        public TikFinityServer(Uri url)
        {
            // HttpListener takes http:// prefixes for the ws:// url and needs the trailing slash.
            string prefix = new UriBuilder(url) { Scheme = url.Scheme == "wss" ? "https" : "http" }.Uri.AbsoluteUri;
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            listener.Start();
            Task.Run(AcceptAsync);
        }
        public int Clients { get { lock (clients) return clients.Count; } }
        public void Send(string frame) { Send(Encoding.UTF8.GetBytes(frame)); }
        /// <summary>Sends the bytes as they are, valid UTF-8 or not, as one text message.</summary>
        public void Send(byte[] frame) { foreach (WebSocket client in Snapshot()) Try(() => client.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None)); }
        /// <summary>Starts the closing handshake with every client.</summary>
        public void CloseClients() { foreach (WebSocket client in Snapshot()) Try(() => client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None)); }
        public void Dispose() { listener.Close(); foreach (WebSocket client in Snapshot()) client.Abort(); }
        private WebSocket[] Snapshot() { lock (clients) return clients.ToArray(); }
        private static void Try(Func<Task> send) { try { send().Wait(); } catch (AggregateException) { } }
        private async Task AcceptAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                if (!context.Request.IsWebSocketRequest) { context.Response.StatusCode = 400; context.Response.Close(); continue; }
                WebSocket client;
                try { client = (await context.AcceptWebSocketAsync(null)).WebSocket; } catch (WebSocketException) { continue; }
                lock (clients) clients.Add(client);
                _ = ServeAsync(client);
            }
        }
        /// <summary>Reads until the client leaves, then forgets it.</summary>
        private async Task ServeAsync(WebSocket client)
        {
            byte[] buffer = new byte[4096];
            try { while ((await client.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close) { } }
            catch (Exception) { }
            lock (clients) clients.Remove(client);
        }
    }
}
