/*
 * Keeps, per player ID, the skill title and the reputation style each peer last advertised, and
 * carries those two values over routed RPCs. Broadcast and BroadcastStyle send to everyone. The
 * registered handlers update the two dictionaries and raise the titles-changed notice only when a
 * value actually changes. The broadcaster calls EnsureRegistered every frame, and it re-registers
 * the handlers whenever the RPC instance is replaced, which also empties both dictionaries.
 */
using System;
using System.Collections.Generic;
using LordsLadies.Rules;

namespace LordsLadies.Titles
{
    /// <summary>
    /// Sends who holds which skill title, and how much of their reputation title
    /// they show, so that every client sees it in the nameplate: each player only
    /// knows their own skills.
    ///
    /// Uses Valheim's own routed RPCs (ZRoutedRpc).
    /// </summary>
    internal static class TitleSync
    {
        internal const string RpcName = "weldevex.lordsladies.title_set";
        internal const string StyleRpcName = "weldevex.lordsladies.rep_style";

        /// <summary>
        /// A player with no entry wears no title, and an empty title received removes the entry.
        /// </summary>
        private static readonly Dictionary<long, string> Cache = new Dictionary<long, string>(16);

        private static readonly Dictionary<long, RepStyle> Styles = new Dictionary<long, RepStyle>(16);
        /// <summary>
        /// The RPC instance the handlers were last registered on, compared by reference on every
        /// call.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        /// <summary>The title a player is wearing, or null.</summary>
        internal static string TitleFor(long playerId)
        {
            return Cache.TryGetValue(playerId, out string title) ? title : null;
        }

        /// <summary>How much of their title a player shows. Full until they say
        /// otherwise.</summary>
        internal static RepStyle StyleFor(long playerId)
        {
            return Styles.TryGetValue(playerId, out RepStyle style) ? style : RepStyle.Full;
        }

        /// <summary>
        /// Registers the RPCs on whatever ZRoutedRpc instance is current. A new
        /// instance would otherwise silently stop the receiving side; called every
        /// frame it is cheap (one reference compare).
        /// </summary>
        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredOn) return;
            try
            {
                rpc.Register<long, string>(RpcName, RPC_TitleSet);
                rpc.Register<long, int>(StyleRpcName, RPC_StyleSet);
                // Records from the previous instance are dropped, and ForgetSent makes the local
                // player resend on its next check.
                bool anyone = Cache.Count > 0 || Styles.Count > 0;
                Cache.Clear();
                Styles.Clear();
                TitleBroadcaster.ForgetSent();
                if (anyone) LordsTitles.RaiseChanged(); // nobody is wearing anything any more
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[titles] register failed: " + e.Message);
            }
            // Set even when registration threw, so a failing instance is tried once rather than
            // every frame.
            _registeredOn = rpc;
        }

        internal static void Broadcast(long playerId, string title)
        {
            // target 0 = everyone (ZRoutedRpc.Everybody).
            ZRoutedRpc.instance?.InvokeRoutedRPC(
                0L, RpcName, playerId, title ?? string.Empty);
        }

        internal static void BroadcastStyle(long playerId, RepStyle style)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, StyleRpcName, playerId, (int)style);
        }

        private static void RPC_StyleSet(long sender, long playerId, int raw)
        {
            // ID 0 is ignored, the same value the broadcaster treats as not yet connected.
            if (playerId == 0) return;
            RepStyle style = ReputationTitles.ParseStyle(raw);
            if (Styles.TryGetValue(playerId, out RepStyle previous) && previous == style) return;
            Styles[playerId] = style;
            LordsTitles.RaiseChanged();
        }

        private static void RPC_TitleSet(long sender, long playerId, string title)
        {
            if (playerId == 0) return;
            bool changed;
            // Removal raises a notice only when an entry was actually there.
            if (string.IsNullOrEmpty(title))
                changed = Cache.Remove(playerId);
            else
            {
                // An identical title already held is not a change, so repeated heartbeats raise no
                // notice.
                changed = !Cache.TryGetValue(playerId, out string previous) || previous != title;
                Cache[playerId] = title;
            }
            if (changed) LordsTitles.RaiseChanged();
        }
    }
}
