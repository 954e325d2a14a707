/*
 * Scores a chart for a day and writes out the reasoning. Evaluate adds and subtracts points rule
 * by rule and records a readable reason for each rule that fires. Scan computes a chart for each
 * consecutive local day through the caller's UTC converter, then ranks the days. Build runs
 * Evaluate once and emits section, centre, score and rule texts through BlockWriter, taking the
 * texts from the "success" branch of the method data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    public sealed class DayScore
    {
        public DateTime Local;
        public Formula Formula;
        /// <summary>
        /// Net score, which may be negative. Plus and Minus hold one reason per rule that fired,
        /// not one per point.
        /// </summary>
        public int Points;
        public readonly List<string> Plus = new List<string>();
        public readonly List<string> Minus = new List<string>();
    }

    // Формула успеха — оценка дня. Поиск по дням — полный перебор.
    public static class Success
    {
        /// <summary>
        /// Prefixes the path with "success", so T("intro") reads success → intro.
        /// </summary>
        static string T(params string[] path)
        {
            return Methods.Text(new[] { "success" }.Concat(path).ToArray());
        }

        /// <summary>
        /// Example: wanted = Sun, Moon. Sun at orbit 0 with strength 4 gives 3+1 = +4, and Moon on
        /// orbit 2 gives −1, so the net is +3 before the other rules. When natal is null, the
        /// shared-centre bonus is skipped.
        /// </summary>
        public static DayScore Evaluate(Formula f, Formula natal, IList<Body> wanted)
        {
            var s = new DayScore { Formula = f };

            foreach (var b in wanted)
            {
                if (f[b].Orbit == 0) { int add = 3 + (f[b].Strength >= 4 ? 1 : 0); s.Points += add; s.Plus.Add(Methods.Glyph(b) + " " + Methods.Name(b) + " в центре" ); }
                else { s.Points -= 1; s.Minus.Add(Methods.Glyph(b) + " " + Methods.Name(b) + " " + Names.OrbitOn(f[b].Orbit)); }
            }
            foreach (var p in Formula.Planets)
            {
                // Only a planet that is both retrograde and on orbit 4 costs points. Each such
                // planet costs −3 separately.
                if (!(f[p].Retrograde && f[p].Orbit == 4)) continue;
                s.Points -= 3; s.Minus.Add(Methods.Glyph(p) + " R на орбите Юпитера");
            }
            if (Methods.AlienationZone(f, Body.Pluto))
            {
                s.Points -= 4; s.Minus.Add("♇ R в зоне отчуждения");
                var l = f[Body.Lilith];
                // The Lilith penalty is checked only inside the Pluto alienation case, so together
                // they cost −6.
                if (l.Available && l.Ruler == Body.Pluto) { s.Points -= 2; s.Minus.Add("⚸ Лилит идёт к Плутону"); }
            }
            if (f[Body.Saturn].Retrograde) { s.Points -= 2; s.Minus.Add("♄ Сатурн R"); }
            if (f[Body.Pluto].Retrograde)  { s.Points -= 2; s.Minus.Add("♇ Плутон R"); }

            // Any number of direct planets in sign 0 earns a single point. All of their glyphs are
            // listed in the reason.
            var aries = Formula.Planets.Where(p => f[p].Sign == 0 && !f[p].Retrograde).ToList();
            if (aries.Count > 0) { s.Points += 1; s.Plus.Add("прямая планета в Овне: " + string.Join(" ", aries.Select(Methods.Glyph))); }

            // Sign mod 3 picks the cross: 0 gives +2, 1 gives −1, and 2 leaves the score
            // unchanged. For example, sign 4 gives 1, so −1.
            int moonCross = f[Body.Moon].Sign % 3;
            if (moonCross == 0) { s.Points += 2; s.Plus.Add("☽ Луна в кардинальном знаке"); }
            else if (moonCross == 1) { s.Points -= 1; s.Minus.Add("☽ Луна в фиксированном знаке — день подготовки"); }

            if (natal != null)
            {
                var same = Formula.Planets.Where(p => f[p].Orbit == 0 && natal[p].Orbit == 0).ToList();
                if (same.Count > 0)
                {
                    // One point per planet centred in both the day's chart and the person's chart.
                    s.Points += same.Count;
                    s.Plus.Add("общий центр с формулой человека: " + string.Join(" ", same.Select(Methods.Glyph)));
                }
            }
            return s;
        }

        /// <summary>
        /// Day i is fromLocal plus i days, and days ≤ 0 gives an empty list.
        /// </summary>
        public static List<DayScore> Scan(DateTime fromLocal, int days, Func<DateTime, DateTime> toUtc,
                                          Formula natal, IList<Body> wanted)
        {
            var result = new List<DayScore>();
            for (int i = 0; i < days; i++)
            {
                DateTime day;
                // If the date leaves the DateTime range, the scan stops and keeps the days already
                // scored.
                try { day = fromLocal.AddDays(i); } catch (ArgumentOutOfRangeException) { break; }

                var score = Evaluate(Formula.Compute(toUtc(day)), natal, wanted);
                score.Local = day;
                result.Add(score);
            }
            // Sorted by highest points first; on a tie, the earlier day comes first.
            return result.OrderByDescending(x => x.Points).ThenBy(x => x.Local).ToList();
        }

        public static List<InterpretationBlock> Build(Formula f, Formula natal, IList<Body> wanted, DateTime local)
        {
            var w = new BlockWriter();
            var score = Evaluate(f, natal, wanted);

            w.Section("Формула успеха на " + local.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
            w.Text(T("intro"));

            var center = new List<Body>(Methods.CenterOf(f));
            w.Sub("Центр дня: " + Methods.BodyList(center));
            w.Text(T("center_needed"));
            foreach (var b in center) w.Text(Methods.Glyph(b) + " " + Methods.Name(b) + " — " + Methods.Planet(b, "success", "tasks") + ".");

            // The sign is written separately from the absolute value, so −3 shows as "−3" with a
            // typographic minus, and zero has no sign.
            w.Sub("Оценка: " + (score.Points > 0 ? "+" : score.Points < 0 ? "−" : "") + Math.Abs(score.Points));
            if (score.Plus.Count > 0)  w.Text("В пользу: " + string.Join("; ", score.Plus) + ".");
            if (score.Minus.Count > 0) w.Text("Против: "  + string.Join("; ", score.Minus) + ".");

            w.Sub("Правила выбора дня");
            // These conditions repeat the ones in Evaluate, so the shown rules match the penalties
            // counted. Changing a rule means editing both places.
            if (Formula.Planets.Any(p => f[p].Retrograde && f[p].Orbit == 4))
                w.Text(T("retro_jupiter"));
            if (Methods.AlienationZone(f, Body.Pluto)) w.Text(T("pluto_alienation"));
            if (f[Body.Saturn].Retrograde || f[Body.Pluto].Retrograde) w.Text(T("retro_saturn_pluto"));
            w.Text(T("aries"));

            // The same remainder indexes MoonCross and chooses the text key, so all three must
            // stay in step.
            var moonCross = f[Body.Moon].Sign % 3;
            w.Text("Луна сейчас " + Methods.SignIn(f[Body.Moon].Sign) + " — " + MoonCross[moonCross] + " крест.");
            w.Text(T(moonCross == 0 ? "moon_cardinal" : moonCross == 1 ? "moon_fixed" : "moon_mutable"));

            w.Text(T("natal"));
            w.Text(T("wedding"));
            return w.Blocks;
        }

        static readonly string[] MoonCross = { "кардинальный", "фиксированный", "мутабельный" };
    }
}
