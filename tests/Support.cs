/*
 * Shared helpers for the tests: a gift-frame builder, a fresh temporary folder, a read that
 * tolerates a missing file, a free loopback WebSocket URL and a polling wait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The stand-ins hold static state (scene, network, Harmony hooks), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoDex.Supermarket.Tests
{
    internal static class Support
    {
        public static string Gift(string id, string name = "Rose", string end = "true")
        {
            // Builds the frame by concatenation, so name and end go in as written. end is a raw
            // JSON literal, which lets a test pass false.
            return "{\"event\":\"gift\",\"data\":{\"giftName\":\"" + name + "\",\"giftType\":1,\"repeatCount\":3,\"repeatEnd\":" + end + ",\"msgId\":\"" + id + "\",\"uniqueId\":\"viewer1\",\"nickname\":\"Viewer One\"}}";
        }
        public static string Folder() { string folder = Path.Combine(Path.GetTempPath(), "valvodex-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }
        public static string Read(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        public static Uri FreeUrl()
        {
            // Binding port 0 makes the system choose an unused port, which is read back and
            // released for the caller's server to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            return new Uri("ws://localhost:" + port + "/");
        }
        /// <summary>Runs step (a frame, say) until condition holds; fails after 15 s.</summary>
        public static void Until(Func<bool> condition, Action step = null)
        {
            // Checks the condition before each step, sleeps 20 ms between rounds and fails with
            // "Timed out" once 15 s have passed.
            for (Stopwatch watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(20)) { Assert.True(watch.Elapsed.TotalSeconds < 15, "Timed out"); if (step != null) step(); }
        }
    }
}
