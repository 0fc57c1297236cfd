using HarmonyLib;

namespace LordsLadies.Reputation
{
    /// <summary>
    /// Who really sent a routed message. The sender id inside a message is the sender's own word;
    /// the connection it came in on is not. While the game handles a message that arrived over a
    /// peer's connection, the connection is noted here, so a handler can check the two agree.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC))]
    internal static class RpcGuard
    {
        private static ZRpc _rpc;

        private static void Prefix(ZRpc rpc) { _rpc = rpc; }

        // A finalizer, so the connection is forgotten even when a handler throws.
        private static void Finalizer() { _rpc = null; }

        /// <summary>
        /// The peer a message came from. With no connection noted it was raised in this process:
        /// local says whether the sender is this process, and there is no peer. Otherwise the
        /// peer of that connection, and null when it does not own the sender id it gave.
        /// </summary>
        internal static ZNetPeer Origin(long sender, out bool local)
        {
            if (_rpc == null)
            {
                local = sender == ZNet.GetUID();
                return null;
            }
            local = false;
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(_rpc) : null;
            return peer != null && peer.m_uid == sender ? peer : null;
        }
    }
}
