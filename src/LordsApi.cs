using System;
using System.Collections.Generic;
using UnityEngine;
using LordsLadies.Reputation;
using LordsLadies.Rules;

namespace LordsLadies
{
    /// <summary>
    /// One criminal act, raised the moment it is committed. <b>Server only.</b>
    ///
    /// <para>The position is copied out to <see cref="Vector3"/> deliberately: a handler should not
    /// hold the engine's own <c>CrimeInfo</c>, it does not need to know the engine exists.</para>
    /// </summary>
    public sealed class CrimeEvent
    {
        /// <summary>What was done - murder or theft.</summary>
        public CrimeKind Kind;

        /// <summary>Who did it.</summary>
        public long CriminalId;
        public string CriminalName;

        /// <summary>Who was hurt or robbed. 0 and empty name if nobody was.</summary>
        public long VictimId;
        public string VictimName;

        /// <summary>Where it happened.</summary>
        public Vector3 Position;

        /// <summary>True only for the first crime ever committed by this criminal, not the first of this kind.</summary>
        public bool NewCriminal;
    }

    /// <summary>
    /// A lord or a lady, read by other mods.
    ///
    /// <para>Notoriety only exists as a number on the server - this is the one supported way to read it
    /// back, rather than each mod reimplementing the read and inevitably getting it subtly wrong.</para>
    /// </summary>
    public static class LordsReputation
    {
        /// <summary>
        /// A lord or a lady has committed a crime. <b>Server only, and raised once per crime - not
        /// once per damage tick.</b>
        ///
        /// <para>A crime is the first hit on somebody who was not already a criminal to the killing
        /// player - see <see cref="ReputationEngine.RecordDamage"/> - so a sword held down on
        /// somebody raises this once, not fifty times.</para>
        ///
        /// <para>There is deliberately no theft event yet: nothing in this mod detects theft. The
        /// <see cref="CrimeEvent"/> is already theft-ready, a new crime type raises through this same
        /// event with Kind = CrimeKind.Theft - no other mod has to change.</para>
        /// </summary>
        public static event Action<CrimeEvent> Crime;

        /// <summary>
        /// A lord or a lady has died. <b>Server only.</b>
        ///
        /// <para>Raised from the creature's own character save - and that runs as a deferred coroutine
        /// for a player, not synchronously - so this can reach a <b>client</b> that still believed its
        /// player was alive. A client handler that means "this player is dead" must key on <i>whose</i>
        /// died rather than assume, which is what the Lords & Ladies Phylacter does.</para>
        ///
        /// <para>Player_m_dead cannot answer instead: it is <b>not synced for non-local players</b>. The
        /// handler's parameters are id + position rather than a <see cref="CrimeEvent"/> because death
        /// carries no criminal, and the position doubles as the moment's key - a death leaves none of
        /// the combat log's evidence behind, no prefab, no stack.</para>
        /// </summary>
        public static event Action<long, Vector3> Died;

        /// <summary>
        /// True if this lord or lady murdered someone inside the murder window - <i>red</i>, not <i>grey</i>.
        ///
        /// <para>A bool per player rather than a <see cref="Notoriety"/> comparison, because that is what
        /// most callers actually want - "is this person a murderer" - and it saves each of them the same
        /// two lines of import.</para>
        /// </summary>
        public static bool IsMurderer(long playerId) => NotorietyOf(playerId) == Notoriety.Red;

        /// <summary>
        /// True if this lord or lady is a <i>criminal</i> - red <i>or</i> grey.
        ///
        /// <para>The one to use for "should this block laws or bounties": <see cref="IsMurderer"/> will
        /// run out half a minute before the window does, and would un-outlaw a wanted player early.</para>
        /// </summary>
        public static bool IsCriminal(long playerId)
        {
            // On the server the engine answers from its own clock. Elsewhere the answer comes from
            // the notoriety this client last received.
            ReputationEngine engine = ReputationServer.Engine;
            return engine != null
                ? engine.IsCriminal(playerId, ReputationServer.Clock) || engine.IsMurderer(playerId)
                : NotorietyOf(playerId) != Notoriety.Blue;
        }

