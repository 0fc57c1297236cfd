/*
 * Runs the reputation session on the hosting server and connects the engine to live characters and
 * client RPCs. Tick checks each frame that a server world is running with the feature on, starts
 * or tears down a session when the world or router changes, and runs Step about every half second.
 * Step syncs the on-line table with peers' character ZDOs and the host's own player, advances the
 * engine, and watches each character's death and health. It also delivers queued report prompts,
 * broadcasts changed public entries and saves on a throttle. Client kill reports, struck hits and
 * prompt answers arrive through registered RPCs, are matched to an on-line entry, rate-limited and
 * checked against server-side positions, then handed to the engine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using LordsLadies.Rules;

namespace LordsLadies.Reputation
{
    // The bookkeeping belongs to the server, and the kill credit to the one client
    // that can see the body.
    //
    // This class owns the session: the engine, the on-line table, the store, the
    // per-player prompts and the registered RPCs.
    internal static class ReputationServer
    {
        /// <summary>
        /// Tick runs Step once at least this much frame time has built up, and passes the real
        /// accumulated sum rather than this constant, so a single 0.7 s frame hands Step 0.7.
        /// </summary>
        private const double StepSeconds = 0.5;
        /// <summary>
        /// Minimum gap between unforced saves: Save(false) from Step returns early until this many
        /// seconds have passed since the last attempt, whether that attempt succeeded or not.
        /// </summary>
        private const double SaveEverySeconds = 60;

        /// <summary>
        /// Counted in Step's elapsed time; once reached, every on-line id is marked dirty so the
        /// whole table goes out again even if nothing changed.
        /// </summary>
        private const double HeartbeatSeconds = 120;       // broadcast the table now and then
        /// <summary>
        /// Added to the time of death to give each prompt its ReadyAt; DeliverPrompt holds a queued
        /// prompt until then.
        /// </summary>
        private const double PromptDelaySeconds = 4;       // let the kill scene land before asking
        /// <summary>
        /// Measured from PromptSentAt; once past, DeliverPrompt clears the open prompt without
        /// telling the engine anything, which frees the queue for the next one.
        /// </summary>
        private const double PromptExpirySeconds = 600;    // an unanswered prompt is declined for them
        /// <summary>
        /// RPC_Hit drops a hit when the two characters' ZDO positions are farther apart than this,
        /// measured as full 3D distance.
        /// </summary>
        private const float HitRange = 150;                // server-side check of a struck hit
        /// <summary>
        /// RPC_Kill drops a report whose claimed position is farther than this from the reporter's
        /// own ZDO position.
        /// </summary>
        private const float ReporterRange = 400;           // a kill reporter's body must live near its claim

        /// <summary>
        /// Null whenever no session is running; Tick treats it as the session flag, and every RPC
        /// handler and internal entry point checks it before touching the engine.
        /// </summary>
        private static ReputationEngine _engine;
        /// <summary>
        /// Together with _failedRpc, the world and router a start failed on; Tick skips starting
        /// again while both still match and tries once either changes.
        /// </summary>
        private static World _failedWorld;
        private static ZRoutedRpc _failedRpc;
        /// <summary>
        /// Together with _registeredOn, the world and router the live session was started on; a
        /// change in either makes Tick end the session and start a new one, which registers the
        /// handlers on the new router.
        /// </summary>
        private static World _world;
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The store file path for the current world; Save also requires a live engine, so the path
        /// left behind after EndSession is not written.
        /// </summary>
        private static string _storePath;
        /// <summary>
        /// Set when the loaded store says so or the self-check fails; Save then writes nothing
        /// until Unlock clears it.
        /// </summary>
        private static bool _readOnly;
        private static double _step;
        /// <summary>
        /// Clock time of the last save attempt, set on failure too, so a failing write is retried
        /// at most once per SaveEverySeconds.
        /// </summary>
        private static double _lastSave;
        private static double _sinceHeartbeat;
        /// <summary>
        /// Keeps a save that fails again and again from logging every minute; a successful save
        /// resets it.
        /// </summary>
        private static bool _saveFailedLogged;

        /// <summary>
        /// Replaced at each session start, and left as an empty map when the havens file is absent
        /// or fails to parse.
        /// </summary>
        private static SafeHavenMap _havens = new SafeHavenMap();
        /// <summary>
        /// Characters present this session, keyed by player id; rebuilt against live peers every
        /// Step and whenever an RPC sender cannot be matched.
        /// </summary>
        private static readonly Dictionary<long, Online> _online = new Dictionary<long, Online>();
        /// <summary>
        /// Player ids whose public entry still has to be broadcast; filled by the engine's Changed
        /// callback, by Touch and by the heartbeat, and emptied by FlushPublic.
        /// </summary>
        private static readonly HashSet<long> _dirtyPublic = new HashSet<long>();
        /// <summary>
        /// Scratch lists reused each Step; _gone exists because _online cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private static readonly List<long> _ids = new List<long>();
        private static readonly List<Online> _gone = new List<Online>();
        /// <summary>
        /// Fault kinds already logged by LogOnce; never cleared, so each kind is logged once per
        /// process, not once per session.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();

        internal static ReputationEngine Engine { get { return _engine; } }

        /// <summary>
        /// Real time since startup, unaffected by the game's time scale; every delay, window and
        /// expiry here uses it, while stored timestamps use UtcNow.
        /// </summary>
        internal static double Clock { get { return Time.realtimeSinceStartupAsDouble; } }
        private static bool Verbose { get { return LordsConfig.RepLog.Value; } }

        // ------------------------------------------------------------ lifecycle

        internal static void Tick(float dt)
        {
            // The singletons are read fresh every frame, so a new world or router is noticed on
            // the next frame.
            ZNet net = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            World world = ZNet.World;
            // not a running server, or the feature is off: drop the engine we had and stand down
            if (net == null || rpc == null || world == null || world.m_menu || !net.IsServer() || !LordsConfig.RepEnabled.Value)
            {
                // Ending a session force-saves the store before the engine is dropped.
                if (_engine != null) EndSession();
                return;
            }

            // A new world or a replaced router counts as a different session: the old one is saved
            // and dropped before the new one starts.
            if (_engine == null || _world != world || _registeredOn != rpc)
            {
                if (_engine != null) EndSession();
                if (_failedWorld == world && _failedRpc == rpc) return;   // this world could not start
                BeginSession(world, rpc);
                if (_engine == null)            // starting failed; no retry every frame
                {
                    _failedWorld = world;
                    _failedRpc = rpc;
                    return;
                }
            }

            // At 60 frames a second, about 30 frames go by before Step runs.
            _step += dt;
            if (_step < StepSeconds) return;
            double elapsed = _step;
            // Reset to zero rather than reduced by StepSeconds, because the whole accumulated time
            // has just been handed to Step.
            _step = 0;
            Step(elapsed);
        }

        /// <summary>
        /// Builds engine settings from config, turning hours into seconds (2 hours becomes 7200);
        /// it is read only when a session starts, so config edits take effect with the next
        /// session.
        /// </summary>
        private static ReputationSettings Settings()
        {
            return new ReputationSettings
            {
                ShortTermSeconds = LordsConfig.RepShortTermHours.Value * 3600,
                LongTermSeconds = LordsConfig.RepLongTermHours.Value * 3600,
                RedAtCounts = LordsConfig.RepRedAtCounts.Value,
                CriminalSeconds = LordsConfig.RepCriminalSeconds.Value,
                KarmaPerCount = LordsConfig.RepKarmaPerCount.Value,
                MaxAwardsPerMinute = LordsConfig.RepMaxAwardsPerMinute.Value,
                DeathFameLoss = LordsConfig.RepDeathFameLoss.Value,
            };
        }

        /// <summary>
        /// Resets per-session state, loads the havens and the store, self-checks the store's
        /// folder, builds the engine with its callbacks and registers the RPC handlers. Any
        /// exception leaves _engine null, which Tick records as a failed start for this world and
        /// router.
        /// </summary>
        private static void BeginSession(World world, ZRoutedRpc rpc)
        {
            _world = world;
            _registeredOn = rpc;
            // Cleared before the engine exists, so the first Step files every present character
            // anew through Join.
            _online.Clear();
            _dirtyPublic.Clear();
            _step = 0;
            _sinceHeartbeat = 0;
            _saveFailedLogged = false;
            try
            {
                string worldName = world.m_worldName;
                ReputationSettings settings = Settings();

                // The safe havens are read from the world's own havens file, if it has one.
                _havens = new SafeHavenMap();
                string havenPath, havenNote;
                string havenText = WorldFiles.Read(world, "lordsladies-havens.json", out havenPath, out havenNote);
                if (havenNote != null) Plugin.Log.LogInfo("[reputation] " + havenNote);
                // A parse failure is logged and the empty map stays, so the session still starts,
                // only without havens.
                if (havenText != null)
                {
                    try { _havens = SafeHavenMap.Parse(havenText); }
                    catch (Exception e) { Plugin.Log.LogError("[reputation] " + havenPath + " could not be read: " + e.Message); }
                }

                // The store sits under the worlds save root for the world's file source, named
                // after the world.
                _storePath = Path.Combine(SaveSystem.GetWorldsSaveRootPath(world.m_fileSource),
                    worldName + ".lordsladies-reputation.json");
                // Load notes are logged as warnings, and a store that loads read-only makes the
                // whole session read-only from the start.
                StoreLoad load = StoreFile.Load(_storePath, worldName);
                foreach (string note in load.Notes) Plugin.Log.LogWarning("[reputation] " + note);
                _readOnly = load.ReadOnly;
                if (!_readOnly)
                {
                    // The store's self-check runs in this world's own folder before the first
                    // write; a failure leaves the session read-only.
                    string proof = StoreSelfCheck.Run(Path.GetDirectoryName(_storePath));
                    // A non-null result is the failure's description.
                    if (proof != null)
                    {
                        _readOnly = true;
                        Plugin.Log.LogError("[reputation] the store's self-check failed (" + proof + "): nothing will be saved this session");
                    }
                    else Plugin.Log.LogInfo("[reputation] self-check: the store's writer, reader and safe swap round-trip");
                }

                // The callbacks tie the engine to this class: Notice forwards a message to a
                // player's client, Changed queues a player for broadcast, and Crime logs and
                // raises the public crime event.
                _engine = new ReputationEngine(settings, load.Data)
                {
                    Creatures = ReputationCreatures.Load(),
                    Notice = SendNotice,
                    Changed = delegate (long id) { _dirtyPublic.Add(id); },
                    Crime = OnCrime,
                };

                // Handlers belong to this router instance only; a new router means a new session,
                // which registers them again.
                rpc.Register("weldevex.lordsladies.rep.sync", RPC_Sync);
                rpc.Register<ZPackage>("weldevex.lordsladies.rep.kill", RPC_Kill);
                rpc.Register<ZPackage>("weldevex.lordsladies.rep.hit", RPC_Hit);
                rpc.Register<ZPackage>("weldevex.lordsladies.rep.report", RPC_Report);
                rpc.Register<string>("weldevex.lordsladies.rep.admin", RPC_Admin);

                // Starting the save clock here makes the first unforced save wait a full
                // SaveEverySeconds.
                _lastSave = Clock;
                Plugin.Log.LogInfo(string.Format("[reputation] world \"{0}\": {1} character(s) in {2}{3}; ",
                        worldName, load.Data.Characters.Count, _storePath, _readOnly ? " (READ-ONLY)" : "")
                    + "creature table " + (_engine.Creatures != null ? _engine.Creatures.Creatures.Count + " creature(s)" : "missing")
                    + "; " + string.Format("{0} safe haven(s)", _havens.Count));
                // A world that has no store file yet gets one at once; the forced save goes ahead
                // even with nothing dirty because the file is missing.
                if (!_readOnly && !File.Exists(_storePath)) Save(true);
            }
            catch (Exception e)
            {
                // With _engine null, Tick marks this world and router as failed and does not retry
                // every frame.
                Plugin.Log.LogError(string.Format("[reputation] the session could not start; fame, karma and notoriety are off for this world: {0}", e));
                _engine = null;
            }
        }

        /// <summary>
        /// Save errors are swallowed so teardown always finishes; _storePath and _readOnly stay
        /// until the next BeginSession sets them again.
        /// </summary>
        private static void EndSession()
        {
            try { Save(true); }
            catch (Exception) { }
            _engine = null;
            _world = null;
            _registeredOn = null;
            _online.Clear();
            _dirtyPublic.Clear();
        }

        // ------------------------------------------------------------- the store

        internal static void Flush()
        {
            // Forces a save of the running session; without one it does nothing.
            if (_engine != null) Save(true);
        }

        /// <summary>
        /// Writes the engine's data to the store when there is a writable session, something
        /// changed or the file is missing, and the minute has passed for unforced saves.
        /// </summary>
        private static void Save(bool force)
        {
            if (_engine == null || _readOnly || _storePath == null) return;
            double now = Clock;
            // nothing changed: only a forced save of a file not yet on disk goes ahead
            if (!_engine.Dirty && (!force || File.Exists(_storePath))) return;
            // With the last save at 100 s, an unforced save at 130 s returns here and one at 160 s
            // writes.
            if (!force && now - _lastSave < SaveEverySeconds) return;
            try
            {
                StoreFile.Save(_storePath, _engine.Data);
                // Dirty is cleared only after the write returns, so a failed write leaves the
                // changes pending for the next attempt.
                _engine.Dirty = false;
                _lastSave = now;
                _saveFailedLogged = false;
            }
            catch (Exception e)
            {
                // The clock advances even on failure, which spaces retries a minute apart instead
                // of trying every Step.
                _lastSave = now;
                if (!_saveFailedLogged) Plugin.Log.LogError("[reputation] could not save " + _storePath + ": " + e.Message);
                _saveFailedLogged = true;
            }
        }

        // the recovery command: lets a read-only session save again
        internal static bool Unlock()
        {
            // Returns false when there is no session or it can already write; otherwise the engine
            // is marked dirty so the forced save writes the current data even if nothing changed
            // since loading.
            if (_engine == null || !_readOnly) return false;
            _readOnly = false;
            _engine.Dirty = true;
            Save(true);
            return true;
        }

        internal static bool ReadOnly { get { return _readOnly; } }

        // ------------------------------------------------------- the server loop

        // Everything that has to notice what a player did: their health, their death.
        private static void Step(double dt)
        {
            // The order matters: RefreshOnline runs first so Join and Leave have happened before
            // the engine ticks with the current ids.
            double now = Clock;
            RefreshOnline();
            _ids.Clear();
            foreach (long id in _online.Keys) _ids.Add(id);
            // The engine gets the present ids, the current clock and the real elapsed seconds
            // since the last Step.
            _engine.Tick(_ids, now, dt);

            foreach (Online o in _online.Values)
            {
                // Each player is guarded on their own, so a fault with one does not stop the rest;
                // faults are logged once under "step".
                try
                {
                    WatchPlayer(o, now);
                    DeliverPrompt(o, now);
                }
                catch (Exception e) { LogOnce("step", e); }
            }

            _sinceHeartbeat += dt;
            if (_sinceHeartbeat >= HeartbeatSeconds)
            {
                _sinceHeartbeat = 0;
                foreach (long id in _online.Keys) _dirtyPublic.Add(id);   // keeps titles from going stale
            }
            // Changes are broadcast first, then the throttled save runs.
            FlushPublic();
            Save(false);
        }

        // ---------------------------------------------------------- who is here

        // not a character to attribute anything to: no identity, or the placeholder
        // name of a character that has no name set yet
        private static bool UsableIdentity(long id, string name)
        {
            // An id of 0, an empty name or the placeholder "..." all mean the character cannot be
            // credited or blamed yet.
            return id != 0 && !string.IsNullOrEmpty(name) && name != "...";
        }

        // The key an identity is stored under: the platform user id, a bare host counting as a Steam id.
        internal static string PlatformKey(string host)
        {
            // An empty host gives an empty key.
            if (string.IsNullOrEmpty(host)) return "";
            Splatform.PlatformUserID parsed;
            // A host string that already parses as a platform user id keeps its own platform;
            // anything else falls through to the Steam form.
            if (Splatform.PlatformUserID.TryParse(host, out parsed)) return parsed.ToString();
            return new Splatform.PlatformUserID("Steam", host).ToString();
        }

        // Builds the set of characters currently in the world and keeps _online in step:
        // newcomers are filed away, returners are matched to the record they held before,
        // and the ones that did not come back are parted.
        private static void RefreshOnline()
        {
            // Mark and sweep: every entry is unmarked here, Touch marks the ones still present,
            // and the unmarked ones are parted below.
            ZNet net = ZNet.instance;
            foreach (Online o in _online.Values) o.Seen = false;

            foreach (ZNetPeer peer in net.GetPeers())
            {
                // a peer still on a menu has no character
                if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
                // A character id that no longer resolves to a valid ZDO is skipped for this pass.
                ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (z == null || !z.IsValid()) continue;
                long id = z.GetLong(ZDOVars.s_playerID, 0);
                string name = z.GetString(ZDOVars.s_playerName, "");
                if (!UsableIdentity(id, name)) continue;
                Touch(id, PlatformKey(peer.m_socket.GetHostName()), name, peer.m_uid, z, peer.m_characterID);
            }

            // the host sitting in his own world: he has no peer, but he is a character
            if (!net.IsDedicated())
            {
                Player local = Player.m_localPlayer;
                if (local != null && local.m_nview != null && local.m_nview.IsValid())
                {
                    long id = local.GetPlayerID();
                    string name = local.GetPlayerName();
                    if (UsableIdentity(id, name))
                        Touch(id, PlatformKey(UserInfo.GetLocalUser().UserId.ToString()), name, 0, local.m_nview.GetZDO(), local.GetZDOID());
                }
            }

            _gone.Clear();
            foreach (Online o in _online.Values)
                if (!o.Seen) _gone.Add(o);
            // A leaver is removed, told to the engine with a UTC timestamp, and dropped from the
            // pending broadcast; any queued prompts go with their Online entry.
            foreach (Online o in _gone)
            {
                _online.Remove(o.PlayerId);
                _engine.Leave(o.PlayerId, UtcNow());
                _dirtyPublic.Remove(o.PlayerId);
                Plugin.Log.LogInfo("[reputation] " + o.Name + " left");
            }
        }

        // Files a character with the engine when they arrive and sends them their own record
        // and the table; a returning character's connection, name and model are kept current.
        private static void Touch(long id, string platform, string name, long peerUid, ZDO z, ZDOID zdoId)
        {
            // Model index 1 is read as female; any other value, including a missing one, as male.
            bool female = z.GetInt(ZDOVars.s_modelIndex, 0) == 1;
            Online o;
            if (!_online.TryGetValue(id, out o))
            {
                // A new entry starts with Seen true, so the sweep running in this same pass keeps
                // it.
                CharacterRecord record = _engine.Join(platform, id, name, UtcNow());
                o = new Online { PlayerId = id, Platform = platform, Name = name, PeerUid = peerUid, Z = z, ZdoId = zdoId, Female = female, Seen = true };
                _online[id] = o;
                _dirtyPublic.Add(id);
                Notoriety notoriety = _engine.NotorietyOf(id, Clock);
                Plugin.Log.LogInfo(string.Format("[reputation] {0} is here ({1}): fame {2}, karma {3}, {4}, murders {5}/{6}",
                    name, record.Key, record.Fame, record.Karma, ReputationTitles.Describe(notoriety),
                    record.Murder.ShortTerm, record.Murder.LongTerm));
                // The newcomer gets their own state and the full table directly; everyone else
                // learns of them through the dirty-id broadcast.
                SendMe(o);
                SendTable(o);
                return;
            }
            o.Seen = true;
            o.PeerUid = peerUid;                             // the same character on a new connection
            o.Z = z;
            o.ZdoId = zdoId;
            // A renamed character is filed with the engine again under the new name and
            // rebroadcast.
            if (o.Name != name)
            {
                o.Name = name;
                _engine.Join(platform, id, name, UtcNow());
                _dirtyPublic.Add(id);
            }
            if (o.Female != female) { o.Female = female; _dirtyPublic.Add(id); }
        }

        private static string UtcNow()
        {
            // Round-trip ISO 8601 text in the invariant culture, used for the engine's stored
            // timestamps.
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Falls back to the origin when the ZDO is gone, so the range checks then measure from the
        /// origin.
        /// </summary>
        private static Vector3 Position(Online o)
        {
            return o.Z != null && o.Z.IsValid() ? o.Z.GetPosition() : Vector3.zero;
        }

        private static Vec3 ToVec(Vector3 v) { return new Vec3(v.x, v.y, v.z); }

        /// <summary>
        /// A missing or invalid ZDO counts as PvP off.
        /// </summary>
        private static bool Pvp(Online o)
        {
            return o.Z != null && o.Z.IsValid() && o.Z.GetBool(ZDOVars.s_pvp, false);
        }

        // ------------------------------------------------- health: dying and coming back

        private static void WatchPlayer(Online o, double now)
        {
            ZDO z = o.Z;
            if (z == null || !z.IsValid()) return;

            // Death is read straight off the character ZDO. DeadHandled is what stops a
            // lying corpse becoming a death each tick; coming back alive releases it.
            if (z.GetBool(ZDOVars.s_dead, false))
            {
                // Only the first tick that sees this character ZDO dead raises a death; later
                // ticks of the same corpse return here.
                if (o.DeadHandled != o.ZdoId) { o.DeadHandled = o.ZdoId; PlayerDied(o, now); }
                return;
            }
            // Any tick that sees the character alive clears the mark, so their next death counts.
            o.DeadHandled = ZDOID.None;

            // Full health is told to the engine once, on the transition
            float maxHealth = z.GetFloat(ZDOVars.s_maxHealth, 0);
            // Within half a point of maximum counts as full: with a maximum of 100, 99.6 is full
            // and 99.4 is not; a maximum of 0 never counts.
            bool full = maxHealth > 0 && z.GetFloat(ZDOVars.s_health, 0) >= maxHealth - 0.5f;
            // WasFull starts true, so a player already full when first watched is not reported;
            // only a rise from below full reaches the engine.
            if (full && !o.WasFull) _engine.FullHealth(o.PlayerId);
            o.WasFull = full;
        }

        /// <summary>
        /// The position is captured before the engine call and goes both to the public died event
        /// and into every prompt.
        /// </summary>
        private static void PlayerDied(Online o, double now)
        {
            Vector3 at = Position(o);
            DeathResult r = _engine.PlayerDied(o.PlayerId, now);
            LordsReputation.RaiseDied(o.PlayerId, at);

            // every killer the engine names becomes one prompt for the dead player
            foreach (long killer in r.Killers)
            {
                // The killer's name is looked up now, so the prompt carries the name as it stood
                // at the death.
                o.Prompts.Enqueue(new Prompt
                {
                    KillerId = killer,
                    KillerName = _engine.NameOf(killer),
                    Where = ToVec(at),
                    ReadyAt = now + PromptDelaySeconds,
                });
            }

            // Logged when verbose, or when the death produced prompts or fame awards.
            if (Verbose || r.Killers.Count > 0 || r.FameAwards.Count > 0)
                Plugin.Log.LogInfo(string.Format("[reputation] {0} died at {1:0} {2:0}: fame lost {3}, {4} fighter(s) given fame, may report {5}",
                    o.Name, at.x, at.z, -r.FameLost, r.FameAwards.Count, r.Killers.Count));
        }

        /// <summary>
        /// Sends at most one prompt at a time. With a death at t=100, ReadyAt is 104 and the next
        /// Step after that sends it. An unanswered prompt is cleared at about t=704, and the next
        /// one may go at once, since only an answer sets NextPromptAt.
        /// </summary>
        private static void DeliverPrompt(Online o, double now)
        {
            // declined for them, so the queue is not left held
            if (o.PromptOpen && now - o.PromptSentAt > PromptExpirySeconds)
            {
                o.PromptOpen = false;
                o.Current = null;
            }
            if (o.PromptOpen || o.Prompts.Count == 0 || now < o.NextPromptAt) return;
            if (now < o.Prompts.Peek().ReadyAt) return;

            Prompt p = o.Prompts.Dequeue();
            o.Current = p;
            o.PromptOpen = true;
            o.PromptSentAt = now;
            // The package starts with the wire header, then the killer id and name; RPC_Report
            // checks the answered id against Current.
            ZPackage pkg = ReputationWire.Begin();
            pkg.Write(p.KillerId);
            pkg.Write(p.KillerName ?? "");
            SendTo(o, "weldevex.lordsladies.rep.prompt", pkg);
            if (Verbose) Plugin.Log.LogInfo("[reputation] asked " + o.Name + " whether to report " + p.KillerName);
        }

        /// <summary>
        /// A PeerUid of 0 is the host, so the call is routed to this machine's own uid.
        /// </summary>
        private static void SendTo(Online o, string rpcName, object arg)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || o == null) return;
            rpc.InvokeRoutedRPC(o.PeerUid != 0 ? o.PeerUid : ZNet.GetUID(), rpcName, arg);
        }

        /// <summary>
        /// The engine's Notice callback: empty text and players no longer on-line are dropped.
        /// </summary>
        private static void SendNotice(long playerId, string text)
        {
            Online o;
            if (string.IsNullOrEmpty(text) || !_online.TryGetValue(playerId, out o)) return;
            SendTo(o, "weldevex.lordsladies.rep.notice", text);
            if (Verbose) Plugin.Log.LogInfo("[reputation] to " + o.Name + ": " + text);
        }

        // --------------------------------------------------------------- sending

        private static ReputationWire.PublicEntry EntryOf(Online o, double now)
        {
            // Fame, karma and notoriety come from the engine's public state; the model flag comes
            // from the on-line entry.
            PublicState s = _engine.StateOf(o.PlayerId, now);
            return new ReputationWire.PublicEntry
            {
                PlayerId = o.PlayerId,
                Fame = s.Fame,
                Karma = s.Karma,
                Notoriety = s.Notoriety,
                Female = o.Female,
            };
        }

        // Pushes one player their own record and their own timings, which never travel
        // in anybody else's copy of the table.
        private static void SendMe(Online o)
        {
            // Murder windows run on the player's play seconds, while the criminal timer runs on
            // the clock; a player the engine has no record of gets nothing.
            double t = Clock;
            CharacterRecord r = _engine.Find(o.PlayerId);
            if (r == null) return;
            ReputationWire.MeState me = new ReputationWire.MeState
            {
                Fame = r.Fame,
                Karma = r.Karma,
                ShortTerm = r.Murder.ShortTerm,
                LongTerm = r.Murder.LongTerm,
                ShortRemaining = (float)MurderRules.ShortRemaining(r.Murder, r.PlaySeconds),
                LongRemaining = (float)MurderRules.LongRemaining(r.Murder, r.PlaySeconds),
                CriminalRemaining = (float)_engine.CriminalRemaining(o.PlayerId, t),
                Notoriety = _engine.NotorietyOf(o.PlayerId, t),
            };
            SendTo(o, "weldevex.lordsladies.rep.me", ReputationWire.Pack(me));
        }

        // One whole table for one client that has just sat down.
        private static void SendTable(Online to)
        {
            // Each entry is built from the engine's current state at one shared clock reading.
            double now = Clock;
            List<ReputationWire.PublicEntry> entries = new List<ReputationWire.PublicEntry>(_online.Count);
            foreach (Online o in _online.Values) entries.Add(EntryOf(o, now));
            SendTo(to, "weldevex.lordsladies.rep.pub", ReputationWire.Pack(entries));
        }

        // Broadcasts the entries of everyone whose public state has changed.
        internal static void FlushPublic()
        {
            // Ids that have gone off-line since they were marked are skipped but still cleared.
            if (_engine == null || _dirtyPublic.Count == 0) return;
            double now = Clock;
            List<ReputationWire.PublicEntry> entries = new List<ReputationWire.PublicEntry>(_dirtyPublic.Count);
            List<Online> who = new List<Online>(_dirtyPublic.Count);
            foreach (long id in _dirtyPublic)
            {
                Online o;
                if (!_online.TryGetValue(id, out o)) continue;
                entries.Add(EntryOf(o, now));
                who.Add(o);
            }
            // Cleared before sending, so a change raised during sending waits for the next flush
            // rather than being lost.
            _dirtyPublic.Clear();
            if (entries.Count == 0) return;
            // Target 0 addresses every peer; afterwards each changed player also gets their own
            // private state.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0, "weldevex.lordsladies.rep.pub", ReputationWire.Pack(entries));
            foreach (Online o in who) SendMe(o);
        }

        // -------------------------------------------------------------- trust

        private static Online Resolve(long sender)
        {
            // The host playing in its own world is the entry with PeerUid 0; a sender with no peer
            // and no such entry gets null.
            bool peerless;
            ZNetPeer peer = RpcGuard.Origin(sender, out peerless);
            // the host sitting in his own world has no peer to answer to
            if (peerless)
            {
                foreach (Online o in _online.Values) if (o.PeerUid == 0) return o;
                return null;
            }
            if (peer == null) return null;

            Online known = FindByPeer(peer.m_uid);
            if (known != null) return known;
            // A miss forces a full refresh, so the first RPC from a player who just spawned can
            // still be matched.
            RefreshOnline();
            return FindByPeer(peer.m_uid);           // joined but not yet matched against a character
        }

        private static Online FindByPeer(long uid)
        {
            foreach (Online o in _online.Values) if (o.PeerUid == uid) return o;
            return null;
        }

        // Each kind of handler fault is logged once, so a regression cannot flood the log.
        private static void LogOnce(string what, Exception e)
        {
            // Keyed by fault kind only, so a second, different exception of the same kind is never
            // logged.
            if (_logged.Add(what))
                Plugin.Log.LogError(string.Format("[reputation] {0}: {1}", what, e));
        }

        // ------------------------------------------------------ incoming RPCs

        private static void RPC_Sync(long sender)
        {
            try
            {
                // A client's request to be sent its own state and the table again.
                if (_engine == null) return;
                Online o = Resolve(sender);
                if (o == null) return;
                SendMe(o);
                SendTable(o);
            }
            catch (Exception e) { LogOnce("sync", e); }
        }

        // a client's report of a creature kill it saw
        private static void RPC_Kill(long sender, ZPackage pkg)
        {
            try
            {
                if (_engine == null) return;
                Online o = Resolve(sender);
                if (o == null || !ReputationWire.Accept(pkg)) return;
                double now = Clock;
                // Reports are counted in windows that restart once a second has passed since the
                // window began; the 51st report inside one window is dropped.
                if (now - o.KillWindowStart > 1) { o.KillWindowStart = now; o.KillsInWindow = 0; }
                if (++o.KillsInWindow > 50) return;

                // Fields are read in the order the client writes them: prefab, level, position,
                // health, hostility, attacker count, then that many ZDOIDs.
                string prefab = pkg.ReadString();
                int level = pkg.ReadInt();
                Vector3 at = pkg.ReadVector3();
                float health = pkg.ReadSingle();
                bool hostile = pkg.ReadBool();
                int count = pkg.ReadInt();
                // The count is bounded to 0..64 before any list is sized from it.
                if (count < 0 || count > 64 || string.IsNullOrEmpty(prefab)) return;
                List<ZDOID> attackers = new List<ZDOID>(count);
                for (int i = 0; i < count; i++) attackers.Add(pkg.ReadZDOID());

                // the reporter's own body must be near its claim
                if (Vector3.Distance(Position(o), at) > ReporterRange) return;

                CreditKill(prefab, level, at, health, hostile, attackers);
            }
            catch (Exception e) { LogOnce("kill report", e); }
        }

        // the host client killed the creature itself: no one else sends this in
        internal static void CreditLocalKill(string prefab, int level, Vector3 at, float health, bool hostile, IList<ZDOID> attackers)
        {
            // The same crediting path as a client report, without the reporter range check; faults
            // are logged once under "kill credit".
            try { if (_engine != null) CreditKill(prefab, level, at, health, hostile, attackers); }
            catch (Exception e) { LogOnce("kill credit", e); }
        }

        private static void CreditKill(string prefab, int level, Vector3 at, float health, bool hostile, IList<ZDOID> attackers)
        {
            // ignore what the client claims about the creature when we can see it ourselves
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c != null)
            {
                if (ReputationCreatures.NoAwards(c)) return;        // not a creature that earns anything
                health = c.m_health;
                hostile = ReputationCreatures.IsHostile(c);
            }

            // only on-line players among the attackers, each once
            List<long> eligible = new List<long>();
            foreach (ZDOID zid in attackers)
            {
                ZDO z = ZDOMan.instance.GetZDO(zid);
                if (z == null) continue;
                long id = z.GetLong(ZDOVars.s_playerID, 0);
                if (id == 0 || !_online.ContainsKey(id) || eligible.Contains(id)) continue;
                eligible.Add(id);
            }
            if (eligible.Count == 0) return;

            Vec3 place = ToVec(at);
            // Read from config on every kill, so a change applies to the next kill.
            double radius = LordsConfig.RepCreditRadius.Value;
            KillRequest request = new KillRequest
            {
                Prefab = prefab,
                Level = Math.Max(level, 1),
                BaseHealth = health,
                Hostile = hostile,
                Damagers = eligible,
                PartyOf = PartyMembers,
                Eligible = delegate (long id)
                {
                    Online o;
                    return _online.TryGetValue(id, out o) && Vec3.Flat(ToVec(Position(o)), place) <= radius;
                },
            };
            // The engine decides the actual awards and returns one credit per rewarded player.
            List<Credit> credits = _engine.CreatureKilled(request, Clock);

            if (Verbose)
            {
                string who = credits.Count == 0 ? "no one" : string.Join(", ", credits.ConvertAll(delegate (Credit credit)
                {
                    // The format shows a sign on non-zero values, so 5 prints as +5, -3 as -3 and
                    // 0 as 0.
                    return string.Format("{0} {1:+0;-0;0} fame {2:+0;-0;0} karma", _engine.NameOf(credit.PlayerId), credit.FameApplied, credit.KarmaApplied);
                }).ToArray());
                Plugin.Log.LogInfo(string.Format("[reputation] {0} (level {1}) died at {2:0} {3:0}: {4}", prefab, level, at.x, at.z, who));
            }
            // Broadcast at once so the awards show without waiting for the next Step.
            FlushPublic();
        }

        // An optional bridge for a party mod: LordsReputation.PartyOf(playerId) returns the
        // member ids.
        private static IEnumerable<long> PartyMembers(long id)
        {
            // Null when no party bridge is set or the bridge throws; a throw is logged once.
            try { return LordsReputation.PartyOf?.Invoke(id); }
            catch (Exception e) { LogOnce("PartyOf", e); return null; }
        }

        // A struck hit, reported by the one who took it; the attacker is whoever holds
        // the character that dealt it.
        private static void RPC_Hit(long sender, ZPackage pkg)
        {
            try
            {
                // The sender is the defender; the attacker comes from the ZDO named in the
                // package.
                if (_engine == null) return;
                Online defender = Resolve(sender);
                if (defender == null || !ReputationWire.Accept(pkg)) return;

                ZDOID zid = pkg.ReadZDOID();
                ZDO z = ZDOMan.instance.GetZDO(zid);
                if (z == null) return;                               // already gone: nothing to judge
                long attackerId = z.GetLong(ZDOVars.s_playerID, 0);
                Online attacker;
                // An attacker id of 0, an off-line attacker or a self-hit ends the report here.
                if (!_online.TryGetValue(attackerId, out attacker) || attacker == defender) return;

                double now = Clock;
                // At most 10 hits per second per defender, counted the same way as kill reports.
                if (now - defender.HitWindowStart > 1) { defender.HitWindowStart = now; defender.HitsInWindow = 0; }
                if (++defender.HitsInWindow > 10) return;

                // both players have agreed to fight (PvP) and are together (150 m)
                if (!Pvp(defender) || !Pvp(attacker)) return;
                Vector3 place = Position(defender);
                if (Vector3.Distance(place, Position(attacker)) > HitRange) return;

                Vec3 where = ToVec(place);
                // A hit is void when either player stands in a safe haven.
                if (_havens.Contains(place.x, place.z) || _havens.Contains(Position(attacker).x, Position(attacker).z)) return;

                // The engine judges whether the hit is a crime and whether it makes the attacker
                // newly criminal.
                HitResult result = _engine.PlayerHit(attacker.PlayerId, defender.PlayerId, now, where);
                if (Verbose || result.NewCriminal)
                    Plugin.Log.LogInfo(string.Format("[reputation] {0} struck {1} at {2:0} {3:0}: {4}",
                        attacker.Name, defender.Name, place.x, place.z,
                        result.Crime ? (result.NewCriminal ? "a crime, now grey" : "a crime") : "no crime"));
                FlushPublic();
            }
            catch (Exception e) { LogOnce("hit report", e); }
        }

        // the dead player's answer to their prompt
        private static void RPC_Report(long sender, ZPackage pkg)
        {
            try
            {
                // A player's answer to the prompt they were sent; it must name the killer of the
                // open prompt.
                if (_engine == null) return;
                Online dead = Resolve(sender);
                if (dead == null || !ReputationWire.Accept(pkg)) return;
                long killerId = pkg.ReadLong();
                bool yes = pkg.ReadBool();

                // only the kill they were actually asked about
                if (!dead.PromptOpen || dead.Current == null || dead.Current.KillerId != killerId) return;
                Prompt p = dead.Current;
                dead.Current = null;
                dead.PromptOpen = false;
                double now = Clock;
                // The next queued prompt waits at least one second after an answer.
                dead.NextPromptAt = now + 1;

                // The engine gets the answer along with the place of death and a UTC timestamp for
                // the record.
                ReportResult result = _engine.Report(dead.PlayerId, killerId, yes, now, p.Where, UtcNow());
                // The killer's record is read after the report so the log shows the updated
                // counts.
                CharacterRecord k = _engine.Find(killerId);
                Plugin.Log.LogInfo(string.Format("[reputation] {0} {1} {2}: {3}",
                    dead.Name, yes ? "reported" : "declined to report", p.KillerName, result) +
                    (result == ReportResult.Recorded && k != null
                        ? string.Format(" (now {0} short-term, {1} long-term, karma {2})", k.Murder.ShortTerm, k.Murder.LongTerm, k.Karma)
                        : ""));
                FlushPublic();
            }
            catch (Exception e) { LogOnce("report", e); }
        }

        // Admin diagnostics: the same commands as the local ones, applied to the
        // server's own engine, with the answer either way.
        private static void RPC_Admin(long sender, string line)
        {
            try
            {
                if (_engine == null) return;
                // The local flag marks a command from this machine; a remote command needs a
                // resolvable peer.
                ZNetPeer originPeer = RpcGuard.Origin(sender, out bool local);
                if (!local && originPeer == null) return;
                Online o = Resolve(sender);
                Action<string> reply = delegate (string text)
                {
                    // Local commands print to the console; remote ones are answered with a print
                    // RPC to the sender's peer.
                    if (local) { Console.instance?.Print(text); return; }
                    if (originPeer != null)
                        ZRoutedRpc.instance.InvokeRoutedRPC(originPeer.m_uid, "weldevex.lordsladies.rep.print", text);
                };
                // Remote senders must be admins by host name; a refusal is still answered.
                if (!local && !ZNet.instance.IsAdmin(originPeer.m_socket.GetHostName()))
                {
                    reply("You are not an admin of this server.");
                    return;
                }
                Plugin.Log.LogInfo("[reputation] admin " + (o != null ? o.Name : "console") + " ran: llrep " + line);
                // A sender with no on-line character runs the command as player id 0.
                ReputationCommands.Run(SplitLine(line), o != null ? o.PlayerId : 0, reply);
            }
            catch (Exception e) { LogOnce("admin command", e); }
        }

        private static string[] SplitLine(string line)
        {
            // Null becomes empty, and repeated spaces give no empty words: "clear  42" splits into
            // "clear" and "42".
            return (line ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // a crime, witnessed: passed on to whoever listens
        private static void OnCrime(CrimeInfo info)
        {
            // The engine's Crime callback: logged when verbose, then raised to outside listeners.
            if (Verbose) Plugin.Log.LogInfo(string.Format("[reputation] crime: {0} by {1} on {2} at {3:0} {4:0}",
                info.Kind, info.CriminalName, info.VictimName, info.Position.X, info.Position.Z));
            LordsReputation.RaiseCrime(info);
        }

        // ---------------------------------------------------------- lookups

        // Where a player character is: the live position is read off their ZDO,
        // which the server already owns.
        internal static bool TryGetCharacter(long playerId, out ZDOID character, out Vector3 position, out long peer)
        {
            // Outputs are defaulted first so a false return leaves them as None, zero and 0.
            character = ZDOID.None;
            position = Vector3.zero;
            peer = 0;
            Online o;
            if (_engine == null || !_online.TryGetValue(playerId, out o) || o.Z == null || !o.Z.IsValid()) return false;
            character = o.ZdoId;
            position = Position(o);
            // The host's peer is reported as this machine's own uid.
            peer = o.PeerUid != 0 ? o.PeerUid : ZNet.GetUID();
            return true;
        }

        internal static void OnlineIds(List<long> into)
        {
            // Appends without clearing, so the caller owns and resets the list.
            foreach (long id in _online.Keys) into.Add(id);
        }

        // ---------------------------------------------------------- admin diagnostics

        internal static bool ClearCriminal(long playerId)
        {
            // Returns true only when the player was criminal and has just been cleared by setting
            // their criminal time to zero.
            if (_engine == null) return false;
            double now = Clock;
            if (!_engine.IsCriminal(playerId, now)) return false;
            _engine.SetCriminal(playerId, 0, now);
            FlushPublic();
            return true;
        }

        /// <summary>
        /// Returns the engine's resulting value, or 0 without a session; the flush runs either way.
        /// </summary>
        internal static int AwardFame(long playerId, int offset) { int v = _engine == null ? 0 : _engine.AwardFame(playerId, offset); FlushPublic(); return v; }
        internal static int AwardKarma(long playerId, int offset) { int v = _engine == null ? 0 : _engine.AwardKarma(playerId, offset); FlushPublic(); return v; }

        // (id, name) for every character currently on-line.
        internal static List<KeyValuePair<long, string>> OnlinePlayers()
        {
            // A snapshot, safe to keep after later on-line changes.
            List<KeyValuePair<long, string>> list = new List<KeyValuePair<long, string>>();
            foreach (Online o in _online.Values) list.Add(new KeyValuePair<long, string>(o.PlayerId, o.Name));
            return list;
        }

        internal static bool IsOnline(long playerId) { return _online.ContainsKey(playerId); }

        // Where a player stands, and whether that lies in a safe haven.
        internal static string PlaceOf(long playerId)
        {
            Online o;
            // Off-line players read "offline"; the rest get their rounded x and z, noting when the
            // spot lies in a haven.
            if (!_online.TryGetValue(playerId, out o)) return "offline";
            Vector3 p = Position(o);
            return string.Format("x {0:0} z {1:0}{2}", p.x, p.z, _havens.Contains(p.x, p.z) ? ", in a safe haven" : "");
        }

        // ---------------------------------------------------------- session types

        private sealed class Prompt
        {
            /// <summary>
            /// The killer the dead player may report, with the name at the time of death.
            /// </summary>
            public long KillerId;
            public string KillerName;
            /// <summary>
            /// Where the death happened, passed to the engine with the answer.
            /// </summary>
            public Vec3 Where;
            /// <summary>
            /// Clock time before which DeliverPrompt holds this prompt back.
            /// </summary>
            public double ReadyAt;
        }

        private sealed class Online
        {
            public long PlayerId;
            /// <summary>
            /// Connection uid, 0 for the host playing in its own world.
            /// </summary>
            public long PeerUid;
            public ZDO Z;
            public bool Female;
            /// <summary>
            /// The prompt awaiting an answer while PromptOpen is true; cleared on answer or expiry.
            /// </summary>
            public Prompt Current;
            public bool PromptOpen;
            public double PromptSentAt;
            /// <summary>
            /// Set only by an answer, to space prompts one second apart.
            /// </summary>
            public double NextPromptAt;
            /// <summary>
            /// Starts of the one-second rate windows for hits and kill reports, with their counters
            /// below.
            /// </summary>
            public double HitWindowStart;
            public double KillWindowStart;
            public int HitsInWindow;
            public int KillsInWindow;
            /// <summary>
            /// Mark for RefreshOnline's sweep; an entry left false after a pass is parted.
            /// </summary>
            public bool Seen;
            public string Platform = "";
            public string Name = "";
            public ZDOID ZdoId = ZDOID.None;
            /// <summary>
            /// The character ZDO whose death has already been handled; None while alive.
            /// </summary>
            public ZDOID DeadHandled = ZDOID.None;
            public readonly Queue<Prompt> Prompts = new Queue<Prompt>();
            /// <summary>
            /// Starts true so joining at full health raises nothing.
            /// </summary>
            public bool WasFull = true;
        }
    }
}
