/*
 * Drives the plugin end to end through the HostTest harness: most tests feed chat commands and
 * slash lines to Lines, then assert on the collected output in Text, on config values, and on
 * LordsReputation and LordsTitles queries. Players are looked up by name with IdOf and PeerOf; the
 * local player is Ann, and /join adds remote players such as Bob. Tests that hook static events or
 * swap private state undo it in a finally block, so later tests start clean.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using LordsLadies.Reputation;
using LordsLadies.Rules;
using LordsLadies.Titles;
using UnityEngine;
using Xunit;

namespace LordsLadies.Tests
{
    /// <summary>One short test a job, driven as the example drives the game.</summary>
    public class JobTests : HostTest
    {
        /// <summary>
        /// Only reads what loading already produced: the 12 synced and 4 local settings in LoadLog
        /// match the four keys LocalSettings_AreTheFourListed checks, and the cfg on disk must
        /// carry both section headers.
        /// </summary>
        [Fact]
        public void Load_BindsSettingsPatchesAndWritesTheCfg()
        {
            Assert.Contains("[sync] 12 settings are the server's (locked: admins only), 4 stay on this machine", LoadLog);
            Assert.Contains("fame, karma and notoriety on", LoadLog);
            Assert.Contains("Lords & Ladies 0.2.0 loaded.", LoadLog);
            string cfg = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
            Assert.Contains("[01 Titles]", cfg);
            Assert.Contains("[02 Reputation]", cfg);
        }

        [Fact]
        public void SettingsOnDisk_AnEditIsReadAgainAndUsed()
        {
            string path = Plugin.Instance.Config.ConfigFilePath;
            // The Replace needs the cfg to hold exactly "Title Heartbeat Seconds = 60"; if the
            // default or the spacing differs, the file is written back unchanged and the loop
            // below runs out.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Title Heartbeat Seconds = 60", "Title Heartbeat Seconds = 5"));
            // Polls up to 50 times, sleeping 100 ms and letting the game run 0.1 s each round, so
            // the reload has about five seconds to happen before the assert fails.
            for (int i = 0; i < 50 && LordsConfig.TitleHeartbeatSeconds.Value != 5f; i++)
            {
                Thread.Sleep(100);
                Lines("/wait 0.1");
            }
            Assert.Equal(5f, LordsConfig.TitleHeartbeatSeconds.Value);
            Assert.Contains("the cfg changed on disk and was read again", Text);
        }

        [Fact]
        public void Handshake_SpawnIsWelcomedAndQuitLeaves()
        {
            // Spawning starts the handshake and the server's welcome turns Lords mode on; quitting
            // the world turns it off again.
            Lines("/spawn");
            Assert.Contains("[handshake] welcomed by a server on Lords & Ladies 0.2.0", Text);
            Assert.True(LordsMode.Active);
            Lines("/quit");
            Assert.False(LordsMode.Active);
        }

        [Fact]
        public void SkillTitle_IsSentToEverybodyAndShownOnThePlate()
        {
            // StartWorld(true) gives a world in which the same Swords 55 shows as Apprentice
            // Swordswoman, where tests without it see Apprentice Swordsman.
            StartWorld(true);
            Lines("/join Bob", "/skill Swords 55", "/wait 3", "/plates");
            long ann = IdOf("Ann");
            Assert.Contains("[to Bob] weldevex.lordsladies.title_set " + ann + " Apprentice Swordswoman", Text);
            // The plate puts the title on a second, smaller gold line under Ann's name; stripping
            // carriage returns keeps the match the same whatever line endings the output uses.
            Assert.Contains("Ann</color>\n        <size=70%><color=#c9b458>Apprentice Swordswoman</color></size>", Text.Replace("\r", ""));
            // Counts the title_set messages so far, then runs past the 60 s heartbeat: more must
            // follow although Ann's skill has not changed.
            int sent = Count(Text, "title_set " + ann);
            Lines("/wait 61");
            Assert.True(Count(Text, "title_set " + ann) > sent, "the heartbeat sends the title again");
        }

        [Fact]
        public void TitleKeys_HideAndCycle()
        {
            Lines("/skill Swords 55", "/key F8");
            // F8 hides the player's own title by turning ShowMyTitle off.
            Assert.False(LordsConfig.ShowMyTitle.Value);
            // Shift+F8 moves to the next title but leaves it hidden: cycling does not turn
            // ShowMyTitle back on.
            Lines("/key LeftShift+F8");
            Assert.Contains("[hud] Title: Apprentice Swordsman (hidden: F8 shows it)", Text);
            Assert.False(LordsConfig.ShowMyTitle.Value);
        }

        [Fact]
        public void TitleCommand_ListsChoosesAndRefuses()
        {
            // With only Swords at 55 the list holds one title, worn automatically.
            Lines("/skill Swords 55", "title");
            Assert.Contains("1. Apprentice Swordsman (Swords)   <- worn (automatic)", Text);
            Assert.Contains("Others see:", Text);
            // The lines run in turn and each assert below matches one answer. Title 2 and title 9
            // are out of range. Axe is refused because Axes is at 0, under its threshold of 30.
            // The unknown style x leaves the word style chosen just before it in place.
            Lines("title sword", "title 2", "title axe", "title auto", "title hide", "title show", "title style word", "title style x", "title 9");
            Assert.Contains("You wear Apprentice Swordsman.", Text);
            Assert.Contains("There is no title 2: you have 1", Text);
            Assert.Contains("Axes gives a title (Axeman) at 30; yours is 0.", Text);
            Assert.Contains("You wear your highest title: automatic (Apprentice Swordsman).", Text);
            Assert.Contains("Your skill title is hidden.", Text);
            Assert.Contains("Your skill title shows: automatic (Apprentice Swordsman).", Text);
            Assert.Contains("Fame and karma title: word only.", Text);
            Assert.Contains("Unknown style \"x\": full, word, rank or hidden.", Text);
            Assert.Contains("There is no title 9", Text);
            Assert.Equal(RepStyle.WordOnly, TitleChoice.Style);
        }

        [Fact]
        public void SkillsPanel_MarksTheWornRowAndAClickWearsOne()
        {
            // Swords 55 and Axes 40 list Swords first, starred as the worn row, and Axes second,
            // so click 2 wears Novice Axeman and sets the chosen skill to Axes.
            Lines("/skill Swords 55", "/skill Axes 40", "/skills");
            Assert.Contains("1. <color=#c9b458>*</color> Swords | Level 55", Text);
            Assert.Contains("Click to wear: Novice Axeman", Text);
            Lines("/click 2");
            Assert.Contains("[hud] Title: Novice Axeman", Text);
            Assert.Equal("Axes", TitleChoice.ChosenSkill);
        }

        [Fact]
        public void Compendium_ShowsThePageAndStoresPicks()
        {
            Lines("/skill Swords 55", "/skill Axes 40", "/spawn", "/wait 2", "/compendium");
            Assert.Contains("Topics: " + CompendiumPage.Topic + " | Odin's ravens", Text);
            Assert.Contains("How others see you", Text);
            // Skill choices are numbered 0 for Automatic, then each earned title, then Hidden; the
            // star marks the current pick.
            Assert.Contains("[Skill title] *0 Automatic — Apprentice Swordsman | 1 Apprentice Swordsman | 2 Novice Axeman | 3 Hidden", Text);
            Assert.Contains("[Fame and karma title] *0 Full", Text);
            Assert.Contains("Fame <b>0</b>", Text);
            // Skill 2 is Novice Axeman, and style 1, the one after Full, is word only, as the
            // asserts below confirm.
            Lines("/pick skill 2", "/pick style 1");
            Assert.Equal("Axes", TitleChoice.ChosenSkill);
            Assert.Equal(RepStyle.WordOnly, TitleChoice.Style);
        }

        [Fact]
        public void ReputationSession_WritesTheStoreWithABackup()
        {
            // The store is named after the world and sits in the worlds folder; after the save and
            // the quit, both it and its .bak copy must exist, and it must hold Ann's record.
            Lines("/spawn", "/wait 2", "/save", "/quit");
            string store = WorldsPath(WorldName + ".lordsladies-reputation.json");
            Assert.True(File.Exists(store));
            Assert.True(File.Exists(store + ".bak"));
            Assert.Contains("\"name\": \"Ann\"", File.ReadAllText(store));
            Assert.Contains("self-check: the store's writer, reader and safe swap round-trip", Text);
            // With no territory file, the default creature table loads 7 creatures and no safe
            // havens.
            Assert.Contains("creature table 7 creature(s); 0 safe haven(s)", Text);
            Assert.Contains("[reputation] Ann is here", Text);
        }

        [Fact]
        public void CreatureKill_SharesFameAndKarmaAmongTheStrikers()
        {
            Lines("/spawn", "/join Bob", "/wait 1", "/kill Troll 2 me Bob", "/wait 1");
            // 2500 fame at level 2 (x1.5) is worth 37, and each striker's party shares its own 37.
            Assert.Equal(37, LordsReputation.FameOf(IdOf("Ann")));
            // Checking Ann's fame and Bob's karma covers both strikers and both values; the same
            // notice reaches Ann on the HUD and Bob as a message.
            Assert.Equal(37, LordsReputation.KarmaOf(IdOf("Bob")));
            Assert.Contains("[hud] Your fame grows a good deal. Your karma rises a good deal.", Text);
            Assert.Contains("[to Bob] weldevex.lordsladies.rep.notice Your fame grows a good deal. Your karma rises a good deal.", Text);
        }

        [Fact]
        public void PvpCrime_StrikingAnInnocentMakesTheAttackerGrey()
        {
            // The handler comes off in finally, so a failing command cannot leave it on the static
            // event for later tests.
            CrimeEvent crime = null;
            Action<CrimeEvent> seen = c => crime = c;
            LordsReputation.Crime += seen;
            // Both players turn PvP on, then /hit Bob has Bob strike Ann, an innocent. Bob turns
            // Grey, and the crime names him as the criminal and Ann as the victim.
            try { Lines("/spawn", "/pvp me on", "/join Bob", "/pvp Bob on", "/wait 1", "/hit Bob"); }
            finally { LordsReputation.Crime -= seen; }
            Assert.True(LordsReputation.IsCriminal(IdOf("Bob")));
            Assert.Equal(Notoriety.Grey, LordsReputation.NotorietyOf(IdOf("Bob")));
            Assert.Contains("[to Bob] weldevex.lordsladies.rep.notice You struck an innocent.", Text);
            Assert.Equal(CrimeKind.Assault, crime.Kind);
            Assert.Equal("Bob", crime.CriminalName);
            Assert.Equal("Ann", crime.VictimName);
        }

        [Fact]
        public void PvpCrime_NoneInsideASafeHaven()
        {
            // One rectangle, 100 by 100 around the origin, with PvP forced off; the spawn point
            // lies inside it, so the same hit as in the test above makes no crime.
            StartWorld(false, "{\"territories\":[{\"name\":\"Town\",\"shape\":\"Rectangle\",\"pvp\":\"ForcedOff\",\"x\":0,\"z\":0,\"halfX\":50,\"halfZ\":50}]}");
            Lines("/spawn", "/pvp me on", "/join Bob", "/pvp Bob on", "/wait 1", "/hit Bob");
            Assert.Contains("1 safe haven(s)", Text);
            Assert.False(LordsReputation.IsCriminal(IdOf("Bob")));
        }

        [Fact]
        public void Death_CostsFameAndAReportNamesTheMurderer()
        {
            // Fame set to 5000 loses 550 on death, the figure ReputationRules.DeathFameLoss gives
            // for 5000; Bob's hit just before makes the death a murder Ann can report.
            Lines("/spawn", "/pvp me on", "/join Bob", "/pvp Bob on", "/wait 1", "llrep fame me 5000", "/hit Bob", "/die", "/wait 5");
            Assert.Contains("Ann died at 0 0: fame lost 550", Text);
            Assert.Contains("[popup] Murder: Bob struck you down without cause. Do you name them a murderer?", Text);
            // Answering yes records the report, which puts Bob at 1 short-term and 1 long-term
            // murder and takes his karma to -1000.
            Lines("/popup yes");
            Assert.Contains("[reputation] Ann reported Bob: Recorded (now 1 short-term, 1 long-term, karma -1000)", Text);
            Assert.Equal(-1000, LordsReputation.KarmaOf(IdOf("Bob")));
        }

        [Fact]
        public void ReputationPlates_ShowTheTitleInTheColourAndStyle()
        {
            // Fame 12000 and karma 3000 give the full prefix The Noble Lord, drawn in the blue
            // that ReputationTitles.Colour gives Notoriety.Clear.
            Lines("/spawn", "/join Bob", "/wait 1", "llrep fame me 12000", "llrep karma me 3000", "/wait 1", "/plates");
            Assert.Contains("[plate] <color=#6aa0ff>The Noble Lord Ann</color>", Text);
            // Rank style keeps only Lord; the wait lets the plates pick up the new style.
            Lines("title style rank", "/wait 3", "/plates");
            Assert.Contains("[plate] <color=#6aa0ff>Lord Ann</color>", Text);
        }

        [Fact]
        public void Sins_AnswersBeforeAndDuringASession()
        {
            // Before spawning nothing has come from a server, so sins gives the no-reputation
            // answer.
            Lines("sins");
            Assert.Contains("No reputation yet: this world's server does not run Lords & Ladies, or has not answered.", Text);
            // Five long-term murders make Ann a murderer, red, while her fame and karma stay 0.
            Lines("/spawn", "/wait 1", "llrep counts me 1 5", "/wait 1", "sins");
            Assert.Contains("You are known throughout the land as a murderer. Short-term murders: 1, long-term murders: 5.", Text);
            Assert.Contains("Fame 0, karma 0; your name is red (murderer).", Text);
            Assert.Contains("Your next long-term count falls after 40.0 more hours of play.", Text);
        }

        [Fact]
        public void Llrep_AnswersEachVerb()
        {
            // Runs every verb once. Status Nobody names a character that does not exist, and the
            // last line gives fame without a number to draw the usage line.
            Lines("/spawn", "/join Bob", "/wait 1", "llrep help", "llrep list", "llrep status Bob", "llrep fame Bob 12000",
                "llrep counts Bob 1 5", "llrep award karma me 100", "llrep criminal Bob 30", "llrep pardon Bob", "llrep save",
                "llrep unlock", "llrep status Nobody", "llrep fame Bob");
            Assert.Contains("llrep help | list | status [player]", Text);
            Assert.Contains("Bob (Steam_", Text);
            Assert.Contains("fame 12000, karma 0, blue (innocent)", Text);
            Assert.Contains("red (murderer); murders short 1", Text);
            Assert.Contains("karma changed by 100. Ann", Text);
            Assert.Contains("criminal for 30 s", Text);
            Assert.Contains("Pardoned. Bob", Text);
            Assert.Contains("Saved.", Text);
            Assert.Contains("The store is not read-only.", Text);
            Assert.Contains("No character is called \"Nobody\".", Text);
            Assert.Contains("llrep fame <player> <number>", Text);
        }

        [Fact]
        public void Llrep_FromAClient_AdminsOnlyWithTheReplyBack()
        {
            Lines("/spawn", "/join Bob", "/wait 1");
            ZNetPeer bob = PeerOf("Bob");
            // The admin line comes from Bob's peer under Bob's own id; without admin rights, the
            // refusal goes back to Bob over rep.print.
            FromPeer(bob, bob.m_uid, "weldevex.lordsladies.rep.admin", "status");
            Assert.Contains("[to Bob] weldevex.lordsladies.rep.print You are not an admin of this server.", Text);
            // Adding Bob's host name to the admin list grants the rights; then "me" in the command
            // means Bob, the sender, so the 700 fame lands on him.
            ZNet.instance.m_adminList.Add(bob.m_socket.GetHostName());
            FromPeer(bob, bob.m_uid, "weldevex.lordsladies.rep.admin", "fame me 700");
            Assert.Equal(700, LordsReputation.FameOf(IdOf("Bob")));
            Assert.Contains("[to Bob] weldevex.lordsladies.rep.print Bob (Steam_", Text);
        }

        [Fact]
        public void RpcGuard_AForgedSenderIsNobody()
        {
            Lines("/spawn", "/pvp me on", "/join Bob", "/pvp Bob on", "/wait 1");
            ZNetPeer bob = PeerOf("Bob");
            ZNet.instance.m_adminList.Add(bob.m_socket.GetHostName());
            // Bob's connection, the host's id: neither the admin line nor a hit report is heard.
            FromPeer(bob, ZNet.GetUID(), "weldevex.lordsladies.rep.admin", "fame Bob 900");
            ZPackage hit = ReputationWire.Begin();
            // The hit package names Ann's ZDOID as the striker.
            hit.Write(Player.m_localPlayer.GetZDOID());
            FromPeer(bob, ZNet.GetUID(), "weldevex.lordsladies.rep.hit", hit);
            Assert.Equal(0, LordsReputation.FameOf(IdOf("Bob")));
            Assert.False(LordsReputation.IsCriminal(IdOf("Ann")));
            // Its own id: Bob's report of being struck by Ann is judged.
            hit = ReputationWire.Begin();
            hit.Write(Player.m_localPlayer.GetZDOID());
            FromPeer(bob, bob.m_uid, "weldevex.lordsladies.rep.hit", hit);
            Assert.True(LordsReputation.IsCriminal(IdOf("Ann")));
        }

        [Fact]
        public void KillReportFromAClient_CreditsItsStrikers()
        {
            Lines("/spawn", "/join Bob", "/wait 1");
            ZNetPeer bob = PeerOf("Bob");
            // The fields are written in the order the server reads them: prefab name, level,
            // position, a float and a bool, then a count of 1 followed by Bob's character id as
            // the one striker.
            ZPackage kill = ReputationWire.Begin();
            kill.Write("Greydwarf");
            kill.Write(1);
            kill.Write(Vector3.zero);
            kill.Write(1f);
            kill.Write(false);
            kill.Write(1);
            kill.Write(bob.m_characterID);
            FromPeer(bob, bob.m_uid, "weldevex.lordsladies.rep.kill", kill);
            // The server's own prefab decides: 600 fame is 6, hostile, so karma rises.
            Assert.Equal(6, LordsReputation.FameOf(IdOf("Bob")));
            Assert.Equal(6, LordsReputation.KarmaOf(IdOf("Bob")));
        }

        [Fact]
        public void Api_EventsAndQueriesForOtherMods()
        {
            // One counter for each public event; the handlers come off in finally, so the static
            // events carry nothing into later tests.
            int modes = 0, died = 0, changed = 0;
            Action<bool> onMode = on => modes++;
            Action<long, Vector3> onDied = (id, at) => died++;
            Action onChanged = () => changed++;
            LordsMode.Changed += onMode;
            LordsReputation.Died += onDied;
            LordsTitles.Changed += onChanged;
            try { Lines("/skill Swords 55", "/spawn", "/join Bob", "/wait 3", "llrep karma Bob -700", "/wait 1", "/die", "/wait 1"); }
            finally
            {
                LordsMode.Changed -= onMode;
                LordsReputation.Died -= onDied;
                LordsTitles.Changed -= onChanged;
            }
            // The mode changed once, when the spawn turned it on; the one death fired Died once.
            Assert.Equal(1, modes);
            Assert.Equal(1, died);
            Assert.True(changed > 0);
            Assert.Equal("Apprentice Swordsman", LordsTitles.LocalTitle);
            Assert.Equal("Apprentice Swordsman", LordsTitles.TitleFor(IdOf("Ann")));
            // Karma -700 reads as The Rude for Bob, while Ann's notoriety stays blue.
            Assert.Equal("The Rude", LordsTitles.ReputationTitleFor(IdOf("Bob")));
            Assert.Equal(-700, LordsReputation.KarmaOf(IdOf("Bob")));
            Assert.Equal("blue", LordsTitles.LocalNotoriety);
            // AwardFame returns the amount actually given, which must be above 0 for 50 fame.
            Assert.True(LordsReputation.AwardFame(IdOf("Bob"), 50) > 0);

            // A murderer is a criminal, from the server's engine and, as on a client, from the synced table.
            Lines("llrep counts Bob 1 5", "/wait 1");
            Assert.True(LordsReputation.IsCriminal(IdOf("Bob")));
            // Clearing the private static engine makes the lookup fall back to the synced table;
            // the held engine is put back in finally, so later tests still have a server.
            FieldInfo engine = typeof(ReputationServer).GetField("_engine", BindingFlags.NonPublic | BindingFlags.Static);
            object held = engine.GetValue(null);
            engine.SetValue(null, null);
            try { Assert.True(LordsReputation.IsCriminal(IdOf("Bob"))); }
            finally { engine.SetValue(null, held); }
        }

        /// <summary>
        /// Counts non-overlapping occurrences by how much the text shrinks when they are removed:
        /// "abab" with "ab" gives (4 - 0) / 2 = 2. An empty part would divide by zero.
        /// </summary>
        private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;
    }
}
