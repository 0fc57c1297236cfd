/*
 * Registers the llrep admin command and the sins command, and parses and runs llrep's subcommands
 * against the server's reputation engine. On the host, Entry splits the typed text and calls Run
 * with the typing player's id. On a client, it forwards the raw text to the host over a routed
 * RPC. Run switches on the first word, resolves the named player through Find, calls the engine or
 * ReputationServer, and replies with the new description; whatever happens, it ends with
 * FlushPublic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LordsLadies.Rules;

namespace LordsLadies.Reputation
{
    // The command surface: the player's own "sins", and an admin's "llrep".
    // What an administrator does from the console acts for the whole world, so llrep
    // runs on the host; a client forwards it there.
    internal static class ReputationCommands
    {
        /// <summary>
        /// Shown for help and after an unknown subcommand.
        /// </summary>
        private const string Help = "llrep help | list | status [player] | fame <player> <0-15000> | karma <player> <-15000-15000> | counts <player> <short> <long> | award fame|karma <player> <amount> | criminal <player> [seconds] | pardon <player> | save | unlock. A player is: me, #<player id>, or a name (the part of a name that is unique). Fame and karma set outright; award applies the rules.";

        internal static void Register()
        {
            new Terminal.ConsoleCommand("llrep", "Lords & Ladies fame, karma and murder counts, for admins: llrep help", args =>
            {
                Entry(args);
            });

            new Terminal.ConsoleCommand("sins", "Your murder counts, fame and karma (Lords & Ladies).", args =>
            {
                ReputationClient.PrintSins();
            });
        }

        private static void Entry(Terminal.ConsoleEventArgs args)
        {
            // Replies go back to whichever terminal ran the command.
            Action<string> reply = text => args.Context.AddString(text);
            ZNet net = ZNet.instance;
            if (net == null)
            {
                reply("Not in a world.");
                return;
            }

            // Null is treated as no text, which on the host splits to no words and runs help.
            string raw = args.ArgsAll ?? "";

            // On the host the command acts here, and its acting player is whoever typed it.
            if (net.IsServer())
            {
                // Without a local player the requester is 0, so "me" resolves to nobody.
                long requester = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                // Empty entries are removed so repeated spaces do not make empty words.
                Run(raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), requester, reply);
                return;
            }

            if (ZRoutedRpc.instance == null) return;
            // The reply only says the text was sent; nothing here waits for the answer.
            reply("Sent to the server (admins only); its answer follows.");
            ZRoutedRpc.instance.InvokeRoutedRPC("weldevex.lordsladies.rep.admin", raw);
        }

        internal static void Run(string[] args, long requester, Action<string> reply)
        {
            ReputationEngine e = ReputationServer.Engine;
            if (e == null)
            {
                reply("Reputation is not running on this server (it is off, or the world has not started).");
                return;
            }

            // No words at all means help, and the verb is matched case-insensitively.
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "help";
            // One clock reading is used for every change and description in this command.
            double now = ReputationServer.Clock;

            try
            {
                switch (verb)
                {
                    case "help":
                        reply(Help);
                        break;

                    case "list":
                    {
                        var online = ReputationServer.OnlinePlayers();
                        if (online.Count == 0) reply("No one is here.");
                        foreach (KeyValuePair<long, string> kv in online)
                            reply(e.Describe(kv.Key, now) + "; " + ReputationServer.PlaceOf(kv.Key));
                        break;
                    }

                    case "status":
                    {
                        // With no name, status describes the requester.
                        CharacterRecord who = args.Length > 1 ? Find(e, Join(args, 1, args.Length), requester, reply) : Find(e, "me", requester, reply);
                        if (who == null) break;
                        reply(e.Describe(who.PlayerId, now) + "; " + ReputationServer.PlaceOf(who.PlayerId));
                        break;
                    }

                    case "fame":
                    case "karma":
                    {
                        // The number is the last word and the player is everything between the
                        // verb and it, so names may hold spaces: "fame Jane Doe 500" sets Jane Doe
                        // to 500. With only two words, the length check sends the usage text.
                        if (!Number(args, args.Length - 1, out int value) || args.Length < 3)
                        {
                            reply("llrep " + verb + " <player> <number>");
                            break;
                        }
                        CharacterRecord who = Find(e, Join(args, 1, args.Length - 1), requester, reply);
                        if (who == null) break;
                        if (verb == "fame") e.SetFame(who.PlayerId, value); else e.SetKarma(who.PlayerId, value);
                        reply(e.Describe(who.PlayerId, now));
                        break;
                    }

                    case "counts":
                    {
                        // The last two words are the short-term and long-term counts, and the name
                        // is the words before them.
                        if (args.Length < 4
                            || !Number(args, args.Length - 2, out int shortTerm)
                            || !Number(args, args.Length - 1, out int longTerm))
                        {
                            reply("llrep counts <player> <short-term> <long-term>");
                            break;
                        }
                        CharacterRecord who = Find(e, Join(args, 1, args.Length - 2), requester, reply);
                        if (who == null) break;
                        e.SetCounts(who.PlayerId, shortTerm, longTerm, now);
                        reply(e.Describe(who.PlayerId, now));
                        break;
                    }

                    case "award":
                    {
                        // args[1] picks which value to award; the name runs from the third word to
                        // the one before the amount.
                        if (args.Length < 4
                            || !Number(args, args.Length - 1, out int amount)
                            || (args[1].ToLowerInvariant() != "fame" && args[1].ToLowerInvariant() != "karma"))
                        {
                            reply("llrep award fame|karma <player> <amount>");
                            break;
                        }
                        CharacterRecord who = Find(e, Join(args, 2, args.Length - 1), requester, reply);
                        if (who == null) break;
                        // The reply reports the value the award call returns, not the amount
                        // typed.
                        int applied = args[1].ToLowerInvariant() == "fame"
                            ? ReputationServer.AwardFame(who.PlayerId, amount)
                            : ReputationServer.AwardKarma(who.PlayerId, amount);
                        reply(string.Format("{0} changed by {1}. ", args[1], applied) + e.Describe(who.PlayerId, now));
                        break;
                    }

                    case "criminal":
                    {
                        int seconds = 120;
                        int to = args.Length;
                        // A trailing number is taken as seconds only when a name comes before it;
                        // otherwise 120 seconds is used. "criminal Jane 300" gives 300, "criminal
                        // Jane" gives 120, and "criminal 300" looks for a player named 300.
                        if (args.Length > 2 && Number(args, args.Length - 1, out int sec)) { seconds = sec; to = args.Length - 1; }
                        CharacterRecord who = Find(e, Join(args, 1, to), requester, reply);
                        if (who == null) break;
                        e.SetCriminal(who.PlayerId, seconds, now);
                        reply(e.Describe(who.PlayerId, now));
                        break;
                    }

                    case "pardon":
                    {
                        CharacterRecord who = Find(e, Join(args, 1, args.Length), requester, reply);
                        if (who == null) break;
                        e.Pardon(who.PlayerId, now);
                        reply("Pardoned. " + e.Describe(who.PlayerId, now));
                        break;
                    }

                    case "save":
                        // Flush is called even when the store is read-only, and the reply then
                        // says nothing was saved.
                        ReputationServer.Flush();
                        reply(ReputationServer.ReadOnly
                            ? "The store is read-only: nothing was saved (llrep unlock after reading the log)."
                            : "Saved.");
                        break;

                    case "unlock":
                        reply(ReputationServer.Unlock()
                            ? "The store is writable again; it starts from what is in memory (the file that could not be read was moved aside)."
                            : "The store is not read-only.");
                        break;

                    default:
                        reply("Unknown subcommand. " + Help);
                        break;
                }
            }
            finally
            {
                // Runs after every verb, including usage errors and exceptions thrown by the
                // engine.
                ReputationServer.FlushPublic();
            }
        }

        private static bool Number(string[] args, int index, out int value)
        {
            value = 0;
            // Index 0 is the verb and is never read as a number; parsing uses the invariant
            // culture so signs and digits read the same everywhere.
            return index > 0 && index < args.Length
                && int.TryParse(args[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static string Join(string[] args, int from, int to)
        {
            var sb = new StringBuilder();
            // Bounded by both to and the array length; a range with from at or past to gives an
            // empty string, which Find reads as "me".
            for (int i = from; i < to && i < args.Length; i++)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(args[i]);
            }
            return sb.ToString();
        }

        // Resolves who an admin named: "me", the world's id ("#81"), or a name. An exact
        // name beats a prefix; among characters sharing the same name the first is taken,
        // unless a later one is online, so "llrep status Jane" finds the Jane who is here.
        private static CharacterRecord Find(ReputationEngine e, string spec, long requester, Action<string> reply)
        {
            spec = (spec ?? "").Trim();

            // An empty name means the requester, the same as "me"; with no requester, the admin is
            // told to name someone.
            if (spec.Length == 0 || spec.Equals("me", StringComparison.OrdinalIgnoreCase))
            {
                CharacterRecord mine = requester != 0L ? e.Find(requester) : null;
                if (mine == null) reply("There is no player behind this command: name one (a name, or #<player id>).");
                return mine;
            }

            long asId;
            // Only a leading # followed by a whole number is an id; "#abc" falls through to the
            // name search.
            if (spec[0] == '#' && long.TryParse(spec.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out asId))
            {
                CharacterRecord byId = e.Find(asId);
                if (byId == null) reply("No character has the id " + asId + ".");
                return byId;
            }

            CharacterRecord exact = null, prefix = null;
            int prefixCount = 0;
            foreach (CharacterRecord c in e.Characters)
            {
                bool sameKey = string.Equals(c.Key, spec, StringComparison.OrdinalIgnoreCase);
                bool sameName = string.Equals(c.Name, spec, StringComparison.OrdinalIgnoreCase);

                // An exact key or name match is kept if it is the first one found, and is replaced
                // by any later match whose player is online.
                if (sameKey || sameName)
                {
                    if (exact == null || ReputationServer.IsOnline(c.PlayerId)) exact = c;
                }
                else if (c.Name != null && c.Name.StartsWith(spec, StringComparison.OrdinalIgnoreCase))
                {
                    // A prefix match counts only when the character is not an exact match, and
                    // only Name is checked, not Key.
                    prefix = c;
                    prefixCount++;
                }
            }

            // Exact beats prefix: with Jane and Janet stored, "Jane" finds Jane although Janet
            // also starts with it, while "Jan" is refused as ambiguous.
            if (exact != null) return exact;
            if (prefixCount == 1) return prefix;

            reply(prefixCount > 1
                ? "More than one character's name starts with \"" + spec + "\": use more of it, or #<player id>."
                : "No character is called \"" + spec + "\".");
            return null;
        }
    }
}
