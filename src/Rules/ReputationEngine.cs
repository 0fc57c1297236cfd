using System;
using System.Collections.Generic;
using System.Globalization;

namespace LordsLadies.Rules
{
    /// The whole reputation model in one place and runnable without the game. Everything calls
    /// here: the C# events -> CreatureKilled / PlayerHit / PlayerDied / Report, the mod's operator
    /// commands -> Award* / Set* / Describe, and the server's step -> Tick.
    ///
    /// `now` is the server's clock in seconds; murder counts age with play time instead.
    ///
    /// One thread, no locks: the connection layer queues packets and
    /// the main thread applies them before calling in. Every reaction goes through the
    /// Notice/Changed/Crime callbacks, which by the time they run are plain data; the mod's
    /// outbox turns them into packets.
    public sealed class ReputationEngine
    {
        public readonly AggressionBook Book = new AggressionBook();
        public readonly ReportLedger Ledger = new ReportLedger();

        /// <summary>
        /// Records by player id, built from the store at start and refreshed on join. Only records
        /// with a nonzero id are reachable here.
        /// </summary>
        readonly Dictionary<long, CharacterRecord> _byId = new Dictionary<long, CharacterRecord>();
        /// <summary>
        /// Criminal clocks are end points on that clock, held in memory only; StoreJson writes none
        /// of them, so changing one never sets Dirty.
        /// </summary>
        readonly Dictionary<long, double> _criminalUntil = new Dictionary<long, double>();
        /// <summary>
        /// The notoriety last announced to each player; RefreshNotoriety compares against it so
        /// each change is told once.
        /// </summary>
        readonly Dictionary<long, Notoriety> _shown = new Dictionary<long, Notoriety>();
        /// <summary>
        /// Clock stamps of the awards each player received inside the last 60 seconds;
        /// dropped on Leave.
        /// </summary>
        readonly Dictionary<long, Queue<double>> _awards = new Dictionary<long, Queue<double>>();

        public readonly ReputationSettings Settings;
        public readonly StoreData Data;
        /// Creature fame and karma; null until the data table is found, in which case creature
        /// kills are simply not credited (murder rules still apply).
        public CreatureTable Creatures;

        /// A notice for one player.
        public Action<long, string> Notice;
        /// Their public state changed; rebroadcast. Fires at most once per change.
        public Action<long> Changed;
        /// A crime happened; passed on to other mods.
        public Action<CrimeInfo> Crime;

        /// The stored data changed: the next save writes it. The clock sets this too when
        /// murder counts age out.
        public bool Dirty;

        public ReputationEngine(ReputationSettings settings, StoreData data)
        {
            Settings = settings;
            Data = data;
            foreach (var rec in data.Characters.Values)
            {
                // A record loaded without an id takes it from its key, e.g. "steam:42" gives 42.
                if (rec.PlayerId == 0) rec.PlayerId = StoreData.PlayerIdOf(rec.Key);
                // A key with no number after its last ':' leaves the id at 0, and that record is
                // never found by id.
                if (rec.PlayerId != 0) _byId[rec.PlayerId] = rec;
            }
        }

        // ----- the player's side of the reputation -----

        public CharacterRecord Join(string platform, long playerId, string name, string utcNow)
        {
            var key = StoreData.KeyOf(platform, playerId);
            if (!Data.Characters.TryGetValue(key, out var rec))
            {
                rec = new CharacterRecord { Key = key, PlayerId = playerId, FirstSeenUtc = utcNow ?? "" };
                Data.Characters[key] = rec;
                Dirty = true;
            }
            if (!string.IsNullOrEmpty(name) && rec.Name != name) { rec.Name = name; Dirty = true; }
            rec.LastSeenUtc = utcNow ?? rec.LastSeenUtc;
            // The latest join wins the by-id entry, whatever the platform.
            _byId[playerId] = rec;
            // Seeded without criminality so a returning murderer is not told "now known as a
            // murderer" on the first tick; a criminal clock still running from before shows up as
            // grey on that tick.
            if (!_shown.ContainsKey(playerId)) _shown[playerId] = MurderRules.Compute(IsMurderer(playerId), false);
            return rec;
        }

