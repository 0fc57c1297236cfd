namespace LordsLadies.Rules
{
    /// The server's tunable numbers for the murder, aggression and fame/karma rules
    /// (docs/design.md section 19).
    public sealed class ReputationSettings
    {
        /// Seconds of played (game worldtime) time one short-term murder count takes to fall by
        /// itself - eight hours.
        public double ShortTermSeconds = 28800;
        /// Seconds of played time for one long-term count to fall by - forty hours.
        public double LongTermSeconds = 144000;
        /// Live murder counts (short + long) at which red notoriety shows.
        public int RedAtCounts = 5;
        /// Game worldtime seconds the guards chase a first-struck player after the strike.
        public double CriminalSeconds = 120;
        /// Game worldtime seconds a hit stays on the aggression books (section 9.4).
        public double AggressionSeconds = 120;
        /// Game worldtime seconds within which a victim cannot report the same killer again
        /// (section 9.5).
        public double RecentlyReportedSeconds = 600;
        /// Game worldtime seconds before a player's death in which those who fought them share
        /// the fame award (section 10).
        public double FameWindowSeconds = 30;
        /// How much karma a confirmed murder puts on the killer.
        public int KarmaPerCount = -1000;
        /// Whether dying costs a tenth of one's fame.
        public bool DeathFameLoss = true;
        /// How many fame/karma awards one character may receive in any 60 seconds of game
        /// worldtime; further awards that come due above it are dropped.
        public int MaxAwardsPerMinute = 120;
    }
}
