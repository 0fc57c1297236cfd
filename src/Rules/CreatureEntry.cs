/*
 * Holds one creature's fame and karma figures with the reason text for them.
 */
namespace LordsLadies.Rules
{
    /// <summary>
    /// One creature entry: its fame, karma and reason.
    /// </summary>
    public sealed class CreatureEntry
    {
        public int Fame;
        public int Karma;
        public string Why = "";
    }
}