        public CharacterRecord Find(long playerId)
        {
            return _byId.TryGetValue(playerId, out var rec) ? rec : null;
        }

        public string NameOf(long playerId)
        {
            return _byId.TryGetValue(playerId, out var rec) && !string.IsNullOrEmpty(rec.Name)
                ? rec.Name : "someone";
        }

        public IEnumerable<CharacterRecord> Characters => Data.Characters.Values;

        public int Fame(long playerId) { return Find(playerId)?.Fame ?? 0; }
        public int Karma(long playerId) { return Find(playerId)?.Karma ?? 0; }

        public bool IsMurderer(long playerId)
        {
            return _byId.TryGetValue(playerId, out var rec) && MurderRules.IsMurderer(rec.Murder, Settings);
        }

        public bool IsCriminal(long playerId, double now)
        {
            // At exactly the end time the player is no longer criminal.
            return _criminalUntil.TryGetValue(playerId, out var end) && now < end;
        }

        /// The three-way state the world shows about them, recomputed now.
        public Notoriety NotorietyOf(long playerId, double now)
        {
            return MurderRules.Compute(IsMurderer(playerId), IsCriminal(playerId, now));
        }

        public double CriminalRemaining(long playerId, double now)
        {
            return _criminalUntil.TryGetValue(playerId, out var end) && now < end ? end - now : 0;
        }

        public PublicState StateOf(long playerId, double now)
        {
            var rec = Find(playerId);
            return new PublicState
            {
                Fame = rec != null ? rec.Fame : 0,
                Karma = rec != null ? rec.Karma : 0,
                Notoriety = NotorietyOf(playerId, now)
            };
        }

        /// Called every server step: count the play time of everyone online, run the
        /// murder-count rules over it, expire the criminal clocks, prune the books.
        public void Tick(IEnumerable<long> online, double now, double dt)
        {
            foreach (var id in online)
            {
                // Players who are online but never joined count no play time.
                if (!_byId.TryGetValue(id, out var rec)) continue;
                rec.PlaySeconds += dt;
                // Play time alone does not set Dirty; only a murder count falling does.
                if (MurderRules.Decay(rec.Murder, rec.PlaySeconds, Settings)) Dirty = true;
                // Runs every tick so an expiring criminal clock is announced without any other
                // event.
                RefreshNotoriety(id, now);
            }
            Book.Prune(now, Settings);
            Ledger.Prune(now);
        }

        // True when the notoriety changed; Changed has then been raised for it.
        bool RefreshNotoriety(long id, double now)
        {
            var after = NotorietyOf(id, now);
            // A player never announced is taken as Clear.
            var before = _shown.TryGetValue(id, out var b) ? b : Notoriety.Clear;
            if (after == before) return false;
            _shown[id] = after;
            // Entering red is told first, and leaving red wins over grey, so red to grey reads as
            // "no longer known as a murderer".
            if (after == Notoriety.Red)
                Say(id, ReputationText.BecameMurderer);
            else if (before == Notoriety.Red)
                Say(id, ReputationText.NoLongerMurderer);
            else if (after == Notoriety.Grey)
                Say(id, ReputationText.BecameCriminal);
            else
                Say(id, ReputationText.NoLongerCriminal);
            Changed?.Invoke(id);
            return true;
        }

        void Say(long id, string text)
        {
            // Null or empty text sends nothing, so callers pass the text helpers' results
            // unchecked.
            if (!string.IsNullOrEmpty(text)) Notice?.Invoke(id, text);
        }

        // ----- creature kills, decided here on the server -----

