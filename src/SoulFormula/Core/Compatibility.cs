/*
 * Builds pair and group compatibility reports from formulas by appending headings and text to a
 * BlockWriter and returning its Blocks. Orbit 0 is treated as the centre everywhere in this code.
 * Pair compares two people in a fixed order of sections: shared centre planets, imbalance in
 * centre-planet and ring counts, support, clashes, Moon in the centre, shared orbits, a search
 * section for mixed-gender pairs, and a closing section. Group tallies centre planets across
 * everyone, lists each person's roles and captain candidates, calls Clashes on every pair, and
 * names helpers for unsupported centre planets. Fixed wording comes from Methods.Text through the
 * T and Team key helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    /// <summary>
    /// Групповая и парная совместимость формул.
    /// </summary>
    public static class Compatibility
    {
        /// <summary>
        /// Puts "compat" in front of the key path, so T("clash") looks up compat/clash.
        /// </summary>
        static string T(params string[] path)
        {
            return Methods.Text(new[] { "compat" }.Concat(path).ToArray());
        }

        /// <summary>
        /// Same as T but under "team"; Group mixes both, taking clash and spiritual from compat.
        /// </summary>
        static string Team(params string[] path)
        {
            return Methods.Text(new[] { "team" }.Concat(path).ToArray());
        }

        /// <summary>Прямая планета в центре с силой не меньше 5.</summary>
        static bool StrongDirect(Formula f, Body p)
        {
            // All three conditions must hold, so a retrograde centre planet of strength 6 does not
            // count.
            return f[p].Orbit == 0 && !f[p].Retrograde && f[p].Strength >= 5;
        }

        /// <summary>Ретроградная планета, оказывающая противоположное действие: в центре или с силой не меньше 5.</summary>
        static bool Opposite(Formula f, Body p)
        {
            // Either condition is enough: a retrograde planet on orbit 2 with strength 5 counts,
            // and so does a retrograde centre planet of strength 1.
            return f[p].Retrograde && (f[p].Orbit == 0 || f[p].Strength >= 5);
        }

        /// <summary>Занятия, в которых обе планеты дают столкновение: прямая в центре (с силой) против ретроградной.</summary>
        public static List<Body> Clashes(Formula a, Formula b)
        {
            // && binds tighter than ||, so the test is symmetric in a and b. A planet cannot be
            // both strong direct and opposite in one formula, so exactly one side is the strong
            // direct one. The result keeps the order of Formula.Planets.
            return Formula.Planets.Where(p => StrongDirect(a, p) && Opposite(b, p) || StrongDirect(b, p) && Opposite(a, p)).ToList();
        }

        /// <summary>Занятия, в которых у обеих планеты в центре — «общий язык».</summary>
        public static List<Body> CommonCenter(Formula a, Formula b)
        {
            // Retrograde state is ignored here, so a planet in both centres where one side is
            // retrograde can appear both here and in Clashes.
            return Formula.Planets.Where(p => a[p].Orbit == 0 && b[p].Orbit == 0).ToList();
        }

        /// <summary>Планеты центра первой формулы без внешних стрелок, у которых во второй формуле есть спутники.</summary>
        static List<Body> SupportedBy(Formula a, Formula b)
        {
            // Keeps a's centre planets that have no external arrows in a, provided b has
            // satellites for that planet.
            return Methods.CenterOf(a).Where(p => a.ExternalCount(p) == 0 && b.Satellites(p).Any()).ToList();
        }

        /// <summary>Совместимость двух людей.</summary>
        public static List<InterpretationBlock> Pair(Person x, Person y, bool withIntro)
        {
            var w = new BlockWriter();
            Formula a = x.Formula, b = y.Formula;
            var ca = Methods.CenterOf(a).ToList();
            var cb = Methods.CenterOf(b).ToList();
            var common = CommonCenter(a, b);

            w.Section(x.Name + " и " + y.Name);
            if (withIntro) w.Text(T("intro"));
            w.Text(x.Name + ": в центре " + Methods.BodyList(ca) + ".");
            w.Text(y.Name + ": в центре " + Methods.BodyList(cb) + ".");

            var levels = Methods.List("compat", "levels");
            // The level index is clamped to 3: 0 shared planets gives levels[0], and 2 gives
            // levels[2]. Both 3 and 5 give levels[3]. The heading is skipped if the list has fewer
            // than four entries.
            if (levels.Count >= 4) w.Sub(levels[Math.Min(3, common.Count)]);
            if (common.Count == 0) w.Text(T("no_common"));

            foreach (Body p in common)
            {
                // The flag is true when the planet is retrograde in either formula.
                w.Sub(Methods.Glyph(p) + " " + Methods.Name(p) + " — общий язык", p, a[p].Retrograde || b[p].Retrograde);
                w.Text(Methods.Planet(p, "compat", "same_center"));
            }
            // Needs at least one shared planet and a ratio of 1 to 3 or more: centre sizes 1 and 4
            // trigger it, while 2 and 5 do not.
            if (common.Count > 0 && (ca.Count == 1 && cb.Count >= 3 || cb.Count == 1 && ca.Count >= 3))
            {
                // The person with more centre planets is credited with the larger count, the other
                // with one.
                Person many = ca.Count > cb.Count ? x : y;
                Person few = many == x ? y : x;
                w.Sub("Кому нужно больше");
                w.Text("Планет в центре: " + many.Name + " — " + Math.Max(ca.Count, cb.Count) + ", " + few.Name + " — 1.");
                w.Text(T("press"));
            }
            // Unlike the previous check, this one does not require shared planets. Rings of 1 and
            // 1 cannot both pass, so the person with one ring is unambiguous.
            if (a.Rings.Count == 1 && b.Rings.Count >= 2 || b.Rings.Count == 1 && a.Rings.Count >= 2)
            {
                Person one = a.Rings.Count == 1 ? x : y;
                Person more = one == x ? y : x;
                w.Sub("Один центр и несколько центров");
                w.Text("Центров: " + one.Name + " — 1, " + more.Name + " — " + Math.Max(a.Rings.Count, b.Rings.Count) + ".");
                w.Text(T("centers_diff"));
            }

            // wantFromA holds x's unsupported centre planets that y's formula feeds. wantFromB is
            // the reverse.
            var wantFromA = SupportedBy(a, b);
            var wantFromB = SupportedBy(b, a);
            if (wantFromA.Any() || wantFromB.Any())
            {
                w.Sub("Поддержка");
                w.Text(T("support"));
                if (wantFromA.Any()) w.Text(Of(x) + " в центре без внешней поддержки стоят " + Methods.BodyList(wantFromA) + ", а в формуле «" + y.Name + "» к ним сходятся стрелки — отсюда опора.");
                if (wantFromB.Any()) w.Text(Of(y) + " в центре без внешней поддержки стоят " + Methods.BodyList(wantFromB) + ", а в формуле «" + x.Name + "» к ним сходятся стрелки — отсюда опора.");
            }

            // Одни и те же сферы действий, но вверх и вниз одновременно.
            var clash = Clashes(a, b);
            if (clash.Count > 0)
            {
                // The heading is tied to the first clashing planet and always flagged true.
                w.Sub("Столкновение: " + Methods.BodyList(clash), clash[0], true);
                foreach (Body p in clash)
                {
                    // By Clashes, exactly one of the two formulas is strong direct for p, so the
                    // other person is the retrograde side.
                    Person inCenter = StrongDirect(a, p) ? x : y;
                    Person opposite = inCenter == x ? y : x;
                    w.Text(Methods.Name(p) + ": " + inCenter.Name + " — прямой, в центре, " + Names.State[inCenter.Formula[p].Strength] + "; " + opposite.Name + " — ретроградный" + (Methods.AlienationZone(opposite.Formula, p) ? ", в зоне отчуждения" : "") + ".");
                }
                w.Text(T("clash"));
            }

            var moonA = a[Body.Moon].Orbit == 0;
            var moonB = b[Body.Moon].Orbit == 0;
            // The section appears if either person has the Moon in the centre, and the heading
            // names one or both.
            if (moonA || moonB)
            {
                var withMoon = new List<Person>();
                if (moonA) withMoon.Add(x);
                if (moonB) withMoon.Add(y);
                w.Sub("☽ Луна в центре — " + string.Join(" и ", withMoon.Select(m => m.Name)), Body.Moon);
                w.Text(T("moon_sensitive"));
            }

            // Планеты на одной и той же орбите у обоих.
            var same = Formula.Planets.Where(p => a[p].Orbit > 0 && a[p].Orbit == b[p].Orbit).ToList();
            // Orbit > 0 leaves out the centre, which the shared-centre section already covers.
            // Because the orbits are equal, printing a's orbit also describes b's.
            if (same.Count > 0)
            {
                w.Sub("Общие увлечения");
                w.Text(T("same_orbit"));
                w.Text(string.Join("; ", same.Select(p => Methods.Glyph(p) + " " + Methods.Name(p) + " — " + Names.OrbitOn(a[p].Orbit))) + ".");
            }

            // Пары «мужчина-женщина»: что каждая формула ищет в другой.
            if (x.Gender != Gender.Unknown && y.Gender != Gender.Unknown && x.Gender != y.Gender)
            {
                // Takes x as the woman when x is Female, otherwise y, and the man is the other
                // person.
                Person female = x.Gender == Gender.Female ? x : y;
                Person male = female == x ? y : x;
                w.Sub("Что они ищут друг в друге");
                // The woman's line seeks Mars plus her own planets on orbit 3. The man's line
                // seeks Venus plus his planets on orbit 2.
                SearchLine(w, female, male, Body.Mars, 3, T("search_woman"));
                SearchLine(w, male, female, Body.Venus, 2, T("search_man"));
            }

            w.Sub("Главное");
            w.Text(T("spiritual"));
            return w.Blocks;
        }

        static string Of(Person p)
        {
            return "В формуле «" + p.Name + "»";
        }

        /// <summary>Одна из двух поисковых линий пары.</summary>
        static void SearchLine(BlockWriter w, Person seeker, Person other, Body key, int orbit, string text)
        {
            // The key planet comes first, and it is excluded from the added planets so it is never
            // listed twice. Example: key Mars, orbit 3, and the seeker has Venus and Saturn on
            // orbit 3, so sought is Mars, Venus, Saturn. If other has only Venus in the centre,
            // found is Venus.
            var sought = new List<Body> { key };
            sought.AddRange(Formula.Planets.Where(p => p != key && seeker.Formula[p].Orbit == orbit));
            var found = sought.Where(p => other.Formula[p].Orbit == 0).ToList();
            w.Text(text);
            w.Text(seeker.Name + " ищет качества: " + Methods.BodyList(sought) + ". " + (found.Count > 0 ? "В центре формулы «" + other.Name + "» есть " + Methods.BodyList(found) + " — эти ожидания находят ответ." : "В центре формулы «" + other.Name + "» этих планет нет — ожидания придётся договаривать словами."));
        }

        /// <summary>Групповая формула.</summary>
        public static List<InterpretationBlock> Group(List<Person> people)
        {
            var w = new BlockWriter();
            // Chooses the Russian plural: a last digit of 2–4, except for 12–14, gives «человека».
            // So 3 and 22 give «человека», while 5, 13 and 21 give «человек».
            w.Section("Коллектив: " + people.Count + (people.Count % 10 >= 2 && people.Count % 10 <= 4 && (people.Count % 100 < 12 || people.Count % 100 > 14) ? " человека" : " человек"));
            w.Text(Team("intro"));

            w.Sub("Планеты в центрах");
            var counts = new Dictionary<Body, List<Person>>();
            foreach (Body p in Formula.Planets)
            {
                var inC = people.Where(pp => pp.Formula[p].Orbit == 0).ToList();
                // Every planet gets an entry, even an empty list, so the Max below always has
                // values to compare.
                counts[p] = inC;
                if (inC.Count > 0) w.Text(Methods.Glyph(p) + " " + Methods.Name(p) + " — " + string.Join(", ", inC.Select(q => q.Name)));
            }
            // If best is below 2, no planet is in more than one person's centre. Otherwise every
            // planet tied at best is listed.
            int best = counts.Values.Max(l => l.Count);
            w.Sub("Общий язык группы");
            if (best < 2)
                w.Text(Team("no_common"));
            else
                foreach (Body p in Formula.Planets.Where(pp => counts[pp].Count == best))
                {
                    w.Text(Methods.Glyph(p) + " " + Methods.Name(p) + " в центре у " + best + " из " + people.Count + ".");
                    w.Text(Methods.Planet(p, "compat", "same_center"));
                }

            foreach (Person person in people)
            {
                Formula f = person.Formula;
                var ps = Methods.CenterOf(f).ToList();
                w.Sub(person.Name + " — " + Methods.BodyList(ps));
                foreach (Body p in ps)
                    w.Text(Methods.Glyph(p) + " " + Methods.Planet(p, "team", "roles"));
                // Needs strength of exactly 6, not just strong.
                if (f[Body.Sun].Orbit == 0 && f[Body.Sun].Strength == 6)
                    w.Text("Солнце в центре в обители (6 баллов) — потенциал чемпиона.");
            }

            // Капитан — Юпитер или Сатурн в центре, либо сильное Солнце в центре.
            w.Sub("Кому быть капитаном");
            w.Text(Team("captain"));
            // && binds tighter than ||: Jupiter or Saturn in the centre qualifies on its own,
            // while the Sun needs the centre plus strength 5 or more.
            var captains = people.Where(pp => pp.Formula[Body.Jupiter].Orbit == 0 || pp.Formula[Body.Saturn].Orbit == 0 || pp.Formula[Body.Sun].Orbit == 0 && pp.Formula[Body.Sun].Strength >= 5).ToList();
            if (captains.Count > 0)
                w.Text("Стратегические планеты в центре у: " + string.Join(", ", captains.Select(c => c.Name)) + ".");
            // Captains are removed here, so a person with both Mars and Jupiter in the centre
            // appears only as a captain.
            var mars = people.Where(pp => pp.Formula[Body.Mars].Orbit == 0 && !captains.Contains(pp)).ToList();
            if (mars.Count > 0)
                w.Text("Марсианский тип без стратегических планет в центре — лучшие исполнители, но не капитаны: " + string.Join(", ", mars.Select(c => c.Name)) + ".");

            var clashes = new List<string>();
            // With i < j, each unordered pair is checked once: 4 people give 6 calls and no
            // self-pairs.
            for (int i = 0; i < people.Count; i++)
                for (int j = i + 1; j < people.Count; j++)
                {
                    var c = Clashes(people[i].Formula, people[j].Formula);
                    if (c.Count > 0) clashes.Add(people[i].Name + " и " + people[j].Name + " — " + Methods.BodyList(c));
                }
            if (clashes.Count > 0)
            {
                w.Sub("Где возможен конфликт");
                w.Text(T("clash"));
                foreach (string c in clashes) w.Text(c + ".");
            }

            w.Sub("Как закрыть слабые места");
            w.Text(Team("compensate"));
            foreach (Person person in people)
            {
                // Every centre planet with no external arrows counts as weak, whether or not
                // anyone can help.
                var weak = Formula.Planets
                    .Where(p => person.Formula[p].Orbit == 0 && person.Formula.ExternalCount(p) == 0)
                    .ToList();
                foreach (Body p in weak)
                {
                    // Other group members with satellites for that planet are the helpers. A weak
                    // planet with no helpers prints nothing.
                    var helpers = people.Where(o => o != person && o.Formula.Satellites(p).Any()).Select(o => o.Name).ToList();
                    if (helpers.Count > 0)
                        w.Text(person.Name + ": " + Methods.Glyph(p) + " " + Methods.Name(p) + " в центре без поддержки — эту планету подпитывают " + string.Join(", ", helpers) + ".");
                }
            }
            // The group report also closes with the compat text, not a team one.
            w.Text(T("spiritual"));
            return w.Blocks;
        }
    }
}
