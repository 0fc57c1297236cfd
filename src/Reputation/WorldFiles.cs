using System;
using System.IO;

namespace LordsLadies.Reputation
{
    /// <summary>
    /// A world's own files, beside the world's store and named like it: "Midgard.&lt;name&gt;".
    /// </summary>
    internal static class WorldFiles
    {
        /// <summary>
        /// The file's text, or null when there is none or it cannot be read. The note is null
        /// when it was read, and otherwise says why not.
        /// </summary>
        internal static string Read(World world, string name, out string path, out string note)
        {
            path = Path.Combine(SaveSystem.GetWorldsSaveRootPath(world.m_fileSource), world.m_worldName + "." + name);
            if (!File.Exists(path))
            {
                note = "no " + name + " for this world at " + path;
                return null;
            }
            try
            {
                string text = File.ReadAllText(path);
                note = null;
                return text;
            }
            catch (Exception e)
            {
                note = path + " could not be read: " + e.Message;
                return null;
            }
        }
    }
}
