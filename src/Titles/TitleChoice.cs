/*
 * Reads and writes the local player's title choices and builds the views that the title command
 * and the preview need. The chosen skill and the reputation style live in the character's custom
 * data under fixed keys, but whether the skill title shows comes from a config setting. Every
 * setter calls Changed, which makes the broadcaster check on its next Tick and raises the
 * titles-changed notice. Earned, CurrentSkillTitle and PreviewPlate recompute from the current
 * skill levels and the current standing on every call.
 */
using System;
using System.Collections.Generic;
using LordsLadies.Reputation;
using LordsLadies.Rules;

namespace LordsLadies.Titles
{
    /// <summary>
    /// Which of the earned titles the player wears, and how much of the reputation
    /// title their nameplate shows. Both choices live in the character's own
    /// Valheim data, per character.
    /// </summary>
    internal static class TitleChoice
    {
        private const string SkillKey = "weldevex.lordsladies.title_skill";
        private const string StyleKey = "weldevex.lordsladies.rep_style";

        /// <summary>"" means automatic: the highest earned title.</summary>
        internal static string ChosenSkill
        {
            get
            {
                Player me = Player.m_localPlayer;
                // A stored null reads as empty, so callers can always take Length.
                return me != null && me.m_customData.TryGetValue(SkillKey, out string s) ? s ?? "" : "";
            }
            set
            {
                Player me = Player.m_localPlayer;
                if (me == null) return;
                // Empty removes the key instead of storing it, so an automatic choice and a choice
                // never set read the same.
                if (string.IsNullOrEmpty(value)) me.m_customData.Remove(SkillKey);
                else me.m_customData[SkillKey] = value;
                Changed();
            }
        }

        internal static RepStyle Style
        {
            get
            {
                Player me = Player.m_localPlayer;
                // A missing key and a value that is not an integer both read as Full.
                return me != null
                       && me.m_customData.TryGetValue(StyleKey, out string s)
                       && int.TryParse(s, out int raw)
                    ? ReputationTitles.ParseStyle(raw)
                    : RepStyle.Full;
            }
            set
            {
                Player me = Player.m_localPlayer;
                if (me == null) return;
                // Full is the default and is stored as an absent key. Any other style is saved as
                // its integer value in text.
                if (value == RepStyle.Full) me.m_customData.Remove(StyleKey);
                else me.m_customData[StyleKey] = ((int)value).ToString();
                Changed();
            }
        }

        /// <summary>
        /// Backed by the LordsConfig.ShowMyTitle setting.
        /// </summary>
        internal static bool ShowSkillTitle
        {
            // Unlike the two choices above, this setting is not kept in the character's data.
            get { return LordsConfig.ShowMyTitle.Value; }
            set
            {
                // Setting the current value again raises no change.
                if (LordsConfig.ShowMyTitle.Value == value) return;
                LordsConfig.ShowMyTitle.Value = value;
                Changed();
            }
        }

        /// <summary>The titles the character has earned, as (skill, title), the
        /// title in the female form for a female character.</summary>
        internal static List<EarnedTitle> Earned()
        {
            var earned = new List<EarnedTitle>();
            Player me = Player.m_localPlayer;
            if (me == null) return earned;
            var nouns = LordsConfig.SkillNouns();
            bool female = me.GetPlayerModel() == 1;
            double[] levels = TitleBroadcaster.SkillLevels(me, nouns);
            foreach (var e in SkillTitles.Earned(nouns, levels))
                earned.Add(new EarnedTitle
                {
                    Skill = e.Key,
                    Title = female ? ReputationTitles.FemaleSkillTitle(e.Value) : e.Value
                });
            return earned;
        }

        /// <summary>The title effectively worn right now (null when hidden or none
        /// earned): the chosen one if it is still earned, otherwise the highest.</summary>
        internal static string CurrentSkillTitle()
        {
            Player me = Player.m_localPlayer;
            if (me == null || !ShowSkillTitle) return null;
            var nouns = LordsConfig.SkillNouns();
            string title = SkillTitles.PickChosen(nouns,
                TitleBroadcaster.SkillLevels(me, nouns), ChosenSkill);
            return title == null || me.GetPlayerModel() != 1
                ? title
                : ReputationTitles.FemaleSkillTitle(title);
        }

        /// <summary>Step through the earned titles and then on to automatic.</summary>
        internal static string Cycle()
        {
            // Example: with earned skills A, B and C, automatic moves to A, A moves to B, B to C,
            // and C back to automatic. A chosen skill that is no longer earned matches nothing and
            // restarts at A.
            var earned = Earned();
            if (earned.Count == 0)
            {
                // With nothing earned, the choice is reset to automatic.
                ChosenSkill = "";
                return null;
            }
            string current = ChosenSkill;
            int index = earned.FindIndex(e => string.Equals(e.Skill, current, StringComparison.OrdinalIgnoreCase));
            ChosenSkill = index < 0 ? earned[0].Skill
                        : index + 1 < earned.Count ? earned[index + 1].Skill
                        : "";
            // Returns the title actually worn. This is null while the skill title is hidden, even
            // though the choice has moved.
            return CurrentSkillTitle();
        }

        /// <summary>One style's front-name prefix as it would read right now; "" when
        /// the style blanks it; null when the player has no standing at all.</summary>
        internal static string PrefixWith(RepStyle style)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return null;
            // With no standing known for this player ID the result is null, which callers read as
            // having no standing at all.
            if (!ReputationClient.TryGet(me.GetPlayerID(), out ReputationClient.Standing s)) return null;
            return ReputationTitles.Prefix(s.Fame, s.Karma, s.Female, style);
        }

        /// <summary>
        /// True only when a standing is known and its karma counts as infamous. The command then
        /// reports that a style other than full does not take effect.
        /// </summary>
        internal static bool StyleLocked()
        {
            Player me = Player.m_localPlayer;
            return me != null
                   && ReputationClient.TryGet(me.GetPlayerID(), out ReputationClient.Standing s)
                   && ReputationTitles.IsInfamous(s.Karma);
        }

        /// <summary>This client's own name as a nameplate draws it: the reputation
        /// prefix, the name and the skill suffix.</summary>
        internal static string PreviewPlate()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return null;
            string plate = me.GetPlayerName();
            // Without a known standing the plate is the bare name, with no prefix and no colour.
            if (ReputationClient.TryGet(me.GetPlayerID(), out ReputationClient.Standing s))
                plate = ReputationTitles.Plate(plate,
                                               ReputationTitles.Prefix(s.Fame, s.Karma, s.Female, Style),
                                               s.Colour);
            string title = CurrentSkillTitle();
            return title == null ? plate : plate + SkillTitles.Suffix(title);
        }

        private static void Changed()
        {
            TitleBroadcaster.CheckNow();
            LordsTitles.RaiseChanged();
        }

        /// <summary>
        /// One row of Earned: the skill name that ChosenSkill stores, and the title displayed for
        /// it.
        /// </summary>
        internal struct EarnedTitle
        {
            public string Skill;
            public string Title;
        }
    }
}
