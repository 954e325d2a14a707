using System;

namespace SoulFormula.Astro;

/// <summary>
/// Apparent geocentric tropical ecliptic longitudes of the chart's bodies: the planets, Chiron and
/// the true node from the embedded tables, the Moon, both Moons and Fortune computed here.
/// </summary>
public static class Ephemeris
{
    /// <summary>Place of the chart in degrees, north and east positive; Fortune's Ascendant uses it.</summary>
    public static double Latitude = 55.75;
    public static double Longitude = 37.62;

    private const double Rad = Math.PI / 180.0;

    private static EphemerisTable Table(Body b)
    {
        if (b == Body.Chiron) return EphemerisTable.Chiron;
        if (b == Body.Node) return EphemerisTable.Node;
        return EphemerisTable.For(b);
    }

    /// <summary>Tabled bodies exist only inside their table; computed ones always.</summary>
    public static bool IsAvailable(Body b, double jdUt)
    {
        var table = Table(b);
        return table == null || table.Covers(jdUt);
    }

    /// <summary>Longitude in 0..360 degrees at a Julian day (UT).</summary>
    public static double Position(Body b, double jdUt)
    {
        double t = (jdUt - 2451545.0) / 36525.0;
        switch (b)
        {
            case Body.Moon: return Moon(jdUt);
            // Чёрная Луна — средний апогей: средний перигей Луны плюс 180°.
            case Body.Lilith:
                return AstroMath.Norm360(83.3532465 + 4069.0137287 * t - 0.0103200 * t * t
                                         - t * t * t / 80053.0 + t * t * t * t / 18999000.0 + 180.0);
            // Белая Луна — равномерный семилетний круг.
            case Body.Selena: return AstroMath.Norm360(242.2205555 + 5143.5418158 * t);
            case Body.Fortune: return AstroMath.Norm360(Ascendant(jdUt) + Moon(jdUt) - Position(Body.Sun, jdUt));
            default: return Table(b).Longitude(jdUt);
        }
    }

    /// <summary>Degrees a day by a central difference; negative while retrograde.</summary>
    public static double Speed(Body b, double jdUt)
    {
        const double h = 0.01;
        return AstroMath.Norm180(Position(b, jdUt + h) - Position(b, jdUt - h)) / (2 * h);
    }

    /// <summary>
    /// ΔT in days: a parabola −20 + 22.5·u² seconds, u = (year − 1825)/100, which stays within
    /// about 200 s of the long-term ΔT over the years 1000–2999.
    /// </summary>
    private static double DeltaT(double jdUt)
    {
        double u = ((jdUt - 2451545.0) / 365.25 + 2000.0 - 1825.0) / 100.0;
        return (-20.0 + 22.5 * u * u) / 86400.0;
    }

    /// <summary>Nutation in longitude, degrees (the short series of Meeus ch. 22).</summary>
    private static double Nutation(double t)
    {
        double om = (125.04452 - 1934.136261 * t) * Rad;
        double l = (280.4665 + 36000.7698 * t) * Rad;
        double lm = (218.3165 + 481267.8813 * t) * Rad;
        return (-17.20 * Math.Sin(om) - 1.32 * Math.Sin(2 * l) - 0.23 * Math.Sin(2 * lm) + 0.21 * Math.Sin(2 * om)) / 3600.0;
    }

