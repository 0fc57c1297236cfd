/*
 * Adds title choosing to the game's Skills dialog. After SkillsDialog.Setup, Decorate attaches a
 * SkillsPanelRow to each row, binds it to the row's label, tooltip and button, and records which
 * skill it shows. Refresh then redraws each row's mark and tooltip from TitleChoice's earned
 * titles, chosen skill and visibility flag. A row click goes through Click, which updates
 * TitleChoice, posts a top-left message and refreshes. A LordsTitles.Changed subscription, added
 * once, refreshes the last decorated dialog while it is visible, and exceptions caught on these
 * paths are logged once through Fail.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LordsLadies.Rules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LordsLadies.Titles;

// Put the title choice on the game's Skills panel: a click on a skill row with an earned title
// chooses which title hangs on the nameplate, and the rows mark the title being worn.
internal static class SkillsPanel
{
    /// <summary>
    /// The rich-text colour used for both the marks and the tooltip hints.
    /// </summary>
    const string Gold = "#c9b458";

    /// <summary>
    /// _dialog is the last dialog decorated, which title changes refresh; _listening keeps the
    /// Changed subscription to one; _failed limits error logging to the first exception.
    /// </summary>
    static SkillsDialog _dialog;
    static bool _listening;
    static bool _failed;

    // The marks, picked once from what the row's font can draw.
    static string _chosenMark, _autoMark;

    internal static void Decorate(SkillsDialog dialog, Player player)
    {
        // Only the local player's dialog is decorated; every other case returns untouched.
        if (dialog == null || player == null || player != Player.m_localPlayer || dialog.m_elements == null)
            return;
        var skills = player.GetSkills();
        if (skills == null) return;

        var list = skills.GetSkillList();

        // Rows follow the skill list's order, but a row whose displayed name belongs to exactly
        // one skill is matched by that name instead.
        var byName = new Dictionary<string, Skills.Skill>();
        var collided = new HashSet<string>();
        foreach (var sk in list)
        {
            if (sk?.m_info == null) continue;
            // The key is the localized text of "$skill_" plus the lower-cased enum name, which is
            // what each row's label is compared against below.
            var displayName = Localization.instance.Localize("$skill_" + sk.m_info.m_skill.ToString().ToLower());
            // A name seen twice goes into collided while the first skill keeps its dictionary
            // slot; collided names are never used for matching, so those rows fall back to list
            // position.
            if (byName.ContainsKey(displayName)) { collided.Add(displayName); continue; }
            byName.Add(displayName, sk);
        }

        for (int i = 0; i < dialog.m_elements.Count; i++)
        {
            var go = dialog.m_elements[i];
            if (go == null) continue;

            var row = go.GetComponent<SkillsPanelRow>();
            if (row == null) row = go.AddComponent<SkillsPanelRow>();

            // The flag is reset first, so a row skipped below is left alone by Refresh even if an
            // earlier Setup captured a skill for it.
            row.HasSkill = false;
            if (i >= list.Count) continue;
            if (!go.activeSelf) continue;
            if (!row.Bind(dialog)) continue;

            var skill = list[i];
            // For example, if the row at index 3 sits beside list[3] but its label reads the
            // unique localized name of another skill, that other skill wins; position is only the
            // fallback.
            if (row.Name != null && byName.TryGetValue(row.Name.text, out var named) && !collided.Contains(row.Name.text))
                skill = named;
            if (skill?.m_info != null)
                row.Capture(skill.m_info.m_skill);
        }

        _dialog = dialog;
        // The subscription is added only on the first decorate, so repeated Setup calls never
        // stack handlers.
        if (!_listening)
        {
            LordsTitles.Changed += OnTitlesChanged;
            _listening = true;
        }
        Refresh(dialog);
    }

    internal static void Refresh(SkillsDialog dialog)
    {
        var player = Player.m_localPlayer;
        if (dialog == null || dialog.m_elements == null || player == null) return;
        var skills = player.GetSkills();
        if (skills == null) return;

        var earned = TitleChoice.Earned();
        bool show = TitleChoice.ShowSkillTitle;
        var chosen = TitleChoice.ChosenSkill;
        // chosenIdx is where the chosen skill sits in earned, compared case-insensitively; it is
        // -1 when nothing is chosen or the choice is not earned.
        int chosenIdx = string.IsNullOrEmpty(chosen) ? -1 : earned.FindIndex(e => Same(e.Skill, chosen));
        // wearing is -1 when titles are hidden or none are earned, otherwise the chosen entry,
        // otherwise entry 0, which the hint text calls the automatic, highest title; with titles
        // shown and an unearned choice, chosenIdx is -1 and wearing is 0.
        int wearing = !show || earned.Count == 0 ? -1 : (chosenIdx >= 0 ? chosenIdx : 0);

        foreach (var go in dialog.m_elements)
        {
            if (go == null) continue;
            var row = go.GetComponent<SkillsPanelRow>();
            if (row == null || !row.HasSkill) continue;

            // EarnedIndex also returns -1 when the row's level is below the title threshold.
            int idx = EarnedIndex(row.Type, skills, earned);
            string mark = null, hint = null;
            if (idx >= 0)
            {
                string title = earned[idx].Title;
                // There are three cases: the row is the explicit pick (filled mark), the automatic
                // wear (hollow mark), or another earned title (hint only); rows with no earned
                // title get neither.
                if (idx == wearing && chosenIdx >= 0)
                {
                    mark = Mark(row.Name, true);
                    hint = "<color=" + Gold + ">Wearing: " + title + "</color>\nClick to go back to automatic (your highest title).";
                }
                else if (idx == wearing)
                {
                    mark = Mark(row.Name, false);
                    hint = "<color=" + Gold + ">Wearing: " + title + "</color> (automatic, your highest)\nClick to keep wearing it.";
                }
                else
                {
                    hint = "<color=" + Gold + ">Click to wear: " + title + "</color>";
                    if (!show) hint += "\n(Your title is hidden; this shows it again.)";
                }
            }
            // Null mark and hint restore the row's base name and tooltip, which clears any earlier
            // decoration.
            row.Draw(mark, hint);
        }
    }

    internal static void Click(SkillsPanelRow row)
    {
        try
        {
            var player = Player.m_localPlayer;
            if (row == null || !row.HasSkill || player == null) return;
            var skills = player.GetSkills();
            if (skills == null) return;

            var earned = TitleChoice.Earned();
            int idx = EarnedIndex(row.Type, skills, earned);
            if (idx < 0) return;
            string skill = earned[idx].Skill;

            string msg;
            // Clicking the chosen row while titles are shown clears the choice; any other click,
            // including the chosen row while titles are hidden, shows titles and picks this skill.
            if (TitleChoice.ShowSkillTitle && Same(TitleChoice.ChosenSkill, skill))
            {
                // Wearing your pick: the same row again goes back to automatic, which is the
                // highest title.
                TitleChoice.ChosenSkill = "";
                var current = TitleChoice.CurrentSkillTitle();
                msg = current != null ? "Title: automatic (" + current + ")" : "Title: automatic";
            }
            else
            {
                TitleChoice.ShowSkillTitle = true;
                TitleChoice.ChosenSkill = skill;
                // When CurrentSkillTitle gives null, the row's earned title is shown instead.
                msg = "Title: " + (TitleChoice.CurrentSkillTitle() ?? earned[idx].Title);
            }

            player.Message(MessageHud.MessageType.TopLeft, msg);
            // Refresh through row.Dialog redraws every row, so the mark leaves the row that held
            // it before.
            Refresh(row.Dialog);
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    internal static void Fail(Exception e)
    {
        // Only the first exception is logged; later ones return silently.
        if (_failed) return;
        _failed = true;
        Plugin.Log?.LogError($"[titles] skills panel: {e}");
    }

    static void OnTitlesChanged()
    {
        try
        {
            // Only a visible dialog is redrawn; a hidden one is redrawn the next time Setup runs
            // Decorate.
            if (_dialog != null && _dialog.gameObject.activeInHierarchy)
                Refresh(_dialog);
        }
        catch (Exception e) { Fail(e); }
    }

    static int EarnedIndex(Skills.SkillType type, Skills skills, List<TitleChoice.EarnedTitle> earned)
    {
        // No earned titles, or a level under SkillTitles.NoTitleBelow, means no entry, even if the
        // list names this skill.
        if (earned.Count == 0) return -1;
        if (LevelOf(skills, type) < SkillTitles.NoTitleBelow) return -1;
        for (int i = 0; i < earned.Count; i++)
            if (Matches(earned[i].Skill, type)) return i;
        return -1;
    }

    static bool Matches(string name, Skills.SkillType type)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // A name matches by its enum name (case-sensitive) or, failing that, when the absolute
        // stable hash of the name equals the type's number; Math.Abs throws OverflowException for
        // int.MinValue, which is caught as no match.
        if (Enum.TryParse<Skills.SkillType>(name, false, out var parsed) && parsed == type) return true;
        try { return Math.Abs(name.GetStableHashCode()) == (int)type; }
        catch (OverflowException) { return false; }
    }

    // A skill the player holds no data for counts as level 0.
    static double LevelOf(Skills skills, Skills.SkillType type)
    {
        // SkillType.None returns 0 without a lookup, and GetSkillLevel is called only for a skill
        // with data and info.
        if (type == Skills.SkillType.None) return 0;
        return skills.m_skillData != null && skills.m_skillData.TryGetValue(type, out var s) && s?.m_info != null
            ? skills.GetSkillLevel(type) : 0;
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    static string Mark(TMP_Text text, bool chosen)
    {
        // The first call picks both marks from that row's font and caches them for every later row
        // and dialog; when a star glyph is missing, » and * are used, and the choice is logged
        // once.
        if (_chosenMark == null)
        {
            var font = text != null ? text.font : null;
            _chosenMark = HasGlyph(font, '★') ? "★" : "»";
            _autoMark = HasGlyph(font, '☆') ? "☆" : "*";
            Plugin.Log?.LogInfo($"[titles] skills panel marks: chosen '{_chosenMark}', automatic '{_autoMark}' (font {(font != null ? font.name : "none")})");
        }
        var mark = chosen ? _chosenMark : _autoMark;
        // With rich text on, the mark is coloured and followed by a space; otherwise it is the
        // plain mark plus a space, which Draw prepends to the base name.
        return text != null && text.richText ? "<color=" + Gold + ">" + mark + "</color> " : mark + " ";
    }

    static bool HasGlyph(TMP_FontAsset font, char c)
    {
        try
        {
            // tryAddCharacter lets a dynamic font asset add the glyph on demand; without it, TMP's
            // global fallback fonts are checked, and any exception counts as the glyph being
            // missing.
            if (font != null && font.HasCharacter(c, searchFallbacks: true, tryAddCharacter: true))
                return true;
            var fallbacks = TMP_Settings.fallbackFontAssets;
            if (fallbacks != null)
                foreach (var f in fallbacks)
                    if (f != null && f.HasCharacter(c, searchFallbacks: true, tryAddCharacter: true))
                        return true;
        }
        catch (Exception) { }
        return false;
    }
}

// One per skill row. Each row carries its own skill, remembers the name and tooltip it was
// built with, and unhooks its click when destroyed.
internal sealed class SkillsPanelRow : MonoBehaviour
{
    /// <summary>
    /// Name and Tooltip are looked up once by Bind and reused; HasSkill and Type say whether, and
    /// which, skill the row currently stands for.
    /// </summary>
    internal SkillsDialog Dialog;
    internal TMP_Text Name;
    internal UITooltip Tooltip;
    internal bool HasSkill;
    internal Skills.SkillType Type;

    /// <summary>
    /// The base name and tooltip are saved before any mark or hint, so Draw always builds on
    /// undecorated values instead of stacking marks.
    /// </summary>
    string _baseName, _baseTopic, _baseTooltip;
    Vector2 _tooltipAt;
    Button _button;

    internal bool Bind(SkillsDialog dialog)
    {
        Dialog = dialog;
        if (Name == null)
        {
            // The label is looked up once; a row with no child called name stays unbound, and Bind
            // returns false.
            var label = Utils.FindChild(transform, "name");
            Name = label != null ? label.GetComponent<TMP_Text>() : null;
        }
        if (Tooltip == null)
            Tooltip = GetComponentInChildren<UITooltip>();
        if (_button == null)
        {
            _button = GetComponent<Button>();
            // The listener is added once per row component however often Setup reruns, and it is
            // removed in OnDestroy.
            if (_button != null) _button.onClick.AddListener(OnClick);
        }
        return Name != null;
    }

    internal void Capture(Skills.SkillType type)
    {
        Type = type;
        HasSkill = true;
        // The base name is taken afresh on each Decorate call, from the label's text at that
        // moment.
        _baseName = Name.text;
        if (Tooltip != null)
        {
            _baseTopic = Tooltip.m_topic;
            _baseTooltip = Tooltip.m_text;
            // The tooltip sits level with the row, a little above it, and no higher than 255.
            var rt = transform as RectTransform;
            // For example, a row at local y 100 gives a tooltip offset of 110, and a row at 300 is
            // capped to 255.
            _tooltipAt = new Vector2(0f, Math.Min(255f, (rt != null ? rt.localPosition.y : 0f) + 10f));
        }
    }

    internal void Draw(string mark, string hint)
    {
        if (Name != null)
            Name.text = mark != null ? mark + _baseName : _baseName;
        if (Tooltip != null && Dialog != null)
        {
            // With no hint the base tooltip is restored; a hint is appended after a blank line, or
            // stands alone when the base is empty.
            var text = hint == null ? _baseTooltip
                : string.IsNullOrEmpty(_baseTooltip) ? hint : _baseTooltip + "\n\n" + hint;
            // Tooltip.Set receives the saved topic, the text, the dialog's tooltip anchor and the
            // offset from Capture, with nulls passed as empty strings.
            Tooltip.Set(_baseTopic ?? "", text ?? "", Dialog.m_tooltipAnchor, _tooltipAt);
        }
    }

    void OnClick() => SkillsPanel.Click(this);

    void OnDestroy()
    {
        if (_button != null) _button.onClick.RemoveListener(OnClick);
    }
}

// Decorate once the panel is built, so the row loop has the finished rows to walk. A low
// priority lets other postfixes on SkillsDialog.Setup run first.
[HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
internal static class SkillsPanelPatch
{
    [HarmonyPriority(Priority.Low)]
    static void Postfix(SkillsDialog __instance, Player player)
    {
        try { SkillsPanel.Decorate(__instance, player); }
        catch (Exception e) { SkillsPanel.Fail(e); }
    }
}
