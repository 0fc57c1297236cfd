/*
 * Keeps the client's view of reputation. RPC handlers accept only messages from the host and fill
 * four things: a per-player standings table, the local player's own state, and queues of notices
 * and kill-report questions. Tick registers those handlers once per routed-RPC instance and clears
 * everything when the mode or setting turns off. Until the first state message arrives, it also
 * asks the server for state every five seconds; it then drains the queues onto the HUD and the
 * popup stack. Hit and death hooks send evidence to the server, or on the host credit it directly,
 * and the title accessors read the table for prefixes, colours and notoriety words.
 */
using System;
using System.Collections.Generic;
using LordsLadies.Rules;
using UnityEngine;

namespace LordsLadies.Reputation
{
    // What a modded client knows about the world's reputation: a table of standings,
    // its own numbers, and the notices and questions the server sends it.
    internal static class ReputationClient
    {
        /// <summary>
        /// One player's public standing as last sent by the server. Prefix and Colour are worked
        /// out when the entry is stored. The three Composed fields are a cache that the name-plate
        /// hook fills and compares against; a fresh Standing starts with them empty, so the plate
        /// is rebuilt.
        /// </summary>
        internal sealed class Standing
        {
            public int Fame;
            public int Karma;
            public Notoriety Notoriety;
            public bool Female;
            public string Prefix = "";
            public string Colour = "";
            internal string ComposedFor;   // the name line Composed was built from
            internal RepStyle ComposedStyle; // the style Composed was built with
            internal string Composed;
        }

        private struct Pending
        {
            public long KillerId;
            public string Name;
        }

        /// <summary>
        /// Keyed by player id. RPC_Pub adds or replaces entries and only Forget empties the table,
        /// so a player missing from a later table message keeps the old entry.
        /// </summary>
        private static readonly Dictionary<long, Standing> Table = new Dictionary<long, Standing>();
        private static readonly Queue<string> Notices = new Queue<string>();
        private static readonly Queue<Pending> Prompts = new Queue<Pending>();
        /// <summary>
        /// Time of the last hit report per attacker id, used to send at most one report a second
        /// for each attacker.
        /// </summary>
        private static readonly Dictionary<long, float> LastHit = new Dictionary<long, float>();

        /// <summary>
        /// Starts above the five-second threshold so the first active tick asks for state at once;
        /// Forget puts it back to the same value.
        /// </summary>
        private static float _sinceSync = 99f;

        internal static ReputationWire.MeState Mine { get; private set; }

        internal static bool TryGet(long playerId, out Standing standing)
        {
            return Table.TryGetValue(playerId, out standing);
        }

        // Drives the client side of reputation off a client tick.
        internal static void Tick(float dt)
        {
            EnsureRegistered();

            bool active = LordsMode.Active && LordsConfig.RepEnabled.Value;
            // Acts only when the on/off state changes, so the tables are cleared once when the
            // mode or setting turns off rather than on every tick.
            if (active != _active)
            {
                _active = active;
                if (!active) Forget();
            }
            if (!active) return;

            // Until a state message arrives, asks again every five seconds, and only while there
            // is a routed-RPC instance and a local player; once _gotMe is set, no more requests
            // are sent.
            if (!_gotMe)
            {
                _sinceSync += dt;
                if (_sinceSync >= 5f && ZRoutedRpc.instance != null && Player.m_localPlayer != null)
                {
                    _sinceSync = 0f;
                    ZRoutedRpc.instance.InvokeRoutedRPC("weldevex.lordsladies.rep.sync");
                }
            }

            ShowNotices();
            ShowPrompt();
        }

        private static bool _active;
        private static bool _gotMe;

        private static void Forget()
        {
            // Records whether there was anything to clear, so listeners are told only when titles
            // really lose data.
            bool had = Table.Count > 0 || Mine != null;
            Table.Clear();
            Notices.Clear();
            Prompts.Clear();
            LastHit.Clear();
            Mine = null;
            _gotMe = false;
            _popupOpen = false;
            _sinceSync = 99f;
            if (had) LordsTitles.RaiseChanged();
        }

