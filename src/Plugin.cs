/*
 * The BepInEx entry point for the plugin. Awake publishes the static Instance and Log, initialises
 * config and sync, and binds each Harmony patch class one at a time, counting the ones that fail.
 * It then starts the reputation module and registers the title commands. Update drives the
 * per-frame ticks for sync, the handshake, title broadcasting and reputation, and OnDestroy
 * removes every patch made under this Guid.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using LordsLadies.Titles;

namespace LordsLadies
{
    /// <summary>
    /// Lords and Ladies for Valheim.
    /// </summary>
    [BepInPlugin(Guid, Name, "0.2.0")]
    [BepInDependency("BetterContinents", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.weldevex.betterworlds", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("weldevex.valtimaonline")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "weldevex.lordsladies";
        public const string Name = "Lords & Ladies";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        private Harmony _harmony;
        private bool _handshakeFailed;
        private bool _titlesFailed;

        private void Awake()
        {
            // Log is assigned first because Patch and the per-frame error handlers all write
            // through it.
            Instance = this;
            Log = Logger;

            LordsConfig.Init(Config);
            LordsSync.Init(Config);

            _harmony = new Harmony(Guid);
            // Each patch class that throws adds one here, so two broken classes end the load line
            // with "2 patch class(es) failed to bind".
            int failures = 0;

            failures += Patch(typeof(Titles.NameplatePatch));
            failures += Patch(typeof(Titles.SkillsPanelPatch));
            // The two compendium classes are bound and counted separately, so either can fail
            // without blocking the other.
            failures += Patch(typeof(Titles.CompendiumListPatch)) + Patch(typeof(Titles.CompendiumShowPatch));
            failures += Patch(typeof(LordsHandshake.SpawnPatch));
            failures += Patch(typeof(LordsHandshake.ShutdownPatch));
            failures += Patch(typeof(Reputation.RpcGuard));
            failures += Patch(typeof(Reputation.KillPatch));
            failures += Patch(typeof(Reputation.HitPatch));
            failures += Patch(typeof(Reputation.PlateScopePatch));
            failures += Patch(typeof(Reputation.ReputationPlatePatch));
            failures += Patch(typeof(Reputation.SavePatch));
            failures += Patch(typeof(Reputation.ShutdownPatch));

            Reputation.ReputationModule.Start();
            TitleCommands.Register();

            Log.LogInfo("Lords & Ladies 0.2.0 loaded" +
                (failures > 0 ? $" - {failures} patch class(es) failed to bind, see errors above." : "."));
        }

        /// <summary>
        /// A patch class that fails does not stop the others, it is logged, not swallowed. One broken patch
        /// must not cost a mod its entire feature set.
        /// </summary>
        private int Patch(System.Type patchClass)
        {
            try
            {
                _harmony.CreateClassProcessor(patchClass).Patch();
                // Returns 0 or 1 so Awake can simply add up the failures.
                return 0;
            }
            catch (System.Exception e)
            {
                Log.LogError($"patch {patchClass.Name} failed to bind: {e}");
                return 1;
            }
        }

        private void Update()
        {
            LordsSync.Tick();

            // Every frame until it takes - see LordsHandshake.
            try { LordsHandshake.EnsureRegistered(); }
            catch (System.Exception e)
            {
                // The flag limits logging to the first failure, while the call is still retried on
                // every later frame.
                if (!_handshakeFailed) Log.LogError($"[handshake] {e}");
                _handshakeFailed = true;
            }

            // Unscaled delta time keeps the title tick at real-time pace even when the game's time
            // scale changes.
            try { TitleBroadcaster.Tick(Time.unscaledDeltaTime); }
            catch (System.Exception e)
            {
                if (!_titlesFailed) Log.LogError($"[titles] {e}");
                _titlesFailed = true;
            }

            Reputation.ReputationModule.Tick(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// _harmony is still null here if Awake threw before creating it.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchSelf();
    }
}
