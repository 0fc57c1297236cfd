using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using ServerSync;

namespace LordsLadies;

/// <summary>
/// What the cfg says is the server's choice, not this machine's.
///
/// The server's settings travel to the clients, and ServerSync locks every
/// one of them to what the server holds. What one machine does with them (its
/// key bindings, whether its own title shows, its logging) stays with that
/// machine, and is not sent.
/// </summary>
internal static class LordsSync
{
    // The one ConfigSync named for the mod, to all clients.
    internal static readonly ConfigSync Instance = new ConfigSync("weldevex.lordsladies")
    {
        DisplayName = "Lords & Ladies",
        CurrentVersion = "0.2.0",
        // Players without the mod may still join.
        ModRequired = false,
        IsLocked = true,
    };

    // Machine-local, never from the server.
    private static readonly HashSet<string> LocalKeys = new HashSet<string>
    {
        LordsConfig.TitlesSection + "|" + "Show My Title",
        LordsConfig.TitlesSection + "|" + "Toggle Title Key",
        LordsConfig.TitlesSection + "|" + "Cycle Title Key",
        LordsConfig.RepSection + "|" + "Log Events",
    };

    /// <summary>
    /// The key is "Section|Key" and must match the names passed to Bind exactly.
    /// </summary>
    internal static bool IsLocal(ConfigDefinition d)
    {
        return LocalKeys.Contains(d.Section + "|" + d.Key);
    }

    internal static void Init(ConfigFile cfg)
    {
        s_cfg = cfg;
        // AddConfigEntry is generic, so it is called through reflection with
        // each entry's own value type.
        var add = typeof(ConfigSync).GetMethod("AddConfigEntry");
        int synced = 0;
        int localOnly = 0;
        // Every setting not listed as local is synced, so a newly bound one becomes the server's
        // by default.
        foreach (ConfigDefinition def in new List<ConfigDefinition>(cfg.Keys))
        {
            if (IsLocal(def))
            {
                localOnly++;
                continue;
            }
            ConfigEntryBase entry = cfg[def];
            // Called with the entry's own type: a ConfigEntry<float> goes through
            // AddConfigEntry<float>.
            add.MakeGenericMethod(entry.SettingType).Invoke(Instance, new object[] { entry });
            synced++;
        }
        Plugin.Log.LogInfo($"[sync] {synced} settings are the server's (locked: admins only), " +
            $"{localOnly} stay on this machine");

        // Edits to the cfg on disk are picked up while the game runs: the
        // watcher flags a change, and Tick reads the file again once the
        // writes have settled.
        try
        {
            s_watcher = new FileSystemWatcher(Path.GetDirectoryName(cfg.ConfigFilePath), Path.GetFileName(cfg.ConfigFilePath))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true,
            };
            s_watcher.Changed += OnFile;
            // Created and Renamed are handled too, for editors that save by writing a new file and
            // renaming it over the old one.
            s_watcher.Created += OnFile;
            s_watcher.Renamed += OnFile;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[sync] the cfg is not watched ({e.Message}): edits are read at the next start");
        }
    }

    private static ConfigFile s_cfg;
    private static FileSystemWatcher s_watcher;
    /// <summary>
    /// Volatile because the watcher raises its events on another thread while Tick runs on the
    /// game's.
    /// </summary>
    private static volatile bool s_changed;
    private static DateTime s_changedAt;

    private static void OnFile(object sender, FileSystemEventArgs e)
    {
        // The time is written before the flag, and every event moves it, so a burst of writes
        // keeps pushing the re-read back.
        s_changedAt = DateTime.UtcNow;
        s_changed = true;
    }

    /// <summary>
    /// Called from Update: reads the edited cfg again, once the write has
    /// been quiet for half a second - an editor saves in several steps, and the
    /// re-read of the first one would be torn or missing what comes next.
    /// </summary>
    internal static void Tick()
    {
        if (!s_changed) return;
        // With events at 0.0 s and 0.3 s, the file is read no earlier than 0.8 s.
        if ((DateTime.UtcNow - s_changedAt).TotalSeconds < 0.5) return;
        // Cleared before the read, so a change that lands during Reload sets it again and is read
        // on a later tick.
        s_changed = false;
        // A file missing at this moment drops the change until the watcher reports another.
        if (s_cfg == null || !File.Exists(s_cfg.ConfigFilePath)) return;
        // Only the source of truth reads the file again; elsewhere the locked
        // values come from the server.
        if (!Instance.IsSourceOfTruth) return;
        try
        {
            s_cfg.Reload();
            Plugin.Log.LogInfo("[sync] the cfg changed on disk and was read again" +
                (ZNet.instance != null && ZNet.instance.IsServer() ? ": the players get the new values" : ""));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[sync] the cfg could not be read again: {e.Message}");
        }
    }
}