        // Registers once per routed-RPC instance: a new session starts from a clean slate,
        // and a failed registration must not leave it deaf to the next one.
        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Comparing by reference lets Tick call this every time at little cost; only a
            // different instance gets past here.
            if (rpc == null || rpc == _registeredOn) return;
            Forget();
            try
            {
                rpc.Register<ZPackage>("weldevex.lordsladies.rep.me", RPC_Me);
                rpc.Register<ZPackage>("weldevex.lordsladies.rep.pub", RPC_Pub);
                rpc.Register<string>("weldevex.lordsladies.rep.notice", RPC_Notice);
                rpc.Register<ZPackage>("weldevex.lordsladies.rep.prompt", RPC_Prompt);
                rpc.Register<string>("weldevex.lordsladies.rep.print", RPC_Print);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[reputation] register failed: " + e.Message);
            }
            // Set even after a failure, so the same instance is not retried every tick.
            _registeredOn = rpc;
        }

        private static ZRoutedRpc _registeredOn;

        // Only the host's own messages are believed: everything we do with a result is
        // our own action, but the question prompt and the standings could otherwise be
        // aimed at us by anyone who can send an RPC.
        private static bool FromServer(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // On the host the only accepted sender is the host's own uid; on a client it is the
            // uid of the first entry in the peer list.
            if (net.IsServer()) return sender == ZNet.GetUID();
            var peers = net.GetPeers();
            return peers.Count > 0 && sender == peers[0].m_uid;
        }

        private static void RPC_Me(long sender, ZPackage pkg)
        {
            try
            {
                // A dedicated server has no local player to show state for, so it ignores the
                // message.
                if (!FromServer(sender) || ZNet.instance.IsDedicated()) return;
                ReputationWire.MeState me = ReputationWire.UnpackMe(pkg);
                if (me == null) return;
                // Only the counted fields are compared, so a message that differs only in the
                // remaining-time values is stored without raising the change event.
                bool changed = Mine == null || Mine.Fame != me.Fame || Mine.Karma != me.Karma
                             || Mine.Notoriety != me.Notoriety || Mine.ShortTerm != me.ShortTerm
                             || Mine.LongTerm != me.LongTerm;
                Mine = me;
                _gotMe = true;
                if (changed) LordsTitles.RaiseChanged();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[reputation] a state message was not read: " + e.Message);
            }
        }

        private static void RPC_Pub(long sender, ZPackage pkg)
        {
            try
            {
                if (!FromServer(sender) || ZNet.instance.IsDedicated()) return;
                bool changed = false;
                foreach (ReputationWire.PublicEntry e in ReputationWire.UnpackEntries(pkg))
                {
                    // Id zero is the value used here for no player, so it is skipped.
                    if (e.PlayerId == 0L) continue;
                    Standing s;
                    // The entry is rebuilt only when it is new or one of its four values differs,
                    // so an unchanged player keeps its cached plate text and raises no event.
                    if (!Table.TryGetValue(e.PlayerId, out s)
                        || s.Fame != e.Fame || s.Karma != e.Karma || s.Notoriety != e.Notoriety || s.Female != e.Female)
                    {
                        Table[e.PlayerId] = new Standing
                        {
                            Fame = e.Fame,
                            Karma = e.Karma,
                            Notoriety = e.Notoriety,
                            Female = e.Female,
                            Prefix = ReputationTitles.Prefix(e.Fame, e.Karma, e.Female),
                            Colour = ReputationTitles.Colour(e.Notoriety),
                        };
                        changed = true;
                    }
                }
                if (changed) LordsTitles.RaiseChanged();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[reputation] a table message was not read: " + e.Message);
            }
        }

        private static void RPC_Notice(long sender, string text)
        {
            // Count > 8 lets the queue hold up to nine notices; any more are dropped until
            // ShowNotices drains it.
            if (!FromServer(sender) || string.IsNullOrEmpty(text) || Notices.Count > 8) return;
            Notices.Enqueue(ReputationText.Clean(text));
        }

        private static void RPC_Prompt(long sender, ZPackage pkg)
        {
            try
            {
                // Reads the killer id and then the name, the order the sender must write them in;
                // the same nine-entry cap as for notices applies.
                if (!FromServer(sender) || !ReputationWire.Accept(pkg) || Prompts.Count > 8) return;
                long killer = pkg.ReadLong();
                string name = pkg.ReadString();
                Prompts.Enqueue(new Pending { KillerId = killer, Name = name });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[reputation] a question was not read: " + e.Message);
            }
        }

        private static void RPC_Print(long sender, string text)
        {
            if (!FromServer(sender)) return;
            Console.instance?.Print(text);
        }

