using System;

namespace LordsLadies
{
    /// <summary>
    /// Other mods' read points for titles and reputation, kept away from Harmony
    /// signatures so they can evolve without breaking binary callers.
    /// </summary>
    public static class LordsTitles
    {
        /// <summary>The title the local player has chosen. '' if none.</summary>
        public static string LocalTitle => Titles.TitleBroadcaster.LocalTitle;

        /// <summary>Any player's title, from the last replica this client received. '' if unknown.</summary>
        public static string TitleFor(long playerId) => Titles.TitleSync.TitleFor(playerId);

        /// <summary>The local player's reputation title - 'Dishonourable Lord', 'Noble Lady',
        /// '' for nobody earned one. The prefix this mod puts on a name above a head.</summary>
        public static string LocalReputationTitle => Reputation.ReputationClient.LocalPrefix;

        /// <summary>Any known player's reputation title. '' when no answer has arrived or the player
        /// has earned none.</summary>
        public static string ReputationTitleFor(long playerId) => Reputation.ReputationClient.PrefixFor(playerId);

        /// <summary>The local player's name colour as a hex. '' when no answer has arrived.</summary>
        public static string LocalNotorietyColor => Reputation.ReputationClient.LocalColour;

        /// <summary>Any known player's name colour as a hex.</summary>
        public static string NotorietyColorFor(long playerId) => Reputation.ReputationClient.ColourFor(playerId);

        /// <summary>The local player's notoriety, its plain name - 'red', 'grey'.</summary>
        public static string LocalNotoriety => Reputation.ReputationClient.LocalNotoriety;

        /// <summary>Any known player's notoriety, its plain name - 'red', 'grey'.</summary>
        public static string NotorietyFor(long playerId) => Reputation.ReputationClient.NotorietyNameFor(playerId);

        /// <summary>
        /// Fires after the replica or reputation table changes. A listener must re-read from the
        /// accessors rather than rely on the argument: the same event covers both.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Shared by title and reputation updates, which is why the event carries no argument.
        /// </summary>
        internal static void RaiseChanged()
        {
            // A local copy, so a subscriber leaving mid-raise cannot null the delegate between the
            // check and the loop.
            Action handlers = Changed;
            if (handlers == null) return;

            // Each subscriber is invoked on its own, so one that throws is logged and the rest
            // still run.
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { ((Action)handler)(); }
                catch (Exception e)
                {
                    // A broken subscriber must not stop the rest from hearing about the change.
                    Plugin.Log?.LogWarning($"[titles] a LordsTitles.Changed handler threw: {e.Message}");
                }
            }
        }
    }
}