    // Периодические члены долготы Луны (Meeus, гл. 47): D, M, M', F и коэффициент в 1e-6 градуса.
    private static readonly int[,] MoonTerms =
    {
        { 0, 0, 1, 0, 6288774 }, { 2, 0, -1, 0, 1274027 }, { 2, 0, 0, 0, 658314 }, { 0, 0, 2, 0, 213618 },
        { 0, 1, 0, 0, -185116 }, { 0, 0, 0, 2, -114332 }, { 2, 0, -2, 0, 58793 }, { 2, -1, -1, 0, 57066 },
        { 2, 0, 1, 0, 53322 }, { 2, -1, 0, 0, 45758 }, { 0, 1, -1, 0, -40923 }, { 1, 0, 0, 0, -34720 },
        { 0, 1, 1, 0, -30383 }, { 2, 0, 0, -2, 15327 }, { 0, 0, 1, 2, -12528 }, { 0, 0, 1, -2, 10980 },
        { 4, 0, -1, 0, 10675 }, { 0, 0, 3, 0, 10034 }, { 4, 0, -2, 0, 8548 }, { 2, 1, -1, 0, -7888 },
        { 2, 1, 0, 0, -6766 }, { 1, 0, -1, 0, -5163 }, { 1, 1, 0, 0, 4987 }, { 2, -1, 1, 0, 4036 },
        { 2, 0, 2, 0, 3994 }, { 4, 0, 0, 0, 3861 }, { 2, 0, -3, 0, 3665 }, { 0, 1, -2, 0, -2689 },
        { 2, 0, -1, 2, -2602 }, { 2, -1, -2, 0, 2390 }, { 1, 0, 1, 0, -2348 }, { 2, -2, 0, 0, 2236 },
        { 0, 1, 2, 0, -2120 }, { 0, 2, 0, 0, -2069 }, { 2, -2, -1, 0, 2048 }, { 2, 0, 1, -2, -1773 },
        { 2, 0, 0, 2, -1595 }, { 4, -1, -1, 0, 1215 }, { 0, 0, 2, 2, -1110 }, { 3, 0, -1, 0, -892 },
        { 2, 1, 1, 0, -810 }, { 4, -1, -2, 0, 759 }, { 0, 2, -1, 0, -713 }, { 2, 2, -1, 0, -700 },
        { 2, 1, -2, 0, 691 }, { 2, -1, 0, -2, 596 }, { 4, 0, 1, 0, 549 }, { 0, 0, 4, 0, 537 },
        { 4, -1, 0, 0, 520 }, { 1, 0, -2, 0, -487 }, { 2, 1, 0, -2, -399 }, { 0, 0, 2, -2, -381 },
        { 1, 1, 1, 0, 351 }, { 3, 0, -2, 0, -340 }, { 4, 0, -3, 0, 330 }, { 2, -1, 2, 0, 327 },
        { 0, 2, 1, 0, -323 }, { 1, 1, -1, 0, 299 }, { 2, 0, 3, 0, 294 }, { 2, 0, -1, -2, 0 },
    };

    /// <summary>Apparent longitude of the Moon by the lunar series of Meeus, ch. 47.</summary>
    private static double Moon(double jdUt)
    {
        double t = (jdUt + DeltaT(jdUt) - 2451545.0) / 36525.0;
        double t2 = t * t, t3 = t2 * t, t4 = t3 * t;
        double lm = 218.3164477 + 481267.88123421 * t - 0.0015786 * t2 + t3 / 538841.0 - t4 / 65194000.0;
        double d = (297.8501921 + 445267.1114034 * t - 0.0018819 * t2 + t3 / 545868.0 - t4 / 113065000.0) * Rad;
        double m = (357.5291092 + 35999.0502909 * t - 0.0001536 * t2 + t3 / 24490000.0) * Rad;
        double mm = (134.9633964 + 477198.8675055 * t + 0.0087414 * t2 + t3 / 69699.0 - t4 / 14712000.0) * Rad;
        double f = (93.2720950 + 483202.0175233 * t - 0.0036539 * t2 - t3 / 3526000.0 + t4 / 863310000.0) * Rad;
        double a1 = (119.75 + 131.849 * t) * Rad;
        double a2 = (53.09 + 479264.290 * t) * Rad;
        // E corrects the terms with the Sun's anomaly for the shrinking eccentricity of Earth's orbit.
        double e = 1 - 0.002516 * t - 0.0000074 * t2;

        double sum = 0;
        for (int i = 0; i < MoonTerms.GetLength(0); i++)
        {
            int km = MoonTerms[i, 1];
            double c = MoonTerms[i, 4] * (km == 0 ? 1 : Math.Abs(km) == 1 ? e : e * e);
            sum += c * Math.Sin(MoonTerms[i, 0] * d + km * m + MoonTerms[i, 2] * mm + MoonTerms[i, 3] * f);
        }
        sum += 3958 * Math.Sin(a1) + 1962 * Math.Sin(lm * Rad - f) + 318 * Math.Sin(a2);
        return AstroMath.Norm360(lm + sum / 1e6 + Nutation(t));
    }

    /// <summary>Ascendant from the local sidereal time at Longitude, the obliquity and Latitude.</summary>
    private static double Ascendant(double jdUt)
    {
        double t = (jdUt - 2451545.0) / 36525.0;
        double gmst = 280.46061837 + 360.98564736629 * (jdUt - 2451545.0) + 0.000387933 * t * t - t * t * t / 38710000.0;
        double ramc = AstroMath.Norm360(gmst + Longitude) * Rad;
        double eps = (23.439291 - 0.0130042 * t) * Rad;
        double asc = Math.Atan2(Math.Cos(ramc), -(Math.Sin(ramc) * Math.Cos(eps) + Math.Tan(Latitude * Rad) * Math.Sin(eps)));
        return AstroMath.Norm360(asc / Rad);
    }
}
