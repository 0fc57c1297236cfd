// Stands in for the game's characters: creatures and players whose health, death, identity and
// PvP live in their ZDO, the blows they take, and the players' skills.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Health, death, identity and PvP are kept in the ZDO of m_nview rather than in fields. Awake adds
/// each character to a static list, which HitData.GetAttacker searches by ZDOID, and copies
/// m_health into both max and current health; Player.Create sets m_health to 100 before
/// SetActive(true). RPC_Damage marks a player attacker, lowers health and calls OnDeath at zero or
/// below, and a dead character ignores further blows.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players = 0, ForestMonsters = 1, Undead = 2, Demon = 3, MountainMonsters = 4, SeaMonsters = 5,
        PlainsMonsters = 6, Boss = 7, MistlandsMonsters = 8, PlayerSpawned = 9, AshlandsMonsters = 10,
    }

    internal static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction;
    /// <summary>Base health: what the creature starts with.</summary>
    public float m_health = 10f;
    public int m_level = 1;
    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_maxHealth, m_health);
        zdo.Set(ZDOVars.s_health, m_health);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_nview.GetZDO().GetBool("tamed");
    public int GetLevel() => m_level;
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, 0f);
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f);
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, health);
    public bool IsDead() => m_nview.GetZDO().GetBool(ZDOVars.s_dead, false);

    /// <summary>A blow, run on the victim's owner: the attacker is marked on the victim, the
    /// health falls, and at none left the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || IsDead()) return;
        if (hit.GetAttacker() is Player attacker)
            m_nview.GetZDO().Set(ZDOVars.s_attackers + attacker.GetPlayerName(), true);
        SetHealth(GetHealth() - hit.m_damage);
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>A player lies dead; a creature is removed from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (IsPlayer())
        {
            SetHealth(0f);
            m_nview.GetZDO().Set(ZDOVars.s_dead, true);
            return;
        }
        ZDOMan.instance.DestroyZDO(m_nview.GetZDO());
        Destroy(gameObject);
    }
}

public class BaseAI : MonoBehaviour { }

public class MonsterAI : BaseAI { }

public class HitData
{
    public ZDOID m_attacker;
    public float m_damage;
    public bool m_ignorePVP;

    public Character GetAttacker() => Character.s_characters.Find(c => c.GetZDOID() == m_attacker);
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>The compendium texts this player has found, topic to text.</summary>
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>A player character with a fresh ZDO: its id, name and model.</summary>
    public static Player Create(string name, bool female)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Skills>();
        Player player = go.AddComponent<Player>();
        player.m_health = 100f;
        go.SetActive(true);
        ZDO zdo = player.m_nview.GetZDO();
        zdo.Set(ZDOVars.s_playerID, (long)(uint)name.GetStableHashCode());
        zdo.Set(ZDOVars.s_playerName, name);
        zdo.Set(ZDOVars.s_modelIndex, female ? 1 : 0);
        return player;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "...";
    public int GetPlayerModel() => m_nview.GetZDO().GetInt(ZDOVars.s_modelIndex, 0);
    public Skills GetSkills() => GetComponent<Skills>();
    public bool IsPVPEnabled() => m_nview.GetZDO().GetBool(ZDOVars.s_pvp, false);
    public void SetPVP(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_pvp, enabled);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => GetPlayerName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    public void Message(MessageHud.MessageType type, string msg) =>
        MessageHud.instance?.ShowMessage(type, msg, 0, null, false, true);
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows, Unarmed, Dodge, Sneak,
        ElementalMagic, BloodMagic, Pickaxes, WoodCutting, Fishing, Cooking, Farming, Crafting,
    }

    public class SkillDef
    {
        public SkillType m_skill;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
    }

    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill s) ? s.m_level : 0f;

    /// <summary>The host sets a skill's level; a skill not held yet is learned.</summary>
    public void SetSkillLevel(SkillType skillType, float level)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill s))
            m_skillData[skillType] = s = new Skill { m_info = new SkillDef { m_skill = skillType } };
        s.m_level = level;
    }
}
