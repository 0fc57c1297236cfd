// Stands in for the game's world state: ZDOs (values under hashed keys, a position and an
// owner), their manager, the network views and prefab scene, the world and where it saves.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Keeps a game world in memory: ZDOs hold bool, int, long, float and string values under string
/// hashes, plus a position and an owner. ZDOMan numbers new ZDOs per process and forgets destroyed
/// ones. Every ZNetView takes a fresh ZDO owned by this process when it wakes, and ZNetScene spawns
/// registered prefabs by name. A ZDO getter falls back to the default when a hash is missing or
/// holds another type. Cloud worlds save under worlds and local ones under worlds_local, in the
/// working directory.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public static ZDOID None => new ZDOID(0L, 0u);
    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private bool m_valid = true;
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;

    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue) => Get(hash, defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    /// <summary>A new ZDO owned by this process.</summary>
    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++m_nextId) };
        zdo.SetOwner(ZNet.GetUID());
        zdo.SetPosition(position);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.Invalidate();
        m_objects.Remove(zdo.m_uid);
    }
}

public class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_pvp = "pvp".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    /// <summary>The prefix of a creature's per-player "struck it" flag, followed by the player's name.</summary>
    public static readonly string s_attackers = "attacker_";
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // A live object gets its ZDO when it wakes, owned by this process.
    private void Awake() { m_zdo = ZDOMan.instance.CreateNewZDO(transform.position); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.GetUID();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);

    /// <summary>A live copy of a prefab at a place, with a fresh ZDO owned by this process.</summary>
    public GameObject Spawn(string name, Vector3 position)
    {
        GameObject prefab = GetPrefab(name);
        if (prefab == null) return null;
        GameObject go = Instantiate(prefab, null, false);
        go.transform.position = position;
        go.SetActive(true);
        return go;
    }
}

public class World
{
    public string m_worldName = "";
    public bool m_menu;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
}

public class FileHelpers
{
    public enum FileSource { Local = 1, Cloud = 3 }
}

public class SaveSystem
{
    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source) =>
        Path.GetFullPath(source == FileHelpers.FileSource.Cloud ? "worlds" : "worlds_local");
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every machine and every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class Utils
{
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.gameObject.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
