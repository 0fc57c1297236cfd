// Stands in for the game's screens: the console and its command table, the HUD messages, the
// popup stack, the Skills panel, the compendium, the enemy HUD's name plates and the
// localization. What they show is printed to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Console lines, HUD messages, popups, plates and dialogs are written to standard output or to
/// plain fields instead of drawn. Each ConsoleCommand adds itself under its lower-cased name when
/// constructed, a later one replacing an earlier one of the same name, and the static constructor
/// adds help this way. TryRunCommand looks the first word up case-insensitively and hands the
/// trimmed rest over as ArgsAll, so "Help  x " runs help with "x". Popups form a stack, and Press
/// runs the top yes/no popup's callback without removing it. Localize swaps in each $word the host
/// added and leaves the others as they are.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        public string ArgsAll;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// Only the command, description and action are kept; isCheat, onlyServer, onlyAdmin and
        /// the other flags are ignored, so none of them holds a command back here, unlike the
        /// game's console, which refuses cheat commands until devcommands is on.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool hideBehindDevCommands = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        internal void Run(ConsoleEventArgs args) => m_action(args);
    }

    static Terminal()
    {
        new ConsoleCommand("help", "Shows the console commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description);
        });
    }

    public void AddString(string text) => System.Console.WriteLine(text);

    /// <summary>A line typed into the console: the command named by its first word runs.</summary>
    public void TryRunCommand(string text)
    {
        string line = text.Trim();
        int space = line.IndexOf(' ');
        string name = space < 0 ? line : line.Substring(0, space);
        if (!commands.TryGetValue(name.ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + name);
            return;
        }
        command.Run(new ConsoleEventArgs
        {
            ArgsAll = space < 0 ? "" : line.Substring(space + 1).Trim(),
            Context = this,
        });
    }
}

public class Console : Terminal
{
    public static Console instance { get; private set; }
    private void Awake() { instance = this; }
    public void Print(string text) => AddString(text);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool showIfAlreadyShowing, bool notifyCompendium) =>
        System.Console.WriteLine("[hud] " + Localization.instance.Localize(text));
}

public delegate void PopupButtonCallback();

public class PopupBase
{
    public readonly string m_header;
    public readonly string m_text;
    protected PopupBase(string header, string text) { m_header = header; m_text = text; }
}

public class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback m_yesCallback;
    public readonly PopupButtonCallback m_noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback) : base(header, text)
    {
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();

    private void Awake() { instance = this; }

    public static bool IsAvailable() => instance != null;
    public static bool IsVisible() => instance != null && instance.m_popups.Count > 0;

    public static void Push(PopupBase popup)
    {
        instance.m_popups.Push(popup);
        System.Console.WriteLine("[popup] " + popup.m_header + ": " + popup.m_text + (popup is YesNoPopup ? " [yes/no]" : ""));
    }

    public static void Pop()
    {
        if (IsVisible()) instance.m_popups.Pop();
    }

    /// <summary>The host presses yes or no on the popup shown; false when none asks.</summary>
    public static bool Press(bool yes)
    {
        if (!IsVisible() || !(instance.m_popups.Peek() is YesNoPopup popup)) return false;
        (yes ? popup.m_yesCallback : popup.m_noCallback)();
        return true;
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text, RectTransform anchor, Vector2 fixedPosition)
    {
        m_topic = topic;
        m_text = text;
    }
}

public class SkillsDialog : MonoBehaviour
{
    public List<GameObject> m_elements = new List<GameObject>();
    public RectTransform m_tooltipAnchor;

    /// <summary>A row per skill: a button with a "name" text and a tooltip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        foreach (GameObject e in m_elements) Destroy(e);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            var row = new GameObject("SkillElement", typeof(RectTransform), typeof(Button));
            row.transform.SetParent(transform, false);
            string name = Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLower());
            var label = new GameObject("name", typeof(RectTransform));
            label.transform.SetParent(row.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = name;
            UITooltip tooltip = row.AddComponent<UITooltip>();
            tooltip.m_topic = name;
            tooltip.m_text = "Level " + Math.Floor(skill.m_level);
            m_elements.Add(row);
        }
    }
}

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;
        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
    }

    public List<TextInfo> m_texts = new List<TextInfo>();
    public TMP_Text m_textArea;
    public TMP_Text m_textAreaTopic;
    public Scrollbar m_rightScrollbar;

    // The right pane: a text area (an Image) whose scroll view's content holds the text, beside
    // the topic and the close button.
    private void Awake()
    {
        Transform texts = Child("Texts", transform);
        m_textAreaTopic = Child("Topic", texts).gameObject.AddComponent<TextMeshProUGUI>();
        Transform area = Child("TextArea", texts);
        area.gameObject.AddComponent<Image>();
        Transform scroll = Child("ScrollArea", area);
        scroll.gameObject.AddComponent<ScrollRect>();
        m_textArea = Child("Text", Child("Content", scroll)).gameObject.AddComponent<TextMeshProUGUI>();
        m_rightScrollbar = Child("Scrollbar", area).gameObject.AddComponent<Scrollbar>();
        Child("Closebutton", texts).gameObject.AddComponent<Image>();
    }

    private static Transform Child(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    /// <summary>The list of the texts the local player has found.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        m_texts.Clear();
        foreach (KeyValuePair<string, string> known in Player.m_localPlayer.m_knownTexts)
            m_texts.Add(new TextInfo(Localization.instance.Localize(known.Key), Localization.instance.Localize(known.Value)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextInfo text)
    {
        m_textAreaTopic.text = text.m_topic;
        m_textArea.text = text.m_text;
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_baseHudPlayer;
    private readonly Dictionary<Character, string> m_huds = new Dictionary<Character, string>();

    private void Awake()
    {
        instance = this;
        m_baseHudPlayer = new GameObject("BaseHudPlayer");
        m_baseHudPlayer.SetActive(false);
        var name = new GameObject("Name", typeof(RectTransform));
        name.transform.SetParent(m_baseHudPlayer.transform, false);
        name.AddComponent<TextMeshProUGUI>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c) => m_huds[c] = c is Player p ? p.GetHoverName() : c.name;

    /// <summary>Draws a plate for each player, the local one as the others see it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds()
    {
        m_huds.Clear();
        foreach (Player p in Player.GetAllPlayers()) ShowHud(p);
        foreach (string plate in m_huds.Values) System.Console.WriteLine("[plate] " + plate.Replace("\n", "\n        "));
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_settingsPrefab;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_settingsPrefab;
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Each $token the host has a translation for is replaced by it.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public class ZInput
{
    private static readonly HashSet<string> s_buttonsDown = new HashSet<string>();
    private static bool s_gamepad;

    public static bool IsExclusiveGamepadActive() => s_gamepad;
    public static bool GetButtonDown(string name) => s_buttonsDown.Contains(name);
}
