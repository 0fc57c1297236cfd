using System;
using System.Collections.Generic;
using System.Globalization;

namespace LordsLadies.Rules
{
    /// A point in the game's own world space. Plain doubles keep this file free of Unity; the
    /// mod converts.
    public struct Vec3
    {
        public double X;
        public double Y;
        public double Z;

        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Horizontal distance that ignores height: (0,5,0) to (3,9,4) is 5.
        /// </summary>
        public static double Flat(Vec3 a, Vec3 b)
        {
            var dx = a.X - b.X;
            var dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }
    }

    /// A player's standing as the world shows it. Clear is Blue's other name: a player never
    /// announced counts as clear, and an innocent is not told so.
    public enum Notoriety { Blue, Grey, Red, Clear = Blue }

    public enum CrimeKind { Assault, Murder }

    /// One crime as the engine raises it.
    public sealed class CrimeInfo
    {
        public CrimeKind Kind;
        public long CriminalId;
        public string CriminalName;
        public long VictimId;
        public string VictimName;
        public Vec3 Position;
        /// True when the criminal was not already grey.
        public bool NewCriminal;
    }

    /// One player's part of an award: the share asked for and what the clamps applied.
    public sealed class Credit
    {
        public long PlayerId;
        public int FameShare;
        public int KarmaShare;
        public int FameApplied;
        public int KarmaApplied;
    }

    public sealed class HitResult
    {
        public bool Crime;
        public bool NewCriminal;
    }

    /// What every player may know of another.
    public sealed class PublicState
    {
        public int Fame;
        public int Karma;
        public Notoriety Notoriety;
    }

    /// What a creature is worth, and whether its own table row said so.
    public sealed class CreatureValue
    {
        public int Fame;
        public int Karma;
        public bool FromTable;
    }

    public enum ReportResult { Declined, UnknownKiller, TooSoon, Recorded }

    /// How much of the fame and karma title a nameplate shows, stored and sent as 0 to 3.
    public enum RepStyle { Full, WordOnly, RankOnly, Hidden }

    /// One character's whole record, server-side.
    public sealed class CharacterRecord
    {
        /// The persistent id a peer's word can be trusted to be (ZDOID.UserID), kept on the
        /// record so the mod needs no per-peer map of its own.
        public long PlayerId;
        /// `platform:playerId`; the file's key.
        public string Key = "";
        /// The name they play under, refreshed every join.
        public string Name = "";
        public string FirstSeenUtc = "";
        public string LastSeenUtc = "";
        public int Fame;
        public int Karma;
        /// Seconds of their real, unpaused, online play time - what the murder clocks tick
        /// against, so they do not run while the player is away.
        public double PlaySeconds;
        public MurderState Murder = new MurderState();
        public string LastMurderUtc = "";
        public int CreatureKills;
    }

    /// The store's file.
    public sealed class StoreData
    {
        /// The file format this build reads and writes.
        public const int Format = 1;

        /// Names the world the file was last written for; empty by default.
        public string World = "";
        /// <summary>
        /// Ordinal comparison: keys match case-sensitively, character by character.
        /// </summary>
        public readonly Dictionary<string, CharacterRecord> Characters =
            new Dictionary<string, CharacterRecord>(StringComparer.Ordinal);

        /// The number after the last ':' of a key; 0 when there is none.
        public static long PlayerIdOf(string key)
        {
            if (key == null) return 0;
            // Uses the last ':' so a platform containing ':' still parses: "a:b:42" gives 42.
            // "steam:" or a non-number after the colon gives 0.
            var at = key.LastIndexOf(':');
            return at >= 0 && long.TryParse(key.Substring(at + 1),
                       NumberStyles.Integer,
                       CultureInfo.InvariantCulture,
                       out var id)
                ? id
                : 0;
        }

        public static string KeyOf(string platform, long playerId)
        {
            // A null platform gives ":" followed by the id. PlayerIdOf reads the id back out of
            // this form.
            return platform + ":" + playerId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
