/*
 * Builds and runs a compendium page that previews the local player's overhead name plate and lets
 * them pick a skill title and a fame-and-karma style. Build copies the dialog text area's
 * placement onto a new inactive object, and Lay fills it with headings, a plate strip with a mock
 * health bar, two dropdowns and text fields. Show hides the borrowed text area and refreshes; Hide
 * reverses that. While active, the panel listens to LordsTitles.Changed, and Update refreshes when
 * marked dirty or after a second. The pick handlers write into TitleChoice and mark the page
 * dirty, so the next Update redraws it from the stored choice.
 */
using System;
using System.Collections.Generic;
using LordsLadies.Rules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static LordsLadies.Titles.CompendiumUi;

namespace LordsLadies.Titles
{
    // The page that shows what people see over your plate, and lets you choose. It takes the
    // place of the texts dialog's text area while it is up: it borrows that area's rect and
    // pictures, and hiding it brings the area back as it was.
    internal sealed class TitlesPanel : MonoBehaviour
    {
        // The two entries of the skill list that are not titles. They share the list of keys
        // with the titles' skills.
        private const string Hidden = "\u0001hidden";
        /// <summary>
        /// Both keys start with a control character, and OnSkillPicked tells them apart from skill
        /// keys by comparing values.
        /// </summary>
        private const string NoTitle = "\u0001none";

        /// <summary>
        /// Static, so it is shared by every panel: after the first failure, later refresh failures
        /// are not logged again.
        /// </summary>
        private static bool _updateFailed;
        /// <summary>
        /// Shared by both pick handlers, so the first failure in either one silences logging for
        /// the other.
        /// </summary>
        private static bool _pickFailed;

        internal TextsDialog Dialog;

        /// <summary>
        /// The dialog's own text area: Show deactivates it and Hide turns it back on.
        /// </summary>
        private GameObject _textArea;
        private TextMeshProUGUI _plate;
        private TextMeshProUGUI _note;
        private TextMeshProUGUI _standing;
        private TextMeshProUGUI _hints;
        private TMP_Dropdown _skill;
        private TMP_Dropdown _style;
        /// <summary>
        /// Parallel to the skill dropdown's options, index for index: "" for automatic, a skill
        /// key, Hidden or NoTitle.
        /// </summary>
        private readonly List<string> _skillChoices = new List<string>();
        private string _skillSignature;
        private string _styleSignature;
        /// <summary>
        /// Starts true so the first Update after enabling refreshes at once.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Unscaled seconds since the last Refresh; Update refreshes again once this reaches 1.
        /// </summary>
        private float _sinceRefresh;

        internal static TitlesPanel Build(TextsDialog dialog, RectTransform area, string name)
        {
            Transform middle = area.parent;
            RectTransform root = NewRect(name, middle);
            // Created inactive so adding the component does not run OnEnable, and subscribe,
            // before Show.
            root.gameObject.SetActive(false);
            root.anchorMin = area.anchorMin;
            root.anchorMax = area.anchorMax;
            root.pivot = area.pivot;
            root.anchoredPosition = area.anchoredPosition;
            root.sizeDelta = area.sizeDelta;
            // Sitting right after the area among its siblings draws the panel over the same spot.
            root.SetSiblingIndex(area.GetSiblingIndex() + 1);

            TitlesPanel panel = root.gameObject.AddComponent<TitlesPanel>();
            panel.Dialog = dialog;
            panel._textArea = area.gameObject;
            panel.Lay(dialog, area, root);
            return panel;
        }

