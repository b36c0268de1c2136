/*
 * Exercises ShopBroadcast and ShopClock inside a hosted shop session built from the example's
 * Shop, Time and Mirror types. Listen puts a Harmony postfix on ChatBox.RpcReceiveChatMessage. The
 * broadcaster learns the staff-call line when the host sends it in chat, and Send replays that
 * line to every player. ShopClock.IsTrading reads the HUD clock on successive frames and reports
 * trading only when the clock advances inside opening hours and can be trusted.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValvoDex.Supermarket.Example;
using Xunit;
using static ValvoDex.Supermarket.Tests.Support;

namespace ValvoDex.Supermarket.Tests
{
    /// <summary>The staff call, learnt and sent through the game stand-in's chat RPC, in a hosted shop session.</summary>
    public class ShopBroadcastTests : IDisposable
    {
        /// <summary>
        /// The hooked method, read to count postfixes before and after Stop.
        /// </summary>
        private static readonly MethodInfo Rpc = typeof(ChatBox).GetMethod(nameof(ChatBox.RpcReceiveChatMessage));
        private readonly Shop shop = new Shop();
        private readonly Harmony harmony = new Harmony("tests.broadcast");
        private readonly ShopBroadcast broadcast = new ShopBroadcast(new EventLog(Path.Combine(Folder(), "log"), "debug"));
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// Listen runs in the constructor, so every test starts with the hook in place.
        /// </summary>
        public ShopBroadcastTests() { broadcast.Listen(harmony); }
        /// <summary>
        /// Restores the console first, then removes the hook and the session. The first test calls
        /// Stop and UnpatchSelf itself, so here they run a second time.
        /// </summary>
        public void Dispose() { Console.SetOut(console); broadcast.Stop(); harmony.UnpatchSelf(); shop.Dispose(); }
        private const string Unlearnt = "skipped: send the setup line in the host's game chat first";
        [Fact]
        public void LearnsTheHostsLineAndReplaysItToEveryPlayer()
        {
            // Send refuses until the host's own chat has supplied the line.
            Assert.Equal(Unlearnt, broadcast.Send(5));
            shop.Chat.RpcReceiveChatMessage(shop.Player, NativeAnnouncement.Line);
            StringWriter output = new StringWriter(); Console.SetOut(output);
            // The learnt line goes out as the host's chat to player 0 and to player 1, one console
            // line each.
            Assert.Equal("sent one native staff call to the shop (2 players)", broadcast.Send(5));
            Assert.Equal("[chat to player 0] Host: " + NativeAnnouncement.Line + "\n[chat to player 1] Host: " + NativeAnnouncement.Line + "\n", output.ToString());
            double now = Time.realtimeSinceStartupAsDouble;
            // After Send(5) the banner is visible at the sending time and no longer visible five
            // seconds later.
            Assert.True(broadcast.BannerVisible(now)); Assert.False(broadcast.BannerVisible(now + 5));
            // One player who is not ready blocks the whole broadcast.
            Mirror.NetworkServer.connections[1].isReady = false;
            Assert.Equal("skipped: not every co-op player is ready to receive this broadcast", broadcast.Send(5));
            Assert.Single(Harmony.GetPatchInfo(Rpc).Postfixes);
            broadcast.Stop(); harmony.UnpatchSelf();
            Assert.Empty(Harmony.GetPatchInfo(Rpc).Postfixes);
        }
        [Fact]
        public void AnotherPlayersLineTeachesNothingAndASecondBroadcasterIsAmbiguous()
        {
            // A line from the co-op player is not learnt; only the host's own message counts.
            shop.Chat.RpcReceiveChatMessage(shop.CoopPlayer, NativeAnnouncement.Line);
            Assert.Equal(Unlearnt, broadcast.Send(5));
            shop.Chat.RpcReceiveChatMessage(shop.Player, NativeAnnouncement.Line);
            // A second chat box receiving the host's line leaves two candidates, and Send skips
            // instead of picking one.
            shop.AddChat("Staff chat").RpcReceiveChatMessage(shop.Player, NativeAnnouncement.Line);
            Assert.Equal("skipped: native chat broadcast is ambiguous", broadcast.Send(5));
        }
    }
    /// <summary>ShopClock.IsTrading over the session's HUD clock, one frame a reading.</summary>
    public class ShopClockTests : IDisposable
    {
        private readonly Shop shop = new Shop();
        private readonly ShopClock clock = new ShopClock();
        /// <summary>
        /// Resets timeScale, which the paused case sets to zero, because Time is static and later
        /// tests share it.
        /// </summary>
        public void Dispose() { shop.Dispose(); Time.timeScale = 1f; }
        private string Reason(string first, string second)
        {
            string reason;
            // The frame advances before each reading because IsTrading judges change between
            // frames; the first result only primes the clock and is thrown away.
            Time.frameCount++; shop.Clock.text = first; clock.IsTrading(out reason);
            Time.frameCount++; shop.Clock.text = second;
            return clock.IsTrading(out reason) ? null : reason;
        }
        [Fact]
        public void TradesWhileTheClockAdvancesInOpeningHours() { Assert.Null(Reason("09:00", "09:01")); }
        /// <summary>
        /// 08:00 and 22:30 fall outside trading hours while 09:00 to 09:01 trades. An unchanged
        /// reading or a zero time scale means waiting. A transparent clock, a clock moved to
        /// 900,500 or one under a parent named ChatPanel is not accepted as the clock. A second
        /// visible clock makes the reading ambiguous.
        /// </summary>
        [Theory]
        [InlineData("", "07:59", "08:00", "Shop clock is outside trading hours.")]
        [InlineData("", "22:29", "22:30", "Shop clock is outside trading hours.")]
        [InlineData("", "09:00", "09:00", "Waiting for the shop clock to advance.")]
        [InlineData("paused", "09:00", "09:01", "Waiting for the shop clock to advance.")]
        [InlineData("hidden", "09:00", "09:01", "The shop clock is missing or hidden.")]
        [InlineData("centre", "09:00", "09:01", "The shop clock is missing or hidden.")]
        [InlineData("chat", "09:00", "09:01", "The shop clock is missing or hidden.")]
        [InlineData("two", "09:00", "09:01", "More than one visible HUD clock matched.")]
        public void DoesNotTradeOnAClockItCannotTrust(string change, string first, string second, string reason)
        {
            if (change == "paused") Time.timeScale = 0f;
            if (change == "hidden") shop.Clock.GetComponent<CanvasRenderer>().SetAlpha(0f);
            if (change == "centre") shop.Clock.transform.position = new Vector3(900, 500, 0);
            if (change == "chat") shop.Clock.transform.parent.name = "ChatPanel";
            if (change == "two") shop.AddClock("Time 2").text = "10:00";
            Assert.Equal(reason, Reason(first, second));
        }
    }
}
