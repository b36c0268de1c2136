/*
 * Checks the core pieces without a game: Settings.Load parsing key=value lines, GiftQueue turning
 * gift frames into audited outcomes and draining them through a trigger, and EventLog level
 * filtering, line cleanup and size-based rotation. Each GiftQueue test builds its queue from
 * Settings.Load and sends every audit line into one list, so assertions read outcomes in the order
 * they were produced. Settings come from in-memory lines, and each log test writes into a fresh
 * temporary folder, so no test depends on a file left by another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static ValvoDex.Supermarket.Tests.Support;

namespace ValvoDex.Supermarket.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Load_ReadsKeysAndSkipsCommentsAndBrokenLines()
        {
            // An empty set of lines yields the defaults, which the next assertion lists in
            // property order.
            Settings none = Settings.Load(new string[0]);
            Assert.Equal(new object[] { true, new Uri("ws://localhost:21213/"), "Rose", 1, 8, "info", "F8", "F9" }, new object[] { none.Enabled, none.Url, none.GiftName, none.Strength, none.BannerSeconds, none.LogLevel, none.TestKey, none.PanicKey });
            // Lines starting with # or ; are comments, and a line with no '=' or an empty key is
            // skipped. Keys and values are trimmed and keys match without case. The log level is
            // lowered ("DEBUG" to "debug") and key names are raised ("f2" to "F2").
            Settings s = Settings.Load(new[] { "# enabled=false", "; giftname=Tulip", "giftname", "=Tulip", "  GiftName = Lily  ", "LogLevel=DEBUG", "testkey=f2", "panickey=F12" });
            Assert.Equal(new object[] { true, "Lily", "debug", "F2", "F12" }, new object[] { s.Enabled, s.GiftName, s.LogLevel, s.TestKey, s.PanicKey });
        }
        [Fact]
        public void Load_InvalidValuesKeepThePreviousOne()
        {
            // Each key is set first to a valid value and then to invalid ones, and every later bad
            // value leaves the earlier one in place. The invalid values are "no" for a boolean, an
            // http scheme or a fragment in the url, an empty gift name, strength 2, 16 banner
            // seconds, a signed number, an unknown level, and the key names F13, F01 or G1.
            Settings s = Settings.Load(new[] { "enabled=false", "enabled=no", "url=ws://localhost:9000/", "url=http://localhost/", "url=ws://localhost/#x", "giftname=Lily", "giftname=", "strength=0", "strength=2",
                "bannerseconds=5", "bannerseconds=16", "bannerseconds=+3", "loglevel=warn", "loglevel=verbose", "testkey=F3", "testkey=F13", "testkey=F01", "panickey=G1" });
            Assert.Equal(new object[] { false, new Uri("ws://localhost:9000/"), "Lily", 0, 5, "warn", "F3", "F9" }, new object[] { s.Enabled, s.Url, s.GiftName, s.Strength, s.BannerSeconds, s.LogLevel, s.TestKey, s.PanicKey });
        }
        /// <summary>
        /// When the two keys collide, an explicitly set panic key keeps its value and the test key
        /// moves; otherwise the panic key moves. testkey=F9 meets the default panic F9, so panic
        /// becomes F8. panickey=F8 meets the default test F8, which becomes F9. Setting both to F5
        /// keeps panic at F5 and resets the test key to F8.
        /// </summary>
        [Theory]
        [InlineData("testkey=F9", "F9", "F8")]
        [InlineData("panickey=F8", "F9", "F8")]
        [InlineData("testkey=F5,panickey=F5", "F8", "F5")]
        public void Load_KeyClashKeepsAnExplicitPanicKey(string lines, string test, string panic)
        {
            // The comma split lets one inline argument stand for several config lines.
            Settings s = Settings.Load(lines.Split(','));
            Assert.Equal(test, s.TestKey); Assert.Equal(panic, s.PanicKey);
        }
    }
    public class GiftQueueTests
    {
        /// <summary>
        /// Collects every audit line the queue emits, in order, for the assertions.
        /// </summary>
        private readonly List<string> audit = new List<string>();
        private GiftQueue Queue(params string[] config) { return new GiftQueue(Settings.Load(config), audit.Add); }
        /// <summary>
        /// The audit text for any Support.Gift frame with the default name, since sender and count
        /// are fixed there and only the message id varies.
        /// </summary>
        private const string Label = "gift=Rose sender=Viewer One count=3";
        [Fact]
        public void Receive_AuditsEachOutcomeWithItsReason()
        {
            GiftQueue queue = Queue();
            // A truncated frame, a non-gift event, an unmapped gift name and a streak that has not
            // ended each get their own audit reason and are not queued.
            queue.Receive("{\"event\":");
            queue.Receive("{\"event\":\"like\",\"data\":{\"giftName\":\"Rose\"}}");
            queue.Receive(Gift("1", "Lily"));
            queue.Receive(Gift("2", end: "false"));
            queue.Receive(Gift("3"));
            // Repeating msgId 3 is audited as a repeated final message, so the id keeps the same
            // frame from being queued twice.
            queue.Receive(Gift("3"));
            // One queued gift plus 255 test actions fill the queue, so gift 4 is discarded as
            // full; the later "Discarded pending actions: 256" line confirms the count.
            for (int i = 1; i < 256; i++) queue.Test();
            queue.Receive(Gift("4"));
            // Setting an availability reason drops every pending action, and gifts that arrive
            // while it is set are skipped with that reason in parentheses.
            queue.SetAvailability("no ready host store");
            queue.Receive(Gift("5"));
            Assert.Equal(new[] { "Ignored malformed JSON frame.", "Gift ignored (unmapped): gift=Lily sender=Viewer One count=3", "Gift ignored (streak in progress or invalid end flag): " + Label,
                "Queued: " + Label, "Ignored (repeated final message): " + Label }, audit.Take(5));
            Assert.Equal(new[] { "Discarded (queue full): " + Label, "Store state changed. Discarded pending actions: 256", "Skipped (no ready host store): " + Label }, audit.Skip(audit.Count - 3));
        }
        /// <summary>
        /// Disabled and strength 0 each stop a gift before it is queued, with a single audit line
        /// giving the cause.
        /// </summary>
        [Theory]
        [InlineData("enabled=false", "Ignored (disabled): ")]
        [InlineData("strength=0", "Ignored (strength 0, event muted): ")]
        public void Receive_SettingsMuteGifts(string line, string reason)
        {
            Queue(line).Receive(Gift("1"));
            Assert.Equal(new[] { reason + Label }, audit);
        }
        /// <summary>
        /// Set only while the patch is in place; the postfix calls it after each parse, so the test
        /// can act between parsing a frame and queueing it.
        /// </summary>
        private static Action duringParse;
        private static void AfterParse() { if (duringParse != null) duringParse(); }
        [Fact]
        public void Receive_DiscardsAFrameParsedAcrossAClear()
        {
            GiftQueue queue = Queue();
            Harmony harmony = new Harmony("tests.parse");
            // Patches the two-argument JObject.Parse so that Clear runs while Receive is
            // mid-frame; the finally block removes the patch and the callback even if Receive
            // throws.
            harmony.Patch(typeof(JObject).GetMethod("Parse", new[] { typeof(string), typeof(JsonLoadSettings) }), postfix: new HarmonyMethod(typeof(GiftQueueTests), nameof(AfterParse)));
            duringParse = () => queue.Clear();
            try { queue.Receive(Gift("1")); }
            finally { duringParse = null; harmony.UnpatchAll("tests.parse"); }
            // Clear audits the still-empty queue first, and the frame parsed before it is then
            // discarded instead of queued, so a clear also voids frames already in progress.
            Assert.Equal(new[] { "Cleared pending actions: 0", "Discarded after queue clear: " + Label }, audit);
        }
        [Fact]
        public void Drain_RunsAtMost16AndLogsAThrowingTrigger()
        {
            // Twenty test actions are queued, each writing one audit line, which is why the first
            // Drain entry sits at audit[20].
            GiftQueue queue = Queue();
            for (int i = 0; i < 20; i++) queue.Test();
            int runs = 0;
            Func<string> trigger = () => { if (++runs == 1) throw new InvalidOperationException("no chat"); return "sent"; };
            // One Drain runs only 16 actions. The first trigger call throws and is audited with
            // its message, and the other 15 still run.
            queue.Drain(trigger);
            Assert.Equal(16, runs);
            Assert.Equal("Action test key: failed: no chat", audit[20]);
            Assert.Equal(15, audit.Count(a => a == "Action test key: sent"));
            // The second Drain runs the remaining four and the third finds nothing, so runs stops
            // at 20.
            queue.Drain(trigger); queue.Drain(trigger);
            Assert.Equal(20, runs);
        }
    }
    public class EventLogTests
    {
        /// <summary>
        /// A fresh temporary folder per test instance, so each test starts without a log file.
        /// </summary>
        private readonly string path = Path.Combine(Folder(), "BepInEx", "ValvoDex.Supermarket.log");
        [Theory]
        [InlineData("warn", "WARN AUDIT")]
        [InlineData("info", "INFO WARN AUDIT")]
        [InlineData("debug", "DEBUG INFO WARN AUDIT")]
        public void Levels_FilterInfoAndDebug(string level, string written)
        {
            EventLog log = new EventLog(path, level);
            log.Debug("d"); log.Info("i"); log.Warn("w"); log.Audit("a");
            // The text between the first '[' and ']' of each line is its level, so the joined
            // string shows which calls were written. warn keeps Warn and Audit, info adds Info and
            // debug adds Debug.
            Assert.Equal(written, string.Join(" ", File.ReadAllLines(path).Select(line => line.Split('[', ']')[1])));
        }
        [Fact]
        public void Write_KeepsOneLineAMessageCutAt2048()
        {
            // A line feed and U+2028 each become a space, and the message is cut so that "a b c"
            // plus 2043 x's make 2048 characters, followed by "...".
            new EventLog(path, "info").Warn("a\nb\u2028c" + new string('x', 3000));
            string line = Assert.Single(File.ReadAllLines(path));
            Assert.EndsWith("] a b c" + new string('x', 2043) + "...", line);
        }
        [Fact]
        public void Write_MovesTheFileToDot1BeforeItPasses1MiB()
        {
            EventLog log = new EventLog(path, "info");
            log.Warn("x"); long line = new FileInfo(path).Length;
            // Pads the file with zero bytes to 1 MiB minus one line, so the next write lands
            // exactly on 1 MiB and stays in place. The write after it would pass 1 MiB, so the
            // full file moves to .1 and a new file holds just that line.
            File.WriteAllBytes(path, new byte[(1 << 20) - line]);
            log.Warn("x");
            Assert.Equal(1 << 20, new FileInfo(path).Length); Assert.False(File.Exists(path + ".1"));
            log.Warn("x");
            Assert.Equal(1 << 20, new FileInfo(path + ".1").Length); Assert.Equal(line, new FileInfo(path).Length);
        }
    }
}