        private void Lay(TextsDialog dialog, RectTransform area, RectTransform root)
        {
            // Falls back to 840 while the area's rect reports 100 or less, for example before
            // layout; then usable is 840 - 48 = 792.
            float width = area.rect.width > 100f ? area.rect.width : 840f;
            const float Inset = 24f;
            float usable = width - 2f * Inset;

            Image backing = area.GetComponent<Image>();
            Sprite surface = backing != null ? backing.sprite : null;
            Sprite blocker = null;

            // The close button's sprite becomes the dropdowns' blocker image; it stays null if the
            // button or its Image is missing.
            Transform closeButton = area.parent.Find("Closebutton");
            if (closeButton != null)
            {
                Image closeImage = closeButton.GetComponent<Image>();
                if (closeImage != null) blocker = closeImage.sprite;
            }

            TMP_Text body = dialog.m_textArea;
            TMP_Text topic = dialog.m_textAreaTopic != null ? dialog.m_textAreaTopic : body;
            // The plate text falls back to the topic face, and the topic face to the body face.
            TMP_Text plate = PlateFont() ?? topic;

            Color orange = new Color(1f, 0.718f, 0.361f);

            if (backing != null)
            {
                Image back = NewImage("Backing", root, backing.sprite, backing.color);
                back.type = backing.type;
                Stretch(back.rectTransform);
            }

            TextMeshProUGUI heading = NewText("Heading", root, topic, 26f, TextAlignmentOptions.MidlineLeft, orange);
            heading.fontStyle = FontStyles.Bold;
            heading.text = "How others see you";
            Place(heading.rectTransform, Inset, 14f, usable, 34f);

            const float stripTop = 54f;
            const float stripHeight = 128f;
            Image strip = NewImage("Plate strip", root, surface, new Color(0f, 0f, 0f, 0.78f));
            Place(strip.rectTransform, Inset, stripTop, usable, stripHeight);

            _plate = NewText("Plate", strip.transform, plate, 30f, TextAlignmentOptions.Bottom, orange);
            _plate.fontStyle = FontStyles.Bold;
            _plate.textWrappingMode = TextWrappingModes.NoWrap;
            Place(_plate.rectTransform, 8f, 6f, usable - 16f, stripHeight - 36f);

            const float barWidth = 148f;
            // With a strip 128 high, barTop is 100: the dark bar spans 102 to 115 and is 148 wide,
            // and the green bar sits 3 lower, 7 high, and is inset 4 on each side, so it is 140
            // wide.
            const float barTop = stripHeight - 28f;
            Place(NewImage("Health darken", strip.transform, null, new Color(0f, 0f, 0f, 0.27f)).rectTransform,
                (usable - barWidth) / 2f, barTop + 2f, barWidth, 13f);
            Place(NewImage("Health", strip.transform, null, new Color(0.263f, 1f, 0.125f)).rectTransform,
                (usable - barWidth + 8f) / 2f, barTop + 5f, barWidth - 8f, 7f);

            const float labelWidth = 250f;
            // 24 + 250 + 16 = 290, so with the 840 fallback each dropdown is 840 - 290 - 24 = 526
            // wide.
            const float field = Inset + labelWidth + 16f;
            float fieldWidth = width - field - Inset;

            TextMeshProUGUI skillLabel = NewText("Skill label", root, body, 20f, TextAlignmentOptions.MidlineLeft, Color.white);
            skillLabel.fontStyle = FontStyles.Bold;
            skillLabel.text = "Skill title";
            Place(skillLabel.rectTransform, Inset, 202f, labelWidth, 40f);

            _skill = NewDropdown("Skill title", root, body, blocker, surface);
            Place((RectTransform)_skill.transform, field, 202f, fieldWidth, 40f);
            _skill.onValueChanged.AddListener(OnSkillPicked);

            TextMeshProUGUI styleLabel = NewText("Style label", root, body, 20f, TextAlignmentOptions.MidlineLeft, Color.white);
            styleLabel.fontStyle = FontStyles.Bold;
            styleLabel.text = "Fame & karma title";
            Place(styleLabel.rectTransform, Inset, 252f, labelWidth, 40f);

            _style = NewDropdown("Fame and karma title", root, body, blocker, surface);
            Place((RectTransform)_style.transform, field, 252f, fieldWidth, 40f);
            _style.onValueChanged.AddListener(OnStylePicked);

            _note = NewText("Note", root, body, 16f, TextAlignmentOptions.MidlineLeft, new Color(1f, 0.55f, 0.45f));
            _note.fontStyle = FontStyles.Italic;
            Place(_note.rectTransform, field, 296f, fieldWidth, 26f);

            TextMeshProUGUI standingHeading = NewText("Standing heading", root, topic, 24f, TextAlignmentOptions.MidlineLeft, orange);
            standingHeading.fontStyle = FontStyles.Bold;
            standingHeading.text = "Your standing";
            Place(standingHeading.rectTransform, Inset, 334f, usable, 32f);

            _standing = NewText("Standing", root, body, 18f, TextAlignmentOptions.TopLeft, Color.white);
            Place(_standing.rectTransform, Inset, 372f, usable, 200f);

            // With the 641 fallback the hint line starts at 591, leaving 50 below it.
            float height = area.rect.height > 100f ? area.rect.height : 641f;
            _hints = NewText("Hints", root, body, 15f, TextAlignmentOptions.BottomLeft, new Color(0.75f, 0.75f, 0.75f));
            Place(_hints.rectTransform, Inset, height - 50f, usable, 36f);
        }

