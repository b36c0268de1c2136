/*
 * Learns one of the game's own chat RPCs by watching the host send a fixed setup line, then
 * replays that exact call with its captured arguments on demand. Listen attaches a postfix to
 * every matching NetworkBehaviour method in the game assembly. AfterBroadcast keeps only calls
 * from the local host and passes them to NativeAnnouncement, which stores the first match and
 * becomes ambiguous if another method or target carries the line. Send requires the learnt
 * broadcaster to be live and observed by every ready connection, and a sending flag stops the
 * replay from being learnt again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mirror;
using UnityEngine;

namespace ValvoDex.Supermarket
{
    /// <summary>
    /// Holds at most one learnt method, target and argument set, plus the time until which the
    /// banner is shown.
    /// </summary>
    internal sealed class NativeAnnouncement
    {
        /// <summary>
        /// The exact text the host must type in chat to teach the call. It is also the banner text.
        /// </summary>
        internal const string Line = "Staff call: till check, please!";
        private MethodInfo method;
        private object[] arguments;
        private double bannerUntil;
        internal object Target { get; private set; }
        internal bool Ambiguous { get; private set; }
        internal static bool IsChatBroadcast(MethodInfo candidate)
        {
            ClientRpcAttribute attribute = candidate.GetCustomAttribute<ClientRpcAttribute>();
            // Candidates must be instance, non-generic, void ClientRpc methods that include the
            // owner and use the reliable channel. Names beginning with "UserCode_" are excluded.
            if (attribute == null || !attribute.includeOwner || attribute.channel != Channels.Reliable || candidate.IsStatic || candidate.ContainsGenericParameters || candidate.ReturnType != typeof(void) || candidate.Name.StartsWith("UserCode_", StringComparison.Ordinal)) return false;
            string name = candidate.DeclaringType.Name + "." + candidate.Name;
            // The type name plus the method name must contain chat, message or msg, ignoring case.
            if (new[] { "chat", "message", "msg" }.All(word => name.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0)) return false;
            ParameterInfo[] parameters = candidate.GetParameters();
            if (!parameters.Any(parameter => parameter.ParameterType == typeof(string))) return false;
            // At least one string parameter is required, and every parameter must be a type the
            // stored arguments can be replayed with.
            return parameters.All(parameter => CanRetain(parameter.ParameterType));
        }
        private static bool CanRetain(Type type)
        {
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum) return true;
            switch (type.FullName)
            {
                // Matching types also check the assembly name, so a type with the same name from
                // another assembly is refused.
                case "Mirror.NetworkIdentity": return type.Assembly.GetName().Name == "Mirror";
                case "UnityEngine.GameObject":
                case "UnityEngine.Color":
                case "UnityEngine.Color32": return type.Assembly.GetName().Name == "UnityEngine.CoreModule";
                default: return false;
            }
        }
        internal bool Observe(object target, MethodInfo candidate, object[] args)
        {
            // Only a call with a string argument containing the setup line counts.
            if (!args.OfType<string>().Any(s => s.IndexOf(Line, StringComparison.Ordinal) >= 0)) return false;
            // After one call is learnt, any different method or target carrying the line sets
            // Ambiguous until Reset. The same call seen again is ignored, so true is returned only
            // once.
            if (method != null && (method != candidate || target != Target)) Ambiguous = true;
            if (Ambiguous || method != null) return false;
            // A shallow copy is kept, so later reuse of the caller's array cannot change the
            // stored arguments.
            Target = target; method = candidate; arguments = (object[])args.Clone(); return true;
        }
        internal void Send(double now, int bannerSeconds)
        {
            if (method == null || Ambiguous) throw new InvalidOperationException("No unique shop chat broadcast.");
            // The banner deadline is set only after Invoke returns, so a failed invoke shows no
            // banner and the exception reaches the caller.
            method.Invoke(Target, arguments); bannerUntil = now + bannerSeconds;
        }
        internal bool BannerVisible(double now) { return now < bannerUntil; }
        internal void HideBanner() { bannerUntil = 0; }
        internal void Reset() { Target = null; method = null; arguments = null; Ambiguous = false; HideBanner(); }
    }
    internal sealed class ShopBroadcast
    {
        private readonly EventLog log;
        private readonly NativeAnnouncement announcement = new NativeAnnouncement();
        /// <summary>
        /// This is captured in the constructor, which Plugin calls from Awake. The postfix ignores
        /// calls from any other thread.
        /// </summary>
        private readonly int mainThread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// listening is static because Harmony postfixes are static methods. It connects the patch
        /// to the active instance.
        /// </summary>
        private bool sending; private static ShopBroadcast listening;
        internal ShopBroadcast(EventLog log) { this.log = log; }
        internal void Listen(HarmonyLib.Harmony harmony)
        {
            Assembly game = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
            if (game == null) { log.Warn("Game scripts unavailable. Staff calls are inactive."); return; }
            int hooks = 0;
            var patch = new HarmonyLib.HarmonyMethod(typeof(ShopBroadcast), "AfterBroadcast");
            foreach (Type type in HarmonyLib.AccessTools.GetTypesFromAssembly(game))
            {
                if (!typeof(NetworkBehaviour).IsAssignableFrom(type)) continue;
                foreach (MethodInfo method in HarmonyLib.AccessTools.GetDeclaredMethods(type))
                {
                    if (!NativeAnnouncement.IsChatBroadcast(method)) continue;
                    // A failed patch is logged and skipped, and the other methods are still
                    // hooked.
                    try { harmony.Patch(method, postfix: patch); hooks++; log.Debug("Listening for native chat on " + type.Name + "." + method.Name); }
                    catch (Exception exception) { log.Warn("Could not observe " + method.Name + ": " + exception.Message); }
                }
            }
            // listening is set even with zero hooks, so Stop and Reset behave the same either way.
            listening = this;
            log.Info("Native chat broadcast hooks: " + hooks.ToString());
            if (hooks == 0) log.Warn("No compatible game chat broadcast. Staff calls are inactive on this build.");
        }
        /// <summary>
        /// Harmony supplies __instance, __originalMethod and __args by these parameter names.
        /// </summary>
        private static void AfterBroadcast(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
        {
            ShopBroadcast self = listening;
            // Calls are ignored when there is no listener, they come from another thread, this
            // plugin is replaying, or this process is not a ready host acting as server.
            if (self == null || self.mainThread != Thread.CurrentThread.ManagedThreadId || self.sending || !NetworkServer.activeHost || !NetworkClient.ready || NetworkClient.localPlayer == null || !__instance.isServer) return;
            NetworkIdentity owner = __instance.netIdentity;
            // Objects owned by a remote client are ignored. Server-owned objects and the local
            // player are allowed.
            if (owner == null || (owner.connectionToClient != null && owner != NetworkClient.localPlayer)) return;
            foreach (object a in __args)
            {
                NetworkIdentity identity = a as NetworkIdentity;
                // Any NetworkIdentity or GameObject argument must be the local player, so calls
                // about other players are never learnt.
                if ((object)identity != null && identity != NetworkClient.localPlayer) return;
                GameObject gameObject = a as GameObject;
                if ((object)gameObject != null && gameObject != NetworkClient.localPlayer.gameObject) return;
            }
            if (self.announcement.Observe(__instance, (MethodInfo)__originalMethod, __args)) { self.log.Info("Learnt the staff call from native shop chat."); return; }
            // Once ambiguous, every further call that passes the filters logs this warning again.
            if (self.announcement.Ambiguous) self.log.Warn("Ambiguous shop chat broadcasts. Staff calls paused for this session.");
        }
        internal string Send(int bannerSeconds)
        {
            if (announcement.Ambiguous) return "skipped: native chat broadcast is ambiguous";
            NetworkBehaviour broadcaster = announcement.Target as NetworkBehaviour;
            // broadcaster is null if nothing has been learnt or the target has been destroyed.
            if (broadcaster == null || !broadcaster.isActiveAndEnabled || !broadcaster.isServer) return "skipped: send the setup line in the host's game chat first";
            NetworkIdentity identity = broadcaster.netIdentity;
            if (identity == null || identity.netId == 0 || NetworkServer.connections.Count == 0) return "skipped: chat broadcaster is not spawned";
            foreach (KeyValuePair<int, NetworkConnectionToClient> connection in NetworkServer.connections)
            {
                NetworkConnectionToClient observer;
                // Every connection must be ready and present in the broadcaster's observers under
                // the same connection object. A single miss skips the whole send.
                if (connection.Value == null || !connection.Value.isReady || !identity.observers.TryGetValue(connection.Key, out observer) || observer != connection.Value) return "skipped: not every co-op player is ready to receive this broadcast";
            }
            // sending is set around the replay, so AfterBroadcast ignores it. finally clears the
            // flag even if the invoke throws.
            sending = true;
            try { announcement.Send(Time.realtimeSinceStartupAsDouble, bannerSeconds); }
            finally { sending = false; }
            return "sent one native staff call to the shop (" + NetworkServer.connections.Count.ToString() + " players)";
        }
        internal void Reset() { announcement.Reset(); }
        internal bool BannerVisible(double now) { return announcement.BannerVisible(now); }
        internal void HideBanner() { announcement.HideBanner(); }
        /// <summary>
        /// The static reference is cleared only if it points to this instance.
        /// </summary>
        internal void Stop() { if (listening == this) listening = null; Reset(); }
    }
}
