/*
 * Implements the console command that lists titles, chooses and hides them, and sets the
 * reputation style. Register adds the command, which hands its whole argument text to Run. Run
 * checks that a world and a character exist, then dispatches on the first word to List, Wear,
 * SetStyle or the auto, hide and show cases. Every choice is written through TitleChoice, whose
 * setters prompt the broadcaster, and every reply goes back line by line through the say callback.
 * Worn, WornIndex and WornIsAutomatic share a single rule for which earned title counts as worn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using LordsLadies.Rules;

namespace LordsLadies.Titles
{
    /// <summary>
    /// The title command: choose which of the titles the character has earned is
    /// worn, switch the skill title off entirely, and choose how much of the
    /// reputation titles their nameplate shows.
    /// </summary>
    internal static class TitleCommands
    {
        private const string Help =
            "title: your titles, numbered, and how your nameplate looks to others. "
            + "title <number> or title <part of a skill or title> wears that one; "
            + "title auto wears your highest. title hide | show hides or shows your skill title. "
            + "title style full | word | rank | hidden: how much of your fame and karma title shows "
            + "(\"The Glorious Lord\", \"The Glorious\", \"Lord\", nothing). An infamous standing always shows in full.";

        /// <summary>Steps to the next earned skill title (and after the last one to
        /// automatic) and shows what is worn now.</summary>
        internal static void CycleAndShow()
        {
            // Cycle writes the new choice first, and Worn then reads it back, so the message
            // matches what is now chosen.
            TitleChoice.Cycle();
            string worn = Worn();
            // When the skill title is hidden, the chosen title is still named, along with the key
            // that shows it.
            string message = worn == null
                ? "No titles earned yet"
                : "Title: " + worn + (TitleChoice.ShowSkillTitle ? "" : " (hidden: " + ToggleKey + " shows it)");
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, message, 0, null, false, true);
        }

        internal static void Register()
        {
            try
            {
                // Null argument text becomes empty, so Run lists the titles. The returned list
                // feeds the console's completion of the first word.
                new Terminal.ConsoleCommand(
                    "title",
                    "Choose the title you wear (Lords & Ladies): title help",
                    args => Run(args.ArgsAll ?? "", text => args.Context.AddString(text)),
                    false, false, false, false, false, false,
                    () => new List<string> { "auto", "hide", "show", "style", "help" },
                    false, false, false);
            }
            catch (Exception e)
            {
                // If registration fails, the error is logged and the game carries on without the
                // command.
                Plugin.Log.LogError(
                    $"[titles] the title command could not be registered: {e}");
            }
        }

        internal static void Run(string line, Action<string> say)
        {
            // Both guards come first because every branch below reads the local player or its
            // data.
            if (ZNet.instance == null) { say("Not in a world: the title command needs your character in a world."); return; }
            if (Player.m_localPlayer == null) { say("No character yet (still loading, or waiting to respawn): try again in a moment."); return; }

            // Runs of spaces collapse, so an argument text of "  2 " reads as the single word 2.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                List(say);
                return;
            }
            // Only the first word is a keyword, compared case-insensitively. Any other first word
            // is taken as a title to wear.
            switch (words[0].ToLowerInvariant())
            {
                case "help":
                case "?":
                    say(Help);
                    break;
                case "auto":
                case "automatic":
                    // This clears the choice rather than naming the current highest title, so the
                    // worn title follows whichever one is highest later.
                    TitleChoice.ChosenSkill = "";
                    string worn = Worn();
                    say(worn != null
                        ? "You wear your highest title: " + worn + "."
                        : "Automatic: you will wear your highest title once you earn one.");
                    SayHiddenNote(say);
                    break;
                case "hide":
                    TitleChoice.ShowSkillTitle = false;
                    say("Your skill title is hidden. You keep it: title show (or " + ToggleKey + ") brings it back.");
                    break;
                case "show":
                    TitleChoice.ShowSkillTitle = true;
                    string now = Worn();
                    say(now != null
                        ? "Your skill title shows: " + now + "."
                        : "Your skill title shows once you earn one (a skill on the title list at 30).");
                    break;
                case "style":
                    // Everything after style is rejoined with single spaces, so "style word only"
                    // reaches the parser as "word only".
                    SetStyle(words.Length > 1 ? string.Join(" ", words, 1, words.Length - 1) : "", say);
                    break;
                default:
                    // The whole line is the spec, so both a number and a multi-word title work.
                    Wear(string.Join(" ", words), say);
                    break;
            }
        }

        // ------------------------------------------------------------------
        // The list
        // ------------------------------------------------------------------

        private static void List(Action<string> say)
        {
            var earned = TitleChoice.Earned();
            // The worn index and whether it is automatic are worked out once and reused for every
            // row.
            int worn = WornIndex(earned);
            bool auto = WornIsAutomatic(earned);
            if (earned.Count == 0)
            {
                say("No titles earned yet: a skill on the title list gives one at 30.");
            }
            else
            {
                say("Your titles (title <number> to wear one, title auto for the highest):");
                for (int i = 0; i < earned.Count; i++)
                {
                    // Example: with skill B chosen among earned A and B, row 2 is marked worn.
                    // With no choice, row 1 is marked worn (automatic).
                    string mark = i == worn
                        ? (auto ? "   <- worn (automatic)" : "   <- worn")
                        : "";
                    say(string.Format("  {0}. {1} ({2}){3}", i + 1, earned[i].Title, earned[i].Skill, mark));
                }
            }
            if (!TitleChoice.ShowSkillTitle)
                say("Your skill title is hidden (title show, or " + ToggleKey + ", brings it back).");

            RepStyle style = TitleChoice.Style;
            // A null Full prefix means no standing is known, so the style is reported without a
            // preview.
            if (TitleChoice.PrefixWith(RepStyle.Full) == null)
                say("Fame and karma title: " + StyleName(style) + ". You have no standing on this server yet (it does not run Lords & Ladies, or reputation is off).");
            else
            {
                string showing = TitleChoice.PrefixWith(style);
                say("Fame and karma title: " + StyleName(style) + ", showing " + Quote(showing)
                    + (TitleChoice.StyleLocked() && style != RepStyle.Full ? " (in full: an infamous standing cannot be hidden)." : "."));
            }
            say("Others see:");
            // Each line of the tag-stripped plate becomes its own indented row.
            foreach (string row in PlainPlate())
                say("  " + row);
        }

        // ------------------------------------------------------------------
        // Wearing one
        // ------------------------------------------------------------------

        private static void Wear(string spec, Action<string> say)
        {
            var earned = TitleChoice.Earned();
            if (earned.Count == 0)
            {
                say("No titles earned yet: a skill on the title list gives one at 30.");
                return;
            }

            int index = -1;
            // Numbers are 1-based as in the list and parsed with the invariant culture. Zero,
            // negatives and numbers past the count are refused.
            if (int.TryParse(spec, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                if (number < 1 || number > earned.Count)
                {
                    say(string.Format("There is no title {0}: you have {1} (title lists them).", number, earned.Count));
                    return;
                }
                index = number - 1;
            }
            else
            {
                // Exact first, so typing the skill name picks that skill even when
                // another earned title also contains the word.
                var exact = new List<int>();
                var partial = new List<int>();
                for (int i = 0; i < earned.Count; i++)
                {
                    // A spec equal to a skill or a title, ignoring case, is an exact match.
                    // Otherwise, the spec appearing anywhere in either counts as a partial match.
                    if (string.Equals(earned[i].Skill, spec, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(earned[i].Title, spec, StringComparison.OrdinalIgnoreCase))
                        exact.Add(i);
                    else if (Contains(earned[i].Skill, spec) || Contains(earned[i].Title, spec))
                        partial.Add(i);
                }
                // Partial matches are used only when nothing matched exactly. Example: if the spec
                // equals one earned skill and also appears inside another title, only the first is
                // exact, and it is worn without asking.
                var hits = exact.Count > 0 ? exact : partial;
                // A single hit is worn. Several hits of the chosen kind are listed with their
                // numbers, and nothing is chosen.
                if (hits.Count == 1)
                    index = hits[0];
                else if (hits.Count > 1)
                {
                    var names = new List<string>();
                    foreach (int i in hits) names.Add($"{i + 1}. {earned[i].Title} ({earned[i].Skill})");
                    say("\"" + spec + "\" matches more than one title: " + string.Join(", ", names) + ". Use its number.");
                    return;
                }
                else
                {
                    say(NotEarned(spec));
                    return;
                }
            }

            // The skill name is stored rather than the title, so the choice does not depend on the
            // male or female form of the title.
            TitleChoice.ChosenSkill = earned[index].Skill;
            say("You wear " + earned[index].Title + ". It stays chosen until you choose again (title auto goes back to your highest).");
            SayHiddenNote(say);
        }

        /// <summary>Why a title could not be chosen: not earned yet (with what it
        /// needs), or no title by that name.</summary>
        private static string NotEarned(string spec)
        {
            Player me = Player.m_localPlayer;
            var nouns = LordsConfig.SkillNouns();
            double[] levels = TitleBroadcaster.SkillLevels(me, nouns);
            // The first configured skill whose name or title contains the spec wins, earned or
            // not, and its level is floored. Example: a level of 27.8 prints as 27.
            for (int i = 0; i < nouns.Count; i++)
            {
                if (!Contains(nouns[i].Key, spec) && !Contains(nouns[i].Value, spec)) continue;
                return string.Format(
                    "{0} gives a title ({1}) at 30; yours is {2:0}.",
                    nouns[i].Key, nouns[i].Value, Math.Floor(levels[i]));
            }
            // Reached only when the spec matches nothing on the configured list.
            return "No title of yours matches \"" + spec + "\" (title lists them).";
        }

        // ------------------------------------------------------------------
        // The standing's style
        // ------------------------------------------------------------------

        private static void SetStyle(string spec, Action<string> say)
        {
            // With no argument, every style is previewed against the current standing and nothing
            // is changed.
            if (spec.Length == 0)
            {
                say("Fame and karma title: " + StyleName(TitleChoice.Style) + ". Choose with title style full | word | rank | hidden:");
                foreach (RepStyle style in new[] { RepStyle.Full, RepStyle.WordOnly, RepStyle.RankOnly, RepStyle.Hidden })
                {
                    string prefix = TitleChoice.PrefixWith(style);
                    say($"  {StyleWord(style)}: {(prefix == null ? "(no standing yet)" : Quote(prefix))}");
                }
                return;
            }
            if (!TryParseStyle(spec, out RepStyle chosen))
            {
                say("Unknown style \"" + spec + "\": full, word, rank or hidden.");
                return;
            }

            // The choice is saved even without a standing or under the infamy lock, so it applies
            // later.
            TitleChoice.Style = chosen;
            string reply = "Fame and karma title: " + StyleName(chosen) + ".";
            // The Full prefix serves as the test for whether any standing is known.
            string known = TitleChoice.PrefixWith(RepStyle.Full);
            if (known == null)
                reply += " You have no standing on this server yet (it does not run Lords & Ladies, or reputation is off); the choice is kept for when you do.";
            else if (TitleChoice.StyleLocked() && chosen != RepStyle.Full)
                reply += " Your standing is infamous (karma -625 or below), so " + Quote(known)
                         + " shows in full anyway: you can hide your glory, never your shame. The choice applies once your karma climbs back.";
            else
            {
                string shown = TitleChoice.PrefixWith(chosen);
                // A style that blanks the prefix gives an empty string, and the reply says that
                // nothing shows.
                reply += shown.Length == 0
                    ? " Nothing shows in front of your name."
                    : " Others see " + Quote(shown) + " in front of your name.";
            }
            say(reply);
        }

        private static bool TryParseStyle(string spec, out RepStyle style)
        {
            // Case, outer and inner spaces, hyphens and underscores are ignored, so "Word-Only",
            // "word_only" and "word only" all become wordonly.
            switch (spec.Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", ""))
            {
                case "full": style = RepStyle.Full; return true;
                case "word": case "wordonly": style = RepStyle.WordOnly; return true;
                case "rank": case "rankonly": style = RepStyle.RankOnly; return true;
                case "hide": case "none": case "hidden": case "off": style = RepStyle.Hidden; return true;
                // On failure the out value is Full, and the caller does not use it.
                default: style = RepStyle.Full; return false;
            }
        }

        /// <summary>
        /// The one-word form the command accepts, shown in the style preview.
        /// </summary>
        private static string StyleWord(RepStyle s)
        {
            switch (s)
            {
                case RepStyle.Hidden: return "hidden";
                case RepStyle.RankOnly: return "rank";
                case RepStyle.WordOnly: return "word";
                default: return "full";
            }
        }

        private static string StyleName(RepStyle s)
        {
            switch (s)
            {
                case RepStyle.Hidden: return "hidden";
                case RepStyle.RankOnly: return "rank only";
                case RepStyle.WordOnly: return "word only";
                default: return "full";
            }
        }

        /// <summary>
        /// Null and empty both print as nothing, because an empty prefix means nothing shows.
        /// </summary>
        private static string Quote(string prefix)
        {
            return string.IsNullOrEmpty(prefix) ? "nothing" : "\"" + prefix + "\"";
        }

        // ------------------------------------------------------------------
        // Shared
        // ------------------------------------------------------------------

        /// <summary>What is effectively worn now: the chosen title if it is still
        /// earned, otherwise the highest earned one. The fallback is not written
        /// back, so a level lost below 30 does not lose the later title for good.</summary>
        private static string Worn()
        {
            var earned = TitleChoice.Earned();
            int index = WornIndex(earned);
            if (index < 0) return null;
            return WornIsAutomatic(earned) ? "automatic (" + earned[index].Title + ")" : earned[index].Title;
        }

        /// <summary>
        /// Returns the chosen skill's index while that skill is still earned. Otherwise it returns
        /// 0 if anything is earned, and -1 if nothing is.
        /// </summary>
        private static int WornIndex(List<TitleChoice.EarnedTitle> earned)
        {
            string chosen = TitleChoice.ChosenSkill;
            int chosenIndex = chosen.Length > 0
                ? earned.FindIndex(e => string.Equals(e.Skill, chosen, StringComparison.OrdinalIgnoreCase))
                : -1;
            return chosenIndex >= 0 ? chosenIndex : (earned.Count > 0 ? 0 : -1);
        }

        /// <summary>
        /// True when no skill is chosen or the chosen skill is not among the earned ones, which is
        /// exactly when WornIndex falls back.
        /// </summary>
        private static bool WornIsAutomatic(List<TitleChoice.EarnedTitle> earned)
        {
            string chosen = TitleChoice.ChosenSkill;
            return chosen.Length == 0
                || earned.FindIndex(e => string.Equals(e.Skill, chosen, StringComparison.OrdinalIgnoreCase)) < 0;
        }

        private static void SayHiddenNote(Action<string> say)
        {
            if (!TitleChoice.ShowSkillTitle)
                say("Your skill title is hidden, though: title show (or " + ToggleKey + ") brings it back.");
        }

        /// <summary>Your own title as it would read on a nameplate, without the
        /// rich-text tags.</summary>
        private static string[] PlainPlate()
        {
            // Without a local player the plate is empty, which yields a single empty row.
            string plate = TitleChoice.PreviewPlate() ?? "";
            // Tags are stripped before splitting on line breaks, so the console shows plain text
            // with one row per nameplate line.
            return Tags.Replace(plate, "").Split(new[] { '\n' });
        }
        private static string ToggleKey { get { return LordsConfig.ToggleTitleKey.Value.ToString(); } }

        /// <summary>
        /// A case-insensitive substring test in which a null text never matches.
        /// </summary>
        private static bool Contains(string text, string part)
        {
            return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches any angle-bracket tag, opening or closing, whatever its name.
        /// </summary>
        private static readonly Regex Tags = new Regex(@"<[^>]*>", RegexOptions.Compiled);
    }
}
