/*
 * Checks the reputation rules as plain calls: the arithmetic in ReputationRules and MurderRules,
 * the AggressionBook and ReportLedger that decide crimes and reports, and the ReputationEngine's
 * notices. It also covers the store on disk, the creature table, safe havens, title words and
 * skill titles. Times are plain seconds passed in by each test, so clocks and windows are checked
 * by picking numbers. Only WireAndCommandTests uses the HostTest game, for ZPackage and the joined
 * players.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LordsLadies.Reputation;
using LordsLadies.Rules;
using Xunit;

namespace LordsLadies.Tests
{
    /// <summary>The fame and karma arithmetic, the murder clocks and the books of who fought whom.</summary>
    public class RulesTests
    {
        /// <summary>
        /// The default settings, never changed here, for the tests that need nothing special.
        /// </summary>
        private static readonly ReputationSettings Cfg = new ReputationSettings();

        [Fact]
        public void Awards_ScaleByTheCurrentValueAndClamp()
        {
            // At 2000 fame a gain of 50 gives 30; at 5000 the same 50 gives nothing, so the award
            // shrinks as fame grows.
            int fame = 2000;
            Assert.Equal(30, ReputationRules.AwardFame(ref fame, 50));
            fame = 5000;
            Assert.Equal(0, ReputationRules.AwardFame(ref fame, 50));
            // A loss of 500 from 100 stops at 0 and returns only the -100 actually taken; at
            // 15000, the top, a gain gives 0.
            fame = 100;
            Assert.Equal(-100, ReputationRules.AwardFame(ref fame, -500));
            Assert.Equal(0, fame);
            fame = 15000;
            Assert.Equal(0, ReputationRules.AwardFame(ref fame, 10));
            // At -3000 karma a gain of 50 gives 80 and a loss of 50 only -20, so low karma climbs
            // fast and sinks slowly.
            int karma = -3000;
            Assert.Equal(80, ReputationRules.AwardKarma(ref karma, 50));
            karma = -3000;
            Assert.Equal(-20, ReputationRules.AwardKarma(ref karma, -50));
        }

        [Fact]
        public void SetKarmaAndDeathLoss_AssignAndScale()
        {
            // SetKarma returns the change: going from -13000 to 5000 is +18000, and asking for
            // 99999 stops at 15000, a change of 10000.
            int karma = -13000;
            Assert.Equal(18000, ReputationRules.SetKarma(ref karma, 5000));
            Assert.Equal(15000, ReputationRules.SetKarma(ref karma, 99999) + 5000);
            // Death takes 550 from 5000, leaving 4450, and nothing from 9.
            int fame = 5000;
            Assert.Equal(-550, ReputationRules.DeathFameLoss(ref fame));
            Assert.Equal(4450, fame);
            fame = 9;
            Assert.Equal(0, ReputationRules.DeathFameLoss(ref fame));
        }

        [Fact]
        public void KillAwards_TruncateAndNegateKarma()
        {
            // Creature values are cut to whole awards and karma's sign is flipped: 250 fame and
            // 250 karma give 2 and -2, and -150 karma gives +1, the half dropped.
            ReputationRules.KillAwards(250, 250, out int fame, out int karma);
            Assert.Equal((2, -2), (fame, karma));
            ReputationRules.KillAwards(0, -150, out fame, out karma);
            Assert.Equal((0, 1), (fame, karma));
        }

        [Fact]
        public void ShareOut_PartiesIneligibleAndRepeatedDamagers()
        {
            // Damagers are 1, 1, 4 and 5: player 1 is paid once and 5 is refused by the
            // eligibility check. Party {1,2,3} splits 10 fame three ways, 3 each, and party {4,2}
            // splits it two ways, 5 each. So player 2, in both parties, gets 3 + 5, and player 4
            // takes -10 / 2 = -5 karma.
            var parties = new Dictionary<long, long[]> { [1] = new long[] { 1, 2, 3 }, [4] = new long[] { 4, 2 } };
            List<ReputationRules.Share> shares = ReputationRules.ShareOut(10, -10, new long[] { 1, 1, 4, 5 },
                id => parties.TryGetValue(id, out long[] p) ? p : null, id => id != 5);
            var byId = shares.ToDictionary(s => s.PlayerId);
            Assert.Equal(new long[] { 1, 2, 3, 4 }, shares.Select(s => s.PlayerId).ToArray());
            Assert.Equal(3, byId[1].Fame);
            Assert.Equal(3 + 5, byId[2].Fame);
            Assert.Equal(-5, byId[4].Karma);
        }

        [Fact]
        public void MurderClocks_DecayPerPeriodAndSetCounts()
        {
            // Short-term decay is due at 1000 with a 3600 s period. By 8300 it has fallen due at
            // 1000, 4600 and 8200, which takes all three counts and moves the next to 11800. Decay
            // returns true because something changed, and false at 9000 with nothing due.
            var cfg = new ReputationSettings { ShortTermSeconds = 3600, LongTermSeconds = 7200 };
            var s = new MurderState { ShortTerm = 3, ShortElapse = 1000 };
            Assert.True(MurderRules.Decay(s, 8300, cfg));
            Assert.Equal(0, s.ShortTerm);
            Assert.Equal(11800, s.ShortElapse);
            Assert.False(MurderRules.Decay(s, 9000, cfg));
            // SetCounts at 100 clamps the -1 long-term count to 0, starts the short clock at 100 +
            // 3600 = 3700, and leaves the long clock at 0 with no count to decay.
            MurderRules.SetCounts(s, 2, -1, 100, cfg);
            Assert.Equal((2, 0, 3700.0, 0.0), (s.ShortTerm, s.LongTerm, s.ShortElapse, s.LongElapse));
            // A murder at 200 adds one to each count and restarts the short clock at 200 + 3600 =
            // 3800.
            MurderRules.Murder(s, 200, cfg);
            Assert.Equal((3, 1, 3800.0), (s.ShortTerm, s.LongTerm, s.ShortElapse));
            // Under the defaults only the long-term count makes a murderer: nine short-term and
            // four long-term do not, five long-term do.
            Assert.False(MurderRules.IsMurderer(new MurderState { ShortTerm = 9, LongTerm = 4 }, Cfg));
            Assert.True(MurderRules.IsMurderer(new MurderState { LongTerm = 5 }, Cfg));
        }

        [Fact]
        public void AggressionBook_JudgesCrimeSelfDefenceAndStaleFights()
        {
            var book = new AggressionBook();
            // Player 1 striking player 2, given as Blue, at time 0 is a crime.
            Assert.True(book.RegisterHit(1, 2, Notoriety.Blue, 0, Cfg));
            // The victim striking back is self-defence.
            Assert.False(book.RegisterHit(2, 1, Notoriety.Blue, 1, Cfg));
            // Player 3's first strike on 4, given as Grey, is lawful.
            Assert.False(book.RegisterHit(3, 4, Notoriety.Grey, 0, Cfg));
            // A fight that began lawfully stays lawful while fresh, and is judged again once stale.
            Assert.False(book.RegisterHit(3, 4, Notoriety.Blue, 10, Cfg));
            // Ten seconds after that lawful start is still fresh; by 200 the fight has gone stale.
            Assert.True(book.RegisterHit(3, 4, Notoriety.Blue, 200, Cfg));
        }

        [Fact]
        public void AggressionBook_TakeReportableOnceInOrder_AndRecentCombatants()
        {
            var book = new AggressionBook();
            // Player 1 is struck by 7 and by 5, strikes 9, given as Grey, and is struck by 7 again
            // at time 3.
            book.RegisterHit(7, 1, Notoriety.Blue, 0, Cfg);
            book.RegisterHit(5, 1, Notoriety.Blue, 1, Cfg);
            book.RegisterHit(1, 9, Notoriety.Grey, 2, Cfg);
            book.RegisterHit(7, 1, Notoriety.Blue, 3, Cfg);
            // RecentCombatants lists everyone 1 fought within 30 s of time 4, whichever side
            // struck, once each and in first-seen order.
            Assert.Equal(new long[] { 7, 5, 9 }, book.RecentCombatants(1, 4, 30).ToArray());
            var ledger = new ReportLedger();
            // The ledger already holds 1's report of 5 for 600 s, so at time 4 only 7 can be
            // reported; 9 is absent because 1 was the striker.
            ledger.TryAdd(1, 5, 0, 600);
            Assert.Equal(new long[] { 7 }, book.TakeReportable(1, 4, Cfg, ledger).ToArray());
            // Without a ledger 5 comes out at time 5, and nothing is left after: each striker is
            // taken once.
            Assert.Equal(new long[] { 5 }, book.TakeReportable(1, 5, Cfg, null).ToArray());
            Assert.Empty(book.TakeReportable(1, 5, Cfg, null));
            // ClearReportable drops even the new hit from 7, so nothing is reportable at time 7.
            book.RegisterHit(7, 1, Notoriety.Blue, 6, Cfg);
            book.ClearReportable(1);
            Assert.Empty(book.TakeReportable(1, 7, Cfg, null));
        }

        [Fact]
        public void ReportLedger_RefusesARepeatInsideTheWindow()
        {
            var ledger = new ReportLedger();
            // The 600 s window applies per ordered pair: the same pair is refused at 599 and
            // accepted again at 600, and 2 reporting 1 is a separate pair.
            Assert.True(ledger.TryAdd(1, 2, 0, 600));
            Assert.False(ledger.TryAdd(1, 2, 599, 600));
            Assert.True(ledger.TryAdd(2, 1, 1, 600));
            Assert.True(ledger.TryAdd(1, 2, 600, 600));
        }
    }

    /// <summary>The engine: awards, reports and the notices it says.</summary>
    public class EngineTests
    {
        /// <summary>
        /// Collects each notice as "id: text"; xUnit makes a new instance per test, so the list
        /// starts empty each time.
        /// </summary>
        private readonly List<string> _said = new List<string>();

        /// <summary>
        /// Builds an engine on empty data, with Ann as player 1 and Bob as player 2, both joined on
        /// Steam.
        /// </summary>
        private ReputationEngine Engine(ReputationSettings settings = null)
        {
            var e = new ReputationEngine(settings ?? new ReputationSettings(), new StoreData());
            e.Notice = (id, text) => _said.Add(id + ": " + text);
            e.Join("Steam", 1, "Ann", "t");
            e.Join("Steam", 2, "Bob", "t");
            return e;
        }

        [Fact]
        public void CreatureAwards_StopAtThePerMinuteLimit()
        {
            // With two awards a minute allowed, kills at 0 and 1 pay, the one at 2 pays nothing
            // and the one at 61 pays again; the three paid kills are counted, not the refused one.
            ReputationEngine e = Engine(new ReputationSettings { MaxAwardsPerMinute = 2 });
            CreatureTable.TryParse("{\"version\":1,\"creatures\":{\"Boar\":{\"fame\":300,\"karma\":0}},\"fallback\":{}}", out e.Creatures, out _, out _);
            var kill = new KillRequest { Prefab = "Boar", Damagers = new List<long> { 1 } };
            Assert.Single(e.CreatureKilled(kill, 0));
            Assert.Single(e.CreatureKilled(kill, 1));
            Assert.Empty(e.CreatureKilled(kill, 2));
            Assert.Single(e.CreatureKilled(kill, 61));
            Assert.Equal(3, e.Find(1).CreatureKills);
        }

        [Fact]
        public void Report_HasFourOutcomes_AndRedAtTheCount()
        {
            ReputationEngine e = Engine();
            var at = new Vec3(0, 0, 0);
            // Declined when the victim says no, UnknownKiller for an id that never joined,
            // Recorded for a first report, and TooSoon for the same pair ten seconds later.
            Assert.Equal(ReportResult.Declined, e.Report(1, 2, false, 0, at, "t"));
            Assert.Equal(ReportResult.UnknownKiller, e.Report(1, 99, true, 0, at, "t"));
            Assert.Equal(ReportResult.Recorded, e.Report(1, 2, true, 0, at, "t"));
            Assert.Equal(ReportResult.TooSoon, e.Report(1, 2, true, 10, at, "t"));
            Assert.Equal(-1000, e.Karma(2));
            // Four long-term murders keep Bob Blue. The report accepted at 700 is his fifth and
            // turns him Red, with karma at -5000 and the red notice sent to him.
            e.SetCounts(2, 0, 4, 20);
            Assert.Equal(Notoriety.Blue, e.NotorietyOf(2, 20));
            Assert.Equal(ReportResult.Recorded, e.Report(1, 2, true, 700, at, "t"));
            Assert.Equal(Notoriety.Red, e.NotorietyOf(2, 700));
            Assert.Equal(-5000, e.Karma(2));
            Assert.Contains("2: You are now known as a murderer. Your name burns red.", _said);
        }

        [Fact]
        public void Notices_GreyThenClear_NeverClearForAnInnocent()
        {
            ReputationEngine e = Engine();
            // A tick with nothing going on says nothing: no clear notice goes to an innocent.
            e.Tick(new long[] { 1, 2 }, 0, 1);
            Assert.Empty(_said);
            // Bob striking Ann at time 1 makes him a new criminal; by 200 his time is up, so
            // exactly two notices follow, the grey one and then the clear one.
            Assert.True(e.PlayerHit(2, 1, 1, new Vec3()).NewCriminal);
            e.Tick(new long[] { 1, 2 }, 200, 1);
            Assert.Equal(new[] { "2: " + ReputationText.BecameCriminal, "2: " + ReputationText.NoLongerCriminal }, _said.ToArray());
        }
    }

    /// <summary>The store on disk, the creature table and the safe havens.</summary>
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own temporary folder, removed with everything in it by Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lordsladies-store-" + Guid.NewGuid().ToString("N"));
        private string Store => Path.Combine(_dir, "W.json");

        public StoreTests() => Directory.CreateDirectory(_dir);
        public void Dispose() => Directory.Delete(_dir, true);

        private static StoreData Data(int fame)
        {
            var d = new StoreData();
            // The key carries player id 42; Json_ClampsValuesAndDropsKeysWithoutAnId shows a key
            // without an id being dropped on read.
            d.Characters["Steam_1:42"] = new CharacterRecord { Key = "Steam_1:42", PlayerId = 42, Name = "Ann", Fame = fame };
            return d;
        }

        [Fact]
        public void Load_FirstRunThenTheSwapKeepsABackup()
        {
            // A missing file loads as empty and writable; the second save moves the first aside,
            // so the store holds fame 2 and the .bak holds fame 1.
            StoreLoad first = StoreFile.Load(Store, "W");
            Assert.False(first.ReadOnly);
            Assert.Empty(first.Data.Characters);
            StoreFile.Save(Store, Data(1));
            StoreFile.Save(Store, Data(2));
            Assert.Equal(2, StoreFile.Load(Store, "W").Data.Characters["Steam_1:42"].Fame);
            Assert.Equal(1, StoreJson.Read(File.ReadAllText(Store + ".bak")).Characters["Steam_1:42"].Fame);
        }

        [Fact]
        public void Load_ADamagedFileIsMovedAsideAndTheBackupRestored()
        {
            StoreFile.Save(Store, Data(1));
            StoreFile.Save(Store, Data(2));
            // A damaged store is renamed to a .corrupt- file and the backup's fame 1 is loaded
            // instead, still writable.
            File.WriteAllText(Store, "{ broken");
            StoreLoad load = StoreFile.Load(Store, "W");
            Assert.False(load.ReadOnly);
            Assert.Equal(1, load.Data.Characters["Steam_1:42"].Fame);
            Assert.Single(Directory.GetFiles(_dir, "W.json.corrupt-*"));
            // With no backup to fall back on, a store that is JSON but not an object loads
            // read-only.
            File.Delete(Store + ".bak");
            File.WriteAllText(Store, "[]");
            Assert.True(StoreFile.Load(Store, "W").ReadOnly);
        }

        [Fact]
        public void Load_ANewerFormatIsLeftAloneReadOnly()
        {
            // A format above 1 is left untouched: the store is read-only, a note says why, and the
            // file stays in place.
            File.WriteAllText(Store, "{\"format\":2,\"characters\":{}}");
            StoreLoad load = StoreFile.Load(Store, "W");
            Assert.True(load.ReadOnly);
            Assert.Contains("newer than this plugin", load.Notes[0]);
            Assert.True(File.Exists(Store));
        }

        [Fact]
        public void Json_ClampsValuesAndDropsKeysWithoutAnId()
        {
            // Fame and karma clamp to 15000 either way, a negative murder count becomes 0 and a
            // name that is not a string becomes empty. The key "bad" is dropped, and a store
            // without a format fails to read.
            StoreData d = StoreJson.Read("{\"format\":1,\"characters\":{\"Steam_1:7\":{\"fame\":99999,\"karma\":-99999,\"longTermMurders\":-3,\"name\":5},\"bad\":{}}}");
            CharacterRecord r = d.Characters["Steam_1:7"];
            Assert.Equal((15000, -15000, 0, ""), (r.Fame, r.Karma, r.Murder.LongTerm, r.Name));
            Assert.False(d.Characters.ContainsKey("bad"));
            Assert.Throws<InvalidDataException>(() => StoreJson.Read("{\"characters\":{}}"));
        }

        [Fact]
        public void SelfCheck_PassesAndLeavesNothingBehind()
        {
            // Null means the check passed; it must remove every file it wrote.
            Assert.Null(StoreSelfCheck.Run(_dir));
            Assert.Empty(Directory.GetFiles(_dir));
        }

        [Fact]
        public void CreatureTable_RefusesWarnsAndEvaluates()
        {
            // Version 2 and text that is not JSON are both refused with an error.
            Assert.False(CreatureTable.TryParse("{\"version\":2}", out _, out string error, out _));
            Assert.Contains("version 2", error);
            Assert.False(CreatureTable.TryParse("not json", out _, out error, out _));
            // Three values are malformed and each gives a warning: Deer's fame as a string, the
            // "x" multiplier and the hostileKarma "odd".
            Assert.True(CreatureTable.TryParse(
                "{\"version\":1,\"creatures\":{\"Boar\":{\"fame\":10,\"karma\":-10},\"Deer\":{\"fame\":\"5\",\"karma\":1}}," +
                "\"levelMultipliers\":{\"fame\":[1,1.25,\"x\"]},\"fallback\":{\"fameByHealth\":[[300,30],[100,10]],\"hostileKarma\":\"odd\",\"passiveKarma\":4}}",
                out CreatureTable t, out _, out List<string> warnings));
            Assert.Equal(3, warnings.Count);
            // Names are trimmed and matched without case. At level 2 the fame multiplier 1.25
            // turns 10 into 12.5, which becomes 13, while karma keeps -10.
            CreatureValue boar = t.Evaluate(" boar ", 2, 0, false);
            Assert.Equal((13, -10, true), (boar.Fame, boar.Karma, boar.FromTable));
            // Neck is not in the table, so the fallback applies: 200 health gives 20 fame by the
            // fame-by-health points, and -20 karma as a hostile.
            Assert.Equal((20, -20, false), (t.Evaluate("Neck", 1, 200, true).Fame, t.Evaluate("Neck", 1, 200, true).Karma, t.Evaluate("Neck", 1, 200, true).FromTable));
            // Deer's table entry is not used: its karma comes out as the fallback's passive 4, not
            // its own 1.
            Assert.Equal(4, t.Evaluate("Deer", 9, 50, false).Karma);
        }

        [Fact]
        public void SafeHavens_ARotatedRectangle()
        {
            // Lower-case shape and PvP names are accepted, and the second entry is not counted.
            // Yaw 90 turns the 10 by 5 rectangle so its long side runs along the second
            // coordinate: (0, 8) is inside and (8, 0) is outside.
            SafeHavenMap map = SafeHavenMap.Parse("{\"territories\":[{\"name\":\"Keep\",\"shape\":\"rectangle\",\"pvp\":\"forcedoff\",\"x\":0,\"z\":0,\"halfX\":10,\"halfZ\":5,\"yaw\":90}," +
                "{\"shape\":\"Circle\",\"pvp\":\"ForcedOff\",\"x\":0,\"z\":0,\"halfX\":99,\"halfZ\":99}]}");
            Assert.Equal(1, map.Count);
            Assert.Equal("Keep", map.Find(0, 8));
            Assert.False(map.Contains(8, 0));
        }
    }

    /// <summary>The words on the plates and the skill titles.</summary>
    public class TitleRulesTests
    {
        [Fact]
        public void Word_GridBoundsAreInclusive()
        {
            // Each word band includes its lower bounds. Fame 1249 with karma 624 has no word,
            // karma 625 gives Fair and fame 1250 gives Notable, and values past the top still give
            // Glorious.
            Assert.Equal("Prominent", ReputationTitles.Word(3000, 0));
            Assert.Equal("", ReputationTitles.Word(1249, 624));
            Assert.Equal("Fair", ReputationTitles.Word(1249, 625));
            Assert.Equal("Notable", ReputationTitles.Word(1250, 0));
            Assert.Equal("Glorious", ReputationTitles.Word(99999, 99999));
            // Fame 10000 is enough for the rank Lord.
            Assert.Equal("Lord", ReputationTitles.Prefix(10000, 0, false));
        }

        [Fact]
        public void Prefix_EachStyle_InfamyInEvery()
        {
            // With fame 12000 and karma 3000, each style keeps its own part of The Noble Lady, and
            // Hidden keeps none. At karma -625 the infamous prefix shows even when Hidden is
            // asked. Style 4 is out of range and reads as Full.
            Assert.Equal("The Noble Lady", ReputationTitles.Prefix(12000, 3000, true, RepStyle.Full));
            Assert.Equal("The Noble", ReputationTitles.Prefix(12000, 3000, true, RepStyle.WordOnly));
            Assert.Equal("Lady", ReputationTitles.Prefix(12000, 3000, true, RepStyle.RankOnly));
            Assert.Equal("", ReputationTitles.Prefix(12000, 3000, true, RepStyle.Hidden));
            Assert.Equal("The Dishonored Lord", ReputationTitles.Prefix(12000, -625, false, RepStyle.Hidden));
            Assert.Equal(RepStyle.Full, ReputationTitles.ParseStyle(4));
        }

        [Fact]
        public void Plate_PaintsOnlyTheFirstLine()
        {
            // The prefix and the name are coloured together, and only on the first line; an empty
            // prefix leaves the name alone inside the colour.
            Assert.Equal("<color=#b8b8b8>The Fair Ann</color>\nLvl 3", ReputationTitles.Plate("Ann\nLvl 3", "The Fair", ReputationTitles.Colour(Notoriety.Grey)));
            Assert.Equal("<color=#6aa0ff>Ann</color>", ReputationTitles.Plate("Ann", "", ReputationTitles.Colour(Notoriety.Clear)));
        }

        [Fact]
        public void SkillTitles_NounsTiesAndCleaning()
        {
            // Spaces are trimmed and angle brackets removed. The first Swords wins over the later
            // one, entries with an empty side are dropped, and A=B=C is kept.
            var nouns = SkillTitles.ParseNouns("Swords=Swordsman, Axes = <b>Axeman</b> ,Swords=Other,=X,Bows=,A=B=C");
            Assert.Equal(new[] { "Swords=Swordsman", "Axes=bAxeman/b", "A=B=C" }, nouns.Select(n => n.Key + "=" + n.Value).ToArray());
            var three = SkillTitles.ParseNouns("Swords=Swordsman,Axes=Axeman,Bows=Archer");
            // Levels follow the nouns' order. Axes and Bows tie at 55, and Axes, listed first,
            // gives the title; Earned lists the highest first.
            Assert.Equal("Apprentice Axeman", SkillTitles.Pick(three, new double[] { 40, 55, 55 }));
            Assert.Equal(new[] { "Axes", "Bows", "Swords" }, SkillTitles.Earned(three, new double[] { 40, 55, 55 }).Select(e => e.Key).ToArray());
            // Below 30 nothing is earned. A chosen skill, matched without case, wins over a higher
            // one, giving Neophyte Swordsman at 30.
            Assert.Null(SkillTitles.Pick(three, new double[] { 29.99, 0, 0 }));
            Assert.Equal("Neophyte Swordsman", SkillTitles.PickChosen(three, new double[] { 30, 55, 0 }, "swords"));
            // Clean cuts a long title to 40 characters.
            Assert.Equal(40, SkillTitles.Clean("Grand Master " + new string('x', 20) + " " + new string('y', 20)).Length - 0);
            // The female form turns the noun's man into woman; a noun without it stays as it is.
            Assert.Equal("Apprentice Swordswoman", ReputationTitles.FemaleSkillTitle("Apprentice Swordsman"));
            Assert.Equal("Crafter", ReputationTitles.FemaleSkillTitle("Crafter"));
        }
    }

    /// <summary>The reputation messages' format, the local settings and the admin's player lookup.</summary>
    public class WireAndCommandTests : HostTest
    {
        [Fact]
        public void Wire_RoundTripsAndRefusesAnotherVersion()
        {
            // The own state and the public entries round-trip through a ZPackage; a package
            // starting with 2 is another version and unpacks to null or to an empty list.
            var me = new ReputationWire.MeState { Fame = 5, Karma = -7, ShortTerm = 1, LongTerm = 2, ShortRemaining = 1.5f, LongRemaining = 2.5f, CriminalRemaining = 3.5f, Notoriety = Notoriety.Grey };
            ReputationWire.MeState back = ReputationWire.UnpackMe(new ZPackage(ReputationWire.Pack(me).GetArray()));
            Assert.Equal((5, -7, 1, 2, 1.5f, 2.5f, 3.5f, Notoriety.Grey),
                (back.Fame, back.Karma, back.ShortTerm, back.LongTerm, back.ShortRemaining, back.LongRemaining, back.CriminalRemaining, back.Notoriety));
            var entries = new List<ReputationWire.PublicEntry> { new ReputationWire.PublicEntry { PlayerId = 9, Fame = 1, Karma = 2, Notoriety = Notoriety.Red, Female = true } };
            ReputationWire.PublicEntry e = ReputationWire.UnpackEntries(new ZPackage(ReputationWire.Pack(entries).GetArray())).Single();
            Assert.Equal((9L, 1, 2, Notoriety.Red, true), (e.PlayerId, e.Fame, e.Karma, e.Notoriety, e.Female));
            var other = new ZPackage();
            other.Write(2);
            Assert.Null(ReputationWire.UnpackMe(new ZPackage(other.GetArray())));
            Assert.Empty(ReputationWire.UnpackEntries(new ZPackage(other.GetArray())));
        }

        [Fact]
        public void LocalSettings_AreTheFourListed()
        {
            // Exactly these four settings stay on each machine; the rest follow the server.
            var local = Plugin.Instance.Config.Keys.Where(LordsSync.IsLocal).Select(d => d.Key).ToArray();
            Assert.Equal(new[] { "Show My Title", "Toggle Title Key", "Cycle Title Key", "Log Events" }.OrderBy(k => k), local.OrderBy(k => k));
        }

        [Fact]
        public void PlayerLookup_MeIdExactPrefixAmbiguousUnknown()
        {
            // Bob and Bobby share a prefix, so exact names can be told apart from prefixes.
            Lines("/join Bob", "/join Bobby", "/join Carla", "/wait 1");
            var said = new List<string>();
            void Run(string line, long requester) => ReputationCommands.Run(line.Split(' '), requester, said.Add);
            // With requester 0, "me" names no player, as the first answer shows.
            Run("status me", 0);
            Run("status #" + IdOf("Carla"), 0);
            Run("status #999", 0);
            // "bob" matches Bob exactly, without case, despite Bobby; "Car" is a unique prefix;
            // "Bo" is ambiguous.
            Run("status bob", 0);
            Run("status Car", 0);
            Run("status Bo", 0);
            Run("status Zed", 0);
            // Missing or unknown arguments give the verb's usage line, and an unknown verb gets
            // the general answer.
            Run("counts Bob 1", 0);
            Run("award gold Bob 5", 0);
            Run("fly", 0);
            Assert.Equal("There is no player behind this command: name one (a name, or #<player id>).", said[0]);
            Assert.StartsWith("Carla (", said[1]);
            Assert.Equal("No character has the id 999.", said[2]);
            Assert.StartsWith("Bob (", said[3]);
            Assert.StartsWith("Carla (", said[4]);
            Assert.Equal("More than one character's name starts with \"Bo\": use more of it, or #<player id>.", said[5]);
            Assert.Equal("No character is called \"Zed\".", said[6]);
            Assert.Equal("llrep counts <player> <short-term> <long-term>", said[7]);
            Assert.Equal("llrep award fame|karma <player> <amount>", said[8]);
            Assert.StartsWith("Unknown subcommand.", said[9]);
        }
    }
}
