/*
 * Turns StoreData into indented JSON text and rebuilds it from that text. Write emits one root
 * object holding format, world, savedUtc and a characters object keyed by each record's key, and
 * writes the murder state flat beside the fame and karma fields. Read checks the format number
 * before anything else, then builds a fresh record per character. It skips entries that are not
 * objects or whose key gives no player id. The Str, Int and Dbl helpers turn a missing or wrongly
 * typed token into "" or 0, so one bad field never stops a load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LordsLadies.Rules
{
    /// Writes and reads the store's file with the JSON library,
    /// not hand-written text: the reader falls back to defaults for wrong types, clamps
    /// negative counts and out-of-range values, and refuses a format it cannot know. Absent
    /// fields take their defaults. Pure: no game types, no filesystem.
    public static class StoreJson
    {
        /// `Formatting.Indented` so a person can read the file.
        public static string Write(StoreData data, string savedUtc)
        {
            // Only a starting size that grows as needed: 256 plus 320 per character, so ten
            // characters reserve 3456 chars.
            var builder = new StringBuilder(256 + data.Characters.Count * 320);
            // The invariant culture on both writers keeps numbers such as playSeconds written with
            // '.' whatever the host locale is.
            using (var text = new StringWriter(builder, CultureInfo.InvariantCulture))
            using (var writer = new JsonTextWriter(text)
            {
                Formatting = Formatting.Indented, Culture = CultureInfo.InvariantCulture
            })
            {
                writer.WriteStartObject();
                // Read accepts exactly this number, so it has to stay in step with
                // StoreData.Format.
                writer.WritePropertyName("format"); writer.WriteValue(StoreData.Format);
                writer.WritePropertyName("world"); writer.WriteValue(data.World ?? "");
                writer.WritePropertyName("savedUtc"); writer.WriteValue(savedUtc ?? "");
                writer.WritePropertyName("characters");
                writer.WriteStartObject();
                // Ordinal key order, so the same data always writes the same file.
                var keys = new List<string>(data.Characters.Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (var key in keys)
                {
                    // PlayerId is not written; Read recovers it from this key through PlayerIdOf.
                    var rec = data.Characters[key];
                    writer.WritePropertyName(key);
                    writer.WriteStartObject();
                    writer.WritePropertyName("name"); writer.WriteValue(rec.Name ?? "");
                    writer.WritePropertyName("firstSeenUtc"); writer.WriteValue(rec.FirstSeenUtc ?? "");
                    writer.WritePropertyName("lastSeenUtc"); writer.WriteValue(rec.LastSeenUtc ?? "");
                    writer.WritePropertyName("fame"); writer.WriteValue(rec.Fame);
                    writer.WritePropertyName("karma"); writer.WriteValue(rec.Karma);
                    writer.WritePropertyName("playSeconds"); writer.WriteValue(rec.PlaySeconds);
                    writer.WritePropertyName("shortTermMurders"); writer.WriteValue(rec.Murder.ShortTerm);
                    writer.WritePropertyName("longTermMurders"); writer.WriteValue(rec.Murder.LongTerm);
                    // The elapse values go out as they are, and Read takes them back without any
                    // clamping.
                    writer.WritePropertyName("shortTermElapse"); writer.WriteValue(rec.Murder.ShortElapse);
                    writer.WritePropertyName("longTermElapse"); writer.WriteValue(rec.Murder.LongElapse);
                    writer.WritePropertyName("lastMurderUtc"); writer.WriteValue(rec.LastMurderUtc ?? "");
                    writer.WritePropertyName("creatureKills"); writer.WriteValue(rec.CreatureKills);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            // Read only after both using blocks have ended, once the disposed writers have flushed
            // into the builder.
            return builder.ToString();
        }

        /// Throws `StoreTooNewException` for a format number the reader was not built for, so
        /// the mod can switch its store read-only instead of misreading it.
        public static StoreData Read(string json)
        {
            var root = JsonText.Object(json);
            // A string "1" or a float 1.0 is not an integer token, so it becomes -1 here and the
            // load is refused.
            var format = root["format"] != null && root["format"].Type == JTokenType.Integer
                ? (int)root["format"]
                : -1;
            // A format of 0 or below is refused the same way as a missing one.
            if (format < StoreData.Format) throw new InvalidDataException("the file has no format number");
            if (format > StoreData.Format)
                throw new StoreTooNewException("the file is format " + format + ", this plugin reads format "
                                               + StoreData.Format);
            // A world value that is not a string, or is absent, loads as "".
            var data = new StoreData { World = Str(root["world"]) };
            if (root["characters"] is JObject characters)
            {
                foreach (var property in characters.Properties())
                {
                    // Entries that are not objects are dropped without a note.
                    if (!(property.Value is JObject fields)) continue;
                    var playerId = StoreData.PlayerIdOf(property.Name);
                    // A key with no ':' or a non-numeric tail, such as "p:abc", gives 0 here, and
                    // the record is left out.
                    if (playerId == 0) continue;
                    var rec = new CharacterRecord
                    {
                        Key = property.Name,
                        PlayerId = playerId,
                        Name = Str(fields["name"]),
                        FirstSeenUtc = Str(fields["firstSeenUtc"]),
                        LastSeenUtc = Str(fields["lastSeenUtc"]),
                        Fame = ReputationRules.Clamp(Int(fields["fame"]),
                                                     ReputationRules.MinFame,
                                                     ReputationRules.MaxFame),
                        Karma = ReputationRules.Clamp(Int(fields["karma"]),
                                                      ReputationRules.MinKarma,
                                                      ReputationRules.MaxKarma),
                        PlaySeconds = Math.Max(Dbl(fields["playSeconds"]), 0),
                        LastMurderUtc = Str(fields["lastMurderUtc"]),
                        CreatureKills = Math.Max(Int(fields["creatureKills"]), 0)
                    };
                    // Negative counts become 0; the elapse fields below are not clamped.
                    rec.Murder.ShortTerm = Math.Max(Int(fields["shortTermMurders"]), 0);
                    rec.Murder.LongTerm = Math.Max(Int(fields["longTermMurders"]), 0);
                    rec.Murder.ShortElapse = Dbl(fields["shortTermElapse"]);
                    rec.Murder.LongElapse = Dbl(fields["longTermElapse"]);
                    data.Characters[property.Name] = rec;
                }
            }
            return data;
        }

        static string Str(JToken token)
        {
            // Non-string tokens give "", so a name stored as the number 5 loads as empty.
            return token == null || token.Type != JTokenType.String ? "" : (string)token ?? "";
        }

        static int Int(JToken token)
        {
            // Floats are rounded away from zero, so 2.5 gives 3 and -2.5 gives -3; fame and karma
            // are then clamped by the caller.
            return token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
                ? 0
                : (int)Math.Round((double)token, MidpointRounding.AwayFromZero);
        }

        static double Dbl(JToken token)
        {
            // Only numeric tokens count; a quoted "12" reads as 0.
            return token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
                ? 0
                : (double)token;
        }
    }

    /// A file left behind by a newer release. The plugin serves it read-only.
    public sealed class StoreTooNewException : Exception
    {
        public StoreTooNewException(string message) : base(message) { }
    }

    /// A loaded file, whether it is to be kept read-only, and notes gathered while reading it.
    public sealed class StoreLoad
    {
        /// <summary>
        /// Starts as an empty store, so a holder that never loads a file still has a usable Data.
        /// </summary>
        public StoreData Data = new StoreData();
        public bool ReadOnly;
        public readonly List<string> Notes = new List<string>();
    }
}
