using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using LordsLadies.Reputation;
using LordsLadies.Rules;

namespace LordsLadies.Titles
{
    /// <summary>
    /// The Lords &amp; Ladies topic inside Odin's compendium.
    ///
    /// <para>The topic is an ordinary text entry: Odin's own sidebar lists it, and choosing it is
    /// Odin's own selection. That is the seam - this file adds one entry and one panel, and nothing
    /// about the dialog's geometry, its scrollbar, or Odin's own entries.</para>
    /// </summary>
    internal static class CompendiumPage
    {
        /// <summary>
        /// The sidebar label. OnShowText matches our entry by reference, not by this string, so
        /// another entry with the same title never opens the panel.
        /// </summary>
        internal const string Topic = "Lords & Ladies — Titles";

        /// <summary>
        /// Used to find and destroy a panel left under a dialog Odin rebuilt. Renaming it would
        /// leave old panels behind.
        /// </summary>
        private const string PanelName = "LordsLadies_TitlesPage";

        /// <summary>
        /// Replaced on every list rebuild, so only the newest inserted entry counts as ours.
        /// </summary>
        private static TextsDialog.TextInfo _topic;
        private static TitlesPanel _panel;
        /// <summary>
        /// Log-once flags, because these hooks run again each time the dialog is used.
        /// </summary>
        private static bool _listFailed;
        private static bool _showFailed;

        /// <summary>
        /// Adds the topic once Odin has built its own list, at the head of it.
        /// </summary>
        internal static void AddTopic(TextsDialog dialog)
        {
            try
            {
                // Without a local player the topic is left out of the list entirely.
                if (Player.m_localPlayer == null) return;

                // The text is a snapshot taken when the list is built. It stays as it is until
                // Odin rebuilds the list.
                _topic = new TextsDialog.TextInfo(Topic, FallbackText());
                // Index 0 puts the topic at the head of the sidebar, ahead of Odin's entries.
                dialog.m_texts.Insert(0, _topic);
            }
            catch (Exception e)
            {
                if (!_listFailed) Plugin.Log.LogError($"[titles] the compendium page could not be listed: {e}");
                _listFailed = true;
            }
        }

