/*
 * Turns a computed Formula into a Russian-language reading, held as a flat list of
 * InterpretationBlock entries: level 1 is a section title, level 2 a subheading that can carry a
 * body and a retrograde flag, and level 0 a paragraph. Build runs the section methods in a fixed
 * order, and each appends to one shared Writer. Most paragraphs come from a JSON knowledge base,
 * which is parsed from an embedded resource the first time Data is read; the rest are fixed
 * phrases chosen from counts, signs, orbits and strengths. The center and orbit sections share a
 * set so that each planet's essence text appears only once. ToPlainText flattens the finished
 * blocks into text for a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    /// <summary>
    /// Сборка расшифровки формулы из JSON-базы знаний.
    /// </summary>
    public static class Interpretation
    {
        /// <summary>
        /// JSON keys for planets, indexed by (int)Body. Planet returns null for any body whose
        /// index is 10 or more, so only the first ten Body values can have entries under "planets".
        /// </summary>
        private static readonly string[] PlanetKey =
            { "Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto" };

        /// <summary>
        /// JSON keys indexed by sign number, 0 = Aries through 11 = Pisces. The same numbering is
        /// used by every sign array and every sign arithmetic rule in this class.
        /// </summary>
        private static readonly string[] SignKey =
            { "Aries", "Taurus", "Gemini", "Cancer", "Leo", "Virgo", "Libra", "Scorpio", "Sagittarius", "Capricorn", "Aquarius", "Pisces" };

        /// <summary>
        /// Indexed by Formula strength, which is also printed as a point count: exile is 0 points
        /// and domicile is 6. StrengthAndSign treats indexes 0–2 as weak, and OrbitSection treats 5
        /// (exaltation) specially.
        /// </summary>
        private static readonly string[] StrengthKey =
            { "exile", "fall", "enmity", "neutral", "kinship", "exaltation", "domicile" };

        /// <summary>
        /// Cache for the parsed knowledge base. It stays null until the Data getter runs for the
        /// first time, and after that it is never reset.
        /// </summary>
        private static Dictionary<string, object> data;

        private static Dictionary<string, object> Data
        {
            get
            {
                // Later reads return the cached tree, so the resource is read and parsed at most
                // once per successful load.
                if (data != null) return data;
                const string resource = "SoulFormula.Data.interpretation.json";
                // The manifest name must match the embedded JSON resource. The text is decoded as
                // UTF-8 because it holds Cyrillic.
                using (var stream = typeof(Interpretation).Assembly.GetManifestResourceStream(resource))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    data = (Dictionary<string, object>)Json.Parse(reader.ReadToEnd());
                return data;
            }
        }

        /// <summary>
        /// Top-level "source" string of the knowledge base.
        /// </summary>
        public static string Source => Json.Text(Data, "source");

        /// <summary>
        /// Looks up planets/&lt;PlanetKey&gt;/&lt;path...&gt;. For example, Planet(Body.Mars,
        /// "by_sign", "Leo") reads planets/Mars/by_sign/Leo.
        /// </summary>
        private static string Planet(Body b, params string[] path)
        {
            // Bodies outside PlanetKey (index 10 or more) have no planet entries, so the method
            // answers null without touching the JSON.
            if ((int)b >= PlanetKey.Length) return null;
            return Json.Text(Data, Enumerable.Concat(new[] { "planets", PlanetKey[(int)b] }, path).ToArray());
        }

        /// <summary>
        /// Same path building under the "method" branch. Retro and Extra below do the same for
        /// "retro" and "extra".
        /// </summary>
        private static string Method(params string[] path) =>
            Json.Text(Data, Enumerable.Concat(new[] { "method" }, path).ToArray());

        private static string Retro(params string[] path) =>
            Json.Text(Data, Enumerable.Concat(new[] { "retro" }, path).ToArray());

        private static string Glyph(Body b) => Names.BodyGlyph[(int)b];
        private static string Name(Body b) => Names.Body[(int)b];

        /// <summary>
        /// Formats bodies as "glyph name" pairs separated by commas, in the order the sequence
        /// gives them.
        /// </summary>
        private static string List(IEnumerable<Body> bodies) =>
            string.Join(", ", bodies.Select(b => Glyph(b) + " " + Name(b)));

        /// <summary>
        /// A rest zone is a ring of exactly one planet that is direct and has no satellites.
        /// IsAlienationZone is the same test with a retrograde planet, so a ring can match at most
        /// one of the two. Every other ring is treated as an ordinary center.
        /// </summary>
        private static bool IsRestZone(Formula f, List<Body> ring)
            => ring.Count == 1 && !f[ring[0]].Retrograde && !f.Satellites(ring[0]).Any();

        private static bool IsAlienationZone(Formula f, List<Body> ring)
            => ring.Count == 1 && f[ring[0]].Retrograde && !f.Satellites(ring[0]).Any();

        /// <summary>
        /// Returns the first ring containing b, or null. CenterSection reads ring.Count on the
        /// result, so every orbit-0 planet passed in must belong to some ring.
        /// </summary>
        private static List<Body> RingOf(Formula f, Body b)
            => f.Rings.FirstOrDefault(r => r.Contains(b));

        /// <summary>
        /// Lowercases the first letter of Names.SignIn so the phrase fits inside a sentence.
        /// </summary>
        private static string SignIn(int sign)
        {
            var s = Names.SignIn[sign];
            return char.ToLower(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Russian plural for "point". Examples: 1 and 21 give "балл"; 2–4 and 23 give "балла"; 0,
        /// 5–20 and 25 give "баллов". The 11–14 check runs first so that 11 and 12 are not treated
        /// as ending in 1 or 2.
        /// </summary>
        private static string PointsWord(int n)
        {
            int mod10 = n % 10, mod100 = n % 100;
            if (mod100 >= 11 && mod100 <= 14) return n + " баллов";
            if (mod10 == 1) return n + " балл";
            if (mod10 >= 2 && mod10 <= 4) return n + " балла";
            return n + " баллов";
        }

        // ---------------------------------------------------------------

        public static List<InterpretationBlock> Build(Formula f, PersonType type, DateTime? birthLocal = null, Func<DateTime, DateTime> toUtc = null)
        {
            // The Writer collects every block in call order, so the order of the section calls
            // below is the order of the reading.
            var w = new Writer();
            // Shared by CenterSection and OrbitSection through Essence. Because CenterSection runs
            // first, a planet's essence text always appears under the center section when the
            // planet is there.
            var shown = new HashSet<Body>();

            GeneralView(w, f);
            TypeSection(w, type);
            RetroSection(w, f);
            CenterSection(w, f, shown);
            OrbitSection(w, f, shown);
            FictiveSection(w, f);
            SignsSection(w, f);
            DegreesSection(w, f);
            CrossesSection(w, f);
            ZonesSection(w, f);
            ChakrasSection(w, f);
            PointsSection(w, f);
            SoulSection(w);
            // The solar-effect table needs both the local birth moment and a converter to UTC. If
            // either is missing the section is left out entirely.
            if (birthLocal.HasValue && toUtc != null) SolarEffectSection(w, f, birthLocal.Value, toUtc);
            IndigoSection(w, f);
            LifeSection(w, f);
            ReadingSection(w);
            return w.Blocks;
        }

        // Раздел: знаки планет центра ------------------------------------

        private static string Extra(params string[] path) =>
            Json.Text(Data, Enumerable.Concat(new[] { "extra" }, path).ToArray());

        /// <summary>
        /// Element by sign modulo 4, in the order fire, earth, air, water. For example, Leo (4)
        /// gives 0, fire. CrossOf uses modulo 3: Cancer (3) gives 0, cardinal.
        /// </summary>
        private static int ElementOf(int sign) => sign % 4;
        private static int CrossOf(int sign) => sign % 3;

        private static readonly string[] ElementKey =
            { "fire", "earth", "air", "water" };
        private static readonly string[] ElementName =
            { "огонь", "земля", "воздух", "вода" };
        private static readonly string[] ElementGenitive =
            { "огня", "земли", "воздуха", "воды" };
        /// <summary>
        /// For each element index, the index of the element it needs: fire needs air, earth needs
        /// water, air needs fire, water needs earth. CrossesSection uses this when an element has
        /// the most planets.
        /// </summary>
        private static readonly int[] ElementNeeds = { 2, 3, 0, 1 };
        private static readonly string[] CrossKey =
            { "cardinal", "fixed", "mutable" };
        private static readonly string[] CrossName =
            { "Кардинальный крест", "Фиксированный крест", "Мутабельный крест" };

        /// <summary>
        /// Formats sign numbers as "glyph name", separated by commas.
        /// </summary>
        private static string SignList(IEnumerable<int> signs) =>
            string.Join(", ", signs.Select(x => Names.SignGlyph[x] + " " + Names.Sign[x]));

        private static void SignsSection(Writer w, Formula f)
        {
            // Only planets with orbit 0 (the center) are counted. Their signs are de-duplicated
            // and sorted, so each sign gets one subheading listing all of its center planets.
            var center = Formula.Planets.Where(p => f[p].Orbit == 0).ToList();
            var signs = center.Select(p => f[p].Sign).Distinct().OrderBy(x => x).ToList();

            w.Section("Знаки планет центра");
            w.Text("Планета работает по законам знака, в котором стоит, — как гость в чужом доме живёт по правилам хозяина. Поэтому знаки, где собрались планеты центра, рассказывают о человеке особенно много.");
            foreach (int sg in signs)
            {
                string key = SignKey[sg];
                // Each sign covers seven years of age, starting at sign*7. For example, Leo (4)
                // gives "с 28 до 35 лет".
                w.Sub(Names.SignGlyph[sg] + " " + Names.Sign[sg] + " — " + List(center.Where(p => f[p].Sign == sg)) +
                      "; возраст знака — с " + (sg * 7) + " до " + (sg * 7 + 7) + " лет");
                w.Text(Extra("signs", key, "text"));
                w.Text(Extra("sign_extra", key));
                string body = Extra("signs", key, "body");
                string chakra = Extra("signs", key, "chakra");
                string stones = Extra("signs", key, "stones");
                string elements = Extra("signs", key, "elements");
                // These four fields are checked for null explicitly. The label prefix would make
                // the string non-empty, so Writer.Text would no longer drop a missing value on its
                // own.
                if (body != null) w.Text("В теле: " + body + ".");
                if (chakra != null) w.Text("Чакра: " + chakra + ".");
                if (stones != null) w.Text("Камни: " + stones + ".");
                if (elements != null) w.Text("Химические элементы знака: " + elements + ".");
            }
            // Looks at planets anywhere in the formula, not only the center. Those in Aries are
            // sorted by degree, and the one with the lowest degree is named.
            var first = Formula.Planets.Where(p => f[p].Sign == 0).OrderBy(p => f[p].DegreeInSign).ToList();
            if (first.Count > 0)
                w.Text("Первая планета в Овне — " + Glyph(first[0]) + " " + Name(first[0]) + " — часто подсказывает, какую профессию выберет человек.");
        }

        // День/ночь: -1 – ночная, 0 – нет, 1 – дневная планета ------------

        private static int DayNight(Body b, int sign)
        {
            // Returns 1 or −1 only for the specific sign pairs listed; every other sign and every
            // body past Saturn returns 0. For example, Mars gives 1 in Aries (0) and −1 in Scorpio
            // (7).
            switch (b)
            {
                case Body.Sun: return sign == 4 ? 1 : 0;
                case Body.Moon: return sign == 3 ? -1 : 0;
                case Body.Mercury: return sign == 5 ? -1 : sign == 2 ? 1 : 0;
                case Body.Venus: return sign == 6 ? 1 : sign == 1 ? -1 : 0;
                case Body.Mars: return sign == 7 ? -1 : sign == 0 ? 1 : 0;
                case Body.Jupiter: return sign == 11 ? -1 : sign == 8 ? 1 : 0;
                case Body.Saturn: return sign == 10 ? 1 : sign == 9 ? -1 : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Genitive sign names indexed by sign number. DegreesSection also indexes this array with
        /// the dvad number 0–11.
        /// </summary>
        private static string SignGenitive(int sign) => new[]
        { "Овна", "Тельца", "Близнецов", "Рака", "Льва", "Девы",
          "Весов", "Скорпиона", "Стрельца", "Козерога", "Водолея", "Рыб" }[sign];

        private static void DegreesSection(Writer w, Formula f)
        {
            w.Section("Градусы, деканы и Луна");
            w.Text(Methods.Text("degrees", "intro"));
            w.Text(Methods.Text("degrees", "decans"));
            w.Text(Methods.Text("degrees", "dvads"));
            // List of house texts indexed by dvad. The paragraph adds a house text only when the
            // list is long enough.
            var houses = Methods.List("degrees", "houses");

            // These flags record whether any planet hit each case, so each explanation is printed
            // once after the loop instead of once per planet.
            bool royal = false, beggar = false, dayNight = false;
            foreach (var p in Formula.Planets)
            {
                var st = f[p];
                // Splits the degree within the sign into whole degrees and arcminutes. For
                // example, 17.75 gives 17° and 45′, decan 1 (the second decan) and dvad floor(7.1)
                // = 7, which is Scorpio.
                int deg = (int)Math.Floor(st.DegreeInSign);
                int min = (int)Math.Floor((st.DegreeInSign - deg) * 60);
                // Math.Min keeps a value of exactly 30° inside the tables: decan at most 2, dvad
                // at most 11.
                int decan = Math.Min(2, deg / 10);
                Body ruler = DecanRuler[st.Sign, decan];
                int dvad = Math.Min(11, (int)Math.Floor(st.DegreeInSign / 2.5));
                string line = Glyph(p) + " " + Name(p) + (st.Retrograde ? " R" : "") + " — " +
                              deg + "°" + min.ToString("00") + "′ " + SignGenitive(st.Sign);
                string para = decan + 1 + "-й декан, управитель " + Name(ruler) + " — " +
                              Methods.Planet(ruler, "degrees", "decan_tone") + ". " +
                              "Двада " + SignGenitive(dvad) + (dvad < houses.Count ? " — " + houses[dvad] : "") + ".";
                // The royal and beggar tables use 1-based degrees. With deg 17 the value is 18,
                // which matches the Aries entry in RoyalDegree. Zero entries never match, because
                // the 1-based degree is at least 1 for a non-negative position.
                int degFrom1 = deg + 1;
                if (RoyalDegree[st.Sign] == degFrom1)
                {
                    line += " · королевский градус";
                    royal = true;
                }
                if (BeggarDegree[st.Sign] == degFrom1)
                {
                    line += " · нищенский градус";
                    beggar = true;
                }
                // A planet in its day or night sign gets an extra sentence and raises the shared
                // flag.
                int dn = DayNight(p, st.Sign);
                if (dn != 0)
                {
                    para += " " + Name(p) + " " + Methods.Text("degrees", dn > 0 ? "day" : "night") + ".";
                    dayNight = true;
                }
                w.Sub(line, p, st.Retrograde);
                w.Text(para);
            }
            if (royal) w.Text(Methods.Text("degrees", "royal"));
            if (beggar) w.Text(Methods.Text("degrees", "beggar"));
            if (dayNight) w.Text(Methods.Text("degrees", "day_night"));

            double moon = f[Body.Moon].Longitude;
            // The zodiac is split into 28 equal stations of about 12.86° each. For example, a Moon
            // longitude of 100° gives floor(7.78) + 1 = station 8. The Min clamps the top end to
            // 28.
            int station = Math.Min(28, (int)Math.Floor(moon / (360.0 / 28)) + 1);
            // The Moon's elongation from the Sun is split into slices of 360/29.530588 (about
            // 12.19°) to give the lunar day. For example, 90° gives floor(7.38) + 1 = day 8. The
            // quarter is (8 − 1) / 7 = 1, capped at 3, and selects one of the phase texts.
            double sm = AstroMath.Norm360(moon - f[Body.Sun].Longitude);
            int phase = Math.Min(30, (int)Math.Floor(sm / (360.0 / 29.530588)) + 1);
            int quarter = Math.Min(3, (phase - 1) / 7);
            w.Sub("☽ Лунная стоянка " + station + ", " + phase + "-й лунный день", Body.Moon);
            w.Text(Methods.Text("degrees", "stations"));
            var phases = Methods.List("degrees", "phases");
            if (quarter < phases.Count) w.Text(phases[quarter]);
        }

        // Раздел: кресты и стихии -----------------------------------------

        private static void CrossesSection(Writer w, Formula f)
        {
            w.Section("Кресты и стихии");
            w.Text(Extra("crosses", "general"));

            // Groups the planets into the cardinal, fixed and mutable crosses by CrossOf of their
            // sign.
            var crossGroups = Enumerable.Range(0, 3)
                .Select(c => Formula.Planets.Where(p => CrossOf(f[p].Sign) == c).ToList()).ToList();
            // The largest cross size. Every cross that ties for it gets its descriptive text, and
            // so does any cross with four or more planets.
            int crossMax = crossGroups.Max(l => l.Count);
            for (int c = 0; c < 3; c++)
            {
                var group = crossGroups[c];
                // An empty cross gets a fixed "deaf cross" note instead of a planet list, and the
                // loop moves on.
                if (group.Count == 0)
                {
                    w.Sub(CrossName[c] + " — ни одной планеты");
                    w.Text("Крест пустой, «глухой». Его способ действовать даётся человеку трудно, и эту энергию он берёт у людей рядом.");
                    continue;
                }
                w.Sub(CrossName[c] + " — " + group.Count + ": " + List(group));
                if (group.Count == crossMax || group.Count >= 4)
                    w.Text(Extra("crosses", CrossKey[c]));
            }
            w.Text(Extra("crosses", "team"));

            // Groups the planets by element. Every element that ties for the largest count gets
            // its texts.
            var byElement = Enumerable.Range(0, 4)
                .Select(e => Formula.Planets.Where(p => ElementOf(f[p].Sign) == e).ToList()).ToList();
            int eleMax = byElement.Max(l => l.Count);
            w.Sub("Стихии: " + string.Join(", ", Enumerable.Range(0, 4).Select(e => ElementName[e] + " — " + byElement[e].Count)));
            w.Text(Extra("elements_vamp", "general"));
            for (int e = 0; e < 4; e++)
            {
                if (byElement[e].Count != eleMax) continue;
                w.Text("Больше всего планет в стихии " + ElementGenitive[e] + ": " + List(byElement[e]) + ".");
                w.Text(Extra("elements", ElementKey[e]));
                w.Text(Extra("elements_vamp", ElementKey[e]));
                int need = ElementNeeds[e];
                // Checks the element this one needs, using ElementNeeds. For example, if fire has
                // the most planets and air has none, the reader is told to find air in people,
                // activities or place.
                if (byElement[need].Count == 0)
                    w.Text("Стихии " + ElementGenitive[e] + " нужна стихия " + ElementGenitive[need] +
                           ", а в формуле её нет. Её стоит искать в людях рядом, в занятиях и в месте жизни.");
            }
            // This note is given to each empty element, whether or not an element with the most
            // planets needs it.
            for (int e = 0; e < 4; e++)
                if (byElement[e].Count == 0)
                    w.Text("В стихии " + ElementGenitive[e] + " нет ни одной планеты — её качества придётся растить сознательно.");

            // Signs that hold no planet at all. When Aries, Taurus and Gemini are all among them,
            // the "youth" text is added as well.
            var empty = Enumerable.Range(0, 12).Where(sg => Formula.Planets.All(p => f[p].Sign != sg)).ToList();
            if (empty.Count > 0)
            {
                w.Sub("Знаки без планет — " + empty.Count + ": " + SignList(empty));
                w.Text(Extra("empty", "general"));
                if (empty.Contains(0) && empty.Contains(1) && empty.Contains(2))
                    w.Text(Extra("empty", "youth"));
            }
        }

        // Зоны ЯН, ИНЬ, ДЭН ------------------------------------------------

        private static void ZonesSection(Writer w, Formula f)
        {
            w.Section("Зоны ЯН, ИНЬ и ДЭН");
            w.Text(Extra("zones", "general"));
            string[] keys = { "yan", "yin", "den" };
            string[] titles = { "Зона ЯН, 0–28 лет", "Зона ИНЬ, 28–56 лет", "Зона ДЭН, 56–84 года" };
            for (int zone = 0; zone < 3; zone++)
            {
                // Integer division by 4 puts signs 0–3 in ЯН, 4–7 in ИНЬ and 8–11 in ДЭН, which
                // matches the 28-year spans in the titles.
                var planets = Formula.Planets.Where(p => f[p].Sign / 4 == zone).ToList();
                w.Sub(titles[zone] + " — " + (planets.Count == 0 ? "планет нет" : List(planets)));
                w.Text(Extra("zones", keys[zone]));
                if (planets.Count == 0)
                    w.Text("Зона молчит: её программу человеку придётся наполнять самому.");
            }
            // A Sun in Sagittarius or later (sign 8 or above), the signs of the ДЭН zone, adds the
            // den_note text.
            if (f[Body.Sun].Sign >= 8)
                w.Text(Extra("den_note"));
        }

        // Чакры -------------------------------------------------------------

        private static void ChakrasSection(Writer w, Formula f)
        {
            // Six axes, each a pair of opposite signs six apart, such as Taurus–Scorpio for the
            // first chakra. A planet counts for an axis if it is in either sign of the pair.
            int[,] axes = { { 1, 7 }, { 5, 11 }, { 3, 9 }, { 4, 10 }, { 2, 8 }, { 0, 6 } };
            w.Section("Чакры");
            w.Text(Extra("chakras", "general"));
            var chakrasNode = Json.Node(Data, "extra", "chakras");
            // The chakra texts come from extra/chakras/items. When that node is missing the list
            // is empty, and only the subheadings are printed.
            var items = chakrasNode != null && chakrasNode.TryGetValue("items", out var itemsValue) ? (List<object>)itemsValue : new List<object>();
            for (int ax = 0; ax < 6; ax++)
            {
                var planets = Formula.Planets.Where(p => f[p].Sign == axes[ax, 0] || f[p].Sign == axes[ax, 1]).ToList();
                // Chakras with no planets are skipped entirely, subheading included.
                if (planets.Count == 0) continue;
                w.Sub((ax + 1) + "-я чакра — " + List(planets));
                if (ax < items.Count) w.Text(items[ax] as string);
            }
            // A seventh item, if present, is a closing text printed after the six axes whether or
            // not any chakra was shown.
            if (items.Count > 6) w.Text(items[6] as string);
        }

        // Ступени души ------------------------------------------------------

        private static void SoulSection(Writer w)
        {
            w.Section("Ступени души");
            w.Text(Extra("soul_levels", "general"));
            var node = Json.Node(Data, "extra", "soul_levels");
            // Each entry of extra/soul_levels/items becomes a paragraph. Entries that are not
            // strings become null and Writer.Text drops them.
            if (node != null && node.TryGetValue("items", out var v))
                foreach (var entry in (List<object>)v) w.Text(entry as string);
        }

        // Солярный эффект: на сколько угловых минут Солнце за год выше/ниже своей
        // начальной позиции.
        private static void SolarEffectSection(Writer w, Formula f, DateTime birth, Func<DateTime, DateTime> toUtc)
        {
            double natal = f[Body.Sun].Longitude;
            var rows = new List<Tuple<int, double>>();
            // One row for each birthday from the first year after birth up to 84 years later, and
            // never past the year 2999.
            for (int year = birth.Year + 1; year <= Math.Min(birth.Year + 84, 2999); year++)
            {
                // Clamps the day to the length of the month. For example, a 29 February birth uses
                // 28 February in years that are not leap years.
                int day = Math.Min(birth.Day, DateTime.DaysInMonth(year, birth.Month));
                var moment = new DateTime(year, birth.Month, day, birth.Hour, birth.Minute, birth.Second);
                // The local birthday moment is converted to UTC with the caller's function before
                // the Julian day and the Sun's position are computed.
                double jd = AstroMath.JulianDay(toUtc(moment));
                double sun = Ephemeris.Position(Body.Sun, jd);
                // The Sun's deviation from its natal longitude, folded by Norm180 and converted to
                // arcminutes. For example, 0.25° ahead of the natal position gives +15.0.
                rows.Add(Tuple.Create(year, AstroMath.Norm180(sun - natal) * 60));
            }
            // The row list is empty only when the birth year is 2999 or later, and then the
            // section is not added.
            if (rows.Count == 0) return;
            w.Section("Солярный эффект");
            w.Text(Extra("solar_effect"));
            w.Text("Ниже — на сколько угловых минут Солнце в день рождения выше (+) или ниже (−) своего положения при рождении, год за годом.");
            // Six years per paragraph. The sign is written separately, with a Unicode minus for
            // negative values, and the magnitude uses ru-RU formatting, so the decimal separator
            // is a comma.
            for (int i = 0; i < rows.Count; i += 6)
                w.Text(string.Join("   ", rows.Skip(i).Take(6).Select(r =>
                    r.Item1 + ": " + (r.Item2 >= 0 ? "+" : "−") + Math.Abs(r.Item2).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + "′" + (r.Item2 >= 0 ? " ▲" : " ▼"))));
            var weak = new List<int>();
            // A year counts as weak when its value falls from the previous year, the previous year
            // was no lower than the one before it (so a rise or plateau ends there), and the new
            // value is below zero. For example, +3, +5, −2 marks the third year.
            for (int i = 2; i < rows.Count; i++)
                if (rows[i].Item2 < rows[i - 1].Item2 && rows[i - 1].Item2 >= rows[i - 2].Item2 && rows[i].Item2 < 0)
                    weak.Add(rows[i].Item1);
            // Counts every negative year, not only those at a turning point, so this number can be
            // larger than the weak list.
            int below = rows.Count(r => r.Item2 < 0);
            w.Text("Слабых лет (Солнце ниже) — " + below + " из " + rows.Count + ".");
            if (weak.Count > 0)
                w.Text("Годы, когда рост сменяется провалом ниже натального положения, особенно требуют бережности: " + string.Join(", ", weak) + ".");
        }

        // Раздел: общий вид --------------------------------------------------

        private static void GeneralView(Writer w, Formula f)
        {
            w.Section("Общий вид формулы");
            w.Text(Method("center_meaning"));
            int rings = f.Rings.Count;
            // The ring count picks both the subheading and the center_types key. Any count other
            // than 1 or 2 is labelled as three or more.
            w.Sub(rings == 2 ? "Два центра" : rings == 1 ? "Один центр" : "Центров: " + rings + " — три и более");
            w.Text(Method("center_types", rings == 2 ? "two_centers" : rings == 1 ? "one_center" : "three_plus_centers"));

            if (rings > 1)
            {
                // With several rings, picks the one with the most planets. A tie on size is broken
                // by the larger sum of ExternalCount, and after that the first ring in f.Rings
                // order wins, because OrderByDescending keeps the original order of equal items.
                var biggest = f.Rings.OrderByDescending(r => (r.Count, r.Sum(p => f.ExternalCount(p)))).First();
                w.Text("Больше всего человек живёт тем центром, в котором больше планет: " + List(biggest) + ".");
            }

            foreach (var ring in f.Rings)
            {
                // Rest and alienation zones get their own headings and texts. Only the remaining
                // rings go on to the one-, two- and three-planet center texts.
                if (IsRestZone(f, ring))
                {
                    w.Sub("Зона отдыха: " + List(ring), ring[0]);
                    w.Text(Method("rest_zone", "meaning"));
                    // Fictive points that reach the rest-zone planet add a sentence saying the
                    // rest will not be calm.
                    if (f.FictiveAt(ring[0]).Any())
                        w.Text("К планете зоны отдыха подходит " + List(f.FictiveAt(ring[0])) + " — спокойного отдыха не будет: фиктивная точка добавляет свою тему, а с Узлом кармы человек отдыхает, работая и растя.");
                }
                else if (IsAlienationZone(f, ring))
                {
                    w.Sub("Зона отчуждения: " + List(ring), ring[0], retro: true);
                    w.Text(Retro("alienation_zone", "meaning"));
                }
                else
                {
                    w.Sub("Центр: " + List(ring));
                    if (ring.Count == 1) w.Text(Method("center_types", "one_planet"));
                    else if (ring.Count == 2) w.Text(Method("center_types", "two_planets"));
                    else w.Text(Method("center_types", "three_plus_planets"));

                    // A two-planet ring is labelled by how many of its planets have satellites:
                    // none is the "pie", one is the "scales", and two is the "pendulum".
                    if (ring.Count == 2)
                    {
                        var linked = ring.Where(p => f.Satellites(p).Any()).ToList();
                        if (linked.Count == 0)
                        {
                            w.Text("Это «пирожок»: две планеты во взаимной рецепции, к которым не подходит ни одна стрелка извне. Такой центр работает как личная программа — человек сам её пишет, сам исполняет и сам слушает.");
                            // The retrograde "filling" note applies only to the closed "pie", the
                            // case where neither planet has satellites.
                            if (ring.Any(p => f[p].Retrograde))
                                w.Text("В «пирожке» есть ретроградная планета — у него появляется «начинка», внутренняя отрава, которой человек травит сам себя. Её нужно распознать и обезвредить.");
                        }
                        else if (linked.Count == 1)
                            w.Text("Это «весы»: внешнюю поддержку получает только " + List(linked) + ". Она сильнее и ведёт, вторая планета живёт своим резервом и зависит от первой.");
                        else
                            w.Text("Это «маятник»: поддержку извне получают обе планеты. Они подстёгивают друг друга, и решения человека то и дело качаются из стороны в сторону.");

                        if (ring.Contains(Body.Mars) && ring.Contains(Body.Neptune))
                            w.Text("Марс и Нептун вместе в замкнутом центре — «горячая вода»: есть склонность к выпивке, за ней нужно следить.");
                    }
                }
            }

            // Center planets that receive arrows (have satellites) are the receiver's inputs.
            // Their count chooses the one-, two-, three- or N-program wording.
            var center = Formula.Planets.Where(p => f[p].Orbit == 0 && f.Satellites(p).Any()).ToList();
            int inCenter = Formula.Planets.Count(p => f[p].Orbit == 0);
            // Counts the planets outside the center by taking the center count from 10, the number
            // of entries in PlanetKey.
            int outCenter = 10 - inCenter;
            if (center.Count > 0)
            {
                string mode = center.Count == 1 ? "однопрограммный"
                    : center.Count == 2 ? "двухпрограммный"
                    : center.Count == 3 ? "трёхпрограммный" : center.Count + "-программный";
                w.Sub("Приёмник");
                w.Text("Формула работает как радиоприёмник. Стрелки извне входят в центр через " +
                    (center.Count == 1 ? "планету " : "планеты: ") + List(center) + " — это " + mode +
                    " приёмник. Остальные планеты центра не принимают, а раскладывают полученное.");
            }
            // Equal counts and a larger center each get a sentence. When more planets are outside
            // the center, nothing is added.
            if (inCenter == outCenter)
                w.Text("Планет в центре и за центром поровну (" + inCenter + " и " + outCenter + ") — приёмник может работать и как передатчик.");
            else if (inCenter > outCenter)
                w.Text("Планет в центре больше, чем за центром (" + inCenter + " против " + outCenter + "): чем больше их в центре, тем сильнее формула передаёт и тем меньше принимает.");

            int first = Formula.Planets.Count(p => f[p].Orbit == 1);
            // The compact case is checked first. A formula where every non-center planet is on
            // orbit 1 is reported as compact even if only one planet is there. After that, exactly
            // one planet, none, or four or more on the first orbit each get their own note; two or
            // three add nothing.
            if (outCenter > 0 && Formula.Planets.All(p => f[p].Orbit <= 1))
                w.Text("Формула компактная: все планеты вне центра стоят на первой орбите. Душа контактная, открыта миру, если этому не мешают ретроградные планеты.");
            else if (first == 1)
                w.Text("На первой орбите одна планета — выбор путей к миру сужен.");
            else if (first == 0)
                w.Text("На первой орбите нет ни одной планеты — это самое трудное положение: нет желания выходить из своего центра навстречу миру.");
            else if (first >= 4)
                w.Text("На первой орбите много планет — связь с миром насыщенная и живая.");
        }

        // Тип: солнечный или лунный -----------------------------------------

        private static void TypeSection(Writer w, PersonType type)
        {
            w.Section("Солнечный или лунный тип");
            w.Text(Retro("solar_lunar", "definition"));
            // Solar texts are shown unless the type is Lunar, and lunar texts unless it is Solar.
            // A value that is neither gets both variants under "Если человек …" headings.
            if (type != PersonType.Lunar)
            {
                w.Sub(type == PersonType.Solar ? "Солнечный тип" : "Если человек солнечный", Body.Sun);
                w.Text(Retro("solar_lunar", "solar"));
            }
            if (type != PersonType.Solar)
            {
                w.Sub(type == PersonType.Lunar ? "Лунный тип" : "Если человек лунный", Body.Moon);
                w.Text(Retro("solar_lunar", "lunar"));
            }
            // The shadow subsections follow the same rule as above, after the main type texts.
            if (type != PersonType.Lunar)
            {
                w.Sub("Тень солнечного типа", Body.Sun);
                w.Text(Extra("types_shadow", "solar"));
            }
            if (type != PersonType.Solar)
            {
                w.Sub("Тень лунного типа", Body.Moon);
                w.Text(Extra("types_shadow", "lunar"));
            }
            w.Sub("Солнце и Луна — закон великого равновесия");
            w.Text(Json.Text(Data, "balance"));
        }

        // Ретроградные планеты ----------------------------------------------

        private static void RetroSection(Writer w, Formula f)
        {
            // Retrograde planets among Formula.Planets only; the fictive points are handled in
            // FictiveSection.
            var retros = Formula.Planets.Where(p => f[p].Retrograde).ToList();
            w.Section("Ретроградные планеты");
            if (retros.Count == 0)
            {
                w.Text("Ретроградных планет в формуле нет: все силы идут прямо, без возвратов и пересмотров прошлого.");
                return;
            }
            // Russian plural for the planet count: 1 "планета", 2–4 "планеты", 5 or more "планет".
            w.Text("В формуле " + retros.Count + " R-" + (retros.Count == 1 ? "планета" : retros.Count < 5 ? "планеты" : "планет") + ": " + List(retros) + ".");
            w.Text(Retro("retro_general"));
            w.Text(Retro("retro_count"));
            // Three or more retrograde planets add the "tucha" text.
            if (retros.Count >= 3)
                w.Text(Retro("tucha", "meaning"));
            // Retrograde planets in the center and on orbits are listed under separate
            // subheadings, and each subheading appears only if its group is non-empty.
            if (retros.Any(p => f[p].Orbit == 0))
            {
                w.Sub("R в центре: " + List(retros.Where(p => f[p].Orbit == 0)));
                w.Text(Retro("retro_in_center"));
            }
            if (retros.Any(p => f[p].Orbit > 0))
            {
                w.Sub("R на орбитах: " + List(retros.Where(p => f[p].Orbit > 0)));
                w.Text(Retro("retro_on_orbits"));
            }
        }

        // Состояние планеты одной строкой для подзаголовка.
        private static string StateLine(Formula f, Body b)
        {
            // Builds a single line: glyph, name, an optional "R", the lowercased sign phrase, the
            // short state name and the points. Strength serves both as the index into StateShort
            // and as the point count.
            var st = f[b];
            return Glyph(b) + " " + Name(b) + (st.Retrograde ? " R" : "") + " — " +
                   SignIn(st.Sign) + ", " + Names.StateShort[st.Strength] + ", " + PointsWord(st.Strength);
        }

        private static void Essence(Writer w, Body b, HashSet<Body> shown)
        {
            // HashSet.Add returns false for a body already present, so a planet printed once is
            // skipped later in the same Build.
            if (!shown.Add(b)) return; // сущность каждой планеты печатается один раз
            w.Text(Planet(b, "essence"));
            // The planet card under extra/planet_cards exists only for bodies with a PlanetKey
            // entry.
            if ((int)b < PlanetKey.Length)
                w.Text(Extra("planet_cards", PlanetKey[(int)b]));
        }

        // Общие «по состоянию» и «по знаку» для любой планеты.
        private static void StrengthAndSign(Writer w, Formula f, Body b)
        {
            var st = f[b];
            // The strength-specific text is printed first. Exile, fall and enmity (0–2) also add
            // the shared "weak" text, and then the sign text follows.
            w.Text(Planet(b, "by_strength", StrengthKey[st.Strength]));
            if (st.Strength <= 2)
                w.Text(Planet(b, "by_strength", "weak"));
            w.Text(Planet(b, "by_sign", SignKey[st.Sign]));
        }

        // Раздел: планеты в центре ---------------------------------------------

        private static void CenterSection(Writer w, Formula f, HashSet<Body> shown)
        {
            w.Section("Планеты в центре");
            // Center planets are ordered by ExternalCount, most first, and ties fall back to Body
            // order.
            foreach (var b in Formula.Planets.Where(p => f[p].Orbit == 0)
                         .OrderByDescending(p => f.ExternalCount(p)).ThenBy(p => (int)p).ToList())
            {
                var st = f[b];
                var ring = RingOf(f, b);
                w.Sub(StateLine(f, b), b, st.Retrograde);
                Essence(w, b, shown);

                // Zone planets get the zone text in place of the general center texts, including
                // center_retro.
                if (IsRestZone(f, ring))
                    w.Text(Planet(b, "rest_zone"));
                else if (IsAlienationZone(f, ring))
                    w.Text(Planet(b, "alienation_zone"));
                else
                {
                    w.Text(Planet(b, "center"));
                    if (ring.Count == 1) w.Text(Planet(b, "center_alone"));
                    if (st.Retrograde) w.Text(Planet(b, "center_retro"));
                }
                StrengthAndSign(w, f, b);
                // Pair texts are looked up for every other planet in the same ring. A missing pair
                // entry prints nothing.
                foreach (var other in ring.Where(p => p != b))
                {
                    string pair = Planet(b, "center_with", PlanetKey[(int)other]);
                    if (pair != null) w.Text(Glyph(b) + " с " + Glyph(other) + ": " + pair);
                }
                var linked = f.Satellites(b).ToList();
                // A planet with satellites gets the "exalted by arrows" note. Without satellites,
                // the "hidden force" note is given only when the ring has more than one planet;
                // for a single planet the zone texts already cover it.
                if (linked.Count > 0)
                {
                    w.Text("К планете подходят стрелки: " + List(linked) + ". Она «экзальтирована» — проявлена сильнее и заметнее.");
                    w.Text(Planet(b, "arrows"));
                }
                else if (ring.Count > 1)
                    w.Text("Извне к планете стрелки не подходят — это скрытая сила, которой человек пользуется для себя; для окружающих она проявляется неожиданно.");
                // A center planet with 0 points gets the "task of life" note.
                if (st.Strength == 0)
                    w.Text("Планета в центре с нулём баллов — обязательная задача жизни: восстановить её силу. Бессильные, а особенно ретроградные планеты центра первыми рождают болезни.");
            }
        }

        // Раздел: планеты на орбитах --------------------------------------------

        private static void OrbitSection(Writer w, Formula f, HashSet<Body> shown)
        {
            var outer = Formula.Planets.Where(p => f[p].Orbit > 0).ToList();
            w.Section("Планеты на орбитах");
            if (outer.Count == 0)
            {
                w.Text("Все планеты стоят в центре — орбит нет. Человек живёт собой, своим духом; помощь мира приходит через сам центр.");
                return;
            }
            w.Text(Method("orbits_general"));
            bool transuranian = false;
            // Each orbit number that occurs is handled once, in ascending order. All planets on
            // that orbit follow under its heading.
            foreach (int n in outer.Select(p => f[p].Orbit).Distinct().OrderBy(n => n))
            {
                string age = Names.OrbitName(n) + " — " + n + "-я";
                // OrbitAges uses index n − 1, so it only covers orbits 1–4.
                if (n <= 4) age += ", включается " + OrbitAges[n - 1];
                w.Sub(age);
                // Orbits 1–3 have their own method text, and every higher orbit shares the "4+"
                // text.
                w.Text(Method("orbits", n <= 3 ? n.ToString() : "4+"));
                // The transuranian note is printed once, at the first orbit of 6 or more.
                if (n >= 6 && !transuranian)
                {
                    w.Text(Method("transuranian_orbits"));
                    transuranian = true;
                }
                // The orbit's own planet, taken from Names.OrbitPlanet by position. It is null
                // when the orbit number is past the end of that array.
                Body? master = n <= Names.OrbitPlanet.Length ? Names.OrbitPlanet[n - 1] : null;
                foreach (var b in outer.Where(p => f[p].Orbit == n).OrderBy(p => (int)p))
                {
                    var st = f[b];
                    w.Sub(StateLine(f, b) + " → " + Glyph(st.Ruler) + " " + Name(st.Ruler), b, st.Retrograde);
                    Essence(w, b, shown);
                    w.Text(Planet(b, "orbits"));
                    // Uses the text for this exact distance when present. Otherwise, from orbit 2
                    // on, it falls back to the "far" text; orbit 1 has no fallback.
                    string range = Planet(b, "orbit_by_distance", n.ToString()) ?? (n >= 2 ? Planet(b, "orbit_by_distance", "far") : null);
                    w.Text(range);
                    if (st.Retrograde) w.Text(Planet(b, "orbit_retro"));
                    StrengthAndSign(w, f, b);
                    // Three cases: the planet owns its orbit; the orbit's owner is in the center;
                    // or the owner is elsewhere and the planet is not exalted (strength 5), which
                    // gets the "acts as in fall" warning.
                    if (master == b)
                        w.Text("Планета стоит на своей орбите — она в кульминации, в согласованной настройке, и толкуется подобно планете центра.");
                    else if (master != null && f[master.Value].Orbit == 0)
                        w.Text("Хозяин орбиты, " + Glyph(master.Value) + " " + Name(master.Value) + ", стоит в центре и твёрдо управляет планетой: она исполняет его волю в своём стиле.");
                    else if (master != null && st.Strength != 5)
                        w.Text("Хозяин орбиты, " + Glyph(master.Value) + " " + Name(master.Value) + ", в центре не стоит — планета не поддержана из центра и действует как в падении; делать на неё ставку не стоит.");
                    // An exalted planet on an orbit gets the "strong and active" note whatever the
                    // master case was.
                    if (st.Strength == 5)
                        w.Text("Экзальтированная планета и на орбите остаётся сильной и действующей — через неё человек часто находит любимое дело.");
                    if (st.Retrograde && n == 1)
                        w.Text("R-планета на первой орбите тормозит энергии планет, стоящих за ней.");
                }
            }
        }

        // Раздел: фиктивные точки ---------------------------------------------

        private static void FictiveSection(Writer w, Formula f)
        {
            w.Section("Фиктивные точки");
            // The Node is always described, without checking Available, unlike Chiron, Lilith and
            // Selena below.
            var node = f[Body.Node];
            w.Sub(Glyph(Body.Node) + " Узел кармы" + (node.Retrograde ? " R" : "") + " → " + Glyph(node.Ruler) + " " + Name(node.Ruler), Body.Node, node.Retrograde);
            w.Text(Retro("node", "general"));
            w.Text(Extra("nodes"));
            // The position text depends on whether the planet the Node points to is in the center,
            // and the by_planet text on which planet it is.
            w.Text(Retro("node", "positions", f[node.Ruler].Orbit == 0 ? "center" : "orbits"));
            w.Text(Retro("node", "positions", "by_planet", PlanetKey[(int)node.Ruler]));
            w.Text(Retro("node", node.Retrograde ? "retro" : "direct"));
            // A retrograde Node gets one of two notes, depending on whether its target planet is
            // also retrograde. A direct Node gets neither.
            if (node.Retrograde && f[node.Ruler].Retrograde)
                w.Text("Ретроградный Узел ведёт к ретроградной планете — карма прошлого: провокации и испытания.");
            else if (node.Retrograde)
                w.Text("Ретроградный Узел ведёт к директной планете — испытание благом.");

            // Makes sure the shared "moons" intro appears once, before whichever of Lilith or
            // Selena is shown first.
            bool moonsIntroShown = false;
            foreach (var p in new[] { Body.Chiron, Body.Lilith, Body.Selena })
            {
                var st = f[p];
                // Fictive points that are not available are skipped.
                if (!st.Available) continue;
                string key = p == Body.Chiron ? "Chiron" : p == Body.Lilith ? "Lilith" : "Selena";
                // Only Chiron can be marked retrograde. Lilith and Selena are always shown as
                // direct.
                bool retro = p == Body.Chiron && st.Retrograde;
                w.Sub(Glyph(p) + " " + (p == Body.Selena ? "Белая Луна (Селена)" : p == Body.Lilith ? "Чёрная Луна (Лилит)" : "Хирон") +
                      (retro ? " R" : "") + " → " + Glyph(st.Ruler) + " " + Name(st.Ruler), p, retro);
                if (p != Body.Chiron && !moonsIntroShown)
                {
                    w.Text(Extra("moons"));
                    moonsIntroShown = true;
                }
                w.Text(Json.Text(Data, "fictive", key, "essence"));
                w.Text(Json.Text(Data, "fictive", key, "in_formula"));
                w.Text(Json.Text(Data, "fictive", key, "by_planet", PlanetKey[(int)st.Ruler]));
                w.Text(Json.Text(Data, "fictive", key, "by_sign", SignKey[st.Sign]));
                if (retro)
                    w.Text(Json.Text(Data, "fictive", key, "retro"));
            }
            // The shared-target note needs both moons to be available and pointing to the same
            // planet.
            if (f[Body.Lilith].Available && f[Body.Selena].Available && f[Body.Lilith].Ruler == f[Body.Selena].Ruler)
                w.Text("Чёрная и Белая Луна подходят к одной планете — " + Glyph(f[Body.Lilith].Ruler) + " " + Name(f[Body.Lilith].Ruler) + ". " +
                       Json.Text(Data, "fictive", "Selena", "notes"));
        }

        // Раздел: баллы и мощность ------------------------------------------

        private static void PointsSection(Writer w, Formula f)
        {
            w.Section("Сила планет в баллах");
            w.Text(Method("strength_points", "general"));
            var ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
            // Clamped to at least 1 so the percentages cannot divide by zero. For example,
            // Personal 15 out of Total 50 gives "30,0".
            int total = Math.Max(1, f.Total);
            Func<int, string> pct = v => (100.0 * v / total).ToString("0.0", ru);

            w.Sub("Личные планеты — " + PointsWord(f.Personal) + " (" + pct(f.Personal) + " %)");
            // Fixed thresholds are printed with each group: 14 of 27 personal, 6 of 12 social and
            // 9 of 18 transpersonal. A value at the threshold counts as enough.
            w.Text(f.Personal >= 14
                ? "Порог — 14 из 27. Личных баллов достаточно: хорошая основа для лёгкого саморазвития."
                : "Порог — 14 из 27. Личных баллов меньше порога: развитию нужно уделять много внимания.");
            w.Text(Method("strength_points", "personal"));

            w.Sub("Социальные планеты — " + PointsWord(f.Social) + " (" + pct(f.Social) + " %)");
            // A social score below 6 gets the "with a fight" sentence, and 4 or less adds the
            // "strong, domineering natures" clause.
            w.Text(f.Social >= 6
                ? "Порог — 6 из 12. Хороший старт для гармоничного вхождения в общество."
                : "Порог — 6 из 12. Социальное признание придётся завоёвывать с боем" +
                  (f.Social <= 4 ? "; так бывает у сильных, властных натур." : "."));
            w.Text(Method("strength_points", "social"));

            w.Sub("Трансперсональные планеты — " + PointsWord(f.Transpersonal) + " (" + pct(f.Transpersonal) + " %)");
            w.Text(f.Transpersonal >= 9
                ? "Порог — 9 из 18. Есть условия для науки, психологии, мистики, философии; признание в них приходит поздно" +
                  (f.Transpersonal >= 12 ? ". Такие суммы, от 12 до 16, часто у учёных и писателей." : ".")
                : "Порог — 9 из 18. Сумма ниже половины: приземлённость, рост амбиций, опора на земное.");
            w.Text(Method("strength_points", "transpersonal"));

            w.Sub("Центр — " + PointsWord(f.Center) + " (" + pct(f.Center) + " %), за центром — " + PointsWord(f.Outer) + " (" + pct(f.Outer) + " %)");
            // A tie between center and outer strength is read as the center being stronger.
            w.Text(f.Center >= f.Outer
                ? "Сила центра больше силы орбит: человек больше рассчитывает на себя, чем на помощь мира."
                : "Сила за центром больше силы центра: многое приходит от окружающего мира, сильные планеты на орбитах смягчают удары от слабых планет центра.");
            w.Text(Method("strength_points", "center"));

            w.Text(Method("strength_points", "outer"));
            w.Sub("Всего — " + PointsWord(f.Total));
            w.Text(Method("strength_points", "total"));

            // Groups the planets by strength from domicile (6) down to exile (0). Empty levels are
            // skipped, and the state name is capitalised for the heading.
            for (int level = 6; level >= 0; level--)
            {
                var group = Formula.Planets.Where(p => f[p].Strength == level).ToList();
                if (group.Count == 0) continue;
                w.Sub(char.ToUpper(Names.StateShort[level][0]) + Names.StateShort[level].Substring(1) + " (" + PointsWord(level) + "): " + List(group));
                w.Text(Extra("strength_levels", level.ToString()));
            }
        }

        // Раздел: индиго ---------------------------------------------------------

        private static void IndigoSection(Writer w, Formula f)
        {
            // Эвристика: факт наличия индиго по положениям трансуранов в знаках.
            var hits = new List<Tuple<string, string>>();
            // Requires both the sign and orbit 0. For example, Pluto must be in the center and in
            // Scorpio (7).
            Func<Body, int, bool> inCenter = (b, sign) => f[b].Sign == sign && f[b].Orbit == 0;
            if (inCenter(Body.Pluto, 7))
                hits.Add(Tuple.Create("Индиго-экстрим — Плутон в Скорпионе в центре", "extreme"));
            // Neptune in Aquarius (10) or Pisces (11) in the center.
            if (inCenter(Body.Neptune, 10) || inCenter(Body.Neptune, 11))
                hits.Add(Tuple.Create("Индиго-учителя — Нептун " + SignIn(f[Body.Neptune].Sign) + " в центре", "teachers"));
            // Uranus in the center in Capricorn (9) or Aquarius (10), or in Pisces (11) when
            // Neptune is in Aquarius, whatever Neptune's orbit.
            if (inCenter(Body.Uranus, 9) || inCenter(Body.Uranus, 10) ||
                (inCenter(Body.Uranus, 11) && f[Body.Neptune].Sign == 10))
                hits.Add(Tuple.Create("Индиго-посвящённые — Уран " + SignIn(f[Body.Uranus].Sign) + " в центре", "initiates"));
            // The whole section is omitted unless at least one of the conditions above holds.
            if (hits.Count == 0) return;

            w.Section("Дети индиго");
            w.Text(Json.Text(Data, "transuranian", "general"));
            w.Text(Json.Text(Data, "transuranian", "indigo", "general"));
            foreach (var hit in hits)
            {
                w.Sub(hit.Item1);
                w.Text(Json.Text(Data, "transuranian", "indigo", hit.Item2));
            }
            // The Pluto case is added first, so hits[0] is "extreme" exactly when the Pluto
            // condition matched.
            if (hits[0].Item2 == "extreme" && f[Body.Pluto].Retrograde)
                w.Text("Плутон ретрограден — это отмечает группу риска среди детей-экстрим.");
        }

        // Раздел: призвание и здоровье -----------------------------------------

        private static void LifeSection(Writer w, Formula f)
        {
            var center = Formula.Planets.Where(p => f[p].Orbit == 0).ToList();
            w.Section("Призвание");
            w.Text("Профессия, которая идёт от центра, даётся легко и приносит радость; дело по планете дальней орбиты ставит человека «не на своё место».");
            // Vocation texts are taken from center planets and from exalted planets on orbits.
            // Planets with no vocation text get no heading at all.
            foreach (var b in center.Concat(Formula.Planets.Where(p => f[p].Orbit > 0 && f[p].Strength == 5)).Distinct())
            {
                string vocation = Planet(b, "vocation");
                if (vocation == null) continue;
                w.Sub(Glyph(b) + " " + Name(b) + (f[b].Orbit == 0 ? " в центре" : " — экзальтация на орбите"), b, f[b].Retrograde);
                w.Text(vocation);
            }

            w.Section("Здоровье");
            w.Text("Первыми болезни формируют планеты центра — прежде всего бессильные и ретроградные. Движение против стрелок формулы сразу сказывается на здоровье.");
            // Health order is retrograde planets first, then weakest first by strength. A planet
            // is skipped only when both its health text and its body text are missing.
            foreach (var b in center.OrderBy(p => f[p].Retrograde ? 0 : 1).ThenBy(p => f[p].Strength))
            {
                string health = Planet(b, "health");
                string planetBody = Extra("planet_body", PlanetKey[(int)b]);
                if (health == null && planetBody == null) continue;
                w.Sub(StateLine(f, b), b, f[b].Retrograde);
                w.Text(health);
                w.Text(planetBody);
            }
        }


        // Раздел: как читать -----------------------------------------------------

        private static void ReadingSection(Writer w)
        {
            w.Section("Как читать формулу");
            var node = Json.Node(Data, "reading");
            object steps;
            // Each string in reading/steps becomes a paragraph. A missing node, or a non-list
            // value, leaves the section with only its title.
            if (node != null && node.TryGetValue("steps", out steps) && steps is List<object> list)
                foreach (var item in list) w.Text(item as string);
        }

        // Сборщик -----------------------------------------------------------------

        private sealed class Writer
        {
            /// <summary>
            /// Every block the sections produce goes into this list, in the order it was added.
            /// Build returns it as the result.
            /// </summary>
            public readonly List<InterpretationBlock> Blocks = new List<InterpretationBlock>();

            public void Section(string title)
                => Blocks.Add(new InterpretationBlock { Level = 1, Text = title });

            /// <summary>
            /// Subheadings can name a body and a retrograde flag. Paragraphs and section titles
            /// never carry them.
            /// </summary>
            public void Sub(string title, Body? body = null, bool retro = false)
                => Blocks.Add(new InterpretationBlock { Level = 2, Text = title, Body = body, Retrograde = retro });

            public void Text(string text)
            {
                // Null, empty and whitespace-only text add nothing. This is why the sections can
                // pass optional JSON lookups straight in.
                if (string.IsNullOrWhiteSpace(text)) return;
                // Removing '\r' first makes CRLF and LF behave the same. Each non-blank line
                // becomes its own trimmed paragraph. For example, "a\r\n\r\n b" gives "a" and "b".
                foreach (var piece in text.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    if (piece.Trim().Length > 0)
                        Blocks.Add(new InterpretationBlock { Level = 0, Text = piece.Trim() });
            }
        }

        /// <summary>
        /// 1-based degree within each sign, indexed by sign number; 0 means the sign has no such
        /// degree. BeggarDegree has the same layout.
        /// </summary>
        private static readonly int[] RoyalDegree =
            { 18, 0, 9, 0, 7, 25, 0, 13, 0, 11, 30, 0 };
        private static readonly int[] BeggarDegree =
            { 23, 0, 13, 0, 10, 0, 1, 19, 0, 19, 0, 4 };

        // Управители 10-градусных декад: [знак][декада] → Body.
        private static readonly Body[,] DecanRuler =
        {
            { Body.Mars, Body.Sun, Body.Jupiter },          // Овен
            { Body.Venus, Body.Mercury, Body.Saturn },      // Телец
            { Body.Mercury, Body.Venus, Body.Saturn },      // Близнецы
            { Body.Moon, Body.Mars, Body.Jupiter },         // Рак
            { Body.Sun, Body.Jupiter, Body.Mars },          // Лев
            { Body.Mercury, Body.Saturn, Body.Venus },      // Дева
            { Body.Venus, Body.Saturn, Body.Mercury },      // Весы
            { Body.Mars, Body.Jupiter, Body.Moon },         // Скорпион
            { Body.Jupiter, Body.Mars, Body.Sun },          // Стрелец
            { Body.Saturn, Body.Venus, Body.Mercury },      // Козерог
            { Body.Saturn, Body.Mercury, Body.Venus },      // Водолей
            { Body.Jupiter, Body.Moon, Body.Mars },         // Рыбы
        };

        /// <summary>
        /// Age texts for orbits 1–4, indexed by orbit number minus 1.
        /// </summary>
        private static readonly string[] OrbitAges =
            { "до 21 года", "с 21 до 42 лет", "с 42 до 63 лет", "после 63 лет" };

        /// <summary>Плоский текст разбора, пригодный для сохранения в файл.</summary>
        public static string ToPlainText(List<InterpretationBlock> blocks)
        {
            var sb = new StringBuilder();
            foreach (var b in blocks)
            {
                // Section titles are uppercased (with the current culture) and framed by blank
                // lines. Subheadings get one blank line before them, and paragraphs are written as
                // they are.
                if (b.Level == 1) sb.AppendLine().AppendLine(b.Text.ToUpper()).AppendLine();
                else if (b.Level == 2) sb.AppendLine().AppendLine(b.Text);
                else sb.AppendLine(b.Text);
            }
            return sb.ToString();
        }
    }
}
