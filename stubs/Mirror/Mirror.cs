// Plain stand-in for Mirror networking (assembly Mirror): the host's view of a session, which
// the host program sets up. Nothing goes over a network: calling a [ClientRpc] method runs its
// body on the host.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public static class Channels { public const int Reliable = 0; }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute { public int channel = Channels.Reliable; public bool includeOwner = true; }
    public sealed class NetworkConnectionToClient
    {
        public NetworkConnectionToClient(int connectionId) { this.connectionId = connectionId; }
        public int connectionId { get; }
        public bool isReady { get; set; }
    }
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; set; }
        public bool isServer { get; set; }
        /// <summary>The owning client's connection; null for an object the server owns.</summary>
        public NetworkConnectionToClient connectionToClient { get; set; }
        public Dictionary<int, NetworkConnectionToClient> observers { get; } = new Dictionary<int, NetworkConnectionToClient>();
    }
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity { get { return GetComponent<NetworkIdentity>(); } }
        public bool isServer { get { return netIdentity && netIdentity.isServer; } }
    }
    public static class NetworkServer
    {
        public static bool activeHost { get; set; }
        public static Dictionary<int, NetworkConnectionToClient> connections { get; } = new Dictionary<int, NetworkConnectionToClient>();
    }
    public static class NetworkClient
    {
        public static bool ready { get; set; }
        public static NetworkIdentity localPlayer { get; set; }
    }
}
