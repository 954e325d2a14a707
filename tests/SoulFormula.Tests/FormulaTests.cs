/*
 * Checks three things. Clock must turn local time into UTC, using either the Moscow rules or a
 * fixed offset. Formula.Compute must yield the signs, strengths, rings and orbits of a known
 * chart. FormulaTime must bound the period in which no tracked body changes sign or direction.
 */
using System;
using System.Linq;
using SoulFormula.Astro;
using SoulFormula.Core;
using Xunit;

namespace SoulFormula.Tests;

public class FormulaTests
{
    [Fact]
    public void MoscowTimeFollowsTheChangeOf26October2014()
    {
        // A default Clock follows Moscow. Local noon maps to 08:00 UTC before the change (offset
        // +4) and to 09:00 after it (+3). Midnight of the change day already gets +3.
        var clock = new Clock();
        Assert.Equal(new DateTime(2014, 10, 25, 8, 0, 0), clock.ToUtc(new DateTime(2014, 10, 25, 12, 0, 0)));
        Assert.Equal(new DateTime(2014, 10, 27, 9, 0, 0), clock.ToUtc(new DateTime(2014, 10, 27, 12, 0, 0)));
        Assert.Equal(TimeSpan.FromHours(3), clock.OffsetAt(new DateTime(2014, 10, 26, 0, 0, 0)));
        Assert.Equal(new DateTime(2014, 10, 27, 12, 0, 0), clock.FromUtc(new DateTime(2014, 10, 27, 9, 0, 0)));

        // With UseMoscow false, FixedOffset holds at every instant. An offset of −4:30 turns local
        // 12:00 into 16:30 UTC.
        var fixedClock = new Clock { UseMoscow = false, FixedOffset = new TimeSpan(-4, -30, 0) };
        Assert.Equal(new DateTime(2014, 10, 25, 16, 30, 0), fixedClock.ToUtc(new DateTime(2014, 10, 25, 12, 0, 0)));
        Assert.Equal(new TimeSpan(-4, -30, 0), fixedClock.OffsetAt(DateTime.UtcNow));
    }

    [Fact]
    public void ComputeGivesSignsStrengthsRingsAndOrbitsByTheRules()
    {
        // 01.01.2000 12:00 UTC: ☉♑ ☽♏ ☿♑ ♀♐ ♂♒ ♃♈ ♄♉ ♅♒ ♆♒ ♇♐; ☊ in Leo.
        var f = Formula.Compute(new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc));
        // Signs count from Aries as 0, so ♑ is 9, ♏ is 7 and ♈ is 0, matching the glyphs above.
        Assert.Equal(new[] { 9, 7, 9, 8, 10, 0, 1, 10, 10, 8 }, Formula.Planets.Select(p => f[p].Sign));
        Assert.Equal(new[] { 3, 1, 4, 2, 2, 4, 4, 6, 5, 4 }, Formula.Planets.Select(p => f[p].Strength));
        // Uranus in Aquarius rules itself: the one ring; the rest hang on it through Mars and Jupiter.
        Assert.Equal(new[] { Body.Uranus }, Assert.Single(f.Rings));
        // The Node's orbit is one beyond that of its ruler, the Sun: 5 + 1 = 6.
        Assert.Equal(new[] { 5, 4, 5, 3, 1, 2, 4, 0, 1, 3 }, Formula.Planets.Select(p => f[p].Orbit));
        Assert.Equal(Body.Saturn, f[Body.Sun].Ruler);
        Assert.Equal(Body.Sun, f[Body.Node].Ruler);
        Assert.Equal(6, f[Body.Node].Orbit);
        Assert.Equal(0, f[Body.Node].Strength);
        // Total is the sum of the ten planet strengths: 3+1+4+2+2+4+4+6+5+4 = 35. Center equals
        // Uranus's strength of 6, and 9 is the count of the other planets.
        Assert.Equal(35, f.Total);
        Assert.Equal(6, f.Center);
        Assert.Equal(9, f.ExternalCount(Body.Uranus));
    }

    [Fact]
    public void FormulaTimeBracketsTheMomentAndEndsAtAChange()
    {
        // The period must contain JdUt and last less than 3 days. One second (1/86400 day) beyond
        // either end, some body differs; one second inside the end, none does.
        var f = Formula.Compute(new DateTime(1987, 6, 15, 10, 30, 0, DateTimeKind.Utc));
        Period p = f.FormulaTime();
        Assert.True(p.Start < f.JdUt && f.JdUt < p.End);
        Assert.True(p.End - p.Start < 3);
        var next = Formula.Compute(p.End + 1.0 / 86400);
        var before = Formula.Compute(p.Start - 1.0 / 86400);
        var bodies = Formula.Planets.Concat(Formula.FictivePoints).ToList();
        // Retrograde state counts only for bodies where HasMotionPeriod is true; every other body
        // can change only by sign.
        Func<Formula, Body, bool> changed = (g, b) => g[b].Sign != f[b].Sign
            || Formula.HasMotionPeriod(b) && g[b].Retrograde != f[b].Retrograde;
        Assert.Contains(bodies, b => changed(next, b));
        Assert.Contains(bodies, b => changed(before, b));
        // Inside the period nothing has changed yet.
        var inside = Formula.Compute(p.End - 1.0 / 86400);
        Assert.DoesNotContain(bodies, b => changed(inside, b));
    }
}
