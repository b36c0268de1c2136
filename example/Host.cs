// The host's part, as the game, Mirror, Unity's frame loop and BepInEx would do it: builds a
// hosted shop session, starts the TikFinity replacement where the plug-in's url setting points,
// loads the plug-in and runs frames while it takes typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using Mirror;
using TikFinity;
using UnityEngine;
using UnityEngine.UI;

namespace ValvoDex.Supermarket.Example
{
    /// <summary>A hosted shop session: the host player, one co-op player, the shop chat and the HUD clock.</summary>
    public sealed class Shop : IDisposable
    {
        private readonly List<GameObject> roots = new List<GameObject>();
        private readonly Transform hud;
        public readonly NetworkIdentity Player, CoopPlayer;
        public readonly ChatBox Chat;
        public readonly Text Clock;
        public Shop()
        {
            NetworkServer.activeHost = true; NetworkClient.ready = true;
            for (int id = 0; id < 2; id++) NetworkServer.connections[id] = new NetworkConnectionToClient(id) { isReady = true };
            NetworkClient.localPlayer = Player = Spawn("Host", NetworkServer.connections[0]).GetComponent<NetworkIdentity>();
            CoopPlayer = Spawn("Co-op player", NetworkServer.connections[1]).GetComponent<NetworkIdentity>();
            Chat = AddChat("Shop chat");
            GameObject canvas = new GameObject("HUD", typeof(RectTransform), typeof(Canvas)); roots.Add(canvas); hud = canvas.transform;
            Clock = AddClock("Time");
        }
        /// <summary>A chat object that the server owns and every player observes.</summary>
        public ChatBox AddChat(string name) { return Spawn(name, null, typeof(ChatBox)).GetComponent<ChatBox>(); }
        /// <summary>A HUD text in the top-left of the screen.</summary>
        public Text AddClock(string name)
        {
            GameObject label = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            RectTransform area = (RectTransform)label.transform;
            area.parent = hud; area.rect = new Rect(0, 0, 120, 40); area.position = new Vector3(20, Screen.height - 60, 0);
            return label.GetComponent<Text>();
        }
        private GameObject Spawn(string name, NetworkConnectionToClient owner, params Type[] components)
        {
            GameObject spawned = new GameObject(name, components); roots.Add(spawned);
            NetworkIdentity identity = spawned.AddComponent<NetworkIdentity>();
            identity.netId = (uint)roots.Count; identity.isServer = true; identity.connectionToClient = owner;
            foreach (KeyValuePair<int, NetworkConnectionToClient> connection in NetworkServer.connections) identity.observers.Add(connection.Key, connection.Value);
            return spawned;
        }
        /// <summary>Ends the session: the objects go and the host stops.</summary>
        public void Dispose()
        {
            foreach (GameObject root in roots) UnityEngine.Object.Destroy(root);
            NetworkServer.connections.Clear(); NetworkServer.activeHost = NetworkClient.ready = false; NetworkClient.localPlayer = null;
        }
    }
    public sealed class Host : IDisposable
    {
        public readonly Shop Shop = new Shop();
        public readonly TikFinityServer TikFinity;
        private readonly GameObject loader = new GameObject("BepInEx_Manager");
        private int clockStart; private double clockSetAt = -1; private bool banner;
        public Host()
        {
            string config = Path.Combine(Paths.ConfigPath, "tti-supermarket-together-event.cfg");
            TikFinity = new TikFinityServer(Settings.Load(File.Exists(config) ? File.ReadAllLines(config) : new string[0]).Url);
            loader.AddComponent<Plugin>(); Frame();
        }
        /// <summary>One frame: the clock moves on, then Update and OnGUI run, and a banner change is printed.</summary>
        public void Frame()
        {
            Time.frameCount++;
            // As in a running shop day, the HUD clock advances one minute each real second.
            if (clockSetAt >= 0) Shop.Clock.text = TimeSpan.FromMinutes((clockStart + (int)(Time.realtimeSinceStartupAsDouble - clockSetAt)) % 1440).ToString(@"hh\:mm");
            loader.SendMessage("Update");
            GUI.drawn.Clear(); loader.SendMessage("OnGUI");
            bool shown = GUI.drawn.Count > 0;
            if (shown != banner) Console.WriteLine(shown ? "[banner] " + GUI.drawn[0] : "[banner hidden]");
            banner = shown; Input.keysDown.Clear();
        }
        /// <summary>Runs one command and then a frame; false on quit.</summary>
        public bool Command(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            TimeSpan time; KeyCode key; double seconds;
            switch (parts[0])
            {
                case "gift": TikFinity.Send(argument); break;
                case "chat": Shop.Chat.RpcReceiveChatMessage(Shop.Player, argument); break;
                case "clock": if (TimeSpan.TryParseExact(argument, @"hh\:mm", CultureInfo.InvariantCulture, out time)) { clockStart = (int)time.TotalMinutes; clockSetAt = Time.realtimeSinceStartupAsDouble; } else Console.WriteLine("Usage: clock HH:MM"); break;
                case "key": if (Enum.TryParse(argument, out key)) Input.keysDown.Add(key); else Console.WriteLine("Unknown key: " + argument); break;
                case "wait":
                    double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                    for (double end = Time.realtimeSinceStartupAsDouble + seconds; Time.realtimeSinceStartupAsDouble < end; Thread.Sleep(16)) Frame();
                    break;
                case "quit": return false;
                case "": break;
                default: Console.WriteLine("Unknown command: " + parts[0]); break;
            }
            Frame(); return true;
        }
        /// <summary>Quits: the plug-in is destroyed (OnDestroy), then TikFinity and the session stop.</summary>
        public void Dispose() { UnityEngine.Object.Destroy(loader); TikFinity.Dispose(); Shop.Dispose(); }
    }
    public static class Program
    {
        public static void Main()
        {
            using (Host host = new Host())
            {
                Console.WriteLine("Commands: gift <json>, chat <text>, clock HH:MM, key F8, wait <seconds>, quit");
                string line;
                while ((line = Console.ReadLine()) != null && host.Command(line)) { }
            }
        }
    }
}
