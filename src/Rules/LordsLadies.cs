/*
 * Reads a versioned JSON creature table and turns a killed creature's prefab, level, health and
 * hostility into fame and karma. It also keeps murder counts that run down over play time, and it
 * records which player hit which so that a death can be charged to its attackers. TryParse fails
 * only on broken JSON, a non-object root or a wrong version; any other problem becomes a warning,
 * and the value is skipped or defaulted. Evaluate uses a table row when the prefab has one,
 * otherwise the fame-by-health curve, and then scales the result by level. AggressionBook records
 * hits and, at a death, asks a ReportLedger to skip pairs reported recently. Prune and Forget keep
 * both maps from growing without bound.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LordsLadies.Rules
{
    public sealed class CreatureTable
    {
        public const int SupportedVersion = 1;

        public int Version = SupportedVersion;
        /// <summary>
        /// Lookup ignores case, so "Wolf" and "wolf" share one row; Evaluate also trims the prefab
        /// before looking it up.
        /// </summary>
        public readonly Dictionary<string, CreatureEntry> Creatures =
            new Dictionary<string, CreatureEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Index i holds the multiplier for level i+1; the default single 1.0 leaves every level
        /// unscaled.
        /// </summary>
        public double[] FameMultipliers = { 1.0 };
        public double[] KarmaMultipliers = { 1.0 };
        /// <summary>
        /// These are (health, fame) points, sorted by health after parsing so that Interpolate can
        /// scan them in ascending order.
        /// </summary>
        public readonly List<KeyValuePair<double, double>> FameByHealth =
            new List<KeyValuePair<double, double>>();
        /// <summary>
        /// Karma given to a non-hostile creature that has no row, before the level multiplier is
        /// applied.
        /// </summary>
        public int PassiveKarma = 0;
        public string HostileKarma = "negativeFame";

        /// <summary>
        /// On failure, table is null and error is set; warnings is never null, even on failure.
        /// </summary>
        public static bool TryParse(string json, out CreatureTable table,
            out string error, out List<string> warnings)
        {
            warnings = new List<string>();
            table = null;
            error = null;

            JObject root;
            try
            {
                // JsonText.Parse rejects trailing text, so input such as "{}{}" ends up in the
                // catch with the reader's message.
                root = JsonText.Parse(json) as JObject;
                if (root == null)
                {
                    error = "the file is not a JSON object";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = "not valid JSON: " + ex.Message;
                return false;
            }

            // A missing or non-numeric version becomes -1 and is reported as "missing"; because
            // Int rounds away from zero, 1.4 rounds to 1 and is accepted, while 1.5 rounds to 2
            // and is rejected.
            int ver = Int(root["version"], -1);
            if (ver != SupportedVersion)
            {
                error = "version " + (ver < 0 ? "missing" : ver.ToString(CultureInfo.InvariantCulture))
                    + ", this plugin reads version " + SupportedVersion.ToString();
                return false;
            }

            var t = new CreatureTable();
            t.Version = ver;

            JObject creatures = root["creatures"] as JObject;
            if (creatures != null)
            {
                foreach (JProperty p in creatures.Properties())
                {
                    JObject o = p.Value as JObject;
                    if (o == null)
                    {
                        warnings.Add("creature \"" + p.Name + "\" is not an object");
                        continue;
                    }
                    // Both values must be JSON numbers, so a string "10" skips the row, while 2.5
                    // is accepted and rounds to 3.
                    if (!IsNumber(o["fame"]) || !IsNumber(o["karma"]))
                    {
                        warnings.Add("creature \"" + p.Name + "\" has no numeric fame and karma; skipped");
                        continue;
                    }
                    if (t.Creatures.ContainsKey(p.Name))
                        warnings.Add("creature \"" + p.Name + "\" appears twice (names are not case sensitive); the later row wins");
                    t.Creatures[p.Name] = new CreatureEntry
                    {
                        Fame = Int(o["fame"], 0),
                        Karma = Int(o["karma"], 0),
                        Why = Str(o["why"])
                    };
                }
            }
            else warnings.Add("no \"creatures\" object: every creature uses the fallback");

            // With no levelMultipliers object the {1.0} defaults stay; with the object but no
            // "fame" key, Multipliers returns {1} without a warning.
            JObject mults = root["levelMultipliers"] as JObject;
            if (mults != null)
            {
                t.FameMultipliers = Multipliers(mults["fame"], "levelMultipliers.fame", warnings);
                t.KarmaMultipliers = Multipliers(mults["karma"], "levelMultipliers.karma", warnings);
            }

            JObject fb = root["fallback"] as JObject;
            if (fb != null)
            {
                JArray curve = fb["fameByHealth"] as JArray;
                if (curve != null)
                {
                    foreach (JToken pt in curve)
                    {
                        JArray a = pt as JArray;
                        // A point needs at least two numbers; any further elements are ignored.
                        if (a == null || a.Count < 2 || !IsNumber(a[0]) || !IsNumber(a[1]))
                            warnings.Add("fallback.fameByHealth: a point is not [health, fame]; skipped");
                        else
                            t.FameByHealth.Add(new KeyValuePair<double, double>((double)a[0], (double)a[1]));
                    }
                    // Interpolate depends on this ascending order. List.Sort is not stable, so
                    // points with equal health can end in either order.
                    t.FameByHealth.Sort((a, b) => a.Key.CompareTo(b.Key));
                }

                // The value is read only so that an unknown value can be warned about.
                string hostile = Str(fb["hostileKarma"]);
                if (hostile.Length > 0 && hostile != "negativeFame")
                    warnings.Add("fallback.hostileKarma \"" + hostile + "\" is not known; \"negativeFame\" is used");

                // The value is rounded to an int; a missing or non-numeric value gives 0.
                t.PassiveKarma = Int(fb["passiveKarma"], 0);
            }
            else warnings.Add("no \"fallback\" object: a creature without a row is worth nothing");

            table = t;
            return true;
        }

        /// <summary>
        /// For example, with the curve (100,10),(300,30), baseHealth 200, a hostile creature, level
        /// 3 and FameMultipliers {1,1.5}: fame is 20 and karma is -20; index 2 clamps to 1.5, so
        /// fame becomes 30, and karma is scaled by KarmaMultipliers.
        /// </summary>
        public CreatureValue Evaluate(string prefab, int level, double baseHealth, bool hostile)
        {
            double fame, karma;
            bool fromTable = false;

            CreatureEntry e;
            // A null prefab, or a name with no row, goes to the fallback branch.
            if (prefab != null && Creatures.TryGetValue(prefab.Trim(), out e))
            {
                fame = e.Fame;
                karma = e.Karma;
                fromTable = true;
            }
            else
            {
                // Fame is rounded before scaling, as an integer row would be: 12.5 becomes 13,
                // then ×1.5 gives 19.5, which becomes 20.
                fame = Math.Round(Interpolate(FameByHealth, baseHealth), MidpointRounding.AwayFromZero);
                karma = hostile ? -fame : PassiveKarma;
            }

            // A level of 0 or below counts as level 1, so index 0 is used.
            int i = Math.Max(level, 1) - 1;
            fame *= At(FameMultipliers, i);
            karma *= At(KarmaMultipliers, i);

            // Rounding goes away from zero, so a karma of -2.5 becomes -3.
            return new CreatureValue
            {
                Fame = (int)Math.Round(fame, MidpointRounding.AwayFromZero),
                Karma = (int)Math.Round(karma, MidpointRounding.AwayFromZero),
                FromTable = fromTable
            };
        }

        /// <summary>
        /// Piecewise linear and held flat beyond both ends; the points must be sorted by key. For
        /// example, with (0,0),(100,50), x=40 gives 20, and x=150 gives 50.
        /// </summary>
        public static double Interpolate(IList<KeyValuePair<double, double>> points, double x)
        {
            if (points == null || points.Count == 0) return 0;
            if (x <= points[0].Key) return points[0].Value;

            int last = points.Count - 1;
            if (x >= points[last].Key) return points[last].Value;

            for (int i = 1; i <= last; i++)
            {
                // The first point at or above x closes the segment that contains x.
                if (x <= points[i].Key)
                {
                    KeyValuePair<double, double> a = points[i - 1], b = points[i];
                    double span = b.Key - a.Key;
                    // Two points with the same key give a zero span; the right-hand value is
                    // returned instead of dividing by zero.
                    if (span <= 0) return b.Value;
                    return a.Value + (b.Value - a.Value) * (x - a.Key) / span;
                }
            }
            // A NaN x fails every comparison above and ends here with the last value.
            return points[last].Value;
        }

        // a creature above the end of the line earns the last step
        static double At(double[] list, int index)
        {
            // An empty list means no scaling.
            if (list.Length == 0) return 1;
            return list[Math.Min(index, list.Length - 1)];
        }

        /// <summary>
        /// A bad element is replaced by 1.0 in its own slot, so later levels keep their indices. An
        /// empty array or a non-array gives {1} with a warning; an absent token gives {1} silently.
        /// </summary>
        static double[] Multipliers(JToken token, string name, List<string> warnings)
        {
            JArray a = token as JArray;
            if (a != null && a.Count > 0)
            {
                var v = new double[a.Count];
                for (int i = 0; i < v.Length; i++)
                {
                    if (!IsNumber(a[i]))
                    {
                        warnings.Add(name + "[" + i.ToString() + "] is not a number; 1.0 is used");
                        v[i] = 1;
                    }
                    else v[i] = (double)a[i];
                }
                return v;
            }
            if (token != null) warnings.Add(name + " is not a list of numbers; 1.0 is used");
            return new double[] { 1 };
        }

        static bool IsNumber(JToken t)
        {
            // Only JSON integer and float tokens count; numeric strings and booleans do not.
            return t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float);
        }

        static int Int(JToken t, int fallback)
        {
            if (!IsNumber(t)) return fallback;
            return (int)Math.Round((double)t, MidpointRounding.AwayFromZero);
        }

        static string Str(JToken t)
        {
            // Any token that is not a string, numbers included, reads as an empty string.
            return t != null && t.Type == JTokenType.String ? (string)t ?? "" : "";
        }
    }

    internal static class JsonText
    {
        public static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json ?? "")))
            {
                // Without this, date-like strings would become date tokens and Str would return an
                // empty string for them.
                reader.DateParseHandling = DateParseHandling.None;
                JToken token = JToken.ReadFrom(reader);
                // A further successful Read means another token follows the first value.
                if (reader.Read())
                    throw new JsonReaderException("there is more text after the JSON value");
                return token;
            }
        }

        public static JObject Object(string json)
        {
            // Unlike Parse, this throws when the root is not an object instead of returning null.
            return Parse(json) as JObject ?? throw new JsonReaderException("the JSON is not an object");
        }
    }

    /// <summary>
    /// The two counts, each with the play-time second at which its next decrement falls due.
    /// </summary>
    public sealed class MurderState
    {
        public int ShortTerm;
        public int LongTerm;
        public double ShortElapse;
        public double LongElapse;
    }

    public static class MurderRules
    {
        /// <summary>
        /// A new murder resets both deadlines, which also delays the decay of older counts.
        /// </summary>
        public static void Murder(MurderState s, double playSeconds, ReputationSettings cfg)
        {
            s.ShortTerm++;
            s.LongTerm++;
            Restart(s, playSeconds, cfg);
        }

        /// <summary>
        /// Only nonzero counts get a deadline: at playSeconds 1000 with ShortTermSeconds 600,
        /// ShortElapse becomes 1600.
        /// </summary>
        public static void Restart(MurderState s, double playSeconds, ReputationSettings cfg)
        {
            if (s.ShortTerm > 0) s.ShortElapse = playSeconds + cfg.ShortTermSeconds;
            if (s.LongTerm > 0) s.LongElapse = playSeconds + cfg.LongTermSeconds;
        }

        /// <summary>
        /// Removes one count for each period that has passed, catching up after long gaps, and
        /// returns true if any count fell. For example, ShortTerm 3, ShortElapse 1600, period 600,
        /// now 2900: the deadline moves 2200, 2800, 3400 and the count falls to 0.
        /// </summary>
        public static bool Decay(MurderState s, double playSeconds, ReputationSettings cfg)
        {
            bool changed = false;

            while (s.ShortTerm > 0 && s.ShortElapse < playSeconds)
            {
                s.ShortElapse += cfg.ShortTermSeconds;
                s.ShortTerm--;
                changed = true;
            }
            while (s.LongTerm > 0 && s.LongElapse < playSeconds)
            {
                s.LongElapse += cfg.LongTermSeconds;
                s.LongTerm--;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Negative counts are clamped to 0, an empty count's deadline is zeroed, and the remaining
        /// counts restart from now.
        /// </summary>
        public static void SetCounts(MurderState s, int shortTerm, int longTerm,
            double playSeconds, ReputationSettings cfg)
        {
            s.ShortTerm = Math.Max(shortTerm, 0);
            s.LongTerm = Math.Max(longTerm, 0);
            if (s.ShortTerm == 0) s.ShortElapse = 0;
            if (s.LongTerm == 0) s.LongElapse = 0;
            Restart(s, playSeconds, cfg);
        }

        public static bool IsMurderer(MurderState s, ReputationSettings cfg)
        {
            // Red status depends only on the long-term count.
            return s.LongTerm >= cfg.RedAtCounts;
        }

        public static Notoriety Compute(bool murderer, bool criminal)
        {
            // Murderer outranks criminal.
            if (murderer) return Notoriety.Red;
            if (criminal) return Notoriety.Grey;
            return Notoriety.Blue;
        }

        public static int ReportKarma(MurderState s, ReputationSettings cfg)
        {
            // Karma grows linearly with the long-term count.
            return s.LongTerm * cfg.KarmaPerCount;
        }

        public static double ShortRemaining(MurderState s, double playSeconds)
        {
            // Returns 0 when there is no count; a deadline already passed but not yet decayed also
            // gives 0.
            if (s.ShortTerm <= 0) return 0.0;
            return Math.Max(s.ShortElapse - playSeconds, 0.0);
        }

        public static double LongRemaining(MurderState s, double playSeconds)
        {
            if (s.LongTerm <= 0) return 0.0;
            return Math.Max(s.LongElapse - playSeconds, 0.0);
        }
    }

    // Which players are fighting right now, and who fought a player who dies.
    public sealed class AggressionBook
    {
        /// <summary>
        /// The pair has a direction: (A hits B) is a different key from (B hits A).
        /// </summary>
        struct Pair : IEquatable<Pair>
        {
            public long Attacker, Victim;
            public bool Equals(Pair o) { return Attacker == o.Attacker && Victim == o.Victim; }
            public override bool Equals(object o) { return o is Pair && Equals((Pair)o); }
            public override int GetHashCode() { return Attacker.GetHashCode() * 397 ^ Victim.GetHashCode(); }
        }

        sealed class Info
        {
            public double LastCombat;          // last time the attacker hit the victim
            public bool Criminal;
            /// <summary>
            /// Set only when the hit was criminal; it can be cleared by ClearReportable or
            /// TakeReportable.
            /// </summary>
            public bool CanReport;
            public bool Reported;              // karma from one death, once
            public int Order;                  // the order of the first hits
        }

        readonly Dictionary<Pair, Info> _fights = new Dictionary<Pair, Info>();
        /// <summary>
        /// A counter that increases on every new pair; a repeated hit keeps its pair's original
        /// order.
        /// </summary>
        int _order;

        public int Count { get { return _fights.Count; } }

        /// <summary>
        /// The comparison is strict, so a hit exactly AggressionSeconds ago is already stale.
        /// </summary>
        static bool Fresh(Info i, double now, double seconds) { return (now - i.LastCombat) < seconds; }

        public bool HasActive(long attacker, long victim, double now, ReputationSettings cfg)
        {
            Info i;
            return _fights.TryGetValue(new Pair { Attacker = attacker, Victim = victim }, out i)
                && Fresh(i, now, cfg.AggressionSeconds);
        }

        // True when this hit must be reported if the victim dies within the window.
        public bool RegisterHit(long attacker, long victim, Notoriety victimNotoriety, double now, ReputationSettings cfg)
        {
            // A player hitting themself is neither recorded nor criminal.
            if (attacker == victim) return false;

            var key = new Pair { Attacker = attacker, Victim = victim };
            Info existing;
            bool had = _fights.TryGetValue(key, out existing);

            // Criminal only if the victim is Blue, the victim has no fresh aggression against the
            // attacker, and this pair is new, stale or already criminal. A fresh fight that began
            // lawful therefore stays lawful while its hits continue.
            bool criminal = victimNotoriety == Notoriety.Blue
                && !HasActive(victim, attacker, now, cfg)
                && (!had || !Fresh(existing, now, cfg.AggressionSeconds) || existing.Criminal);

            // A repeat hit reuses the entry, so its first-hit order is kept.
            Info info = existing ?? new Info { Order = ++_order };
            info.LastCombat = now;
            // Every new hit re-arms reporting, so an attacker charged for an earlier death can be
            // charged again after hitting anew.
            info.Reported = false;
            info.Criminal = criminal;

            info.CanReport = criminal;

            _fights[key] = info;
            return criminal;
        }

        /// <summary>
        /// Disables reporting for every attacker of this victim without touching freshness or
        /// Reported; the attacker's next hit re-enables it.
        /// </summary>
        public void ClearReportable(long victim)
        {
            foreach (var kv in _fights)
                if (kv.Key.Victim == victim) kv.Value.CanReport = false;
        }

        // Who can now be charged with the victim's death, each at most once.
        public List<long> TakeReportable(long victim, double now, ReputationSettings cfg, ReportLedger ledger)
        {
            // Keeps pairs that are fresh, reportable and unreported, and that the ledger does not
            // show as recently reported by this victim against this attacker.
            var matches = new List<KeyValuePair<Pair, Info>>();
            foreach (var kv in _fights)
                if (kv.Key.Victim == victim && Fresh(kv.Value, now, cfg.AggressionSeconds)
                    && kv.Value.CanReport && !kv.Value.Reported)
                    if (ledger == null || !ledger.IsRecent(victim, kv.Key.Attacker, now))
                        matches.Add(kv);

            // The earliest first hit comes first.
            matches.Sort((a, b) => a.Value.Order.CompareTo(b.Value.Order));

            var result = new List<long>(matches.Count);
            foreach (var kv in matches)
            {
                // Marking both flags keeps a second call from returning the same attacker until
                // that attacker hits again.
                kv.Value.Reported = true;
                kv.Value.CanReport = false;
                result.Add(kv.Key.Attacker);
            }
            return result;
        }

        // The players who fought the victim within the window, in order.
        public List<long> RecentCombatants(long victim, double now, double windowSeconds)
        {
            // Collects both those who hit the victim and those the victim hit, within the caller's
            // window rather than AggressionSeconds, without duplicates, in first-hit order.
            var result = new List<long>();
            var seen = new HashSet<long>();
            var entries = new List<KeyValuePair<Pair, Info>>();

            foreach (var kv in _fights)
            {
                if ((kv.Key.Victim == victim || kv.Key.Attacker == victim) && Fresh(kv.Value, now, windowSeconds))
                    entries.Add(kv);
            }
            entries.Sort((a, b) => a.Value.Order.CompareTo(b.Value.Order));

            foreach (var kv in entries)
            {
                long other = kv.Key.Victim == victim ? kv.Key.Attacker : kv.Key.Victim;
                if (other != victim && seen.Add(other)) result.Add(other);
            }

            return result;
        }

        /// <summary>
        /// Stale pairs are dropped together with their Reported flags; a later hit starts a new
        /// entry with a new order.
        /// </summary>
        public void Prune(double now, ReputationSettings cfg)
        {
            List<Pair> dead = null;
            foreach (var kv in _fights)
            {
                if (!Fresh(kv.Value, now, cfg.AggressionSeconds))
                    (dead ?? (dead = new List<Pair>())).Add(kv.Key);
            }
            if (dead != null) foreach (var key in dead) _fights.Remove(key);
        }

        /// <summary>
        /// Removes every pair where the player is either attacker or victim.
        /// </summary>
        public void Forget(long player)
        {
            var dead = new List<Pair>();
            foreach (var kv in _fights)
                if (kv.Key.Attacker == player || kv.Key.Victim == player) dead.Add(kv.Key);
            foreach (var key in dead) _fights.Remove(key);
        }
    }

    // Which reporter already reported which killer, and until when.
    public sealed class ReportLedger
    {
        /// <summary>
        /// Maps a directed (reporter, killer) key to the play time at which the entry expires.
        /// </summary>
        readonly Dictionary<KeyValuePair<long, long>, double> _until = new Dictionary<KeyValuePair<long, long>, double>();

        public bool IsRecent(long reporter, long killer, double now)
        {
            double until;
            // At exactly the expiry time the entry is no longer recent, which matches Prune's >=
            // test.
            return _until.TryGetValue(new KeyValuePair<long, long>(reporter, killer), out until) && now < until;
        }

        /// <summary>
        /// An entry that is still active is not extended; the call returns false and keeps the old
        /// expiry.
        /// </summary>
        public bool TryAdd(long reporter, long killer, double now, double seconds)
        {
            if (IsRecent(reporter, killer, now)) return false;
            _until[new KeyValuePair<long, long>(reporter, killer)] = now + seconds;
            return true;
        }

        public void Prune(double now)
        {
            List<KeyValuePair<long, long>> dead = null;
            foreach (var kv in _until)
                if (now >= kv.Value) (dead ?? (dead = new List<KeyValuePair<long, long>>())).Add(kv.Key);
            if (dead != null) foreach (var key in dead) _until.Remove(key);
        }
    }

    /// <summary>
    /// Level defaults to 1 and Damagers to an empty list; PartyOf and Eligible stay null unless
    /// they are set.
    /// </summary>
    public sealed class KillRequest
    {
        public string Prefab;
        public int Level = 1;
        public double BaseHealth;
        public bool Hostile;
        public IList<long> Damagers = new List<long>();
        public Func<long, IEnumerable<long>> PartyOf;
        public Func<long, bool> Eligible;
    }

    public sealed class DeathResult
    {
        public readonly List<Credit> FameAwards = new List<Credit>();
        public int FameLost;
        public List<long> Killers = new List<long>();
    }
}
