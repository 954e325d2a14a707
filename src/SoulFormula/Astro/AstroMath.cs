using System;

namespace SoulFormula.Astro;

public static class AstroMath
{
    /// <summary>Julian day of 0001-01-01 00:00 in DateTime's proleptic Gregorian calendar.</summary>
    private const double JdOfDateTimeZero = 1721425.5;

    /// <summary>Julian day of a moment, counted in DateTime's own calendar; the Kind is ignored.</summary>
    public static double JulianDay(DateTime t) => JdOfDateTimeZero + (double)t.Ticks / TimeSpan.TicksPerDay;

    /// <summary>The moment of a Julian day, as UTC.</summary>
    public static DateTime DateFromJulianDay(double jd)
        => new DateTime((long)Math.Round((jd - JdOfDateTimeZero) * TimeSpan.TicksPerDay), DateTimeKind.Utc);

    /// <summary>An angle in 0..360.</summary>
    public static double Norm360(double deg)
    {
        double r = deg % 360.0;
        if (r < 0) r += 360.0;
        // A tiny negative remainder plus 360 rounds to 360 itself.
        return r >= 360.0 ? 0.0 : r;
    }

    /// <summary>An angle in -180..180, e.g. for the signed difference of two longitudes.</summary>
    public static double Norm180(double deg) => Norm360(deg + 180.0) - 180.0;
}
