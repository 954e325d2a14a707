/*
 * Builds a chart for one instant: Compute turns the time into a Julian day, and Fill reads each of
 * the 15 bodies from Ephemeris and sets its sign, ruler and table strength. Fill then works out
 * orbits and rings from the graph in which each planet points to the ruler of its sign. The query
 * members (Satellites, ExternalCount, the strength sums) read the filled Bodies array, so they
 * only give results after Compute. The static period methods sample an ephemeris value on a fixed
 * time grid and refine the first change by bisection in FindChange. FormulaTime narrows the Moon's
 * sign period by the nearest sign and motion changes of every other available body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    /// <summary>
    /// A chart: ecliptic positions of all 15 bodies plus derived facts and the formula.
    /// </summary>
    public sealed class Formula
    {
        public double JdUt;
        public DateTime Utc;

        /// <summary>
        /// Indexed by the integer value of Body; Fill treats indexes 0..9 as the planets and 10 and
        /// up as fictive points.
        /// </summary>
        public readonly BodyState[] Bodies = new BodyState[15];
        /// <summary>
        /// Each inner list is one cycle of the ruler graph, listed by following rulers from the
        /// cycle's earliest planet in Planets order.
        /// </summary>
        public readonly List<List<Body>> Rings = new List<List<Body>>();

        public static readonly Body[] Planets =
        {
            Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars,
            Body.Jupiter, Body.Saturn, Body.Uranus, Body.Neptune, Body.Pluto,
        };

        public static readonly Body[] FictivePoints = { Body.Node, Body.Lilith, Body.Selena, Body.Chiron };

        /// <summary>
        /// Indexed by sign 0..11; every entry is one of the ten planets, so any ruler chain stays
        /// among the planets.
        /// </summary>
        public static readonly Body[] SignRuler =
        {
            Body.Mars, Body.Venus, Body.Mercury, Body.Moon, Body.Sun, Body.Mercury,
            Body.Venus, Body.Pluto, Body.Jupiter, Body.Saturn, Body.Uranus, Body.Neptune,
        };

        /// <summary>
        /// Row i is the planet with index i and the column is its sign; Fill reads it only for the
        /// first ten bodies.
        /// </summary>
        public static readonly int[,] StrengthTable =
        {
            { 5, 3, 2, 3, 6, 3, 1, 3, 4, 3, 0, 3 },
            { 3, 5, 3, 6, 3, 2, 3, 1, 3, 0, 3, 4 },
            { 2, 4, 6, 2, 2, 6, 4, 2, 1, 4, 4, 0 },
            { 0, 6, 4, 2, 2, 1, 6, 0, 2, 4, 4, 5 },
            { 6, 0, 2, 1, 4, 2, 0, 6, 4, 5, 2, 4 },
            { 4, 2, 0, 5, 4, 0, 2, 4, 6, 1, 2, 6 },
            { 1, 4, 4, 0, 0, 4, 5, 2, 2, 6, 6, 2 },
            { 2, 1, 4, 0, 0, 4, 4, 5, 2, 6, 6, 2 },
            { 4, 2, 0, 4, 1, 0, 2, 4, 6, 2, 5, 6 },
            { 6, 0, 2, 4, 5, 2, 0, 6, 4, 2, 1, 4 },
        };

        public BodyState this[Body b] => Bodies[(int)b];

        /// <summary>Computes the formula for an instant.</summary>
        public static Formula Compute(DateTime utc)
        {
            // JdUt has to be set before Fill, because every ephemeris call in Fill uses it.
            var f = new Formula { Utc = utc, JdUt = AstroMath.JulianDay(utc) };
            f.Fill();
            return f;
        }

        /// <summary>Computes the formula for a Julian day (UT).</summary>
        public static Formula Compute(double jdUt)
            => Compute(AstroMath.DateFromJulianDay(jdUt));

        private void Fill()
        {
            for (int i = 0; i < Bodies.Length; i++)
            {
                var b = (Body)i;
                // The state is stored before the availability check, so an unavailable body still
                // has an entry, but its position fields are left unset.
                BodyState s = new BodyState { Body = b, Fictive = i >= 10 };
                Bodies[i] = s;
                if (!Ephemeris.IsAvailable(b, JdUt))
                {
                    s.Available = false;
                    continue;
                }

                s.Longitude = Ephemeris.Position(b, JdUt);
                s.Sign = SignOf(s.Longitude);
                // Worked example: a longitude of 95.5 gives sign 3 and 5.5 degrees within the
                // sign.
                s.DegreeInSign = s.Longitude - s.Sign * 30.0;
                s.Speed = Ephemeris.Speed(b, JdUt);
                s.Retrograde = s.Speed < 0;
                // Worked example: a longitude of 100 gives floor(23.33), which is 23; the cap of
                // 83 holds the value in range even at 360.
                s.Age = Math.Min(83, (int)Math.Floor(s.Longitude * 7.0 / 30.0));
                s.Ruler = SignRuler[s.Sign];
                // Fictive points have no row in the table, so their strength is 0.
                s.Strength = i < 10 ? StrengthTable[i, s.Sign] : 0;
            }

            // ----- orbits: ring decomposition of the dominance graph -----
            var onRing = new bool[10];
            foreach (var p in Planets)
            {
                var x = p;   // a chain leading back to p and returning is a ring
                // Every ruler is a planet, so a planet that comes back to itself within ten hops
                // lies on a cycle; a planet that does not come back is not on one.
                for (int hop = 0; hop < Planets.Length; hop++)
                {
                    x = this[x].Ruler;
                    if (x == p) { onRing[(int)p] = true; break; }
                }
            }
            // Orbit n = dominance steps after leaving the central ring.
            foreach (var p in Planets)
            {
                int steps = 0;
                var cur = p;
                // This always ends, because every chain of rulers among ten planets reaches a
                // cycle within ten steps.
                while (!onRing[(int)cur]) { cur = this[cur].Ruler; steps++; }
                this[p].Orbit = steps;
            }
            // Each ring is recorded once, starting from its first planet.
            foreach (var b in Planets)
            {
                if (!onRing[(int)b]) continue;
                // A planet already placed in an earlier ring is skipped, so each cycle is listed
                // once.
                if (Rings.Any(r => r.Contains(b))) continue;
                var ring = new List<Body> { b };
                // Worked example: Mars in Libra (ruler Venus) and Venus in Aries (ruler Mars) give
                // one ring, [Venus, Mars], because Venus comes first in Planets.
                for (var x = this[b].Ruler; x != b; x = this[x].Ruler) ring.Add(x);
                Rings.Add(ring);
            }
            // Fictive points sit one orbit outside the ruler.
            foreach (var p in FictivePoints)
            {
                var s = this[p];
                // This has to run after the planet orbits are set, because it reads the orbit of
                // the ruler.
                if (s.Available) s.Orbit = this[s.Ruler].Orbit + 1;
            }
            // Fortune is not in FictivePoints, so its orbit is set here on its own.
            this[Body.Fortune].Orbit = 0;
        }

        /// <summary>Zodiac sign index 0..11 of any true longitude.</summary>
        public static int SignOf(double lon) => Math.Min(11, (int)Math.Floor(AstroMath.Norm360(lon) / 30.0));

        // ------------------------------------------------------------ derived sets

        /// <summary>Bodies in a given formula location.</summary>
        public IEnumerable<Body> Satellites(Body target) => Planets.Where(p => this[p].Ruler == target && this[p].Orbit > 0);
        public IEnumerable<Body> FictiveAt(Body target) => FictivePoints.Where(p => this[p].Available && this[p].Ruler == target);

        /// <summary>Number of outer planets whose dominance chain enters the centre at the target.</summary>
        public int ExternalCount(Body target)
        {
            int n = 0;
            foreach (var p in Planets)
            {
                if (this[p].Orbit == 0) continue;
                var q = p;
                while (this[this[q].Ruler].Orbit > 0) q = this[q].Ruler;
                if (this[q].Ruler == target) n++;
            }
            return n;
        }

        public int SumStrength(IEnumerable<Body> set) => set.Sum(b => this[b].Strength);
        public int Personal => SumStrength(new[] { Body.Sun, Body.Moon, Body.Mercury, Body.Venus, Body.Mars });
        public int Social => SumStrength(new[] { Body.Jupiter, Body.Saturn });
        public int Transpersonal => SumStrength(new[] { Body.Uranus, Body.Neptune, Body.Pluto });
        public int Center => SumStrength(Planets.Where(p => this[p].Orbit == 0));
        /// <summary>
        /// Center plus Outer always equals Total, because every planet has an orbit of 0 or more.
        /// </summary>
        public int Outer => SumStrength(Planets.Where(p => this[p].Orbit > 0));
        public int Total => SumStrength(Planets);

        // ------------------------------------------------------------ critical times

        // Sampling step and search limit per body.
        private static double SignStep(Body b)
        {
            // The sampling step is given in days; a change that starts and ends between two
            // samples is not seen.
            switch (b)
            {
                case Body.Moon: return 0.25;
                case Body.Node: return 0.25;
                case Body.Fortune: return 0.01;
                case Body.Sun: case Body.Mercury: case Body.Venus: return 0.5;
                case Body.Mars: case Body.Lilith: return 1.0;
                case Body.Jupiter: case Body.Saturn: case Body.Chiron: return 2.0;
                case Body.Selena: return 5.0;
                default: return 4.0;
            }
        }
        /// <summary>
        /// The search limit is given in days, on each side of the start time.
        /// </summary>
        private static double SignLimit(Body b)
        {
            switch (b)
            {
                case Body.Moon: return 5.0;
                case Body.Fortune: return 1.0;
                case Body.Sun: case Body.Mercury: case Body.Venus: return 400.0;
                case Body.Mars: return 800.0;
                case Body.Jupiter: case Body.Node: case Body.Lilith: case Body.Selena: return 1500.0;
                case Body.Saturn: return 3000.0;
                case Body.Chiron: return 9000.0;
                default: return 16000.0;
            }
        }
        private static double MotionStep(Body b)
        {
            switch (b)
            {
                case Body.Node: return 0.1;
                case Body.Mercury: return 0.5;
                case Body.Venus: case Body.Mars: return 1.0;
                case Body.Jupiter: case Body.Saturn: case Body.Chiron: return 2.0;
                default: return 3.0;
            }
        }
        /// <summary>
        /// The bodies excluded here never get motion periods, and FormulaTime checks only their
        /// sign changes.
        /// </summary>
        public static bool HasMotionPeriod(Body b) => b != Body.Sun && b != Body.Moon && b != Body.Lilith
                                                      && b != Body.Selena && b != Body.Fortune;

        /// <summary>Sampling-grid boundaries of the sign the body is in at jd.</summary>
        public static Period SignPeriod(Body b, double jd)
        {
            Func<double, int> sign = t => SignOf(Ephemeris.Position(b, t));
            double s = SignStep(b), L = SignLimit(b);
            return new Period { Start = FindChange(sign, jd, -s, L), End = FindChange(sign, jd, s, L) };
        }

        /// <summary>Sampling-grid boundaries of the current retrograde/direct state.</summary>
        public static Period MotionPeriod(Body b, double jd)
        {
            Func<double, int> moving = t => Ephemeris.Speed(b, t) < 0 ? 1 : 0;
            // Motion is reduced to 1 for retrograde (negative speed) and 0 otherwise, so
            // FindChange finds the nearest station.
            double s = MotionStep(b), L = b == Body.Node ? 400 : 2000;
            return new Period { Start = FindChange(moving, jd, -s, L), End = FindChange(moving, jd, s, L),
                                Retrograde = moving(jd) == 1 };
        }

        /// <summary>Walks the grid forward/backward from jd; NaN when no change within limit.</summary>
        private static double FindChange(Func<double, int> key, double jd, double step, double limit)
        {
            // Returns the time, to about 1e-6 day, where key first differs from its value at jd,
            // scanning in the direction given by step.
            int baseKey = key(jd);
            double last = jd, found = double.NaN;
            // The bound lets the scan take one step beyond the limit.
            for (double t = jd + step; Math.Abs(t - jd) <= limit + Math.Abs(step); t += step)
            {
                if (key(t) != baseKey) { found = t; break; }
                last = t;
            }
            if (double.IsNaN(found)) return double.NaN;
            // Bisection keeps last on the unchanged side and found on the changed side; 60
            // halvings is the cap if the gap does not fall below 1e-6.
            for (int i = 0; i < 60 && Math.Abs(found - last) > 1e-6; i++)
            {
                double mid = 0.5 * (last + found);
                if (key(mid) == baseKey) last = mid; else found = mid;
            }
            // Going forward, this returns the first changed time; going backward, it returns the
            // last time still in the current state, so Start lies inside the period and End lies
            // just past it.
            return step > 0 ? found : last;
        }

        /// <summary>Formula time: the shortest period inside which no critical event occurs.</summary>
        public Period FormulaTime()
        {
            // The Moon's sign period is the starting window, and every other body can only shrink
            // it.
            var p = SignPeriod(Body.Moon, JdUt);
            double a = p.Start, c = p.End;
            foreach (var body in Planets.Concat(FictivePoints).Where(b => b != Body.Moon && Ephemeris.IsAvailable(b, JdUt)))
            {
                var keys = new List<Func<double, int>> { t => SignOf(Ephemeris.Position(body, t)) };
                if (HasMotionPeriod(body)) keys.Add(t => Ephemeris.Speed(body, t) < 0 ? 1 : 0);
                // The Node is sampled more finely (0.05 day); every other body uses 0.25 day.
                double s = body == Body.Node ? 0.05 : 0.25;
                foreach (var key in keys)
                {
                    // The limit is the current window, so the search never goes past a boundary
                    // that has already been found.
                    double start = FindChange(key, JdUt, -s, JdUt - a);
                    // A NaN result fails the comparison, so a body with no change in range leaves
                    // the window as it is.
                    if (!double.IsNaN(start) && start > a) a = start;
                    double end = FindChange(key, JdUt, s, c - JdUt);
                    if (!double.IsNaN(end) && end < c) c = end;
                }
            }
            return new Period { Start = a, End = c };
        }
    }

    public sealed class InterpretationBlock
    {
        public int Level;
        public string Text;
        public Body? Body;
        public bool Retrograde;
    }
}
