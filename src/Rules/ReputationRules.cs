using System;
using System.Collections.Generic;

namespace LordsLadies.Rules
{
    /// Pure fame/karma arithmetic, with no game types. Kept apart from the store and the engine
    /// so the numbers can be pinned by plain assertions.
    ///
    /// The karma and fame authority is the server: it decides on creature kills, player kills
    /// and operator command, and broadcasts. Clients only display.
    public static class ReputationRules
    {
        public const int MinFame = 0;
        public const int MaxFame = 15000;
        public const int MinKarma = -15000;
        public const int MaxKarma = 15000;

        // ----- creature kills: the game's own value formula -----

        /// A hundredth of the creature's fame and karma. The divisions truncate toward zero, and
        /// the karma is negated.
        public static void KillAwards(int creatureFame, int creatureKarma, out int fame, out int karma)
        {
            fame = creatureFame / 100;
            // Example: creature fame 250 gives 2; creature karma 250 gives -2, and -150 gives 1.
            karma = -creatureKarma / 100;
        }

        // ----- fame and karma application: the game's own clamp arithmetic -----

        /// Gains shrink and losses grow by 1% of the current value, then the result is pinned
        /// inside [0, 15000].
        public static int AwardFame(ref int fame, int offset)
        {
            return Award(ref fame, offset, MinFame, MaxFame);
        }

        /// The same 1% scaling, pinned inside [-15000, 15000].
        public static int AwardKarma(ref int karma, int offset)
        {
            return Award(ref karma, offset, MinKarma, MaxKarma);
        }

        /// <summary>
        /// Returns the movement actually applied. For a positive value the 1% shrinks gains and
        /// grows losses: fame 2000 with +50 moves by 30, and fame 5000 with +50 moves by 0. For
        /// negative karma it works the other way: karma -3000 with +50 moves by 80, and with -50
        /// moves by -20.
        /// </summary>
        static int Award(ref int value, int offset, int min, int max)
        {
            if (offset > 0)
            {
                // Already at the cap, so nothing is applied.
                if (value >= max) return 0;
                // The scaling never turns a gain into a loss; it floors at 0.
                offset = Math.Max(offset - value / 100, 0);
            }
            else if (offset < 0)
            {
                if (value <= min) return 0;
                // The scaling never turns a loss into a gain.
                offset = Math.Min(offset - value / 100, 0);
            }
            // Final clamp, and the returned offset shrinks to what fits. For example, fame 100
            // with -500 scales to -501, which is cut to -100.
            if (value + offset > max) offset = max - value;
            else if (value + offset < min) offset = min - value;
            value = value + offset;
            return offset;
        }

        /// Karma is an assignment, not an award: asking for 5000 when someone is on -13000 lands
        /// at 5000 and is reported as the movement that happened. The value is clamped to
        /// ±15000.
        public static int SetKarma(ref int karma, int newKarma)
        {
            // Example: asking for 5000 when karma is -13000 returns +18000.
            newKarma = Clamp(newKarma, MinKarma, MaxKarma);
            var delta = newKarma - karma;
            karma = newKarma;
            return delta;
        }

        /// A loss of a tenth of the fame fed through AwardFame, so the 1% scaling adds to it.
        /// Returns the signed change applied.
        public static int DeathFameLoss(ref int fame)
        {
            if (fame <= 0) return 0;
            // Example: fame 5000 loses 500 plus 50 of scaling and lands on 4450. Under 10 fame,
            // nothing is lost.
            return AwardFame(ref fame, -(fame / 10));
        }

        /// What one player kill is worth: the victim's current fame run through the creature
        /// formula.
        public static int PlayerKillFame(int victimFame)
        {
            KillAwards(victimFame, 0, out var fame, out _);
            return fame;
        }

        // ----- the words for how much something happened -----

        /// The sizes the player-visible reputation lines use.
        public enum Amount { None, Little, Some, Good, Lot }

        /// Buckets by the absolute change: 10 and under is little; over 10 is some; over 20 is
        /// good; over 40 is a lot.
        public static Amount AmountOf(int offset)
        {
            var amount = Math.Abs(offset);
            if (amount > 40) return Amount.Lot;
            if (amount > 20) return Amount.Good;
            if (amount > 10) return Amount.Some;
            // Zero is checked after the larger buckets; only 0 reaches None.
            if (amount <= 0) return Amount.None;
            return Amount.Little;
        }

        // ----- sharing a creature kill out -----

        public struct Share
        {
            public long PlayerId;
            public int Fame;
            public int Karma;
        }

        /// Splits the creature's fame and karma: for each distinct eligible damager the values
        /// are divided equally among the damager and their eligible party members. A player
        /// reached through several damagers collects each of those shares. Division truncates
        /// toward zero and the remainder is dropped: small creatures are worth little.
        public static List<Share> ShareOut(int totalFame,
                                           int totalKarma,
                                           IEnumerable<long> damagers,
                                           Func<long, IEnumerable<long>> partyOf,
                                           Func<long, bool> eligible)
        {
            var result = new List<Share>();
            var index = new Dictionary<long, int>();
            var seen = new HashSet<long>();
            if (damagers == null) return result;
            foreach (var damager in damagers)
            {
                // A repeated damager counts once.
                if (!seen.Add(damager)) continue;
                // An ineligible damager brings no share to their party.
                if (eligible != null && !eligible(damager)) continue;
                var members = new List<long> { damager };
                var party = new HashSet<long> { damager };
                if (partyOf != null)
                {
                    var partyMembers = partyOf(damager);
                    if (partyMembers != null)
                        foreach (var player in partyMembers)
                            if (player != 0 && (eligible == null || eligible(player)) && party.Add(player))
                                members.Add(player);
                }
                // Example: 10 fame over a damager and two party members gives 3 each, and the last
                // 1 is dropped. members always holds the damager, so the count is never 0.
                var sharedFame = totalFame / members.Count;
                var sharedKarma = totalKarma / members.Count;
                foreach (var player in members)
                {
                    if (index.TryGetValue(player, out var at))
                    {
                        // Share is a struct, so the entry is copied, changed and written back.
                        var entry = result[at];
                        entry.Fame += sharedFame;
                        entry.Karma += sharedKarma;
                        result[at] = entry;
                    }
                    else
                    {
                        index[player] = result.Count;
                        result.Add(new Share { PlayerId = player, Fame = sharedFame, Karma = sharedKarma });
                    }
                }
            }
            return result;
        }

        public static int Clamp(int value, int min, int max)
        {
            // Expects min <= max.
            return value < min ? min : value > max ? max : value;
        }
    }
}