        // The name on a plate, in whichever face the game's HUD uses for it. Null when the
        // plate cannot be found, so the caller falls back to the compendium's own face.
        private static TMP_Text PlateFont()
        {
            EnemyHud hud = EnemyHud.instance;
            if (hud == null || hud.m_baseHudPlayer == null) return null;

            Transform name = hud.m_baseHudPlayer.transform.Find("Name");
            return name != null ? name.GetComponent<TMP_Text>() : null;
        }

        internal void Show()
        {
            // The text area is hidden before the panel shows, so the two are never visible
            // together.
            if (_textArea != null) _textArea.SetActive(false);

            _dirty = true;
            gameObject.SetActive(true);
            // Refreshing here, not waiting for Update, means the page is current on the frame it
            // appears.
            Refresh();
        }

        internal void Hide()
        {
            gameObject.SetActive(false);
            if (_textArea != null) _textArea.SetActive(true);
        }

        /// <summary>
        /// The handler is attached only while the panel is active; OnDisable and OnDestroy both
        /// detach it, and removing a handler that is not attached does nothing.
        /// </summary>
        private void OnEnable()
        {
            LordsTitles.Changed += OnTitlesChanged;
            _dirty = true;
        }

        private void OnDisable() { LordsTitles.Changed -= OnTitlesChanged; }

        private void OnDestroy() { LordsTitles.Changed -= OnTitlesChanged; }

        private void OnTitlesChanged() { _dirty = true; }

        private void Update()
        {
            try
            {
                GamepadInput();

                // Titles change on their own — a skill crossing 30 while this is open —
                // and the name over your head can change without a title changing at all,
                // so refresh often enough that the preview is never stale.
                _sinceRefresh += Time.unscaledDeltaTime;
                if (_dirty || _sinceRefresh >= 1f) Refresh();
            }
            catch (Exception exception)
            {
                if (!_updateFailed)
                    Plugin.Log.LogError($"[titles] the compendium page failed to refresh: {exception}");
                // Resetting the timer and the dirty flag makes a failing refresh retry about once
                // a second instead of every frame.
                _updateFailed = true;
                _sinceRefresh = 0f;
                _dirty = false;
            }
        }

        // D-pad left and right step the skill title dropdown round its entries, in list
        // order, wrapping at either end. Ignored while the list itself is showing, where the
        // buttons belong to it.
        private void GamepadInput()
        {
            if (!ZInput.IsExclusiveGamepadActive()) return;
            // While the list is open, the D-pad belongs to the list.
            if (_skill == null || !_skill.interactable || _skill.IsExpanded) return;

            int count = _skill.options.Count;
            // With no titles the list has only its placeholder entry, so there is nothing to step
            // through.
            if (count < 2) return;

            int step = ZInput.GetButtonDown("JoyDPadRight") ? 1
                : ZInput.GetButtonDown("JoyDPadLeft") ? -1 : 0;
            if (step == 0) return;

            // C# % keeps the sign, hence adding count: value 0 with step -1 and count 5 gives ((-1
            // % 5) + 5) % 5 = 4. Setting value raises onValueChanged, so OnSkillPicked stores the
            // choice.
            _skill.value = ((_skill.value + step) % count + count) % count;
        }

        private void Refresh()
        {
            // The flags are cleared first, so the early returns below still restart the one-second
            // wait.
            _dirty = false;
            _sinceRefresh = 0f;

            if (_plate == null || _skill == null || _style == null || _note == null || _standing == null) return;
            if (Player.m_localPlayer == null) return;

            // A null preview shows as an empty plate.
            _plate.text = TitleChoice.PreviewPlate() ?? "";

            RefreshSkill();
            RefreshStyle();

            _standing.text = CompendiumPage.StandingText();
            if (_hints != null) _hints.text = CompendiumPage.HintText();
        }

