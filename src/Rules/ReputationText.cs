using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LordsLadies.Rules
{
    /// <summary>
    /// The messages and the affixes, as pure functions of a number. They live
    /// apart from the game's type because a message is decided at the moment
    /// of an event - a fame change, a murder - and is kept with that event.
    /// </summary>
    public static class ReputationText
    {
        /// <summary>The notice of the record turning criminal</summary>
        public const string BecameCriminal = "You struck an innocent. For a while your name is grey, and the guards will not protect you.";
        /// <summary>The notice of a name turning blue again</summary>
        public const string NoLongerCriminal = "Your name is clear again.";
        /// <summary>The notice of being named a murderer by a victim</summary>
        public const string Reported = "You have been named a murderer by one of your victims.";
        /// <summary>The notice of a name turning red</summary>
        public const string BecameMurderer = "You are now known as a murderer. Your name burns red.";
        /// <summary>The notice of a red name going quiet again</summary>
        public const string NoLongerMurderer = "You are no longer known as a murderer.";
        /// <summary>The dialog's header</summary>
        public static string ReportQuestionHeader
        {
            get { return "Murder"; }
        }

        /// <summary>
        /// The message after a fame change of this many points (signed either way)
        /// </summary>
        public static string FameChange(int offset)
        {
            // An amount outside the four named ones gives null, meaning no message. The sign
            // chooses the wording: positive grows, zero or negative fades.
            switch (ReputationRules.AmountOf(offset))
            {
                case ReputationRules.Amount.Little: return offset > 0 ? "Your fame grows a little." : "Your fame fades a little.";
                case ReputationRules.Amount.Some: return offset > 0 ? "Your fame grows." : "Your fame fades.";
                case ReputationRules.Amount.Good: return offset > 0 ? "Your fame grows a good deal." : "Your fame fades a good deal.";
                case ReputationRules.Amount.Lot: return offset > 0 ? "Your fame soars." : "Your fame collapses.";
                default: return null;
            }
        }

        /// <summary>The message after a karma change of this many points</summary>
        public static string KarmaChange(int offset)
        {
            switch (ReputationRules.AmountOf(offset))
            {
                case ReputationRules.Amount.Little: return offset > 0 ? "Your karma rises a little." : "Your karma sinks a little.";
                case ReputationRules.Amount.Some: return offset > 0 ? "Your karma rises." : "Your karma sinks.";
                case ReputationRules.Amount.Good: return offset > 0 ? "Your karma rises a good deal." : "Your karma sinks a good deal.";
                case ReputationRules.Amount.Lot: return offset > 0 ? "Your karma soars." : "Your karma plummets.";
                default: return null;
            }
        }

        /// <summary>
        /// The dialog's question: who struck, asked to the victim.
        /// </summary>
        public static string ReportQuestion(string killer)
        {
            // The killer's name is cleaned so that a chosen name cannot open rich-text tags inside
            // the dialog.
            return Clean(killer) + " struck you down without cause. Do you name them a murderer?";
        }

        /// <summary>
        /// What a character has answered for, said to themselves.
        /// </summary>
        public static string Sins(int shortTerm, int longTerm, int redAt)
        {
            // A long-term count of zero or below reads as innocent whatever the short-term count
            // is. For example, Sins(2, 0, 5) says no innocents were slain.
            if (longTerm <= 0) return "You have not slain the innocent.";
            string counts = "Short-term murders: " + shortTerm + ", long-term murders: " + longTerm + ".";
            // The threshold is inclusive: longTerm 5 with redAt 5 is marked.
            return longTerm >= redAt
                ? "You are known throughout the land as a murderer. " + counts
                : "You have slain the innocent, but not often enough to be marked. " + counts;
        }

        /// <summary>
        /// A player's own name made safe for the messages: rich-text tag
        /// brackets, the reserved sign and line breaks are dropped.
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                // Only the bracket characters are dropped, not whole tags. "  <b>Ann</b>\n"
                // becomes "bAnn/b".
                if (ch == '<' || ch == '>' || ch == '$' || ch == '\r' || ch == '\n') continue;
                sb.Append(ch);
            }
            // Unlike SkillTitles.Clean, there is no length cap here.
            return sb.ToString().Trim();
        }
    }

    /// <summary>
    /// The words that stand beside a name, as a pure function of the two scores,
    /// so the same combination always gets the same word and a grid can cover
    /// every combination the threshold can produce.
    /// </summary>
    public static class ReputationTitles
    {
        /// <summary>the fame a Lord or Lady title starts at (the mod's own limit)</summary>
        public const int LordFame = 10000;
        /// <summary>karma at or below this is infamy - an affix and a sharp plate</summary>
        public const int InfamousKarma = -625;

        /// <summary>The word for one combination, empty in the rows with no word</summary>
        public static string Word(int fame, int karma)
        {
            // Each bound is an inclusive upper limit. A value above every bound falls into the
            // last row or column. Example: fame 3000 falls first under 4999, giving row 2. Karma 0
            // falls first under 624, giving column 5. The word is "Prominent".
            int row = FameRows.Length - 1;
            for (int i = 0; i < FameRows.Length; i++) if (fame <= FameRows[i]) { row = i; break; }
            int col = KarmaColumns.Length - 1;
            for (int i = 0; i < KarmaColumns.Length; i++) if (karma <= KarmaColumns[i]) { col = i; break; }
            return Words[row][col];
        }

        /// <summary>
        /// The words before a name, "The &lt;Word&gt; &lt;Lord|Lady&gt;". A combination with
        /// no word and no title gives none.
        /// </summary>
        public static string Prefix(int fame, int karma, bool female)
        {
            string word = Word(fame, karma);
            // This is the same bound as the last fame row, so every Lord or Lady reads from that
            // row. Fame 10000 with karma 0 gives just "Lord". Karma 5000 gives "The Illustrious
            // Lord".
            string title = fame >= LordFame ? (female ? "Lady" : "Lord") : "";
            if (word.Length > 0 && title.Length > 0) return "The " + word + " " + title;
            if (word.Length > 0) return "The " + word;
            return title;
        }

        /// <summary>
        /// Whether a score is infamy: a name to be avoided rather than feared.
        /// </summary>
        public static bool IsInfamous(int karma)
        {
            // -625 matches the fifth karma bound, so infamy is exactly columns 0 to 4, the columns
            // with the disparaging words.
            return karma <= InfamousKarma;
        }

        /// <summary>Parse the stored choice - anything unknown is full, the name's own default</summary>
        public static RepStyle ParseStyle(int raw)
        {
            // Values 0 to 3 are taken as the enum member with that number.
            return raw < 0 || raw > 3 ? RepStyle.Full : (RepStyle)raw;
        }

        /// <summary>
        /// The words the player asked for. Infamy is shown in every style:
        /// a quieter name is not a safer one to be.
        /// </summary>
        public static string Prefix(int fame, int karma, bool female, RepStyle style)
        {
            // The infamy check comes before every style, so Hidden still shows an infamous name in
            // full.
            if (style == RepStyle.Full || IsInfamous(karma)) return Prefix(fame, karma, female);
            if (style == RepStyle.Hidden) return "";
            string word = Word(fame, karma);
            string title = fame >= LordFame ? (female ? "Lady" : "Lord") : "";
            // RankOnly can return an empty string below Lord fame. Any remaining style shows the
            // word alone.
            if (style == RepStyle.RankOnly) return title;
            return word.Length > 0 ? "The " + word : "";
        }

        /// <summary>The decoration itself - the word, the name, nothing else changed</summary>
        public static string Decorate(string name, int fame, int karma, bool female)
        {
            string prefix = Prefix(fame, karma, female);
            // This always uses the full prefix, ignoring the player's style.
            return prefix.Length == 0 ? name : prefix + " " + name;
        }

        /// <summary>
        /// The same title for the other gender: a word ending in "man"
        /// (Swordsman) becomes its "woman" twin, a word that does not
        /// (Dodger, Crafter, Neophyte) is left as it is.
        /// </summary>
        public static string FemaleSkillTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return title;
            // The match is ordinal and case-sensitive. "Dual Axeman" becomes "Dual Axewoman",
            // while "man" alone and "MAN" stay unchanged.
            if (!title.EndsWith("man", StringComparison.Ordinal) || title.Length <= 3) return title;
            return title.Substring(0, title.Length - 3) + "woman";
        }

        /// <summary>
        /// The hex colour a notoriety is shown in.
        /// </summary>
        public static string Colour(Notoriety notoriety)
        {
            // Any value other than Red or Grey is shown blue.
            return notoriety == Notoriety.Red ? "#ff4a3d"
                : notoriety == Notoriety.Grey ? "#b8b8b8"
                : "#6aa0ff";
        }

        /// <summary>
        /// The painted plate over a head. Only the first line is decorated -
        /// it is the name, the lines under it must not be painted over.
        /// </summary>
        public static string Plate(string vanilla, string prefix, string colour)
        {
            if (string.IsNullOrEmpty(vanilla)) return vanilla;
            // The split happens at the first line break only. "Ann\nLvl 3" becomes "<color=...>The
            // Fair Ann</color>\nLvl 3", with the tag closed before the break.
            int gap = vanilla.IndexOf('\n');
            string first = gap < 0 ? vanilla : vanilla.Substring(0, gap);
            string rest = gap < 0 ? "" : vanilla.Substring(gap);
            string words = string.IsNullOrEmpty(prefix) ? first : prefix + " " + first;
            return "<color=" + colour + ">" + words + "</color>" + rest;
        }

        /// <summary>The notoriety as the words the chat notice says it in</summary>
        public static string Describe(Notoriety notoriety)
        {
            return notoriety == Notoriety.Red ? "red (murderer)"
                : notoriety == Notoriety.Grey ? "grey (criminal)"
                : "blue (innocent)";
        }

        // Rows are the upper bounds of fame, the last one Lord/Lady; columns are
        // the upper bounds of karma. An empty entry gives no word.
        private static readonly int[] FameRows = { 1249, 2499, 4999, 9999, 10000 };
        /// <summary>
        /// Column 5 is the neutral band from -624 to 624.
        /// </summary>
        private static readonly int[] KarmaColumns = { -10000, -5000, -2500, -1250, -625, 624, 1249, 2499, 4999, 9999, 10000 };
        /// <summary>
        /// There must be one row per FameRows entry and one entry per KarmaColumns entry in each
        /// row, 5 by 11. An empty entry in column 5 gives no word at neutral karma.
        /// </summary>
        private static readonly string[][] Words = new string[][]
        {
            new[] { "Outcast", "Despicable", "Scoundrel", "Unsavory", "Rude", "", "Fair", "Kind", "Good", "Honest", "Trustworthy" },
            new[] { "Wretched", "Dastardly", "Malicious", "Dishonorable", "Disreputable", "Notable", "Upstanding", "Respectable", "Honorable", "Commendable", "Estimable" },
            new[] { "Nefarious", "Wicked", "Vile", "Ignoble", "Notorious", "Prominent", "Reputable", "Proper", "Admirable", "Famed", "Great" },
            new[] { "Dread", "Evil", "Villainous", "Sinister", "Infamous", "Renowned", "Distinguished", "Eminent", "Noble", "Illustrious", "Glorious" },
            new[] { "Dread", "Evil", "Dark", "Sinister", "Dishonored", "", "Distinguished", "Eminent", "Noble", "Illustrious", "Glorious" }
        };
    }

    /// <summary>
    /// The player-chosen skill word, spelt out as pure rules so the
    /// presentation layer only has to draw what these return.
    ///
    /// A player chooses only the NOUN, defaulted from every vanilla skill
    /// name. The level stages choose the word, and the displayed title is
    /// always "{stage} {noun}": "Novice Defender", "Grand Master Swordsman",
    /// and so on.
    /// </summary>
    public static class SkillTitles
    {
        /// <summary>
        /// Default noun for each skill, "Skill=Noun".
        /// </summary>
        public const string DefaultNouns = "Swords=Swordsman,Knives=Fencer,Clubs=Macefighter,Axes=Axeman,Spears=Spearman,"
            + "Polearms=Halberdier,Blocking=Defender,Bows=Archer,"
            + "Crossbows=Crossbowman,Unarmed=Wrestler,Dodge=Dodger,"
            + "Sneak=Rogue,ElementalMagic=Mage,BloodMagic=Necromancer,"
            + "Pickaxes=Miner,WoodCutting=Lumberjack,Fishing=Fisherman,"
            + "Cooking=Cook,Farming=Farmer,Crafting=Crafter,"
            + "Blacksmithing=Blacksmith,Building=Carpenter,Exploration=Explorer,"
            + "Foraging=Forager,Jewelcrafting=Jeweler,Lumberjacking=Lumberjack,"
            + "Mining=Miner,Ranching=Rancher,Sailing=Sailor,"
            + "Dual Swords=Dual Swordsman,Dual Clubs=Dual Macefighter,Dual Knives=Dual Fencer,"
            + "Dual Axes=Dual Axeman,Dual Offhand=Offhand Fighter";

        /// <summary>
        /// A level below this shows no title at all.
        /// </summary>
        public const double NoTitleBelow = 30;

        /// <summary>
        /// These entries must stay in descending order, because Word returns the first threshold
        /// met. A lower entry placed earlier would shadow every one after it.
        /// </summary>
        private static readonly KeyValuePair<double, string>[] Words =
        {
            new KeyValuePair<double, string>(120, "Legendary"),   // >= 120
            new KeyValuePair<double, string>(110, "Elder"),       // 110..119
            new KeyValuePair<double, string>(100, "Grand Master"),// 100..109
            new KeyValuePair<double, string>(90, "Master"),       // 90..99
            new KeyValuePair<double, string>(80, "Adept"),        // 80..89
            new KeyValuePair<double, string>(70, "Expert"),       // 70..79
            new KeyValuePair<double, string>(60, "Journeyman"),   // 60..69
            new KeyValuePair<double, string>(50, "Apprentice"),   // 50..59
            new KeyValuePair<double, string>(40, "Novice"),       // 40..49
            new KeyValuePair<double, string>(30, "Neophyte"),     // 30..39
        };

        /// <summary>The level stage word for a level, null below NoTitleBelow</summary>
        public static string Word(double level)
        {
            // Levels are fractional: 119.9 gives "Elder" and 29.99 gives null.
            foreach (KeyValuePair<double, string> w in Words)
                if (level >= w.Key) return w.Value;
            // A NaN level fails every comparison and also lands here.
            return null;
        }

        /// <summary>
        /// A nouns value, "Skill=Noun,Skill=Noun": entries without a skill or
        /// a noun, and any repeat of a skill after its first, are left out.
        /// An empty spec is an empty list.
        /// </summary>
        public static List<KeyValuePair<string, string>> ParseNouns(string spec)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(spec)) return list;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Entries are split on commas, so a noun cannot contain one. Only the first '='
            // splits, so "A=B=C" gives the noun "B=C".
            foreach (string part in spec.Split(','))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string skill = part.Substring(0, eq).Trim();
                string noun = Clean(part.Substring(eq + 1));
                // Duplicates are detected ordinally, so "Swords" and "swords" are both kept. The
                // skill is trimmed but, unlike the noun, not cleaned.
                if (skill.Length == 0 || noun.Length == 0 || !seen.Add(skill)) continue;
                list.Add(new KeyValuePair<string, string>(skill, noun));
            }
            return list;
        }

        /// <summary>
        /// Across a player's skills: the title is the stage word for the
        /// HIGHEST level, and the skill is the first one holding that strictly
        /// greater level - so ties keep the earlier skill of the list.
        /// nouns[i] and levels[i] are the same skill.
        /// </summary>
        public static string Pick(IList<KeyValuePair<string, string>> nouns,
            IList<double> levels)
        {
            int best = -1;
            double bestLevel = 0;
            // Only the first Math.Min(...) pairs count; extra entries in the longer list are
            // ignored.
            int n = Math.Min(nouns.Count, levels.Count);
            for (int i = 0; i < n; i++)
            {
                double level = levels[i];
                if (level < NoTitleBelow) continue;
                // The strict comparison keeps the earliest skill on a tie. Levels {40, 55, 55}
                // pick index 1.
                if (best < 0 || level > bestLevel) { best = i; bestLevel = level; }
            }
            return best < 0 ? null : Title(Word(bestLevel), nouns[best].Value);
        }

        /// <summary>
        /// Every skill that has earned a title, strongest first, so a player
        /// can choose which one appears under their name. nouns[i] and
        /// levels[i] are the same skill.
        /// </summary>
        public static List<KeyValuePair<string, string>> Earned(
            IList<KeyValuePair<string, string>> nouns,
            IList<double> levels)
        {
            int n = Math.Min(nouns.Count, levels.Count);
            List<int> order = new List<int>(n);
            for (int i = 0; i < n; i++)
                if (levels[i] >= NoTitleBelow) order.Add(i);
            // OrderByDescending is a stable sort, so ties keep list order, matching Pick's choice.
            order = order.OrderByDescending(i => levels[i]).ToList();
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>(order.Count);
            foreach (int i in order)
                list.Add(new KeyValuePair<string, string>(nouns[i].Key, Title(Word(levels[i]), nouns[i].Value)));
            return list;
        }

        /// <summary>
        /// The skill whose title the player chose, when they chose one and it
        /// still qualifies; otherwise the strongest earned title. An empty
        /// skill name chooses the automatic one.
        /// </summary>
        public static string PickChosen(IList<KeyValuePair<string, string>> nouns,
            IList<double> levels, string chosenSkill)
        {
            if (!string.IsNullOrEmpty(chosenSkill))
            {
                int n = Math.Min(nouns.Count, levels.Count);
                for (int i = 0; i < n; i++)
                    if (string.Equals(nouns[i].Key, chosenSkill, StringComparison.OrdinalIgnoreCase) && levels[i] >= NoTitleBelow)
                        return Title(Word(levels[i]), nouns[i].Value);
            }
            return Pick(nouns, levels);
        }

        /// <summary>
        /// "{Stage} {noun}" - the two-word skill title form.
        /// </summary>
        public static string Title(string word, string noun)
        {
            // The 40-character cap applies to the joined title. After "Grand Master " (13
            // characters), a noun keeps at most 27.
            return Clean(word + " " + noun);
        }

        /// <summary>
        /// The two-line plate suffix drawn under the name.
        /// </summary>
        public static string Suffix(string title)
        {
            // The leading line break puts the title on its own line. Plate paints only the first
            // line, so this gold colour stays.
            return "\n<size=70%><color=#c9b458>" + Clean(title) + "</color></size>";
        }

        /// <summary>
        /// Defence against the strings' own syntax: $ &lt; &gt; and line breaks
        /// are dropped, and a title is kept to 40 characters.
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                if (ch == '<' || ch == '>' || ch == '$' || ch == '\r' || ch == '\n') continue;
                sb.Append(ch);
            }
            string clean = sb.ToString().Trim();
            // Characters are dropped before counting. TrimEnd removes the trailing blank left when
            // the cut lands on a space.
            return clean.Length > 40 ? clean.Substring(0, 40).TrimEnd() : clean;
        }
    }
}
