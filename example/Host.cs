/*
 * Plays the host of a game session for a plugin: LoadPlugin puts the plugin on a game object,
 * StartWorld destroys what the previous world left and builds a server, creature templates, HUD
 * components, two dialogs and the local player, and Run takes typed lines one at a time. A line
 * starting with a slash goes to Verb, other text goes to the game console, and every line then
 * advances the game by one 0.1 second frame. The dialogs StartWorld keeps are the ones the skills,
 * click, compendium and pick verbs read, so StartWorld must come before those verbs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LordsLadies.Example
{
    /// <summary>
    /// The host's part: loads the plugin as BepInEx would, starts a world with this process as its
    /// server and the local player in it, runs frames, and turns typed lines into the game's calls.
    /// </summary>
    public static class Host
    {
        /// <summary>When set, /wait lets the game run in real time, frame by frame.</summary>
        public static bool RealTime;

        /// <summary>
        /// Holds the plugin's game object; after UnloadPlugin the destroyed object compares equal
        /// to null, so LoadPlugin can make a fresh one.
        /// </summary>
        private static GameObject s_plugin;
        /// <summary>
        /// Everything StartWorld created, destroyed as a batch by the next StartWorld.
        /// </summary>
        private static readonly List<GameObject> s_world = new List<GameObject>();
        /// <summary>
        /// s_skills serves /skills and /click, s_texts serves /compendium and /pick; both stay null
        /// until StartWorld runs.
        /// </summary>
        private static SkillsDialog s_skills;
        private static TextsDialog s_texts;

        /// <summary>A GameObject gets the Plugin component, as BepInEx loads it: Awake runs.</summary>
        public static void LoadPlugin()
        {
            // A second call while the plugin lives does nothing, so Awake runs once per load.
            if (s_plugin != null) return;
            s_plugin = new GameObject("BepInEx_Manager");
            s_plugin.AddComponent<Plugin>();
        }

        public static void UnloadPlugin() => UnityEngine.Object.Destroy(s_plugin);

        /// <summary>A world hosted here (not dedicated), with the game's screens and creatures, and
        /// the local player in it. A world already running ends first.</summary>
        public static void StartWorld(string player, bool female, string world)
        {
            // An earlier world is shut down and given one frame before its objects are destroyed
            // below.
            if (ZNet.instance != null) ZNet.instance.Shutdown();
            FrameLoop.Run(0.1f);
            // Players made by Player.Create are not in s_world, so they are gathered too; ToList
            // fixes the set before any object is destroyed.
            foreach (GameObject go in s_world.Concat(Player.GetAllPlayers().Select(p => p.gameObject)).ToList()) UnityEngine.Object.Destroy(go);
            s_world.Clear();

            // Each skill name gets a display word under its lowercased key, so a SkillType named
            // Abc gets the key skill_abc, which shows Abc.
            foreach (string skill in Enum.GetNames(typeof(Skills.SkillType))) Localization.instance.AddWord("skill_" + skill.ToLower(), skill);
            GameObject net = Keep(new GameObject("_NetScene"));
            net.AddComponent<ZNet>().StartServer(new World { m_worldName = world }, false);
            ZNetScene scene = net.AddComponent<ZNetScene>();
            // Creature templates that Kill spawns by name; the last argument chooses MonsterAI
            // over BaseAI, so Boar and Deer get BaseAI and the rest get MonsterAI.
            Prefab(scene, "Boar", Character.Faction.ForestMonsters, 10f, false);
            Prefab(scene, "Deer", Character.Faction.ForestMonsters, 10f, false);
            Prefab(scene, "Neck", Character.Faction.ForestMonsters, 5f, true);
            Prefab(scene, "Greyling", Character.Faction.ForestMonsters, 20f, true);
            Prefab(scene, "Greydwarf", Character.Faction.ForestMonsters, 40f, true);
            Prefab(scene, "Troll", Character.Faction.ForestMonsters, 600f, true);
            Prefab(scene, "Eikthyr", Character.Faction.Boss, 500f, true);
            GameObject hud = Keep(new GameObject("_GameMain"));
            hud.AddComponent<MessageHud>();
            hud.AddComponent<Console>();
            hud.AddComponent<UnifiedPopup>();
            hud.AddComponent<EnemyHud>();
            // Both dialogs are built with a RectTransform, are made once per world and are reused
            // by every later verb that reads them.
            s_skills = Keep(new GameObject("SkillsDialog", typeof(RectTransform))).AddComponent<SkillsDialog>();
            s_texts = Keep(new GameObject("TextsDialog", typeof(RectTransform))).AddComponent<TextsDialog>();

            // The local user's id comes from the player name through SteamId, so the same name
            // yields the same id on every run, as joiners' ids do in /join.
            UserInfo.GetLocalUser().UserId = new Splatform.PlatformUserID("Steam", SteamId(player));
            Player.m_localPlayer = Player.Create(player, female);
            // One known text, so the compendium has a topic for ShowCompendium's first entry.
            Player.m_localPlayer.m_knownTexts["Odin's ravens"] = "Hugin and Munin watch over the wanderer.";
        }

        /// <summary>
        /// Registers an object for teardown by the next StartWorld and hands it back, so creation
        /// and registration fit in one expression.
        /// </summary>
        private static GameObject Keep(GameObject go)
        {
            s_world.Add(go);
            return go;
        }

        private static void Prefab(ZNetScene scene, string name, Character.Faction faction, float health, bool monster)
        {
            GameObject go = Keep(new GameObject(name));
            // The template stays inactive, so the components added below get no Awake or OnEnable
            // on it.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            Character c = go.AddComponent<Character>();
            c.m_faction = faction;
            c.m_health = health;
            go.AddComponent(monster ? typeof(MonsterAI) : typeof(BaseAI));
            scene.m_prefabs.Add(go);
        }

        /// <summary>
        /// A fixed ten-digit prefix plus seven digits from the name's stable hash: the uint cast
        /// turns a hash of -1 into 4294967295, which gives 4967295, and D7 pads smaller remainders
        /// with zeros, so 42 becomes 0000042.
        /// </summary>
        public static string SteamId(string name) => "7656119800" + ((uint)name.GetStableHashCode() % 10000000).ToString("D7");

        /// <summary>One typed line: a console line, or a verb; then one frame runs.</summary>
        public static void Run(string line)
        {
            // Trimmed first so that leading spaces do not hide the slash of a verb.
            line = line.Trim();
            // Any exception, from a missing word, a number that does not parse or the game itself,
            // is reported as not understood, and the frame below still runs.
            try
            {
                // For "/wait  2" the split drops the empty entry and gives ["wait", "2"]; an empty
                // line reaches neither branch, and only the frame runs.
                if (line.StartsWith("/")) Verb(line.Substring(1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                else if (line.Length > 0) Console.instance.TryRunCommand(line);
            }
            catch (Exception e) { Say("Not understood: " + line + " (" + e.Message + ")"); }
            FrameLoop.Run(0.1f);
        }

        /// <summary>
        /// w[0] is the verb and the rest are its arguments; a missing argument throws an index
        /// error that Run reports.
        /// </summary>
        private static void Verb(string[] w)
        {
            Player me = Player.m_localPlayer;
            switch (w[0])
            {
                case "spawn": me.OnSpawned(); break;
                // Numbers are read with the invariant culture, so 1.5 means the same under any
                // locale.
                case "wait": Wait(float.Parse(w[1], CultureInfo.InvariantCulture)); break;
                case "skill": me.GetSkills().SetSkillLevel(SkillType(w[1]), float.Parse(w[2], CultureInfo.InvariantCulture)); break;
                // Keys are joined with '+' and matched to KeyCode names ignoring case, so
                // leftcontrol+f1 gives LeftControl and F1.
                case "key": Input.Press(w[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray()); break;
                // The joiner is female only when the third word is exactly female; its id comes
                // from its name, as the host's does.
                case "join": ZNet.instance.Connect(w[1], w.Length > 2 && w[2] == "female", SteamId(w[1])); break;
                case "leave": ZNet.instance.Disconnect(ZNet.instance.GetPeerByPlayerName(w[1])); break;
                case "pvp": Named(w[1]).SetPVP(w[2] == "on"); break;
                case "kill": Kill(w); break;
                case "hit":
                    // The local player takes a hit credited to the named player, 10 damage unless
                    // a third word gives the amount.
                    me.RPC_Damage(ZNet.GetUID(), new HitData { m_attacker = Named(w[1]).GetZDOID(), m_damage = w.Length > 2 ? float.Parse(w[2], CultureInfo.InvariantCulture) : 10f });
                    break;
                case "die": Named(w.Length > 1 ? w[1] : "me").OnDeath(); break;
                case "revive":
                    Player p = Named(w.Length > 1 ? w[1] : "me");
                    // The dead flag on the player's ZDO is cleared, then health is set to the
                    // maximum.
                    p.m_nview.GetZDO().Set(ZDOVars.s_dead, false);
                    p.SetHealth(p.GetMaxHealth());
                    break;
                // yes answers true and any other word answers false; Press returning false means
                // no popup was waiting.
                case "popup": if (!UnifiedPopup.Press(w[1] == "yes")) Say("No popup is asking."); break;
                case "plates": EnemyHud.instance.UpdateHuds(); break;
                case "skills": ShowSkills(); break;
                // Rows are numbered from 1 as /skills prints them, so /click 1 presses
                // m_elements[0] of the last Setup.
                case "click": s_skills.m_elements[int.Parse(w[1]) - 1].GetComponent<Button>().onClick.Invoke(); break;
                case "compendium": ShowCompendium(); break;
                case "pick": Pick(w[1], int.Parse(w[2])); break;
                case "save": ZNet.instance.Save(); break;
                case "quit": ZNet.instance.Shutdown(); break;
                default: Say("Unknown verb /" + w[0]); break;
            }
        }

        /// <summary>
        /// Frames of 0.1 seconds run while the counter, starting at 0.1, stays below seconds. /wait
        /// 1 gives about nine frames here, the exact count depending on float rounding, and Run
        /// adds one more. A value of 0.1 or less runs none here.
        /// </summary>
        public static void Wait(float seconds)
        {
            for (float t = 0.1f; t < seconds; t += 0.1f)
            {
                // A tenth of a second of sleep matches each 0.1 second frame to the clock.
                if (RealTime) Thread.Sleep(100);
                FrameLoop.Run(0.1f);
            }
        }

        // A skill of the game by its name, else another mod's skill keyed by the name's hash.
        private static Skills.SkillType SkillType(string name) =>
            Enum.TryParse(name, true, out Skills.SkillType t) ? t : (Skills.SkillType)Math.Abs(name.GetStableHashCode());

        /// <summary>
        /// me means the local player; any other name must match a player's name exactly, or else an
        /// ArgumentException goes up to Run's report.
        /// </summary>
        private static Player Named(string name) =>
            name == "me" ? Player.m_localPlayer
            : Player.GetAllPlayers().Find(p => p.GetPlayerName() == name) ?? throw new ArgumentException("no player " + name);

        // A creature of the world's prefabs dies, struck in turn by the named players.
        private static void Kill(string[] w)
        {
            // For /kill Troll 3 Alice Bob the level is 3 and Alice and Bob strike; when the third
            // word is not a whole number it is read as the first striker's name.
            bool hasLevel = w.Length > 2 && int.TryParse(w[2], out _);
            List<Player> strikers = w.Skip(hasLevel ? 3 : 2).Select(Named).ToList();
            if (strikers.Count == 0) strikers.Add(Player.m_localPlayer);
            // The creature appears at the local player's position; a name with no prefab raises an
            // error.
            GameObject go = ZNetScene.instance.Spawn(w[1], Player.m_localPlayer.transform.position) ?? throw new ArgumentException("no prefab " + w[1]);
            Character creature = go.GetComponent<Character>();
            creature.m_level = hasLevel ? int.Parse(w[2]) : 1;
            // Each hit is the creature's current health divided by the number of strikers still to
            // come: with three strikers the divisors are 3, 2 and 1, so the last hit equals all
            // the health left.
            for (int i = 0; i < strikers.Count; i++)
                creature.RPC_Damage(ZNet.GetUID(), new HitData { m_attacker = strikers[i].GetZDOID(), m_damage = creature.GetHealth() / (strikers.Count - i) });
        }

        private static void ShowSkills()
        {
            // After Setup for the local player, each row prints as its number, the text of its
            // child named name, and its tooltip with line breaks turned into " / ".
            s_skills.Setup(Player.m_localPlayer);
            for (int i = 0; i < s_skills.m_elements.Count; i++)
            {
                GameObject row = s_skills.m_elements[i];
                Say(string.Format("{0}. {1} | {2}", i + 1, Utils.FindChild(row.transform, "name").GetComponent<TMP_Text>().text,
                    row.GetComponent<UITooltip>().m_text.Replace("\n", " / ")));
            }
        }

        private static void ShowCompendium()
        {
            // The list is refreshed and the first topic is shown, so the texts printed below
            // belong to that topic.
            s_texts.UpdateTextsList();
            Say("Topics: " + string.Join(" | ", s_texts.m_texts.Select(t => t.m_topic)));
            s_texts.ShowText(s_texts.m_texts[0]);
            // Active texts outside any dropdown are printed with every line indented; dropdown
            // captions are left to the next loop.
            foreach (TMP_Text t in s_texts.gameObject.GetComponentsInChildren<TMP_Text>(false))
                if (t.GetComponentInParent<TMP_Dropdown>(true) == null && t.text.Length > 0) Say("  " + t.text.Replace("\n", "\n  "));
            // Each active dropdown prints as its name, then its options by index with the current
            // one starred, as in [Skill title] *0 A | 1 B.
            foreach (TMP_Dropdown d in s_texts.gameObject.GetComponentsInChildren<TMP_Dropdown>(false))
                Say("  [" + d.name + "] " + string.Join(" | ", d.options.Select((o, i) => (i == d.value ? "*" : "") + i + " " + o.text)));
        }

        private static void Pick(string which, int option)
        {
            // skill selects the Skill title dropdown and any other word selects the Fame and karma
            // title one; First throws when no active dropdown has that name.
            string name = which == "skill" ? "Skill title" : "Fame and karma title";
            TMP_Dropdown d = s_texts.gameObject.GetComponentsInChildren<TMP_Dropdown>(false).First(x => x.name == name);
            d.value = option;
            // The option is read back through d.value, so what prints is the value the dropdown
            // kept, not the number typed.
            Say("[" + name + "] " + d.options[d.value].text);
        }

        private static void Say(string text) => System.Console.WriteLine(text);
    }
}
