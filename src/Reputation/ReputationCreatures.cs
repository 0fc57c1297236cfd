using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LordsLadies.Rules;

namespace LordsLadies.Reputation
{
    // The creature side: where the table lives, what a character is worth, and which
    // kills earn nothing at all.
    internal static class ReputationCreatures
    {
        internal const string TableFileName = "creature-reputation.json";

        // Beside the plugin itself rather than under BepInEx/config, so it can be
        // shipped or replaced without touching anyone's settings.
        internal static string TablePath()
        {
            string loc = Assembly.GetExecutingAssembly().Location;
            // When the assembly reports no location, the file is looked for under the working
            // directory.
            return Path.Combine(string.IsNullOrEmpty(loc) ? "." : Path.GetDirectoryName(loc), TableFileName);
        }

        /// <summary>
        /// Returns null when the file is missing, invalid or unreadable. Callers must treat null as
        /// "no table", and kills then earn nothing.
        /// </summary>
        internal static CreatureTable Load()
        {
            string path = TablePath();
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("[reputation] creature-reputation.json is not beside the plugin (" + path + "): creature kills will award no fame or karma");
                return null;
            }
            try
            {
                if (!CreatureTable.TryParse(File.ReadAllText(path), out CreatureTable table, out string error, out List<string> warnings))
                {
                    Plugin.Log.LogError("[reputation] " + path + " cannot be used: " + error + "; creature kills will award no fame or karma");
                    return null;
                }
                // A character misspelled in the table would otherwise silently earn nothing.
                int shown = 0;
                // At most ten warnings are logged, then a count of the rest. For example, 13
                // warnings log ten lines and "3 more".
                foreach (string w in warnings)
                {
                    if (shown++ >= 10) { Plugin.Log.LogWarning(string.Format("[reputation] ... and {0} more warning(s) about {1}", warnings.Count - 10, TableFileName)); break; }
                    Plugin.Log.LogWarning("[reputation] " + TableFileName + ": " + w);
                }
                return table;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[reputation] " + path + " could not be read: " + e.Message + "; creature kills will award no fame or karma");
                return null;
            }
        }

        // "Hostile" for fame's sign: a creature whose BaseAI is a MonsterAI and whose
        // faction is one of the monster factions.
        internal static bool IsHostile(Character c)
        {
            // A creature without MonsterAI is never hostile, whatever its faction.
            if (c == null || !(c.GetComponent<BaseAI>() is MonsterAI)) return false;
            switch (c.m_faction)
            {
                case Character.Faction.Boss: case Character.Faction.ForestMonsters: case Character.Faction.Undead:
                case Character.Faction.Demon: case Character.Faction.MountainMonsters:
                case Character.Faction.SeaMonsters: case Character.Faction.PlainsMonsters:
                case Character.Faction.MistlandsMonsters: case Character.Faction.AshlandsMonsters:
                    return true;
                default:
                    return false;
            }
        }

        // Killing these changes neither the killer's notoriety nor karma. Players
        // are CharacterRecords anyway; a player-spawned creature is theirs.
        internal static bool NoAwards(Character c)
        {
            // Null is not exempt here. Callers check null separately.
            return c != null && (c.m_faction == Character.Faction.Players || c.m_faction == Character.Faction.PlayerSpawned);
        }
    }
}
