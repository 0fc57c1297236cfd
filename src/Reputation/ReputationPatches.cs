using System;
using System.Collections.Generic;
using HarmonyLib;
using LordsLadies.Rules;

namespace LordsLadies.Reputation
{
    // The two foundational hooks plus the plate and save hooks. A hook that throws would drop
    // the game's own kill or damage path, so every entry point here is wrapped.
    internal static class ReputationPatches
    {
        /// <summary>
        /// Each label is logged once, with the full exception, so a hook that fails every frame
        /// cannot flood the log.
        /// </summary>
        internal static void LogOnce(string what, Exception e)
        {
            if (Logged.Add(what)) Plugin.Log.LogError("[reputation] " + what + ": " + e);
        }

        private static readonly HashSet<string> Logged = new HashSet<string>();
    }

    // A creature's death: runs last among prefixes, and only when the original will run.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class KillPatch
    {
        /// <summary>
        /// Runs after every other prefix, so it can see whether one of them skipped the original.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, bool __runOriginal)
        {
            try
            {
                if (!__runOriginal) return;
                ReputationClient.OnCreatureDied(__instance);
            }
            catch (Exception e) { ReputationPatches.LogOnce("kill hook", e); }
        }
    }

    // An attack on a player is evidence against the attacker. RPC_Damage runs
    // on the victim's own client, who asks the host to hear it.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class HitPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            try
            {
                // Only the local player's own hits are reported. Other clients report theirs.
                if (!__runOriginal || hit == null || !(__instance is Player victim) || victim != Player.m_localPlayer) return;
                ReputationClient.OnLocalPlayerHit(victim, hit);
            }
            catch (Exception e) { ReputationPatches.LogOnce("hit hook", e); }
        }
    }

    // Adds the reputation prefix and colour to a player's name, but only while the
    // enemy HUD builds it, so every other GetHoverName caller is untouched.
    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    internal static class ReputationPlatePatch
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            try
            {
                // Depth 0 means no enemy HUD call is running, so other callers get the plain name.
                if (PlateScopePatch.Depth == 0 || !LordsConfig.RepShowOnPlates.Value || string.IsNullOrEmpty(__result)) return;
                long id = __instance.GetPlayerID();
                if (id == 0L || !ReputationClient.TryGet(id, out ReputationClient.Standing s)) return;

                // Only the first line is rebuilt; the composed line is kept until the name
                // or the style changes.
                int nl = __result.IndexOf('\n');
                // For example, "Jane\nsecond line" gives the body "Jane", and "\nsecond line" is
                // appended unchanged.
                string body = nl < 0 ? __result : __result.Substring(0, nl);
                RepStyle style = Titles.TitleSync.StyleFor(id);
                if (s.ComposedFor != body || s.ComposedStyle != style)
                {
                    s.Composed = ReputationTitles.Plate(body, ReputationTitles.Prefix(s.Fame, s.Karma, s.Female, style), s.Colour);
                    s.ComposedFor = body;
                    s.ComposedStyle = style;
                }
                __result = nl < 0 ? s.Composed : s.Composed + __result.Substring(nl);
            }
            catch (Exception) { }
        }
    }

    // Scopes the Postfix to EnemyHud's ShowHud and UpdateHuds by counting depth while
    // either of them runs.
    [HarmonyPatch]
    internal static class PlateScopePatch
    {
        /// <summary>
        /// A counter rather than a flag, so nested or re-entrant HUD calls stay in scope until the
        /// outermost one ends.
        /// </summary>
        internal static int Depth;
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyHud), nameof(EnemyHud.ShowHud));
            yield return AccessTools.Method(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds));
        }
        // Finalizer so a throw inside the HUD method still decrements.
        private static void Prefix() { Depth++; }
        /// <summary>
        /// Clamped at 0 so that a stray finalizer can never push the depth negative.
        /// </summary>
        private static void Finalizer() { Depth = Depth > 0 ? Depth - 1 : 0; }
    }

    // The store is flushed whenever the world saves and when the network shuts down.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Save))]
    internal static class SavePatch
    {
        private static void Postfix()
        {
            try { ReputationServer.Flush(); }
            catch (Exception e) { ReputationPatches.LogOnce("save hook", e); }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class ShutdownPatch
    {
        private static void Postfix()
        {
            try { ReputationServer.Flush(); }
            catch (Exception e) { ReputationPatches.LogOnce("shutdown hook", e); }
        }
    }
}
