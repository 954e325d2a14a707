/*
 * Gives access to the method data JSON embedded in the assembly, parsed on first use and cached in
 * data. It also provides helpers that name bodies and test chart conditions. Text, Planet, List
 * and Objects walk the same parsed tree by key path. A missing path gives null for text and an
 * empty list for arrays.
 */
using System.Linq;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    public static class Methods
    {
        static System.Collections.Generic.Dictionary<string, object> data;

        internal static System.Collections.Generic.Dictionary<string, object> Data
        {
            get
            {
                if (data != null) return data;
                // The resource name must match the embedded file, and the root is cast to a
                // dictionary, so the JSON must be an object.
                using (var s = typeof(Methods).Assembly.GetManifestResourceStream("SoulFormula.Data.methods.json"))
                using (var r = new System.IO.StreamReader(s, System.Text.Encoding.UTF8))
                    data = (System.Collections.Generic.Dictionary<string, object>)Json.Parse(r.ReadToEnd());
                return data;
            }
        }

        public static string Text(params string[] path) { return Json.Text(Data, path); }

        /// <summary>
        /// Appends the planet's key as the last path step, so Planet(Moon, "success", "tasks")
        /// reads success → tasks → Moon. Bodies with an index of 10 or more return null.
        /// </summary>
        public static string Planet(Body b, params string[] path)
        {
            int i = (int)b;
            return i < PlanetKey.Length ? Json.Text(Data, path.Concat(new[] { PlanetKey[i] }).ToArray()) : null;
        }

        /// <summary>
        /// Indexed by (int)b, so the order must line up with the Body values 0 to 9.
        /// </summary>
        internal static readonly string[] PlanetKey = { "Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto" };

        public static System.Collections.Generic.List<string> List(params string[] path)
        {
            object cur = Data;
            foreach (var p in path)
            {
                var d = cur as System.Collections.Generic.Dictionary<string, object>;
                if (d == null || !d.TryGetValue(p, out cur)) return new System.Collections.Generic.List<string>();
            }
            var list = cur as System.Collections.Generic.List<object>;
            return list != null
                ? list.Select(x => x as string).ToList()
                : new System.Collections.Generic.List<string>();
        }

        // Массив объектов, не строк.
        public static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> Objects(params string[] path)
        {
            object cur = Data;
            foreach (var p in path)
            {
                var d = cur as System.Collections.Generic.Dictionary<string, object>;
                if (d == null || !d.TryGetValue(p, out cur))
                    return new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            }
            var list = cur as System.Collections.Generic.List<object>;
            return list != null
                ? list.OfType<System.Collections.Generic.Dictionary<string, object>>().ToList()
                : new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
        }

        internal static string Glyph(Body b) { return Names.BodyGlyph[(int)b]; }
        internal static string Name(Body b) { return Names.Body[(int)b]; }
        internal static string BodyList(System.Collections.Generic.IEnumerable<Body> bodies)
        {
            return string.Join(", ", bodies.Select(b => Glyph(b) + " " + Name(b)));
        }

        /// <summary>
        /// The query is lazy and is re-evaluated each time it is enumerated.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Body> CenterOf(Formula f)
        {
            return Formula.Planets.Where(p => f[p].Orbit == 0);
        }

        // Ровно одна планета на кольце, ретроградна, без сателлита — зона отчуждения.
        internal static bool AlienationZone(Formula f, Body b)
        {
            var ring = f.Rings.FirstOrDefault(r => r.Contains(b));
            // The body's ring is the first one containing it. A body on no ring is never in the
            // zone.
            return ring != null && ring.Count == 1 && f[b].Retrograde && !f.Satellites(b).Any();
        }

        // Предложный падеж знака, со строчной буквы.
        internal static string SignIn(int sign) { var s = Names.SignIn[sign]; return char.ToLower(s[0]) + s.Substring(1); }
    }
}
