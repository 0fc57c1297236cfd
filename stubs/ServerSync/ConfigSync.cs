// Stands in for ServerSync, the library that sends a server's settings to its clients and locks
// them there. In one process there is no client to send to: it keeps the entries it is given
// and answers whether this process holds the true values.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigSync(string name) { }

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public bool ModRequired { get; set; }
        public bool IsLocked { get; set; }

        /// <summary>True while this process is the server, or in no multiplayer session.</summary>
        public bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry) => m_entries.Add(configEntry);
    }
}
