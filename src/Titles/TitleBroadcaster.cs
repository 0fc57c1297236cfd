/*
 * Runs every frame from its caller to act on the title hotkeys and, every two seconds, to work out
 * the skill title and reputation style the local player should advertise. Both values go out
 * together through TitleSync whenever either one differs from the last send, the player ID
 * changes, or the heartbeat interval has passed. The last-sent ID, title and style are shared
 * state: ForgetSent clears the ID so the next check resends, and CheckNow clears the countdown so
 * the next Tick checks at once.
 */
using System;
using System.Collections.Generic;
using LordsLadies.Rules;

namespace LordsLadies.Titles
{
    /// <summary>
    /// Advertises the local player's worn skill title and reputation style over
    /// Valheim's own routed-RPC transport, so every client can show it in the
    /// nameplate (see TitleSync). Also handles the title hotkeys.
    /// </summary>
    internal static class TitleBroadcaster
    {
        /// <summary>
        /// Seconds between checks, so a change can go unnoticed for up to this long unless CheckNow
        /// is called.
        /// </summary>
        private const float CheckSeconds = 2f;

        private static float _untilCheck;
        /// <summary>
        /// Counts up on every Tick, whether or not it checks, and drives the heartbeat resend.
        /// </summary>
        private static float _sinceSend;
        private static long _sentFor;
        private static string _sentTitle;
        private static RepStyle _sentStyle;

        /// <summary>The skill title last sent for the local player, or null.</summary>
        internal static string LocalTitle
        {
            get
            {
                Player me = Player.m_localPlayer;
                if (me == null || _sentFor == 0 || me.GetPlayerID() != _sentFor) return null;
                return _sentTitle;
            }
        }

        /// <summary>Notice a change of title now rather than on the next poll.</summary>
        internal static void CheckNow()
        {
            // Reset so the caller's next Tick checks.
            _untilCheck = 0f;
        }

        /// <summary>On a new server. Whatever the last server knew about us is gone;
        /// the next send tells this one.</summary>
        internal static void ForgetSent()
        {
            _sentFor = 0;
            _untilCheck = 0f;
        }

        internal static void Tick(float dt)
        {
            // Runs before the player check so that the receiving side is registered even while no
            // character exists.
            TitleSync.EnsureRegistered();

            Player me = Player.m_localPlayer;
            if (me == null) return;

            // Only one hotkey acts per frame, and cycling wins when both keys are down.
            if (LordsConfig.CycleTitleKey.Value.IsDown())
            {
                TitleCommands.CycleAndShow();
            }
            else if (LordsConfig.ToggleTitleKey.Value.IsDown())
            {
                TitleChoice.ShowSkillTitle = !TitleChoice.ShowSkillTitle;
            }

            // The heartbeat is only tested at a check. With a 30 second heartbeat, the resend
            // happens at the first two-second check at or after 30 seconds.
            _sinceSend += dt;
            _untilCheck -= dt;
            if (_untilCheck > 0f) return;
            _untilCheck = CheckSeconds;

            long id = me.GetPlayerID();
            if (id == 0) return;                                   // not connected yet

            string title = null;
            // With the skill title switched off, title stays null and the send below tells peers
            // to drop it.
            if (LordsConfig.ShowMyTitle.Value)
            {
                var nouns = LordsConfig.SkillNouns();
                title = SkillTitles.PickChosen(nouns, SkillLevels(me, nouns), TitleChoice.ChosenSkill);
                if (title != null && me.GetPlayerModel() == 1) title = ReputationTitles.FemaleSkillTitle(title);
            }

            RepStyle style = TitleChoice.Style;
            bool heartbeat = _sinceSend >= LordsConfig.TitleHeartbeatSeconds.Value;
            if (id == _sentFor && title == _sentTitle && style == _sentStyle && !heartbeat) return;

            _sentFor = id;
            _sentTitle = title;
            _sentStyle = style;
            _sinceSend = 0f;

            TitleSync.Broadcast(id, title);
            TitleSync.BroadcastStyle(id, style);
        }

        /// <summary>
        /// Returns one level per configured skill in the order of nouns, with 0 for a missing
        /// skill. Each name is tried both as a built-in skill type name (case-sensitive) and as the
        /// type whose number is the absolute value of the name's stable hash, and the larger level
        /// wins.
        /// </summary>
        internal static double[] SkillLevels(Player me, IList<KeyValuePair<string, string>> nouns)
        {
            var levels = new double[nouns.Count];
            Skills skills = me.GetSkills();
            if (skills == null) return levels;
            for (int i = 0; i < nouns.Count; i++)
            {
                string name = nouns[i].Key;
                double best = 0.0;
                if (Enum.TryParse(name, false, out Skills.SkillType t))
                    best = Math.Max(best, LevelOf(skills, t));
                // Math.Abs throws OverflowException for int.MinValue; in that case the level from
                // the name lookup stands.
                try
                {
                    best = Math.Max(best,
                        LevelOf(skills, (Skills.SkillType)Math.Abs(name.GetStableHashCode())));
                }
                catch (Exception) { }
                levels[i] = best;
            }
            return levels;
        }

        /// <summary>The skill's level, or 0 for a skill the character does not have.</summary>
        private static double LevelOf(Skills skills, Skills.SkillType type)
        {
            if (type == Skills.SkillType.None
                || skills.m_skillData == null
                || !skills.m_skillData.TryGetValue(type, out Skills.Skill skill)
                || skill?.m_info == null)
                return 0.0;
            try { return skills.GetSkillLevel(type); }
            catch (Exception) { return 0.0; }
        }
    }
}
