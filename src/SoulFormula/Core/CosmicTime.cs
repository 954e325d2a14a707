/*
 * Builds the "cosmic time" reading, which lays the zodiac over a life as twelve seven-year
 * periods, one per sign, running from Aries at birth to age 84. Build writes sections through a
 * BlockWriter in a fixed order: the current age, then each sign period with its planets and their
 * peak ages from PeakAge, then planet counts per quadrant, then a closing note. Text comes from
 * the "cosmic" data keys through T, with built-in fallbacks when a data list has fewer entries
 * than needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    public static class CosmicTime
    {
        private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// Prefixes the path with "cosmic", so callers name only the key inside that data section.
        /// </summary>
        private static string T(params string[] path)
        {
            return Methods.Text(new string[] { "cosmic" }.Concat(path).ToArray());
        }

        /// <summary>
        /// Maps ecliptic longitude onto the 84-year cycle, where every 30° sign spans 7 years; for
        /// example, 45° gives 45*7/30 = 10.5 years.
        /// </summary>
        public static double PeakAge(Formula f, Body b)
        {
            return f[b].Longitude * 7 / 30.0;
        }

        public static List<InterpretationBlock> Build(Formula f, DateTime birthLocal, DateTime todayLocal)
        {
            BlockWriter w = new BlockWriter();
            w.Section("Ваше космическое время");
            w.Text(T("intro"));

            // Uses the average Gregorian year length; for example, 30.5 years puts the current
            // sign at index 30.5/7 → 4.
            double age = (todayLocal - birthLocal).TotalDays / 365.2425;
            // A date before birth, or an age of 120 or more, turns off every "now" marker below.
            bool now = age >= 0 && age < 120;
            if (now)
            {
                // Past 84 the sign index is held at 11, and the text notes the second circle.
                w.Text("Сейчас идёт " + ((int)age) + "-й год от рождения — " + Names.Sign[Math.Min(11, (int)(age / 7))]
                    + (age >= 84 ? ", второй круг после 84 лет" : "") + ".");
            }

            var periods = Methods.Objects("cosmic", "periods");
            bool vacuum = false;
            for (int s = 0; s < 12; s++)
            {
                int from = s * 7, to = from + 7;
                bool active = now && age >= from && age < to;
                // Among the bounds 7..84, only 21 ends in 1 without being 11, so it alone takes
                // "года". The calendar years are the birth year plus the period bounds.
                w.Sub((from == 0 ? "до 7 лет" : "с " + from + " до " + to + (to % 10 == 1 && to % 100 != 11 ? " года" : " лет"))
                    + " · " + Names.SignGlyph[s] + " " + (s < periods.Count ? Json.Text(periods[s], "title") : Names.Sign[s])
                    + " · " + (birthLocal.Year + from) + "–" + (birthLocal.Year + to) + (active ? "   ◀ сейчас" : ""));
                List<Body> here = Formula.Planets
                    .Where(p => f[p].Sign == s)
                    .OrderBy(p => f[p].Longitude)
                    .ToList();
                if (here.Count == 0)
                {
                    // The first empty sign prints the full vacuum text from data, and later empty
                    // signs print a short reference back to it.
                    w.Text(vacuum ? "В знаке нет планет — вакуум, зона спада (см. выше)." : T("vacuum"));
                    vacuum = true;
                }
                else
                {
                    w.Text(string.Join("; ", here.Select(p =>
                    {
                        // The peak year adds the floored peak age to the birth year, so a
                        // 10.5-year peak for a 1990 birth shows 2000.
                        double peak = PeakAge(f, p);
                        return Methods.Glyph(p) + " " + Methods.Name(p) + (f[p].Retrograde ? " R" : "")
                            + " " + f[p].DegreeWhole + "° — пик в " + peak.ToString("0.0", Ru) + " года ("
                            + (birthLocal.Year + (int)Math.Floor(peak)) + ")";
                    })) + ". Планеты работают на весь период, сильнее всего — в свой год.");
                    if (s == 0)
                    {
                        w.Text("Эти планеты в Овне показывают способности, с которыми ребёнок пришёл в мир.");
                    }
                    if (s == 8 && here.Any(p => f[p].Retrograde))
                    {
                        w.Text("Ретроградные планеты в Стрельце ускоряют программу духовного развития.");
                    }
                }
                if (s < periods.Count)
                {
                    w.Text(Json.Text(periods[s], "text"));
                }
            }

            w.Section("Квадранты");
            w.Text(T("quadrants_intro"));
            List<string> quads = Methods.List("cosmic", "quadrants");
            int[] centers = new int[4];
            foreach (Body p in Formula.Planets)
            {
                // Sign / 3 groups signs 0–2, 3–5, 6–8 and 9–11 into quadrants 0–3. The array holds
                // planet counts, not centers.
                centers[f[p].Sign / 3]++;
            }
            // Every quadrant tied for the highest count is marked as the center of gravity.
            int hub = centers.Max();
            for (int i = 0; i < 4; i++)
            {
                List<Body> set = Formula.Planets.Where(p => f[p].Sign / 3 == i).ToList();
                w.Sub((i + 1) + "-й квадрант: " + (set.Count == 0 ? "нет планет" : Methods.BodyList(set)) + (centers[i] == hub ? "   — центр тяжести" : ""));
                if (i < quads.Count)
                {
                    w.Text(quads[i]);
                }
            }

            w.Section("Как читать");
            w.Text(T("check"));
            return w.Blocks;
        }
    }
}
