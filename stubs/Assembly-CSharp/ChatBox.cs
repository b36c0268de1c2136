// Plain stand-in for the game (assembly Assembly-CSharp): only its shop chat, the network object
// through which the host's chat lines reach the co-op players.
using System;
using System.Runtime.CompilerServices;
using Mirror;

public class ChatBox : NetworkBehaviour
{
    /// <summary>
    /// Shows a chat line as each player observing this object gets it. Not inlined, so that a
    /// Harmony patch on it always runs.
    /// </summary>
    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcReceiveChatMessage(NetworkIdentity sender, string text)
    {
        foreach (NetworkConnectionToClient player in netIdentity.observers.Values)
            Console.WriteLine("[chat to player " + player.connectionId + "] " + (sender ? sender.name : "Shop") + ": " + text);
    }
}