        private static void ShowNotices()
        {
            Player lp = Player.m_localPlayer;
            if (lp == null) return;
            while (Notices.Count > 0)
            {
                // Drains the whole queue in one tick; notices wait while there is no local player.
                string text = Notices.Dequeue();
                lp.Message(MessageHud.MessageType.TopLeft, text);
                if (LordsConfig.RepLog.Value) Plugin.Log.LogInfo("[reputation] notice: " + text);
            }
        }

        // The question rides on the shared popup stack with its own yes and no buttons.
        private static bool _popupOpen;
        private static float _popupSince;

        private static void ShowPrompt()
        {
            // After 600 seconds the open flag is cleared even without an answer, so a popup closed
            // some other way cannot block later questions. A flag set at 100 seconds clears at any
            // tick after 700.
            if (_popupOpen && Time.unscaledTime - _popupSince > 600f) _popupOpen = false;
            if (_popupOpen || Prompts.Count == 0 || Player.m_localPlayer == null) return;
            // Waits while any other popup is showing, so the question is never stacked on top of
            // one, and only one question is shown at a time.
            if (!UnifiedPopup.IsAvailable() || UnifiedPopup.IsVisible()) return;

            Pending p = Prompts.Dequeue();
            _popupOpen = true;
            _popupSince = Time.unscaledTime;
            // Each button pops the popup, clears the flag and sends the answer for the killer id
            // captured from p.
            UnifiedPopup.Push(new YesNoPopup(
                ReputationText.ReportQuestionHeader,
                ReputationText.ReportQuestion(p.Name),
                delegate { UnifiedPopup.Pop(); _popupOpen = false; Answer(p.KillerId, true); },
                delegate { UnifiedPopup.Pop(); _popupOpen = false; Answer(p.KillerId, false); }));
        }

        private static void Answer(long killerId, bool accept)
        {
            // Writes the killer id and then the yes or no, and routes the package to the report
            // RPC.
            ZPackage pkg = ReputationWire.Begin();
            pkg.Write(killerId);
            pkg.Write(accept);
            ZRoutedRpc.instance?.InvokeRoutedRPC("weldevex.lordsladies.rep.report", pkg);
        }

        // --- senders: the server's own players, credited at once; everyone else asks.

        internal static void OnLocalPlayerHit(Player victim, HitData hit)
        {
            if (!LordsMode.Active || ZRoutedRpc.instance == null || !LordsConfig.RepEnabled.Value) return;
            // Ignores hits from non-player attackers, hits a player deals to themselves, and hits
            // that ignore PvP.
            if (hit.GetAttacker() is not Player attacker || attacker == victim || hit.m_ignorePVP) return;
            // Both players must have PvP on and the victim must still be alive for the hit to
            // count.
            if (!victim.IsPVPEnabled() || !attacker.IsPVPEnabled() || victim.IsDead() || victim.GetHealth() <= 0f) return;
            long attackerId = attacker.GetPlayerID();
            if (attackerId == 0L) return;
            float now = Time.unscaledTime;
            // Sends at most one report per attacker per second: hits at 10.0, 10.4 and 11.2
            // seconds send reports at 10.0 and 11.2 only.
            if (LastHit.TryGetValue(attackerId, out float prev) && now - prev < 1f) return;
            LastHit[attackerId] = now;

            ZPackage pkg = ReputationWire.Begin();
            pkg.Write(attacker.GetZDOID());
            ZRoutedRpc.instance.InvokeRoutedRPC("weldevex.lordsladies.rep.hit", pkg);
        }

        internal static void OnCreatureDied(Character c)
        {
            ZNet net = ZNet.instance;
            if (net == null || !LordsConfig.RepEnabled.Value) return;
            bool server = net.IsServer();
            // The host goes on regardless of LordsMode.Active; a client reports only while the
            // mode is active.
            if (!server && !LordsMode.Active) return;

            if (c == null || c.IsPlayer() || c.IsTamed() || ReputationCreatures.NoAwards(c)) return;
            ZNetView nv = c.m_nview;
            // Only the owner of the creature's network object goes on, so one machine reports a
            // given death.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            // The players who attacked it share the credit.
            ZDO zdo = nv.GetZDO();
            List<ZDOID> beneficiaries = null;
            foreach (ZNet.PlayerInfo p in net.GetPlayerList())
            {
                ZDOID pid = p.m_characterID;
                if (pid.IsNone() || string.IsNullOrEmpty(p.m_name)) continue;
                // A player counts when the creature's object holds a true attacker flag under
                // s_attackers plus that player's name; the list is created only when the first
                // such player is found.
                if (zdo.GetBool(ZDOVars.s_attackers + p.m_name)) (beneficiaries ?? (beneficiaries = new List<ZDOID>())).Add(pid);
            }
            // A creature that no listed player attacked earns nothing and sends nothing.
            if (beneficiaries == null) return;

            string prefab = Utils.GetPrefabName(c.gameObject);
            Vector3 pos = c.transform.position;
            bool hostile = ReputationCreatures.IsHostile(c);

            if (server)
            {
                ReputationServer.CreditLocalKill(prefab, c.GetLevel(), pos, c.m_health, hostile, beneficiaries);
                return;
            }

            // Field order is prefab, level, position, health, hostile flag, beneficiary count,
            // then each id; the server's reader has to match it.
            ZPackage pkg = ReputationWire.Begin();
            pkg.Write(prefab);
            pkg.Write(c.GetLevel());
            pkg.Write(pos);
            pkg.Write(c.m_health);
            pkg.Write(hostile);
            pkg.Write(beneficiaries.Count);
            foreach (ZDOID b in beneficiaries) pkg.Write(b);
            ZRoutedRpc.instance?.InvokeRoutedRPC("weldevex.lordsladies.rep.kill", pkg);
        }