        // Rebuilt only when the options change and the list is closed: rebuilding while it is
        // open would close it, and the option signature keeps it from rebuilding every second
        // besides.
        private void RefreshSkill()
        {
            if (_skill.IsExpanded) return;

            List<string> options = new List<string>();
            List<string> keys = new List<string>();

            // Layout when titles are earned: index 0 is automatic and names earned[0], indices 1
            // to n are the earned titles, and n + 1 is Hidden. With skills Run and Swim, the keys
            // are "", Run, Swim and Hidden.
            List<TitleChoice.EarnedTitle> earned = TitleChoice.Earned();
            int shown;

            if (earned.Count == 0)
            {
                options.Add("No titles yet (reach 30 in a skill)");
                keys.Add(NoTitle);
                shown = 0;
            }
            else
            {
                options.Add("Automatic — " + earned[0].Title);
                keys.Add("");

                foreach (TitleChoice.EarnedTitle title in earned)
                {
                    options.Add(title.Title);
                    keys.Add(title.Skill);
                }

                options.Add("Hidden");
                keys.Add(Hidden);

                if (!TitleChoice.ShowSkillTitle)
                {
                    // Hidden is the last entry, index 3 in the two-title example.
                    shown = options.Count - 1;
                }
                else
                {
                    string chosen = TitleChoice.ChosenSkill;
                    int found = string.IsNullOrEmpty(chosen) ? -1
                        : earned.FindIndex(t => string.Equals(t.Skill, chosen, StringComparison.OrdinalIgnoreCase));
                    // ChosenSkill "swim" matches Swim at earned index 1 despite the case, and
                    // shows entry 2. An empty choice, or a skill no longer earned, falls back to
                    // the automatic entry 0.
                    shown = found < 0 ? 0 : found + 1;
                }
            }

            _skillChoices.Clear();
            // The keys are replaced on every refresh, even when SetOptions leaves the visible
            // options as they are.
            _skillChoices.AddRange(keys);
            SetOptions(_skill, options, shown, ref _skillSignature);
            // Disabled when the only entry is the no-titles placeholder.
            _skill.interactable = earned.Count > 0;
        }

        private void RefreshStyle()
        {
            List<string> options = new List<string>(StyleNames.Length);
            // A null Full prefix is taken to mean reputation is off, and then the styles are
            // listed without words.
            bool reputation = TitleChoice.PrefixWith(RepStyle.Full) != null;
            bool stuck = reputation && TitleChoice.StyleLocked();

            // Index i is cast to RepStyle, so StyleNames must follow the enum's order from 0.
            for (int i = 0; i < StyleNames.Length; i++)
            {
                if (!reputation)
                {
                    options.Add(StyleNames[i]);
                    continue;
                }

                string word = TitleChoice.PrefixWith((RepStyle)i) ?? "";

                // "Hidden" with nothing to show is left bare rather than marked "(nothing)".
                options.Add(i == (int)RepStyle.Hidden && word.Length == 0
                    ? StyleNames[i]
                    : StyleNames[i] + " — " + (word.Length > 0 ? word : "(nothing)"));
            }

            // The shown entry is the stored Style as an index into StyleNames.
            SetOptions(_style, options, (int)TitleChoice.Style, ref _styleSignature);
            _style.interactable = reputation && !stuck;

            // When reputation is off the dropdown is disabled whether or not the style is locked,
            // so only the server note shows.
            _note.text = !reputation
                ? "Needs a Lords & Ladies server with reputation on."
                : stuck ? "Your infamy cannot be hidden." : "";
        }

        /// <summary>
        /// The automatic entry has key "", so picking it stores an empty ChosenSkill with the title
        /// shown; RefreshSkill maps that back to entry 0.
        /// </summary>
        private void OnSkillPicked(int index)
        {
            try
            {
                if (index < 0 || index >= _skillChoices.Count) return;

                string key = _skillChoices[index];
                // The placeholder changes nothing and returns before the page is marked dirty.
                if (key == NoTitle) return;

                if (key == Hidden)
                {
                    TitleChoice.ShowSkillTitle = false;
                }
                else
                {
                    TitleChoice.ChosenSkill = key;
                    TitleChoice.ShowSkillTitle = true;
                }
            }
            catch (Exception exception)
            {
                if (!_pickFailed) Plugin.Log.LogError($"[titles] the skill title choice failed: {exception}");
                _pickFailed = true;
            }

            // Reached after a stored pick or a caught failure, not after the early returns, so the
            // next Update redraws from TitleChoice.
            _dirty = true;
        }

        private void OnStylePicked(int index)
        {
            try
            {
                if (index < 0 || index >= StyleNames.Length) return;
                // Ignores values arriving while the dropdown is disabled, when reputation is off
                // or the style is locked.
                if (!_style.interactable) return;

                TitleChoice.Style = (RepStyle)index;
            }
            catch (Exception exception)
            {
                if (!_pickFailed) Plugin.Log.LogError($"[titles] the fame and karma title choice failed: {exception}");
                _pickFailed = true;
            }

            _dirty = true;
        }

        /// <summary>
        /// The order matches RepStyle's values: Full, word only, rank only, Hidden.
        /// </summary>
        private static readonly string[] StyleNames = { "Full", "Word only", "Rank only", "Hidden" };
    }
}
