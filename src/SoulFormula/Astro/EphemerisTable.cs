/*
 * Serves ecliptic longitudes from per-body float tables stored as embedded resources, and reads
 * each table only when it is first used. For maps a Body to a static instance by its integer
 * value. Covers and Longitude both call Load before they touch start, step or values. Longitude
 * fits a cubic through four neighbouring samples after removing 360-degree jumps, then wraps the
 * result back into range.
 */
using System.IO;

namespace SoulFormula.Astro;

/// <summary>
/// Precomputed ecliptic longitudes on a regular grid, loaded from an embedded resource.
/// </summary>
public sealed class EphemerisTable
{
    public static EphemerisTable For(Body body)
    {
        // Returns null for the Moon slot and for any body whose value lies past the end of the
        // array.
        int i = (int)body;
        return i < planets.Length ? planets[i] : null;
    }

    private readonly string resource;
    private double start, step;
    private float[] values;

    private EphemerisTable(string resource) { this.resource = resource; }

    private void Load()
    {
        // values is assigned only after the whole read finishes, so a failed read leaves it null
        // and the next call tries again.
        if (values != null) return;
        using (var s = typeof(EphemerisTable).Assembly.GetManifestResourceStream(resource))
        using (var r = new BinaryReader(s))
        {
            // The resource layout is start (double), step (double), a count (int), then that many
            // single-precision samples.
            start = r.ReadDouble();
            step  = r.ReadDouble();
            int n = r.ReadInt32();
            var v = new float[n];
            for (int i = 0; i < n; i++) v[i] = r.ReadSingle();
            values = v;
        }
    }

    /// <summary>False near the grid edges.</summary>
    public bool Covers(double jdUt) { Load(); return jdUt >= start + step && jdUt <= start + step * (values.Length - 3); }

    /// <summary>4-point Lagrange interpolation with phase unwrapping. Requires Covers(jdUt).</summary>
    public double Longitude(double jdUt)
    {
        Load();
        double f = (jdUt - start) / step;
        // k is clamped so that k-1 through k+2 stay inside the array. For example, f = 10.4 gives
        // k = 10, t = 0.4 and samples 9 to 12.
        int k = System.Math.Max(1, System.Math.Min(values.Length - 3, (int)System.Math.Floor(f)));
        double t = f - k;
        double y0 = values[k - 1];
        // Keeps each step within ±180 degrees, so samples 359 and 1 become 359 and 361 and the
        // curve does not swing across the circle.
        double y1 = Unwrap(y0, values[k]);
        double y2 = Unwrap(y1, values[k + 1]);
        double y3 = Unwrap(y2, values[k + 2]);
        // Lagrange basis for nodes at t = -1, 0, 1 and 2. Unwrapped values can exceed 360, so the
        // result is normalised.
        return AstroMath.Norm360(
            -y0 * t * (t - 1) * (t - 2) / 6 +
             y1 * (t + 1) * (t - 1) * (t - 2) / 2 -
             y2 * (t + 1) * t * (t - 2) / 2 +
             y3 * (t + 1) * t * (t - 1) / 6);
    }

    private static double Unwrap(double prev, double next)
    {
        // For example, prev 350 and next 5 give d = -345, which becomes +15 and returns 365.
        double d = next - prev;
        while (d > 180)  d -= 360;
        while (d < -180) d += 360;
        return prev + d;
    }

    public static readonly EphemerisTable Chiron = new EphemerisTable("SoulFormula.Data.chiron.bin");
    public static readonly EphemerisTable Node   = new EphemerisTable("SoulFormula.Data.node.bin");

    /// <summary>
    /// Position must match the Body value that For uses as the index.
    /// </summary>
    private static readonly EphemerisTable[] planets =
    {
        new EphemerisTable("SoulFormula.Data.sun.bin"),        // Sun
        null,                                                   // Moon
        new EphemerisTable("SoulFormula.Data.mercury.bin"),
        new EphemerisTable("SoulFormula.Data.venus.bin"),
        new EphemerisTable("SoulFormula.Data.mars.bin"),
        new EphemerisTable("SoulFormula.Data.jupiter.bin"),
        new EphemerisTable("SoulFormula.Data.saturn.bin"),
        new EphemerisTable("SoulFormula.Data.uranus.bin"),
        new EphemerisTable("SoulFormula.Data.neptune.bin"),
        new EphemerisTable("SoulFormula.Data.pluto.bin"),
    };
}