        public List<Credit> CreatureKilled(KillRequest request, double now)
        {
            var credits = new List<Credit>();
            if (Creatures == null || request == null) return credits;
            var creature = Creatures.Evaluate(request.Prefab, request.Level, request.BaseHealth, request.Hostile);
            // Example: a creature worth 2550 fame and 300 karma gives 25 fame and -3 karma to
            // share.
            ReputationRules.KillAwards(creature.Fame, creature.Karma, out var totalFame, out var totalKarma);
            // When there is nothing to share, no credits are made and no kill is counted.
            if (totalFame == 0 && totalKarma == 0) return credits;
            foreach (var share in ReputationRules.ShareOut(totalFame,
                                           totalKarma,
                                           request.Damagers,
                                           request.PartyOf,
                                           id => _byId.ContainsKey(id)
                                                 && (request.Eligible == null || request.Eligible(id))))
            {
                // The eligibility test above admits only ids in _byId, so this lookup cannot miss.
                var rec = _byId[share.PlayerId];
                // An award over the per-minute limit is skipped whole, kill count included.
                if (!AllowAward(share.PlayerId, now)) continue;
                var fame = ReputationRules.AwardFame(ref rec.Fame, share.Fame);
                var karma = ReputationRules.AwardKarma(ref rec.Karma, share.Karma);
                // Counted even when clamping left both fame and karma unchanged.
                rec.CreatureKills++;
                Dirty = true;
                credits.Add(new Credit
                {
                    PlayerId = share.PlayerId,
                    FameShare = share.Fame,
                    KarmaShare = share.Karma,
                    FameApplied = fame,
                    KarmaApplied = karma
                });
                Say(share.PlayerId, Both(ReputationText.FameChange(fame), ReputationText.KarmaChange(karma)));
                if (fame != 0 || karma != 0) Changed?.Invoke(share.PlayerId);
            }
            return credits;
        }

        bool AllowAward(long id, double now)
        {
            if (!_awards.TryGetValue(id, out var times))
                _awards[id] = times = new Queue<double>();
            while (times.Count > 0 && now - times.Peek() > 60) times.Dequeue();
            // Refused awards are not stamped. With the default 120, the 121st award inside a
            // minute is refused; a limit of 0 or less refuses every award.
            if (times.Count >= Settings.MaxAwardsPerMinute) return false;
            times.Enqueue(now);
            return true;
        }

        static string Both(string a, string b)
        {
            // Joins two texts with a space. Either one null gives the other, and both null gives
            // null.
            return a != null ? b != null ? a + " " + b : a : b;
        }

        // ----- combat: the books -----

        /// A player's hit landed on another player. Decides the aggression outcome; `Crime` is
        /// emitted only on the actual first strike.
        public HitResult PlayerHit(long attacker, long victim, double now, Vec3 where)
        {
            var result = new HitResult();
            // Self-hits never count.
            if (attacker == victim) return result;
            if (!_byId.ContainsKey(attacker) || !_byId.ContainsKey(victim)) return result;
            var state = NotorietyOf(victim, now);
            // When the books do not take the hit as a crime, nothing else changes.
            if (!Book.RegisterHit(attacker, victim, state, now, Settings)) return result;
            var wasCriminal = IsCriminal(attacker, now);
            // Every crime restarts the clock at now plus CriminalSeconds, even for someone already
            // criminal.
            _criminalUntil[attacker] = now + Settings.CriminalSeconds;
            result.Crime = true;
            result.NewCriminal = !wasCriminal;
            // Notoriety is refreshed before the crime is raised, so Changed fires ahead of the
            // Crime callback.
            RefreshNotoriety(attacker, now);
            Crime?.Invoke(new CrimeInfo
            {
                Kind = CrimeKind.Assault,
                CriminalId = attacker,
                CriminalName = NameOf(attacker),
                VictimId = victim,
                VictimName = NameOf(victim),
                Position = where,
                NewCriminal = !wasCriminal
            });
            return result;
        }

        /// Full health again inside the window: downed but alive, nothing was done. Clears the
        /// aggression the hit opened - otherwise a reportable killer would hang on the victim's
        /// list all window and "kill them within" semantics would mean nothing.
        public void FullHealth(long victim)
        {
            Book.ClearReportable(victim);
        }

