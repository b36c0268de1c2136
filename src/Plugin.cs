/*
 * BepInEx plugin that reads a key=value config, builds the log, gift queue, chat broadcast hooks
 * and socket, and then runs on Unity's frame callbacks. Awake passes the socket's frames to
 * GiftQueue.Receive and starts the queue as unavailable. Update detects host or scene changes,
 * refreshes availability, handles the panic and test keys, and drains the queue through Trigger.
 * Trigger sends the learnt chat broadcast only for a ready host whose clock allows trading. OnGUI
 * draws a banner while the broadcast's timer runs, and any startup or per-frame exception calls
 * Stop.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValvoDex.Supermarket
{
    [BepInPlugin(Id, "TT Interactive - Supermarket Together", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same Id names the plugin and the Harmony instance, so UnpatchSelf removes only this
        /// plugin's patches.
        /// </summary>
        private const string Id = "gg.belverel.tti.supermarkettogether.event";
        private SocketPump socket; private GiftQueue queue; private EventLog log; private ShopBroadcast broadcast;
        private ShopClock clock; private Harmony harmony;
        private KeyCode testKey, panicKey; private NetworkIdentity host; private int scene;
        private int bannerSeconds; private GUIStyle bannerStyle; private bool running;
        private void Awake()
        {
            try
            {
                string config = Path.Combine(Paths.ConfigPath, "tti-supermarket-together-event.cfg");
                // A missing config file gives an empty line list, so every default applies.
                Settings settings = Settings.Load(File.Exists(config) ? File.ReadAllLines(config) : new string[0]);
                log = new EventLog(Path.Combine(Paths.BepInExRootPath, "ValvoDex.Supermarket.log"), settings.LogLevel);
                if (!File.Exists(config)) log.Warn("Config file missing. Using defaults.");
                // Returning here leaves running false, so Update and OnGUI stay inert.
                if (!settings.Enabled) { log.Info("Disabled in config."); return; }
                bannerSeconds = settings.BannerSeconds;
                // Settings only produces names F1 to F12, which KeyCode defines.
                testKey = (KeyCode)Enum.Parse(typeof(KeyCode), settings.TestKey);
                panicKey = (KeyCode)Enum.Parse(typeof(KeyCode), settings.PanicKey);
                queue = new GiftQueue(settings, log.Audit);
                // Until the first Update sees a ready host, incoming gifts are skipped instead of
                // queued.
                queue.SetAvailability("no ready host store");
                clock = new ShopClock();
                harmony = new Harmony(Id);
                broadcast = new ShopBroadcast(log);
                broadcast.Listen(harmony);
                socket = new SocketPump(settings.Url, queue.Receive, log);
                // running is set last, so a failure earlier in Awake never leaves Update working
                // on a half-built state.
                socket.Start(); running = true;
                log.Info("Listening for " + settings.GiftName + ". Test " + testKey + ", panic " + panicKey + ".");
            }
            catch (Exception exception)
            {
                Logger.LogError("TT Interactive could not start: " + exception);
                if (log != null) log.Warn("Startup failed: " + exception.GetBaseException().Message);
                // Stop checks each component for null, so it can release whatever was built before
                // the failure.
                Stop();
            }
        }
        private void Update()
        {
            if (!running) return;
            try
            {
                // The host identity is the local player only while this process is an active host
                // with a ready client. Otherwise it is null.
                NetworkIdentity currentHost = NetworkServer.activeHost && NetworkClient.ready ? NetworkClient.localPlayer : null;
                int currentScene = SceneManager.GetActiveScene().handle;
                // The casts compare references directly, bypassing Unity's overloaded equality. A
                // new host object or scene handle clears the queue, forgets the learnt broadcast
                // and resets the clock.
                if ((object)currentHost != (object)host || currentScene != scene) { queue.Clear(); broadcast.Reset(); clock.Reset(); scene = currentScene; host = currentHost; }
                string state = "no ready host store";
                // The clock ticks only while hosting, and its Status replaces the default reason.
                if (currentHost != null) { clock.Tick(); state = clock.Status; }
                queue.SetAvailability(state);
                // Panic returns before the test key and the drain, so nothing fires on that frame.
                if (Input.GetKeyDown(panicKey)) { queue.Clear(); broadcast.HideBanner(); return; }
                if (Input.GetKeyDown(testKey)) queue.Test();
                queue.Drain(Trigger);
            }
            catch (Exception exception) { log.Warn("Stopped shop events after a game hook error: " + exception.GetBaseException().Message); Stop(); }
        }
        private string Trigger()
        {
            // Each trigger checks again that the same ready host is still present, then the
            // clock's trading gate. It returns a text result that Drain logs.
            if (!NetworkServer.activeHost || !NetworkClient.ready || host == null || host != NetworkClient.localPlayer) return "skipped: a ready host store is required";
            string reason;
            if (!clock.IsTrading(out reason)) return "skipped: " + reason;
            return broadcast.Send(bannerSeconds);
        }
        private void OnGUI()
        {
            if (!running || !broadcast.BannerVisible(Time.realtimeSinceStartupAsDouble)) return;
            // The style is built lazily inside OnGUI, because GUI.skin can only be used during GUI
            // calls.
            if (bannerStyle == null) bannerStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // At 1920x1080, 1080/26 is about 41.5 and 1920/22 is about 87.3, so the font size is
            // 42. The box is then 756 wide and 84 tall, centred, with its top at 86.4.
            bannerStyle.fontSize = Mathf.Max(16, Mathf.RoundToInt(Mathf.Min(Screen.height / 26f, Screen.width / 22f)));
            float width = Mathf.Min(Screen.width, bannerStyle.fontSize * 18f);
            GUI.Box(new Rect((Screen.width - width) / 2, Screen.height * 0.08f, width, bannerStyle.fontSize * 2), NativeAnnouncement.Line, bannerStyle);
        }
        private void OnDestroy() { Stop(); }
        /// <summary>
        /// running is cleared first, so Update and OnGUI stop before the parts are torn down.
        /// </summary>
        private void Stop() { running = false; if (socket != null) socket.Dispose(); if (queue != null) queue.SetAvailability("plugin stopped"); if (broadcast != null) broadcast.Stop(); if (harmony != null) harmony.UnpatchSelf(); }
    }
    /// <summary>
    /// Holds the config values, which start at their defaults and are overridden by Load.
    /// </summary>
    public sealed class Settings
    {
        public bool Enabled { get; private set; }
        public Uri Url { get; private set; }
        public string GiftName { get; private set; }
        public int Strength { get; private set; }
        public int BannerSeconds { get; private set; }
        public string LogLevel { get; private set; }
        public string TestKey { get; private set; }
        public string PanicKey { get; private set; }
        public Settings() { Enabled = true; Url = new Uri("ws://localhost:21213/"); GiftName = "Rose"; Strength = 1; BannerSeconds = 8; LogLevel = "info"; TestKey = "F8"; PanicKey = "F9"; }
        /// <summary>
        /// Lines are applied in order, so a later valid line wins. An invalid value is ignored and
        /// keeps the earlier value.
        /// </summary>
        public static Settings Load(System.Collections.Generic.IEnumerable<string> lines)
        {
            Settings s = new Settings(); bool customPanic = false;
            foreach (string raw in lines)
            {
                string line = raw == null ? "" : raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                // A line without '=', or with '=' as its first character, is skipped.
                int separator = line.IndexOf('='); if (separator < 1) continue;
                string key = line.Substring(0, separator).Trim().ToLowerInvariant(), value = line.Substring(separator + 1).Trim();
                // "key=" with nothing after it keeps the current value.
                if (value.Length == 0) continue;
                bool flag; Uri uri; int number;
                switch (key)
                {
                    case "enabled": if (bool.TryParse(value, out flag)) s.Enabled = flag; break;
                    // Only absolute ws or wss addresses with a host and no fragment are accepted.
                    case "url": if (Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == "ws" || uri.Scheme == "wss") && uri.Host.Length > 0 && uri.Fragment.Length == 0) s.Url = uri; break;
                    case "giftname": s.GiftName = value; break;
                    case "strength": if (value == "0" || value == "1") s.Strength = value == "1" ? 1 : 0; break;
                    // NumberStyles.None rejects a minus sign, so the range is 0 to 15. "20" is
                    // ignored and keeps 8.
                    case "bannerseconds": if (int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number) && number <= 15) s.BannerSeconds = number; break;
                    case "loglevel": string level = value.ToLowerInvariant(); if (level == "warn" || level == "info" || level == "debug") s.LogLevel = level; break;
                    case "testkey": string test; if (TryFunctionKey(value, out test)) s.TestKey = test; break;
                    case "panickey": string panic; if (TryFunctionKey(value, out panic)) { s.PanicKey = panic; customPanic = true; } break;
                }
            }
            // If an explicit panic key collides with the test key, the test key moves to F8, or to
            // F9 when panic is F8. Otherwise the panic key falls back to F8; for example,
            // testkey=F9 with the default panic F9 sets panic to F8.
            if (s.TestKey == s.PanicKey)
            {
                if (customPanic) s.TestKey = s.PanicKey == "F8" ? "F9" : "F8"; else s.PanicKey = "F8";
            }
            return s;
        }
        private static bool TryFunctionKey(string value, out string key)
        {
            key = value.ToUpperInvariant();
            if (!key.StartsWith("F", StringComparison.Ordinal)) return false;
            int number;
            if (!int.TryParse(key.Substring(1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number)) return false;
            // The round-trip comparison rejects forms such as "F01" and "F+1" even though they
            // parse to 1.
            return number >= 1 && number <= 12 && key == "F" + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
