using System.Collections.Generic;
using LordsLadies.Rules;

namespace LordsLadies.Reputation
{
    /// <summary>
    /// The format of the reputation messages. Each package starts with the wire's version, so a
    /// build reads only the messages it was made for and drops the rest.
    /// </summary>
    internal static class ReputationWire
    {
        private const int Version = 1;

        /// <summary>A player's own record and timers, sent to that player alone.</summary>
        internal sealed class MeState
        {
            public int Fame;
            public int Karma;
            public int ShortTerm;
            public int LongTerm;
            public float ShortRemaining;
            public float LongRemaining;
            public float CriminalRemaining;
            public Notoriety Notoriety;
        }

        /// <summary>One row of the public table, sent to everybody.</summary>
        internal struct PublicEntry
        {
            public long PlayerId;
            public int Fame;
            public int Karma;
            public Notoriety Notoriety;
            public bool Female;
        }

        internal static ZPackage Begin()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Version);
            return pkg;
        }

        /// <summary>Reads the version; false when this build does not read it.</summary>
        internal static bool Accept(ZPackage pkg)
        {
            return pkg.ReadInt() == Version;
        }

        internal static ZPackage Pack(MeState me)
        {
            ZPackage pkg = Begin();
            pkg.Write(me.Fame);
            pkg.Write(me.Karma);
            pkg.Write(me.ShortTerm);
            pkg.Write(me.LongTerm);
            pkg.Write(me.ShortRemaining);
            pkg.Write(me.LongRemaining);
            pkg.Write(me.CriminalRemaining);
            pkg.Write((int)me.Notoriety);
            return pkg;
        }

        internal static ZPackage Pack(List<PublicEntry> entries)
        {
            ZPackage pkg = Begin();
            pkg.Write(entries.Count);
            foreach (PublicEntry e in entries)
            {
                pkg.Write(e.PlayerId);
                pkg.Write(e.Fame);
                pkg.Write(e.Karma);
                pkg.Write((int)e.Notoriety);
                pkg.Write(e.Female);
            }
            return pkg;
        }

        /// <summary>Null when the package is of another version.</summary>
        internal static MeState UnpackMe(ZPackage pkg)
        {
            if (!Accept(pkg)) return null;
            return new MeState
            {
                Fame = pkg.ReadInt(),
                Karma = pkg.ReadInt(),
                ShortTerm = pkg.ReadInt(),
                LongTerm = pkg.ReadInt(),
                ShortRemaining = pkg.ReadSingle(),
                LongRemaining = pkg.ReadSingle(),
                CriminalRemaining = pkg.ReadSingle(),
                Notoriety = (Notoriety)pkg.ReadInt(),
            };
        }

        /// <summary>Empty when the package is of another version.</summary>
        internal static List<PublicEntry> UnpackEntries(ZPackage pkg)
        {
            List<PublicEntry> entries = new List<PublicEntry>();
            if (!Accept(pkg)) return entries;
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
                entries.Add(new PublicEntry
                {
                    PlayerId = pkg.ReadLong(),
                    Fame = pkg.ReadInt(),
                    Karma = pkg.ReadInt(),
                    Notoriety = (Notoriety)pkg.ReadInt(),
                    Female = pkg.ReadBool(),
                });
            return entries;
        }
    }
}
