/*
 * Runs the Russian text builders on fixed charts, mostly the J2000 noon chart, in which Uranus is
 * the single ring. Each builder returns InterpretationBlock items whose Level and Text the tests
 * filter with Texts. Where a builder needs local time turned into UTC, the default Moscow Clock's
 * ToUtc is passed in. The final test runs every builder over each famous person. It rejects any
 * text showing a pattern that an empty substitution would leave behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoulFormula.Astro;
using SoulFormula.Core;
using Xunit;

namespace SoulFormula.Tests;

public class TextTests
{
    // 01.01.2000 12:00 UTC: Uranus in Aquarius is the one ring, everything else hangs on it.
    private static readonly Formula J2000 = Formula.Compute(new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc));
    private static readonly Clock Moscow = new Clock();

    /// <summary>
    /// Texts keeps the builder's order and drops blocks of every other level.
    /// </summary>
    private static List<string> Texts(IEnumerable<InterpretationBlock> blocks, int level) =>
        blocks.Where(b => b.Level == level).Select(b => b.Text).ToList();

    [Fact]
    public void DescriptionGroupsCentreOrbitsAndFictivePoints()
    {
        // The first group is the centre, holding only Uranus. Then come subtitle groups for the
        // orbit planets Mercury to Saturn. The last group has four lines, the first of which
        // mentions the Sun.
        var groups = Description.Build(J2000, TimeSpan.FromHours(3));
        var center = groups[0];
        Assert.Equal("Планеты в центре", center.Title);
        var uranus = Assert.Single(center.Lines);
        Assert.Equal(Body.Uranus, uranus.Body);
        Assert.StartsWith(", в обители, угол - ♒14°", uranus.Text);
        Assert.Contains("В Водолее с ", uranus.Text);
        Assert.Equal(new[] { "Орбита Меркурия", "Орбита Венеры", "Орбита Марса", "Орбита Юпитера", "Орбита Сатурна" },
                     groups.Where(g => g.IsSubtitle).Select(g => g.Title));
        Assert.Equal(4, groups.Last().Lines.Count);
        Assert.Contains(", подходит к Солнцу.", groups.Last().Lines[0].Text);
    }

    [Fact]
    public void InterpretationFollowsTheTypeAndAddsTheSolarEffect()
    {
        // Only the lunar build gets a local birth time and a converter. It alone must carry the
        // level-1 heading "Солярный эффект", and each build carries only its own type heading at
        // level 2.
        var solar = Interpretation.Build(J2000, PersonType.Solar);
        var lunar = Interpretation.Build(J2000, PersonType.Lunar, new DateTime(2000, 1, 1, 15, 0, 0), Moscow.ToUtc);
        Assert.Contains("Солнечный тип", Texts(solar, 2));
        Assert.DoesNotContain("Лунный тип", Texts(solar, 2));
        Assert.Contains("Лунный тип", Texts(lunar, 2));
        Assert.DoesNotContain("Солнечный тип", Texts(lunar, 2));
        Assert.DoesNotContain("Солярный эффект", Texts(solar, 1));
        Assert.Contains("Солярный эффект", Texts(lunar, 1));
        // Weak years are counted out of 84, and year lines begin with the year followed by a
        // colon.
        Assert.Contains(Texts(lunar, 0), t => t.StartsWith("Слабых лет (Солнце ниже) — ") && t.EndsWith(" из 84."));
        Assert.Contains(Texts(lunar, 0), t => t.StartsWith("2001: "));
    }

    [Fact]
    public void CosmicTimeMarksTheStageOfTodaysAge()
    {
        // About 30.4 years after birth is the 30th year, which falls in the Leo stage of 28 to 35
        // years. Level 2 holds 12 + 4 lines, and a "now" before birth marks no stage.
        var blocks = CosmicTime.Build(J2000, new DateTime(2000, 1, 1), new DateTime(2030, 6, 1));
        Assert.Contains("Сейчас идёт 30-й год от рождения — Лев.", Texts(blocks, 0));
        var now = Assert.Single(Texts(blocks, 2), t => t.EndsWith("◀ сейчас"));
        Assert.StartsWith("с 28 до 35 лет · ♌ ", now);
        Assert.Equal(12 + 4, Texts(blocks, 2).Count);
        Assert.DoesNotContain(CosmicTime.Build(J2000, new DateTime(2000, 1, 1), new DateTime(1999, 1, 1)), b => b.Text.EndsWith("◀ сейчас"));
    }

    [Fact]
    public void CompatibilityNamesTheCommonLanguageOfPairAndGroup()
    {
        var a = new Person { Name = "Анна", Formula = J2000, Gender = Gender.Female };
        var b = new Person { Name = "Борис", Formula = Formula.Compute(new DateTime(2000, 1, 20, 12, 0, 0, DateTimeKind.Utc)), Gender = Gender.Male };
        var c = new Person { Name = "Вера", Formula = Formula.Compute(new DateTime(1990, 7, 1, 12, 0, 0, DateTimeKind.Utc)) };
        // The two charts are nineteen days apart and share Uranus in the centre.
        Assert.Contains(Body.Uranus, Compatibility.CommonCenter(a.Formula, b.Formula));

        var pair = Compatibility.Pair(a, b, true);
        Assert.Equal("Анна и Борис", pair[0].Text);
        Assert.Contains("♅ Уран — общий язык", Texts(pair, 2));
        Assert.Contains("Что они ищут друг в друге", Texts(pair, 2));
        Assert.Contains(Texts(pair, 0), t => t.StartsWith("Анна ищет качества: ♂ Марс"));

        var group = Compatibility.Group(new List<Person> { a, b, c });
        Assert.Equal("Коллектив: 3 человека", group[0].Text);
        // The expected count is computed from the orbits rather than written in, so the test holds
        // for any third chart.
        int uranus = new[] { a, b, c }.Count(p => p.Formula[Body.Uranus].Orbit == 0);
        Assert.Contains("♅ Уран в центре у " + uranus + " из 3.", Texts(group, 0));
    }

    [Fact]
    public void SuccessScanRanksDaysAndBuildExplainsOne()
    {
        var wanted = new List<Body> { Body.Venus, Body.Mercury };
        // Scan returns one day per requested day, each at local 12:00. Days are sorted by Points
        // descending, with ties going to the earlier Local. Evaluate must reproduce the best day's
        // score.
        var days = Success.Scan(new DateTime(2024, 3, 1, 12, 0, 0), 40, Moscow.ToUtc, J2000, wanted);
        Assert.Equal(40, days.Count);
        for (int i = 1; i < days.Count; i++)
            Assert.True(days[i - 1].Points > days[i].Points || days[i - 1].Points == days[i].Points && days[i - 1].Local < days[i].Local);
        var best = days[0];
        Assert.Equal(12, best.Local.Hour);
        Assert.Equal(best.Points, Success.Evaluate(best.Formula, J2000, wanted).Points);

        var blocks = Success.Build(best.Formula, J2000, wanted, best.Local);
        // A positive score shows "+", a negative one a "−" character, and zero shows no sign.
        Assert.Contains("Оценка: " + (best.Points > 0 ? "+" : best.Points < 0 ? "−" : "") + Math.Abs(best.Points), Texts(blocks, 2));
        // Every centre planet needs a line that starts with its glyph, its name and a dash, and
        // runs past 20 characters.
        foreach (var p in Formula.Planets.Where(p => best.Formula[p].Orbit == 0))
            Assert.Contains(Texts(blocks, 0), t => t.StartsWith(Names.BodyGlyph[(int)p] + " " + Names.Body[(int)p] + " — ") && t.Length > 20);
    }

    [Fact]
    public void FamousPersonFindsThemselvesWithTheSameFormula()
    {
        // A person compared with the whole list must find their own entry with both SameFormula
        // and SameCenter.
        Assert.True(Famous.All.Count >= 50);
        var gagarin = Famous.All.Single(p => p.Name == "Юрий Гагарин");
        Assert.Equal(new DateTime(1934, 3, 9), gagarin.Date);
        var match = Assert.Single(Famous.Similar(gagarin.Formula, 40), m => m.Person == gagarin);
        Assert.True(match.SameFormula && match.SameCenter);
    }

    [Fact]
    public void TransitBirthdayAndText()
    {
        // A 29 February birth falls on 28 February in a common year and keeps its time of day; in
        // a leap year it stays on the 29th.
        var birth = new DateTime(2000, 2, 29, 10, 15, 30);
        Assert.Equal(new DateTime(2001, 2, 28, 10, 15, 30), Transit.Birthday(birth, 2001));
        Assert.Equal(new DateTime(2004, 2, 29, 10, 15, 30), Transit.Birthday(birth, 2004));

        var later = Formula.Compute(new DateTime(2000, 1, 20, 12, 0, 0, DateTimeKind.Utc));
        // The header formats the moment as dd.MM.yyyy HH:mm. Only the build with the birthday flag
        // gets the level-0 line from Methods.Text("transit", "birthday").
        var onBirthday = Transit.Build(J2000, later, new DateTime(2000, 1, 20, 15, 0, 0), true);
        var plain = Transit.Build(J2000, later, new DateTime(2000, 1, 20, 15, 0, 0), false);
        Assert.Equal("Транзит на 20.01.2000 15:00", onBirthday[0].Text);
        Assert.Contains(Texts(onBirthday, 2), t => t.StartsWith("Общий центр: ") && t.Contains("♅ Уран"));
        string birthdayLine = Methods.Text("transit", "birthday");
        Assert.Contains(birthdayLine, Texts(onBirthday, 0));
        Assert.DoesNotContain(birthdayLine, Texts(plain, 0));
    }

    [Fact]
    public void NoBuilderLeavesAHoleOfAMissingKeyOverAllFamousPeople()
    {
        // Gender and PersonType cycle through their first three values by i % 3. Pairs use the
        // next person, wrapping at the end, and transits use the person seven places on.
        var people = Famous.All.Select((p, i) => new Person { Name = p.Name, Formula = p.Formula, Gender = (Gender)(i % 3) }).ToList();
        var blocks = new List<InterpretationBlock>();
        for (int i = 0; i < people.Count; i++)
        {
            var f = people[i].Formula;
            blocks.AddRange(Interpretation.Build(f, (PersonType)(i % 3), Famous.All[i].Date.AddHours(12), Moscow.ToUtc));
            blocks.AddRange(CosmicTime.Build(f, Famous.All[i].Date, Famous.All[i].Date.AddYears(i + 1)));
            blocks.AddRange(Success.Build(f, J2000, Formula.Planets, Famous.All[i].Date));
            blocks.AddRange(Compatibility.Pair(people[i], people[(i + 1) % people.Count], i == 0));
            blocks.AddRange(Transit.Build(f, people[(i + 7) % people.Count].Formula, Famous.All[i].Date, i % 2 == 0));
        }
        blocks.AddRange(Compatibility.Group(people));
        // Each pattern is what an empty inserted value leaves: a dash or space before a period or
        // comma, a doubled space, or an empty bullet.
        string[] holes = { " — .", " .", " ,", "— ;", ":  ", "  ·", "· ·" };
        foreach (var b in blocks)
        {
            Assert.False(holes.Any(b.Text.Contains), "hole in: " + b.Text);
            // A text of two or fewer characters after trimming means only a glyph was left.
            Assert.False(b.Text.Trim().Length <= 2, "lone glyph: " + b.Text);
        }
        // Every planet must have a "success"/"tasks" text.
        foreach (var p in Formula.Planets)
            Assert.NotNull(Methods.Planet(p, "success", "tasks"));
    }
}
