using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace LordsLadies.Rules
{
    /// <summary>
    /// The areas protected from player combat, read from SafeHaven's claim
    /// file and answered on place alone.
    /// </summary>
    public sealed class SafeHavenMap
    {
        /// <summary>
        /// Every rectangular territory with PvP forced off; entries that do
        /// not parse are skipped.
        /// </summary>
        public static SafeHavenMap Parse(string json)
        {
            SafeHavenMap map = new SafeHavenMap();
            // A missing or non-array "territories" yields an empty map.
            JArray territories = JsonText.Object(json)["territories"] as JArray;
            if (territories == null) return map;
            foreach (JToken token in territories)
            {
                JObject t = token as JObject;
                if (t == null) continue;
                // Shape and PvP mode are compared ignoring case. Every other shape or mode is left
                // out.
                if (!string.Equals(Str(t["shape"]), "Rectangle", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(Str(t["pvp"]), "ForcedOff", StringComparison.OrdinalIgnoreCase)) continue;
                double x, z, halfX, halfZ, yaw;
                // Position and half-extents are required and must be JSON numbers; a number
                // written as a string skips the entry.
                if (!Num(t["x"], out x) || !Num(t["z"], out z)) continue;
                if (!Num(t["halfX"], out halfX) || !Num(t["halfZ"], out halfZ)) continue;
                double cos, sin;
                // Yaw is in degrees and optional; without it the rectangle is axis-aligned. Sine
                // and cosine are computed once here, not per query.
                if (Num(t["yaw"], out yaw)) { double rad = yaw * Math.PI / 180.0; cos = Math.Cos(rad); sin = Math.Sin(rad); }
                else { cos = 1.0; sin = 0.0; }
                string name = Str(t["name"]);
                Rect r = new Rect();
                r.X = x; r.Z = z; r.HalfX = halfX; r.HalfZ = halfZ; r.Cos = cos; r.Sin = sin; r.Name = name;
                map._rects.Add(r);
            }
            return map;
        }

        /// <summary>
        /// How many protected areas the record names.
        /// </summary>
        public int Count
        {
            get { return _rects.Count; }
        }

        /// <summary>
        /// Whether a place is inside any of them, rotated rectangles and all.
        /// </summary>
        public bool Contains(double x, double z)
        {
            return Find(x, z) != null;
        }

        /// <summary>
        /// The name of the protected area a place is inside, null otherwise.
        /// </summary>
        public string Find(double x, double z)
        {
            foreach (Rect r in _rects)
                if (In(r, x, z)) return r.Name ?? "";
            return null;
        }

        private static bool In(Rect r, double x, double z)
        {
            double dx = x - r.X, dz = z - r.Z;
            // Rotate the point back into the rectangle's own frame.
            double px = dx * r.Cos - dz * r.Sin;
            double pz = dx * r.Sin + dz * r.Cos;
            // Edges count as inside. Example: centre (0,0), halfX 10, halfZ 5, yaw 90. The point
            // (0,8) gives px = -8 and pz ≈ 0, so it is inside, because the 10-unit half-extent now
            // runs along z.
            return Math.Abs(px) <= r.HalfX && Math.Abs(pz) <= r.HalfZ;
        }

        private static string Str(JToken t)
        {
            // A non-string token reads as "", which matches no shape or mode.
            if (t == null || t.Type != JTokenType.String) return "";
            return (string)t ?? "";
        }

        private static bool Num(JToken t, out double value)
        {
            value = 0;
            if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) return false;
            value = (double)t;
            return true;
        }

        private readonly List<Rect> _rects = new List<Rect>();

        private struct Rect
        {
            public double X, Z, HalfX, HalfZ, Cos, Sin;
            public string Name;
        }
    }
}
