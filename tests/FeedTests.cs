/*
 * Runs a SocketPump wired to a GiftQueue and an EventLog, joined the way the plug-in joins them,
 * against a local WebSocket server on a port found free at start-up, and asserts on lines in the
 * log file. The constructor waits until the server sees one client. Dispose stops the pump before
 * the server. The pump works on its own thread, so every check polls the log with Until instead of
 * reading it once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TikFinity;
using Xunit;
using static ValvoDex.Supermarket.Tests.Support;

namespace ValvoDex.Supermarket.Tests
{
    /// <summary>SocketPump as Plugin joins it, against the TikFinity replacement on a free loopback port.</summary>
    public class FeedTests : IDisposable
    {
        private readonly string path = Path.Combine(Folder(), "ValvoDex.Supermarket.log");
        private readonly TikFinityServer server;
        private readonly SocketPump pump;
        public FeedTests()
        {
            Settings settings = Settings.Load(new[] { "url=" + FreeUrl() });
            server = new TikFinityServer(settings.Url);
            EventLog log = new EventLog(path, settings.LogLevel);
            pump = new SocketPump(settings.Url, new GiftQueue(settings, log.Audit).Receive, log);
            pump.Start();
            Until(() => server.Clients == 1);
        }
        public void Dispose() { pump.Dispose(); server.Dispose(); }
        /// <summary>
        /// Counts log lines that contain text. Read returns an empty string while the file does not
        /// exist yet, so a count taken before the first write is zero.
        /// </summary>
        private int Count(string text) { return Read(path).Split('\n').Count(line => line.Contains(text)); }
        [Fact]
        public void AGiftFrameReachesTheQueue()
        {
            server.Send(Gift("1"));
            Until(() => Count("[AUDIT] Queued: gift=Rose sender=Viewer One count=3") == 1);
            Assert.Equal(1, Count("[AUDIT] TikFinity connected to localhost:"));
        }
        [Fact]
        public void OversizedAndInvalidMessagesAreDroppedWithAWarning()
        {
            // A message one byte over 1 MiB is dropped with a single warning, and the next gift
            // still queues, so the connection survives an oversized message.
            server.Send(new string('x', (1 << 20) + 1));
            server.Send(Gift("1"));
            Until(() => Count("Queued: gift=Rose") == 1);
            Assert.Equal(1, Count("[WARN] Ignored a TikFinity message larger than 1 MiB"));
            // The client socket itself refuses invalid UTF-8 in a text message and drops the
            // connection, so the pump warns and connects again.
            server.Send(new byte[] { 0x7b, 0xff, 0xfe, 0x7d });
            Until(() => Count("[AUDIT] TikFinity connected") == 2 && server.Clients == 1);
            Assert.Equal(1, Count("[WARN] TikFinity receive failed"));
            // After the reconnect, a gift with a new msgId is queued as well, so frames keep
            // reaching the same queue over the new connection.
            server.Send(Gift("2"));
            Until(() => Count("Queued: gift=Rose") == 2);
        }
        [Fact]
        public void ReconnectsAfterTheServerClosesAndStopsOnDispose()
        {
            // A close from the server side is logged as one disconnect and followed by a second
            // connect.
            server.CloseClients();
            Until(() => Count("[AUDIT] TikFinity connected") == 2 && server.Clients == 1);
            Assert.Equal(1, Count("[AUDIT] TikFinity disconnected"));
            pump.Dispose();
            Until(() => server.Clients == 0);
            // Waiting 3.5 s after Dispose and still finding no client and only two connects shows
            // the disposed pump makes no further attempts.
            Thread.Sleep(3500);
            Assert.Equal(0, server.Clients);
            Assert.Equal(2, Count("[AUDIT] TikFinity connected"));
        }
    }
}
