/*
 * Declares every setting of the mod as a BepInEx config entry in two sections, titles and
 * reputation, and keeps each entry in a static field for the rest of the mod to read. Init binds
 * them all against one ConfigFile and must run before any field or SkillNouns is used, because the
 * fields stay null until then. Settings with a range carry it in their ConfigDescription, so
 * BepInEx keeps their values inside those bounds. LordsSync builds its list of machine-local
 * settings from these section names and key strings.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using LordsLadies.Rules;
using UnityEngine;

namespace LordsLadies;

/// <summary>
/// The settings file, one section per feature.
/// </summary>
internal static class LordsConfig
{
    /// <summary>
    /// The number prefixes set the order of the sections. LordsSync joins these section names with
    /// key names to pick out the settings that are not synced, so renaming a section or key here
    /// means renaming it there too.
    /// </summary>
    internal const string TitlesSection = "01 Titles";
    internal const string RepSection = "02 Reputation";

    /// <summary>
    /// These are null until Init binds them, so reading .Value before that throws a
    /// NullReferenceException.
    /// </summary>
    internal static ConfigEntry<bool> ShowMyTitle;
    internal static ConfigEntry<KeyboardShortcut> ToggleTitleKey;
    internal static ConfigEntry<KeyboardShortcut> CycleTitleKey;
    internal static ConfigEntry<string> SkillNounList;
    internal static ConfigEntry<float> TitleHeartbeatSeconds;

    // "02 Reputation": fame, karma and notoriety. The settings marked "Server:"
    // are the server's rules.
    internal static ConfigEntry<bool> RepEnabled;
    internal static ConfigEntry<bool> RepShowOnPlates;
    internal static ConfigEntry<float> RepShortTermHours;
    internal static ConfigEntry<float> RepLongTermHours;
    internal static ConfigEntry<int> RepRedAtCounts;
    internal static ConfigEntry<float> RepCriminalSeconds;
    internal static ConfigEntry<int> RepKarmaPerCount;
    internal static ConfigEntry<float> RepCreditRadius;
    internal static ConfigEntry<int> RepMaxAwardsPerMinute;
    internal static ConfigEntry<bool> RepDeathFameLoss;
    internal static ConfigEntry<bool> RepLog;

    internal static void Init(ConfigFile cfg)
    {
        ShowMyTitle = cfg.Bind(TitlesSection, "Show My Title", true,
            "Your skill title (\"Master Blacksmith\") is shown on your plate and to the other players. " +
            "It stays earned when hidden: this only hides or shows it.");
        // Both shortcuts default to F8, and the cycle shortcut adds LeftShift as a modifier.
        ToggleTitleKey = cfg.Bind(TitlesSection, "Toggle Title Key",
            new KeyboardShortcut(KeyCode.F8),
            "The key that shows or hides your title.");
        CycleTitleKey = cfg.Bind(TitlesSection, "Cycle Title Key",
            new KeyboardShortcut(KeyCode.F8, KeyCode.LeftShift),
            "The key that steps through the titles you have earned: automatic (your highest), then each one in " +
            "turn, then automatic again. The choice is saved in the character.");
        // The default comes from SkillTitles.DefaultNouns and is written to the file when the key
        // is absent.
        SkillNounList = cfg.Bind(TitlesSection, "Skill Nouns", SkillTitles.DefaultNouns,
            "Skill=Noun pairs, comma separated. The skill is its English name: a Valheim skill " +
            "(Swords, Pickaxes, ...) or a Smoothbrain skill (Blacksmithing, Mining, ...). " +
            "The noun is the profession in the title; the level word (Neophyte ... Grand Master) " +
            "comes from the skill's level.");
        // Bound without a range, unlike the server settings below, so any float in the file is
        // accepted as it stands.
        TitleHeartbeatSeconds = cfg.Bind(TitlesSection, "Title Heartbeat Seconds", 60f,
            "How often this client sends its title again, so a player who joins later learns every title " +
            "within this many seconds.");

        RepEnabled = cfg.Bind(RepSection, "Enabled", true,
            "Fame, karma and notoriety: kills award fame and karma, the fame and karma title " +
            "(\"The Glorious Lord\") and a blue, grey or red name show on every plate, and murders outside the safe " +
            "havens count. The server decides all of it; on a client this only turns the display off. " +
            "Takes effect at once.");
        RepShowOnPlates = cfg.Bind(RepSection, "Show On Plates", true,
            "Show other players' fame and karma title (\"The Glorious Lord\") and the colour of their name " +
            "(blue innocent, grey criminal, red murderer) on their plates.");
        // Short term allows 0.1 to 1000 hours and long term 0.1 to 10000. BepInEx clamps a value
        // outside a range to the nearest bound, so 0 becomes 0.1.
        RepShortTermHours = cfg.Bind(RepSection, "Short Term Murder Hours", 8f,
            new ConfigDescription("Server: hours of play before a short-term murder count falls.",
                new AcceptableValueRange<float>(0.1f, 1000f)));
        RepLongTermHours = cfg.Bind(RepSection, "Long Term Murder Hours", 40f,
            new ConfigDescription("Server: hours of play before a long-term murder count falls. The clocks run only " +
                "while the player is connected.",
                new AcceptableValueRange<float>(0.1f, 10000f)));
        RepRedAtCounts = cfg.Bind(RepSection, "Red At Counts", 5,
            new ConfigDescription("Server: long-term murder counts that make a player red, a murderer.",
                new AcceptableValueRange<int>(1, 100)));
        RepCriminalSeconds = cfg.Bind(RepSection, "Criminal Seconds", 120f,
            new ConfigDescription("Server: how long striking an innocent keeps a player grey; each new blow starts it again.",
                new AcceptableValueRange<float>(5f, 3600f)));
        // The range -5000 to 0 keeps this factor from ever being positive. At the default of
        // -1000, three long-term counts give -3000 under the rule in its description.
        RepKarmaPerCount = cfg.Bind(RepSection, "Karma Per Murder Count", -1000,
            new ConfigDescription("Server: a reported murder sets the killer's karma to this times their long-term counts.",
                new AcceptableValueRange<int>(-5000, 0)));
        RepCreditRadius = cfg.Bind(RepSection, "Kill Credit Radius", 100f,
            new ConfigDescription("Server: how near (metres) to a creature's death a player who struck it, or a " +
                "member of their party, must be to share the fame and karma.",
                new AcceptableValueRange<float>(10f, 1000f)));
        RepMaxAwardsPerMinute = cfg.Bind(RepSection, "Max Awards Per Minute", 120,
            new ConfigDescription("Server: the most kill awards one player is given in a minute. A creature's owner " +
                "reports its death, so this bounds what a modified client could credit.",
                new AcceptableValueRange<int>(1, 10000)));
        RepDeathFameLoss = cfg.Bind(RepSection, "Death Costs Fame", true,
            "Server: dying costs a tenth of the player's fame, when they are brought back to life (it is deepened by the fame itself, " +
            "so 5,000 becomes 4,450). " +
            "Off, and no death costs fame.");
        // Together with the three title settings, this key is in LordsSync's machine-local list,
        // so each machine keeps its own value. Every other entry here is synced from the server.
        RepLog = cfg.Bind(RepSection, "Log Events", false,
            "Log every award, crime, death and report (server) and every notice (client): for testing.");
    }

    /// <summary>The title bank, parsed from the cfg list.</summary>
    internal static List<KeyValuePair<string, string>> SkillNouns()
    {
        // Reads the entry's current value at each call, so it must come after Init. The parsing
        // itself is left to SkillTitles.ParseNouns.
        return SkillTitles.ParseNouns(SkillNounList.Value);
    }
}