        // --- the shared title lines ---------------------------------------------------

        private static Standing Local()
        {
            Player p = Player.m_localPlayer;
            long id = p != null ? p.GetPlayerID() : 0L;
            return id != 0L && Table.TryGetValue(id, out Standing s) ? s : null;
        }

        /// <summary>
        /// Unlike LocalColour and LocalNotoriety, this goes through PrefixFor, so it uses the style
        /// lookup rather than the prefix stored in Standing.
        /// </summary>
        internal static string LocalPrefix { get { Player p = Player.m_localPlayer; return p != null ? PrefixFor(p.GetPlayerID()) : null; } }

        // The prefix follows the style that player's titles use.
        internal static string PrefixFor(long playerId)
        {
            // Recomputes the prefix on each call with the player's current title style, whereas
            // the Prefix stored in the Standing is built without a style.
            return Table.TryGetValue(playerId, out Standing s)
                ? ReputationTitles.Prefix(s.Fame, s.Karma, s.Female, Titles.TitleSync.StyleFor(playerId)) : null;
        }
        internal static string LocalColour => Local()?.Colour;
        internal static string ColourFor(long playerId)
        {
            return Table.TryGetValue(playerId, out Standing s) ? s.Colour : null;
        }
        internal static string LocalNotoriety { get { Standing s = Local(); return s == null ? null : Word(s.Notoriety); } }
        internal static string NotorietyNameFor(long playerId)
        {
            return Table.TryGetValue(playerId, out Standing s) ? Word(s.Notoriety) : null;
        }

        private static string Word(Notoriety n)
        {
            // Red and grey map to their own words; any other value reads as blue.
            switch (n)
            {
                case Notoriety.Red: return "red";
                case Notoriety.Grey: return "grey";
                default: return "blue";
            }
        }

        // --- the player's own command -------------------------------------------------

        internal static void PrintSins()
        {
            Console c = Console.instance;
            if (c == null) return;
            ReputationWire.MeState s = Mine;
            if (s == null)
            {
                c.Print("No reputation yet: this world's server does not run Lords & Ladies, or has not answered.");
                return;
            }
            c.Print(ReputationText.Sins(s.ShortTerm, s.LongTerm, LordsConfig.RepRedAtCounts.Value));
            // The female flag comes from the public table and falls back to false when the local
            // player has no entry.
            string prefix = ReputationTitles.Prefix(s.Fame, s.Karma, Local()?.Female ?? false);
            c.Print(string.Format("Fame {0}, karma {1}{2}; your name is {3}.",
                s.Fame, s.Karma, prefix.Length > 0 ? " (" + prefix + ")" : "", ReputationTitles.Describe(s.Notoriety)));
            // Remaining times arrive in seconds and are shown in hours, so 5400 prints as 1.5.
            if (s.ShortTerm > 0) c.Print(string.Format("Your next short-term count falls after {0:0.0} more hours of play.", s.ShortRemaining / 3600f));
            if (s.LongTerm > 0) c.Print(string.Format("Your next long-term count falls after {0:0.0} more hours of play.", s.LongRemaining / 3600f));
            // The grey line appears only with more than one second left, so a timer about to run
            // out is not printed.
            if (s.CriminalRemaining > 1f) c.Print(string.Format("You are grey for {0:0} more seconds.", s.CriminalRemaining));
        }
    }
}
