using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LordsLadies.Rules
{
    // The plugin's memory on disk: one JSON file per world, read once at
    // start-up and written on save.
    //
    // Three measures against the failure modes of a home-grown store:
    //   0. The file's version. A store written by a FUTURE release is read-only
    //      here - saving would drop what that release put there, and a name only
    //      that release knows degrades to vanilla - and backups are left alone
    //      too, because they are that release's history, not this one's.
    //   1. Atomic write: a half-written file is worse than none.  Write a
    //      temporary sibling, then swap it in and keep the previous file as a
    //      backup.
    //   2. On a load that fails: try the backup, then move the damaged file
    //      aside under a dated name and carry on with whatever could be read.
    //      What must never happen is the game throwing at joining time, or
    //      quietly overwriting a file that still had good data in it.

    public static class StoreFile
    {
        /// <summary>Read the store for this world: the live file, then its backup, then a fresh store.</summary>
        public static StoreLoad Load(string path, string world)
        {
            // The world name always comes from the caller; null becomes an empty string. This
            // store is what comes back when nothing on disk can be read.
            StoreLoad res = new StoreLoad();
            res.Data.World = world ?? "";

            bool onFile = File.Exists(path);
            bool onBackup = File.Exists(path + ".bak");
            // With neither file present this is a first run: an empty store that may be saved.
            if (!onFile && !onBackup) return res;

            if (onFile)
            {
                StoreData direct = new StoreData();
                string problem;
                bool wasNewer;
                // TryRead fills a separate store, so a failed read never leaves half-copied data
                // in res.Data.
                if (TryRead(path, direct, out problem, out wasNewer))
                {
                    // The caller's world name replaces whatever name the file carried.
                    direct.World = world ?? "";
                    res.Data = direct;
                    return res;
                }
                if (wasNewer)
                {
                    // Someone else's file - do not try the backup (same author) and
                    // do not move it aside: that file is tomorrow's history.
                    res.ReadOnly = true;
                    res.Notes.Add("the store " + path + " is newer than this plugin (" + problem + "); it is left alone and nothing will be saved");
                    return res;
                }
                // The UTC stamp is taken to the millisecond, so repeated failures do not collide.
                // Invariant culture keeps the digits and calendar independent of the machine's
                // locale.
                string corrupt = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture);
                // If the damaged file cannot be moved it is still at this path, and a later save
                // would swap it into the backup slot. So the store turns read-only and nothing is
                // saved.
                try { File.Move(path, corrupt); res.Notes.Add("the store " + path + " could not be read (" + problem + "); it was moved to " + corrupt); }
                catch (Exception ex) { res.ReadOnly = true; res.Notes.Add("the store " + path + " could not be read (" + problem + ") and could not be moved aside (" + ex.Message + "); nothing will be saved"); return res; }
            }

            // The backup is reached both when there was no live file and when the live file was
            // unreadable and has been moved aside.
            if (File.Exists(path + ".bak"))
            {
                StoreData direct = new StoreData();
                string problem;
                bool wasNewer;
                direct.World = world ?? "";
                if (TryRead(path + ".bak", direct, out problem, out wasNewer))
                {
                    res.Data = direct;
                    // The store stays writable. The live file is gone at this point, so the next
                    // save takes the plain Move path and leaves this backup untouched.
                    res.Notes.Add("the store was restored from " + path + ".bak");
                    return res;
                }
                res.Notes.Add("the backup " + path + ".bak could not be read either (" + problem + ")");
            }

            // The admin recovers the file; the save from this session must not
            // overwrite it with a read that failed.
            res.ReadOnly = true;
            res.Notes.Add("no store could be read: running without saving until an admin acts");
            return res;
        }

        /// <summary>
        /// Read one file into a store, without throwing either way. A file from
        /// a later release is refused and reported as newer.
        /// </summary>
        private static bool TryRead(string file, StoreData into, out string why, out bool newer)
        {
            why = null;
            newer = false;
            try
            {
                // Parse fully before touching the target, so a throw midway leaves the target as
                // it was.
                StoreData parsed = StoreJson.Read(File.ReadAllText(file, Encoding.UTF8));
                into.World = parsed.World;
                // Clear first, so characters from any earlier content cannot survive into the
                // result.
                into.Characters.Clear();
                foreach (KeyValuePair<string, CharacterRecord> pair in parsed.Characters) into.Characters[pair.Key] = pair.Value;
                return true;
            }
            catch (StoreTooNewException ex) { why = ex.Message; newer = true; return false; }
            catch (Exception ex) { why = ex.Message; return false; }
        }

        /// <summary>
        /// Write the store atomically and keep the previous file as a backup.
        /// </summary>
        public static void Save(string path, StoreData data)
        {
            // The timestamp uses the round-trip "o" format, which is independent of culture.
            string content = StoreJson.Write(data, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            string folder = Path.GetDirectoryName(path);
            // A bare file name has no folder part, so nothing is created.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            // The temporary file sits next to the target, on the same volume, which File.Replace
            // and Move need.
            string tmp = path + ".tmp";
            // FileMode.Create truncates any temporary file left over from an interrupted save.
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // UTF8Encoding(false) writes no byte-order mark.
                byte[] bytes = new UTF8Encoding(false).GetBytes(content);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
            }

            // The first save has nothing to replace, so no backup exists yet.
            if (!File.Exists(path)) { File.Move(tmp, path); return; }
            // If Replace fails, the fallback copies the backup before it deletes the live file. At
            // every moment either the live file or the backup holds the previous data, and Load
            // falls back to the backup.
            try { File.Replace(tmp, path, path + ".bak"); }
            catch (Exception) { File.Copy(path, path + ".bak", true); File.Delete(path); File.Move(tmp, path); }
        }
    }

    /// <summary>
    /// Proof, in the game's own managed runtime, that the codec round-trips.
    ///
    /// The unit tests prove the format; this proves the runtime the mod runs
    /// in. Mono's number formatting is its own code, and a save that does not
    /// write an id back exactly loses somebody's name - so this is checked
    /// where it would matter. It uses its own file name, and it removes what
    /// it wrote.
    /// </summary>
    public static class StoreSelfCheck
    {
        /// <summary>null on a self-check that is clean, otherwise what failed</summary>
        public static string Run(string folder)
        {
            // The check uses its own file name, so it never touches a world's store.
            string file = Path.Combine(folder, "lordsladies-reputation.selfcheck.json");
            try
            {
                StoreData data = new StoreData();
                data.World = "self-check";

                // The sample carries an id past 2^53 - the place a short number
                // route would rewrite it - and fractional clocks.
                CharacterRecord first = new CharacterRecord();
                // 2^53 + 1 = 9007199254740993 is the smallest positive integer a double cannot
                // hold. Routed through a double, it comes back as 9007199254740992.
                first.Key = "Steam_76561198000000000:9007199254740993";
                first.PlayerId = 9007199254740993L;   // 2^53 + 1
                // A non-ASCII letter and embedded quotes exercise the string escaping.
                first.Name = "Sj\u00f6rn \"the Test\"";
                first.FirstSeenUtc = "2026-10-06T10:00:00.0000000Z";
                first.LastSeenUtc = "2026-10-06T11:30:00.0000000Z";
                first.Fame = 14999;
                first.Karma = -14999;
                // 987654.321 has no exact binary form, so it tests shortest round-trip formatting.
                // The .125 and .5 below are exact.
                first.PlaySeconds = 987654.321;
                first.LastMurderUtc = "2026-10-06T10:59:00.0000000Z";
                first.Murder.ShortTerm = 3;
                first.Murder.LongTerm = 7;
                first.Murder.ShortElapse = 1234567.125;
                first.Murder.LongElapse = 7654321.5;
                first.CreatureKills = 123456;
                data.Characters[first.Key] = first;

                CharacterRecord second = new CharacterRecord();
                second.Key = "Xbox_1:2";
                second.PlayerId = 2L;
                // An empty name must survive the round trip as empty.
                second.Name = "";
                data.Characters[second.Key] = second;

                StoreFile.Save(file, data);

                // A second save goes through the swap, and it is the one that
                // must be read back.
                data.Characters[second.Key].Fame = 5;
                StoreFile.Save(file, data);

                StoreLoad back = StoreFile.Load(file, "self-check");
                // Any note means a fallback path was taken, even if the data came back.
                if (back.ReadOnly || back.Notes.Count != 0)
                    return "the sample did not load cleanly: " + string.Join("; ", back.Notes);
                if (back.Data.Characters.Count != 2) return "the sample has " + back.Data.Characters.Count + " characters, expected 2";

                CharacterRecord readBack = back.Data.Characters[first.Key];
                if (readBack.PlayerId != first.PlayerId || readBack.Name != first.Name || readBack.FirstSeenUtc != first.FirstSeenUtc || readBack.LastSeenUtc != first.LastSeenUtc || readBack.LastMurderUtc != first.LastMurderUtc)
                    return "a name, id or time did not round-trip";
                if (readBack.Fame != first.Fame || readBack.Karma != first.Karma || readBack.CreatureKills != first.CreatureKills || readBack.PlaySeconds != first.PlaySeconds)
                    return "a number did not round-trip";
                if (readBack.Murder.ShortTerm != 3 || readBack.Murder.LongTerm != 7 || readBack.Murder.ShortElapse != first.Murder.ShortElapse || readBack.Murder.LongElapse != first.Murder.LongElapse)
                    return "a murder count or clock did not round-trip";
                // Fame 5 exists only in the second save. The first save now lives in the backup.
                if (back.Data.Characters["Xbox_1:2"].Fame != 5) return "the second save was not the one that was read back";
                if (!File.Exists(file + ".bak")) return "the swap left no backup";
                return null;
            }
            catch (Exception ex) { return "the check threw: " + ex.Message; }
            finally
            {
                // Cleanup runs on every outcome. A failed delete is swallowed so it cannot replace
                // the check's own answer.
                foreach (string f in new[] { file, file + ".bak", file + ".tmp" })
                {
                    try { if (File.Exists(f)) File.Delete(f); }
                    catch (Exception) { }
                }
            }
        }
    }
}
