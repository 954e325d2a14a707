/*
 * Checks the ephemeris against a table of reference longitudes, checks the sign of its speeds, and
 * checks the Julian-day and angle helpers of AstroMath. Ephemeris.Latitude and Ephemeris.Longitude
 * are static state. The first test sets them before reading any position, because the Ascendant
 * column, and so the Fortune check, depends on the place.
 */
using System;
using SoulFormula.Astro;
using Xunit;

namespace SoulFormula.Tests;

public class AstroTests
{
    // swetest -ut -bjJD -fPl -p0123456789tADZ, and -house37.62,55.75,P for the Ascendant.
    // Columns in Body order: Sun … Pluto, Node, Lilith, Selena, Chiron, then the Ascendant.
    private static readonly (double Jd, double[] Lon)[] Reference =
    {
        (2123456.25, new[] { 178.7372193, 70.7700722, 171.9330961, 158.0525174, 150.8898829, 132.7596276, 219.6639419, 49.6808434, 131.9895313, 13.0146513, 217.5384988, 72.1860879, 119.9471718, 39.8819515, 77.9451303 }),
        (2268923.75, new[] { 280.5176048, 161.5833679, 272.2518749, 277.0282190, 19.8046020, 322.3934192, 44.1963033, 323.6482034, 284.5208185, 234.3863385, 76.6223044, 78.4311981, 85.0355823, 74.9215686, 278.0729745 }),
        (2415020.3, new[] { 279.9493916, 269.5583530, 258.7429888, 306.1257314, 283.7136690, 241.0967961, 267.6935312, 250.1282154, 85.2240964, 75.2549354, 260.2710109, 154.3103610, 138.7257733, 258.8735346, 163.7862942 }),
        (2451545.0, new[] { 280.3689187, 223.3237512, 271.8892770, 241.5657884, 327.9633026, 25.2530878, 40.3956635, 314.8091867, 303.1930118, 251.4547772, 123.9540239, 263.4643327, 242.2167466, 251.6176213, 87.7811028 }),
        (2578901.6, new[] { 167.5376837, 3.5093256, 172.9945430, 143.3806566, 152.3426577, 180.4642702, 351.0826913, 12.2222331, 350.6145154, 38.5984706, 219.5832356, 51.1647300, 176.8992872, 291.1933394, 161.9025022 }),
        (2780123.4, new[] { 142.1888697, 340.1643561, 155.2498700, 180.7156916, 130.1209821, 350.5939143, 254.2352860, 221.5580236, 123.9104875, 97.6255417, 4.1565251, 147.4169610, 73.4565497, 340.9417179, 93.4519499 }),
    };

    /// <summary>
    /// Each reference row is checked twice: its first fourteen columns body by body, and then the
    /// Ascendant column only as an input for Part of Fortune.
    /// </summary>
    [Fact]
    public void PositionsAgreeWithSwissEphemerisOver1000To2999()
    {
        // These match the -house argument in the reference comment, which lists longitude first
        // and latitude second.
        Ephemeris.Latitude = 55.75;
        Ephemeris.Longitude = 37.62;
        foreach (var (jd, lon) in Reference)
        {
            // The index is cast straight to Body, so the first fourteen Body values must run in
            // the same order as the table columns; column 14 is never cast.
            for (int i = 0; i < 14; i++)
            {
                var b = (Body)i;
                // Tolerances are in degrees: 0.05 for the Moon, 0.2 for Lilith and Selena, and
                // 0.01 for every other body.
                double tolerance = b == Body.Moon ? 0.05 : b == Body.Lilith || b == Body.Selena ? 0.2 : 0.01;
                Assert.True(Ephemeris.IsAvailable(b, jd), b + " at " + jd);
                // Norm180 folds the difference into ±180, so a miss across 0° counts as small:
                // 0.01 against 359.99 gives 0.02, not −359.98.
                double err = AstroMath.Norm180(Ephemeris.Position(b, jd) - lon[i]);
                Assert.True(Math.Abs(err) <= tolerance, $"{b} at {jd}: off by {err:0.0000}°");
            }
            // Expected Fortune is Ascendant + Moon − Sun, brought into 0–360. For row 2451545.0
            // this gives 87.78 + 223.32 − 280.37 = 30.74.
            double fortune = AstroMath.Norm360(lon[14] + lon[1] - lon[0]);
            double e = AstroMath.Norm180(Ephemeris.Position(Body.Fortune, jd) - fortune);
            Assert.True(Math.Abs(e) <= 0.2, $"Fortune at {jd}: off by {e:0.0000}°");
        }
    }

    [Fact]
    public void SpeedIsNegativeWhileRetrogradeAndTheNodeTurns()
    {
        Assert.True(Ephemeris.Speed(Body.Mercury, 2460060.5) < 0);   // 29.04.2023, Mercury R
        Assert.True(Ephemeris.Speed(Body.Mercury, 2460000.5) > 0);   // 28.02.2023, direct
        // The flags are OR-ed over 120 half-day samples, so one sample of each sign is enough. A
        // node that moved only one way over the window fails.
        bool direct = false, retro = false;
        for (double jd = 2460000.5; jd < 2460060.5; jd += 0.5)
        {
            double v = Ephemeris.Speed(Body.Node, jd);
            direct |= v > 0;
            retro |= v < 0;
        }
        Assert.True(direct && retro);
    }

    [Fact]
    public void JulianDayRoundTripAndAngleNormalising()
    {
        // Julian days begin at noon, so a midnight gives .5; 2451545.0 is noon of the J2000 epoch.
        Assert.Equal(1721425.5, AstroMath.JulianDay(new DateTime(1, 1, 1)));
        Assert.Equal(2451545.0, AstroMath.JulianDay(new DateTime(2000, 1, 1, 12, 0, 0)));
        var t = new DateTime(1234, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        Assert.True(Math.Abs((AstroMath.DateFromJulianDay(AstroMath.JulianDay(t)) - t).TotalMilliseconds) < 1);
        // Norm180(358) = −2 and Norm180(−358) = 2. Norm360 maps −30 to 330, and 720 to exactly 0.
        Assert.Equal(-2.0, AstroMath.Norm180(359 - 1), 9);
        Assert.Equal(2.0, AstroMath.Norm180(1 - 359), 9);
        Assert.Equal(330.0, AstroMath.Norm360(-30), 9);
        Assert.Equal(0.0, AstroMath.Norm360(720));
    }
}