        /// <summary>
        /// Shows our panel for our topic, and hides it for anything else.
        /// </summary>
        internal static void OnShowText(TextsDialog dialog, TextsDialog.TextInfo text)
        {
            bool ours = text != null && ReferenceEquals(text, _topic);

            try
            {
                if (ours)
                {
                    TitlesPanel panel = PanelFor(dialog);
                    if (panel != null) panel.Show();
                }
                else if (_panel != null)
                {
                    _panel.Hide();
                }
            }
            catch (Exception e)
            {
                if (!_showFailed) Plugin.Log.LogError($"[titles] the compendium page failed: {e}");
                _showFailed = true;

                // Never leave an empty right-hand pane over whatever Odin is showing.
                try { if (_panel != null) _panel.Hide(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The live panel under the dialog's text area, built on first use.
        /// </summary>
        private static TitlesPanel PanelFor(TextsDialog dialog)
        {
            // A panel is reused only while it belongs to this dialog instance. A re-created dialog
            // gets a new one.
            if (_panel != null && _panel.Dialog == dialog) return _panel;

            // Cleared first, so a failed build leaves null rather than a panel tied to an old
            // dialog.
            _panel = null;

            RectTransform area = (RectTransform)TextArea(dialog);
            if (area == null || area.parent == null) return null;

            // A dialog Odin re-created still has the panel's name on a sibling of its old area.
            Transform stale = area.parent.Find(PanelName);
            // Unity's Destroy is deferred to the end of the frame, so the stale panel and the new
            // one share the name until then.
            if (stale != null) UnityEngine.Object.Destroy(stale.gameObject);

            _panel = TitlesPanel.Build(dialog, area, PanelName);
            return _panel;
        }

        /// <summary>
        /// Odin's right pane - the parent of the scroll rect that holds the text.
        ///
        /// <para>Walked up from the text component rather than read off a field: the scroll rect
        /// holds the <i>content</i>, its parent is the area, and that parent is what the panel
        /// should sit behind - a child of the content would scroll away with the words.</para>
        /// </summary>
        private static Transform TextArea(TextsDialog dialog)
        {
            if (dialog.m_textArea == null) return null;

            // Inactive parents are included, so the scroll rect is still found while the dialog is
            // hidden.
            ScrollRect scroll = dialog.m_textArea.GetComponentInParent<ScrollRect>(true);
            Transform area = scroll != null ? scroll.transform.parent : null;

            // If no scroll rect is found, the scrollbar's parent stands in as the area.
            if (area == null && dialog.m_rightScrollbar != null) area = dialog.m_rightScrollbar.transform.parent;

            return area as RectTransform;
        }

        /// <summary>
        /// The whole page as one string, the entry's own text. The panel is the page.
        /// </summary>
        private static string FallbackText()
        {
            var sb = new StringBuilder();
            sb.Append("<color=#FFB75C>How others see you</color>\n");
            sb.Append(TitleChoice.PreviewPlate() ?? "").Append("\n\n");
            sb.Append(StandingText()).Append("\n\n");
            sb.Append(HintText());
            return sb.ToString();
        }

        /// <summary>Where the other two ways to choose are pressed - taken from config, not hard-coded.</summary>
        internal static string HintText()
        {
            // This default stays if reading the config throws. It becomes null when no key is
            // bound, which drops the cycle phrase.
            string cycle = "Shift+F8";
            try
            {
                KeyboardShortcut key = LordsConfig.CycleTitleKey.Value;
                if (key.MainKey == KeyCode.None)
                {
                    cycle = null;
                }
                else
                {
                    var parts = new List<string>();
                    foreach (KeyCode modifier in key.Modifiers)
                        parts.Add(modifier.ToString().Replace("Left", "").Replace("Right", ""));
                    parts.Add(key.MainKey.ToString());
                    cycle = string.Join("+", parts);
                }
            }
            catch (Exception) { }

            return "Also: click a skill in the Skills panel, or use the <color=#FFB75C>title</color> "
                 + "console command" + (cycle != null ? ", or <color=#FFB75C>" + cycle + "</color> to cycle." : ".");
        }

        /// <summary>Fame, karma, and the title those earn - or why none has one yet.</summary>
        internal static string StandingText()
        {
            Player player = Player.m_localPlayer;
            ReputationWire.MeState mine = ReputationClient.Mine;

            if (player == null || mine == null)
            {
                string notoriety = LordsTitles.LocalNotoriety;
                string colour = LordsTitles.LocalNotorietyColor;
                string line = "No fame or karma yet: this world's server does not run Lords & Ladies with "
                    + "reputation on, or has not answered.";
                // The colour line is added only when both strings are non-null.
                return notoriety == null || colour == null ? line : line + "\nName colour: <color=" + colour + ">" + notoriety + "</color>";
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            // The synced standing decides the form of the title. Without one, player model 1
            // counts as female.
            bool female = ReputationClient.TryGet(player.GetPlayerID(), out ReputationClient.Standing standing)
                ? standing.Female : player.GetPlayerModel() == 1;
            string title = ReputationTitles.Prefix(mine.Fame, mine.Karma, female);

            var sb = new StringBuilder();
            // Invariant N0 prints 12345 as "12,345". Positive karma gets a "+", a negative value
            // already carries "-", and zero gets neither.
            sb.Append("Fame <b>").Append(mine.Fame.ToString("N0", inv)).Append("</b>      ")
              .Append("Karma <b>").Append(mine.Karma > 0 ? "+" : "").Append(mine.Karma.ToString("N0", inv))
              .Append("</b>\n");
            sb.Append("Standing: ").Append(title.Length > 0 ? "<b>" + title + "</b>" : "no title yet").Append('\n');
            sb.Append("Name colour: <color=").Append(ReputationTitles.Colour(mine.Notoriety)).Append('>')
              .Append(ReputationTitles.Describe(mine.Notoriety)).Append("</color>\n");
            sb.Append("Murder counts: ").Append(mine.ShortTerm).Append(" short-term, ")
              .Append(mine.LongTerm).Append(" long-term (red at ").Append(LordsConfig.RepRedAtCounts.Value).Append(')');

            if (mine.ShortTerm > 0)
                sb.Append("\n    the next short-term count falls after ")
                  .Append((mine.ShortRemaining / 3600f).ToString("0.0", inv))
                  .Append(" more hours of play");
            if (mine.LongTerm > 0)
                sb.Append("\n    the next long-term count falls after ")
                  .Append((mine.LongRemaining / 3600f).ToString("0.0", inv))
                  .Append(" more hours of play");

            // At one second or less the line is dropped, so no "Grey for 1 more seconds" remains
            // when the countdown is about to end.
            if (mine.CriminalRemaining > 1f)
                sb.Append("\n<color=").Append(ReputationTitles.Colour(Notoriety.Grey)).Append(">Grey for ")
                  .Append(mine.CriminalRemaining.ToString("0", inv)).Append(" more seconds.</color>");

            return sb.ToString();
        }
    }

    /// <summary>
    /// The topic in Odin's own list - the one place Odin decides what its sidebar holds.
    ///
    /// <para>A postfix, so it runs after whatever other builds have done to this method, and the
    /// topic is added to <i>their</i> list too. It adds to <c>m_texts</c> and nothing else.</para>
    /// </summary>
    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
    internal static class CompendiumListPatch
    {
        /// <summary>
        /// A postfix, so the entry goes into the list after Odin and any other patches have filled
        /// it.
        /// </summary>
        private static void Postfix(TextsDialog __instance) { CompendiumPage.AddTopic(__instance); }
    }

    /// <summary>
    /// Showing a text - ours shows the panel, any other hides it.
    /// </summary>
    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.ShowText), new Type[] { typeof(TextsDialog.TextInfo) })]
    internal static class CompendiumShowPatch
    {
        private static void Postfix(TextsDialog __instance, TextsDialog.TextInfo text)
        {
            // Runs on every text shown, so choosing any other entry hides our panel.
            CompendiumPage.OnShowText(__instance, text);
        }
    }
}