        /// <summary>The player's notoriety. <see cref="Notoriety.Blue"/> for anyone this ruleset
        /// does not know - Lords & Ladies may not be installed, or the player may not have a character yet.</summary>
        public static Notoriety NotorietyOf(long playerId)
        {
            // The engine exists only where the server runs reputation. A client answers from its
            // synced copy, and Blue when neither side knows the player.
            ReputationEngine engine = ReputationServer.Engine;
            if (engine != null) return engine.NotorietyOf(playerId, ReputationServer.Clock);

            return ReputationClient.TryGet(playerId, out ReputationClient.Standing standing)
                ? standing.Notoriety
                : Notoriety.Blue;
        }

        /// <summary>The player's fame. 0 for anyone this ruleset does not know.</summary>
        public static int FameOf(long playerId)
        {
            // The same order as NotorietyOf: engine first, then the client's copy, then 0.
            ReputationEngine engine = ReputationServer.Engine;
            if (engine != null) return engine.Fame(playerId);

            return ReputationClient.TryGet(playerId, out ReputationClient.Standing standing) ? standing.Fame : 0;
        }

        /// <summary>The player's karma. 0 for anyone this ruleset does not know.</summary>
        public static int KarmaOf(long playerId)
        {
            ReputationEngine engine = ReputationServer.Engine;
            // Engine first, then the client's copy, then 0.
            if (engine != null) return engine.Karma(playerId);

            return ReputationClient.TryGet(playerId, out ReputationClient.Standing standing) ? standing.Karma : 0;
        }

        /// <summary>
        /// Clears the player's criminal status. Returns whether it cleared.
        /// </summary>
        public static bool ClearCriminal(long playerId) => ReputationServer.ClearCriminal(playerId);

        /// <summary>
        /// Adjusts fame by a signed <paramref name="offset"/> for an act no built-in rule covers -
        /// a bounty, a duel, a quest, a faction deed. Returns the new clamped value.
        ///
        /// <para><b>Server only.</b></para>
        /// </summary>
        public static int AwardFame(long playerId, int offset) =>
            ReputationServer.AwardFame(playerId, offset);

        /// <summary>Adjusts karma the same way <see cref="AwardFame"/> adjusts fame. Server only.</summary>
        public static int AwardKarma(long playerId, int offset) =>
            ReputationServer.AwardKarma(playerId, offset);

        internal static void RaiseDied(long playerId, Vector3 at)
        {
            // Copied to a local so a handler unsubscribing between the null check and the loop
            // cannot leave a null to invoke.
            Action<long, Vector3> handlers = Died;
            if (handlers == null) return;

            // Each handler is called on its own, so one that throws does not stop the later ones.
            // Only the message is logged, not the stack.
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { ((Action<long, Vector3>)handler)(playerId, at); }
                catch (Exception e) { Plugin.Log?.LogWarning($"[reputation] a LordsReputation.Died handler threw: {e.Message}"); }
            }
        }

        internal static void RaiseCrime(CrimeInfo info)
        {
            Action<CrimeEvent> handlers = Crime;
            if (handlers == null) return;

            // Built only after the null check, so a crime with no subscribers allocates nothing.
            var criminalEvent = new CrimeEvent
            {
                Kind = info.Kind,
                CriminalId = info.CriminalId,
                CriminalName = info.CriminalName,
                VictimId = info.VictimId,
                VictimName = info.VictimName,
                Position = new Vector3((float)info.Position.X, (float)info.Position.Y, (float)info.Position.Z),
                NewCriminal = info.NewCriminal
            };

            foreach (Delegate handler in handlers.GetInvocationList())
            {
                // Every handler receives the same CrimeEvent instance; a handler that changes a
                // field changes what later handlers see.
                try { ((Action<CrimeEvent>)handler)(criminalEvent); }
                catch (Exception e)
                {
                    // A broken subscriber must not stop the others from hearing about the crime.
                    Plugin.Log?.LogWarning($"[reputation] a LordsReputation.Crime handler threw: {e.Message}");
                }
            }
        }

        /// <summary>
        /// The members of a player's group, by player-ID.
        ///
        /// <para>Whichever group mod is installed supplies this. Without one, a player's group is
        /// the player alone.</para>
        /// </summary>
        public static Func<long, IEnumerable<long>> PartyOf = id => new[] { id };
    }
}