        /// A player died.
        public DeathResult PlayerDied(long victim, double now)
        {
            var result = new DeathResult();
            if (!_byId.TryGetValue(victim, out var vrec)) return result;
            // Priced from the victim's fame before the death loss below. For example, 5000 fame is
            // worth 50, and anything under 100 is worth nothing.
            var fame = ReputationRules.PlayerKillFame(vrec.Fame);
            if (fame > 0)
            {
                // Each recent combatant gets the full amount; it is not split among them.
                foreach (var combatant in Book.RecentCombatants(victim, now, Settings.FameWindowSeconds))
                {
                    if (!_byId.TryGetValue(combatant, out var rec) || !AllowAward(combatant, now)) continue;
                    var applied = ReputationRules.AwardFame(ref rec.Fame, fame);
                    Dirty = true;
                    result.FameAwards.Add(new Credit { PlayerId = combatant, FameShare = fame, FameApplied = applied });
                    Say(combatant, ReputationText.FameChange(applied));
                    if (applied != 0) Changed?.Invoke(combatant);
                }
            }
            result.Killers = Book.TakeReportable(victim, now, Settings, Ledger);
            if (Settings.DeathFameLoss)
                result.FameLost = ReputationRules.DeathFameLoss(ref vrec.Fame);
            // Stays 0 when the setting is off or the victim had no fame.
            if (result.FameLost != 0)
            {
                Dirty = true;
                Say(victim, ReputationText.FameChange(result.FameLost));
                Changed?.Invoke(victim);
            }
            return result;
        }

        /// The victim's answer on whether to report a killer. A declined, unknown or too recent
        /// report records nothing; a recorded one adds a murder, sets the killer's karma and
        /// raises a murder crime.
        public ReportResult Report(long victim, long killer, bool accept, double now, Vec3 where, string utcNow)
        {
            // A declined report touches nothing, not even the ledger.
            if (!accept) return ReportResult.Declined;
            if (!_byId.TryGetValue(killer, out var krec)) return ReportResult.UnknownKiller;
            // TryAdd both checks and records the pair, so a repeat inside RecentlyReportedSeconds
            // is refused.
            if (!Ledger.TryAdd(victim, killer, now, Settings.RecentlyReportedSeconds))
                return ReportResult.TooSoon;
            MurderRules.Murder(krec.Murder, krec.PlaySeconds, Settings);
            krec.LastMurderUtc = utcNow ?? "";
            // Karma is assigned, not added: the killer lands on the rule's figure whatever they
            // had before, and the change shown is the difference.
            var karma = ReputationRules.SetKarma(ref krec.Karma, MurderRules.ReportKarma(krec.Murder, Settings));
            Dirty = true;
            Say(killer, Both(ReputationText.Reported,
                             ReputationText.KarmaChange(karma)));
            if (!RefreshNotoriety(killer, now)) Changed?.Invoke(killer);
            Crime?.Invoke(new CrimeInfo
            {
                Kind = CrimeKind.Murder,
                CriminalId = killer,
                CriminalName = NameOf(killer),
                VictimId = victim,
                VictimName = NameOf(victim),
                Position = where,
                NewCriminal = false
            });
            return ReportResult.Recorded;
        }

        // ----- operator commands (llrep and the LordsReputation API) -----

        public int AwardFame(long playerId, int offset)
        {
            var rec = Find(playerId);
            // Unknown characters get 0 and no message.
            if (rec == null) return 0;
            var applied = ReputationRules.AwardFame(ref rec.Fame, offset);
            if (applied != 0) { Dirty = true; Changed?.Invoke(playerId); }
            // Said even when nothing moved; Changed above fires only on movement.
            Say(playerId, ReputationText.FameChange(applied));
            return applied;
        }

        public int AwardKarma(long playerId, int offset)
        {
            var rec = Find(playerId);
            if (rec == null) return 0;
            var applied = ReputationRules.AwardKarma(ref rec.Karma, offset);
            if (applied != 0) { Dirty = true; Changed?.Invoke(playerId); }
            Say(playerId, ReputationText.KarmaChange(applied));
            return applied;
        }

