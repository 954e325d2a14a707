/*
 * Turns a computed Formula into grouped text lines for display: planets in the center, planets on
 * each orbit, then the available fictive points. Build picks and orders the bodies, and PlanetLine
 * and FictiveLine write one line each. Those lines use Where for the placement phrase and Periods
 * for the date ranges of the current sign and of direct or retrograde motion. Date formats those
 * ranges from Julian days shifted by the given offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    public sealed class DescriptionLine
    {
        public Body Body;
        public string Name;
        public bool Retrograde;
        public string Text;
    }

    public sealed class DescriptionGroup
    {
        public string Title;
        public bool IsSubtitle;
        public readonly List<DescriptionLine> Lines = new List<DescriptionLine>();
    }

    public static class Description
    {
        public static List<DescriptionGroup> Build(Formula f, TimeSpan offset)
        {
            List<DescriptionGroup> groups = new List<DescriptionGroup>();

            // The center group is always added, even when it has no lines. Planets with more
            // external planets come first, with ties broken by enum order.
            DescriptionGroup center = new DescriptionGroup { Title = "Планеты в центре" };
            foreach (Body p in Formula.Planets.Where(p => f[p].Orbit == 0)
                                              .OrderByDescending(p => f.ExternalCount(p)).ThenBy(p => (int)p))
            {
                center.Lines.Add(PlanetLine(f, p, offset));
            }
            groups.Add(center);

            List<Body> onOrbit = Formula.Planets.Where(p => f[p].Orbit > 0).ToList();
            // The "orbits" header group has no lines and appears only when some planet sits on an
            // orbit. Each distinct orbit then gets its own subtitle group, in ascending orbit
            // number.
            if (onOrbit.Count > 0)
            {
                groups.Add(new DescriptionGroup { Title = "Планеты на орбитах" });
                foreach (int orbit in onOrbit.Select(p => f[p].Orbit).Distinct().OrderBy(o => o))
                {
                    DescriptionGroup group = new DescriptionGroup { Title = Names.OrbitName(orbit), IsSubtitle = true };
                    foreach (Body p in onOrbit.Where(p => f[p].Orbit == orbit).OrderBy(p => (int)p))
                    {
                        group.Lines.Add(PlanetLine(f, p, offset));
                    }
                    groups.Add(group);
                }
            }

            // Fictive points flagged unavailable for the chart time are left out, but the group
            // itself is always added.
            DescriptionGroup fictive = new DescriptionGroup { Title = "Фиктивные планеты" };
            foreach (Body p in Formula.FictivePoints.Where(p => f[p].Available))
            {
                fictive.Lines.Add(FictiveLine(f, p, offset));
            }
            groups.Add(fictive);
            return groups;
        }

        private static string Date(double jd, TimeSpan offset)
        {
            // A NaN Julian day marks a period boundary that was not found, and it prints as a
            // dash.
            if (double.IsNaN(jd))
            {
                return "—";
            }
            // The offset shifts the converted date to local time before the day is formatted, so
            // it can move the shown date across midnight.
            return (AstroMath.DateFromJulianDay(jd) + offset).ToString("dd.MM.yyyy");
        }

        private static string Where(Formula f, Body b)
        {
            BodyState s = f[b];
            if (s.Orbit == 0)
            {
                return "в центре" + (f.ExternalCount(b) == 0 ? ", без внешних планет" : "");
            }
            // Orbits are 1-based while the name arrays are 0-based, hence Orbit - 1. A planet on
            // the orbit listed for itself gets the own-orbit phrase, and orbits beyond the arrays
            // fall back to their number.
            if (s.Orbit <= Names.OrbitPlanet.Length && Names.OrbitPlanet[s.Orbit - 1] == b)
            {
                return "На своей орбите";
            }
            return "на орбите " + (s.Orbit <= Names.OrbitGenitive.Length ? Names.OrbitGenitive[s.Orbit - 1] : s.Orbit.ToString());
        }

        private static string Periods(Formula f, Body b, TimeSpan offset)
        {
            BodyState s = f[b];
            Period sign = Formula.SignPeriod(b, f.JdUt);
            string text = " " + Names.SignIn[s.Sign] + " с " + Date(sign.Start, offset) + " по " + Date(sign.End, offset) + ".";
            // Motion periods are added only for bodies that have them, and the period's Retrograde
            // flag picks the wording.
            if (Formula.HasMotionPeriod(b))
            {
                Period motion = Formula.MotionPeriod(b, f.JdUt);
                text += " Период " + (motion.Retrograde ? "ретроградности" : "директности")
                    + " с " + Date(motion.Start, offset) + " по " + Date(motion.End, offset) + ".";
            }
            return text;
        }

        private static DescriptionLine PlanetLine(Formula f, Body b, TimeSpan offset)
        {
            BodyState s = f[b];
            // Text starts with a comma and leaves out the name, which is kept in Name with an R
            // mark when retrograde.
            return new DescriptionLine
            {
                Body = b,
                Retrograde = s.Retrograde,
                Name = Names.Body[(int)b] + (s.Retrograde ? " R" : ""),
                Text = ", " + Names.State[s.Strength] + ", угол - " + Names.SignGlyph[s.Sign] + s.DegreeWhole + "°"
                    + ", возраст - " + Names.Years(s.Age) + ", " + Where(f, b) + "." + Periods(f, b, offset),
            };
        }

        private static DescriptionLine FictiveLine(Formula f, Body b, TimeSpan offset)
        {
            BodyState s = f[b];
            // Retrograde is shown only for fictive points that have a motion period, whatever the
            // state flag says. Fictive lines carry no strength and name the ruler they approach
            // instead.
            bool retro = Formula.HasMotionPeriod(b) && s.Retrograde;
            return new DescriptionLine
            {
                Body = b,
                Retrograde = retro,
                Name = Names.Body[(int)b] + (retro ? " R" : ""),
                Text = ", угол - " + Names.SignGlyph[s.Sign] + s.DegreeWhole + "°"
                    + ", возраст - " + Names.Years(s.Age) + ", подходит к " + Names.BodyDative[(int)s.Ruler] + "." + Periods(f, b, offset),
            };
        }
    }
}
