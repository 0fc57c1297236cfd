namespace LordsLadies.Rules
{
    /// The server's tunable numbers for the murder, aggression and fame/karma rules.
    public sealed class ReputationSettings
    {
        /// Seconds of play time one short-term murder count takes to fall by
        /// itself - eight hours.
        public double ShortTermSeconds = 28800;
        /// Seconds of played time for one long-term count to fall by - forty hours.
        public double LongTermSeconds = 144000;
        /// Long-term murder counts at which red notoriety shows.
        public int RedAtCounts = 5;
        /// Seconds the guards chase a first-struck player after the strike.
        public double CriminalSeconds = 120;
        /// Seconds a hit stays on the aggression books.
        public double AggressionSeconds = 120;
        /// Seconds within which a victim cannot report the same killer again.
        public double RecentlyReportedSeconds = 600;
        /// Seconds before a player's death in which those who fought them share
        /// the fame award.
        public double FameWindowSeconds = 30;
        /// How much karma a confirmed murder puts on the killer.
        public int KarmaPerCount = -1000;
        /// Whether dying costs a tenth of one's fame.
        public bool DeathFameLoss = true;
        /// How many fame/karma awards one character may receive in any 60 seconds;
        /// further awards that come due above it are dropped.
        public int MaxAwardsPerMinute = 120;
    }
}