        public bool SetFame(long playerId, int fame)
        {
            var rec = Find(playerId);
            if (rec == null) return false;
            // Out-of-range values are pinned, e.g. 20000 becomes 15000. Dirty and Changed are set
            // even when the value did not change.
            rec.Fame = ReputationRules.Clamp(fame, ReputationRules.MinFame, ReputationRules.MaxFame);
            Dirty = true;
            Changed?.Invoke(playerId);
            return true;
        }

        public bool SetKarma(long playerId, int karma)
        {
            var rec = Find(playerId);
            if (rec == null) return false;
            rec.Karma = ReputationRules.Clamp(karma, ReputationRules.MinKarma, ReputationRules.MaxKarma);
            Dirty = true;
            Changed?.Invoke(playerId);
            return true;
        }

        public bool SetCounts(long playerId, int shortTerm, int longTerm, double now)
        {
            var rec = Find(playerId);
            if (rec == null) return false;
            // The murder rules receive the current play time along with the new counts.
            MurderRules.SetCounts(rec.Murder, shortTerm, longTerm, rec.PlaySeconds, Settings);
            Dirty = true;
            if (!RefreshNotoriety(playerId, now)) Changed?.Invoke(playerId);
            return true;
        }

        public bool SetCriminal(long playerId, double seconds, double now)
        {
            if (!_byId.ContainsKey(playerId)) return false;
            // Zero or negative seconds clears the clock at once.
            if (seconds > 0) _criminalUntil[playerId] = now + seconds;
            else _criminalUntil.Remove(playerId);
            RefreshNotoriety(playerId, now);
            return true;
        }

        /// Clears murders, criminality and the aggression books. Fame and karma are the server's
        /// to judge and are left alone.
        public bool Pardon(long playerId, double now)
        {
            var rec = Find(playerId);
            if (rec == null) return false;
            // Counts go to zero through the same rule the operator's SetCounts uses.
            MurderRules.SetCounts(rec.Murder, 0, 0, rec.PlaySeconds, Settings);
            _criminalUntil.Remove(playerId);
            // Also drops this player from the aggression books.
            Book.Forget(playerId);
            Dirty = true;
            if (!RefreshNotoriety(playerId, now)) Changed?.Invoke(playerId);
            return true;
        }

        public void Leave(long playerId, string utcNow)
        {
            var rec = Find(playerId);
            if (rec != null && utcNow != null && rec.LastSeenUtc != utcNow)
            {
                rec.LastSeenUtc = utcNow;
                Dirty = true;
            }
            // Only the award window goes; the announced notoriety and the criminal clock remain
            // for a rejoin.
            _awards.Remove(playerId);
        }

        /// One-line summary for the admin commands.
        public string Describe(long playerId, double now)
        {
            var rec = Find(playerId);
            if (rec == null) return "unknown character " + playerId.ToString(CultureInfo.InvariantCulture);
            var noto = NotorietyOf(playerId, now);
            return rec.Name + " (" + rec.Key + "): fame " + rec.Fame + ", karma " + rec.Karma + ", "
                   + ReputationTitles.Describe(noto)
                   + "; murders short " + rec.Murder.ShortTerm
                   + " (next falls in " + Hours(MurderRules.ShortRemaining(rec.Murder, rec.PlaySeconds)) + "), long "
                   + rec.Murder.LongTerm
                   + " (next falls in " + Hours(MurderRules.LongRemaining(rec.Murder, rec.PlaySeconds)) + ")"
                   + "; criminal for " + ((int)CriminalRemaining(playerId, now)).ToString(CultureInfo.InvariantCulture) + " s"
                   + "; played " + Hours(rec.PlaySeconds)
                   + "; creatures " + rec.CreatureKills;
        }

        /// <summary>
        /// Example: 5400 seconds shows as "1.50 h".
        /// </summary>
        static string Hours(double seconds) { return (seconds / 3600).ToString("0.00", CultureInfo.InvariantCulture) + " h"; }
    }
}
