/*
 * Starts the whole plug-in through the example's Host in a fresh temporary game folder that is
 * made the current directory, with console output captured. Start writes the config under
 * BepInEx/config with a free feed URL plus one extra setting, then creates the Host. Tests drive
 * it with Command and Frame and check the BepInEx log, the captured console and whether the
 * ChatBox hook is installed.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using ValvoDex.Supermarket.Example;
using Xunit;
using static ValvoDex.Supermarket.Tests.Support;

namespace ValvoDex.Supermarket.Tests
{
    /// <summary>The plug-in from its start, loaded and driven by the example's host code in a temporary game folder.</summary>
    public class StartTests : IDisposable
    {
        private readonly string game = Folder(), previous = Directory.GetCurrentDirectory();
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// The current directory points the host at the temporary game folder; Dispose restores it
        /// and the console.
        /// </summary>
        public StartTests() { Directory.SetCurrentDirectory(game); Console.SetOut(output); }
        public void Dispose() { Console.SetOut(console); Directory.SetCurrentDirectory(previous); }
        private string Log { get { return Read(Path.Combine(game, "BepInEx", "ValvoDex.Supermarket.log")); } }
        private Host Start(string setting)
        {
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            File.WriteAllLines(Path.Combine(game, "BepInEx", "config", "tti-supermarket-together-event.cfg"), new[] { "url=" + FreeUrl(), setting });
            return new Host();
        }
        /// <summary>
        /// True only while at least one postfix sits on ChatBox.RpcReceiveChatMessage. With no
        /// patch info, ?. yields null, and null &gt; 0 is false.
        /// </summary>
        private static bool Hooked() { return Harmony.GetPatchInfo(typeof(ChatBox).GetMethod(nameof(ChatBox.RpcReceiveChatMessage)))?.Postfixes.Count > 0; }
        [Fact]
        public void GiftsAndTheTestKeyBecomeStaffCallsUntilPanicAndQuit()
        {
            Host host = Start("bannerseconds=15");
            try
            {
                // The clock is set and time passes before the setup line is sent in chat, so the
                // first gift meets trading hours and an already-learnt call.
                host.Command("clock 09:00"); host.Command("wait 5");
                host.Command("chat " + NativeAnnouncement.Line);
                host.Command("gift " + Gift("1"));
                // Host.Frame is the step, so queued gifts are drained while the wait runs frames.
                Until(() => Log.Contains("[AUDIT] Action gift=Rose sender=Viewer One count=3: sent one native staff call to the shop (2 players)"), host.Frame);
                Assert.Contains("[banner] " + NativeAnnouncement.Line, output.ToString());
                host.Command("key F8");
                Assert.Contains("[AUDIT] Action test key: sent one native staff call to the shop (2 players)", Log);
                Assert.Equal(3, output.ToString().Split('\n').Count(line => line == "[chat to player 1] Host: " + NativeAnnouncement.Line));
                host.TikFinity.Send(Gift("2"));
                Until(() => Log.Split('\n').Count(line => line.Contains("Queued: gift=Rose")) == 2);
                // A gift queued but not yet drained is counted by F9's clear as one pending
                // action, and the banner is hidden.
                host.Command("key F9");
                Assert.Contains("[AUDIT] Cleared pending actions: 1", Log);
                Assert.EndsWith("[banner hidden]\n", output.ToString());
                // A change of host forgets the learnt call and resets the clock.
                Mirror.NetworkServer.activeHost = false; host.Frame(); Mirror.NetworkServer.activeHost = true;
                // Just after the host change the clock has not advanced, so the test key is
                // skipped with the clock's reason. Repeating F8 lets frames pass until the clock
                // check succeeds and the unlearnt call becomes the reason.
                host.Command("key F8");
                Assert.Contains("[AUDIT] Skipped (Waiting for the shop clock to advance.): test key", Log);
                Until(() => Log.Contains("[AUDIT] Action test key: skipped: send the setup line in the host's game chat first"), () => host.Command("key F8"));
                Assert.True(Hooked());
            }
            finally { host.Dispose(); }
            // Disposing the host removes the hook and closes the feed connection, which the log
            // then records.
            Assert.False(Hooked());
            Until(() => Log.Contains("[AUDIT] TikFinity disconnected"));
        }
        [Fact]
        public void EnabledFalseLeavesThePluginIdle()
        {
            using (Host host = Start("enabled=false"))
            {
                // With enabled=false, no feed client connects and no hook is installed, even after
                // the setup line and the test key.
                host.Command("wait 0.5"); host.Command("chat " + NativeAnnouncement.Line); host.Command("key F8");
                Assert.Equal(0, host.TikFinity.Clients);
                Assert.False(Hooked());
            }
            Assert.EndsWith("[INFO] Disabled in config.\n", Log);
        }
    }
}
