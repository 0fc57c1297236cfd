using System;
using HarmonyLib;
using LordsLadies.Rules;

namespace LordsLadies.Titles;

// Show another player's skill title under their name. The patch never throws: a hover name
// that loses its title is the worst outcome here.
[HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
internal static class NameplatePatch
{
    static void Postfix(Player __instance, ref string __result)
    {
        try
        {
            // Registration comes first, so TitleFor has a source to answer from.
            TitleSync.EnsureRegistered();
            long id = __instance.GetPlayerID();
            // A player ID of 0 gets no title.
            if (id == 0L) return;
            var title = TitleSync.TitleFor(id);
            if (title == null) return;
            // The suffix is appended to whatever name the game produced.
            __result += SkillTitles.Suffix(title);
        }
        catch (Exception) { }
    }
}
