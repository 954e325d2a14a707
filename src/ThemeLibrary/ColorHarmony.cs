namespace ThemeLibrary;

/// <summary>
/// Color harmony rule.
/// </summary>
public enum ColorHarmony
{
    /// <summary>
    /// Any places no harmony constraint.
    /// </summary>
    Any,
    Complementary,
    Analogous,
    Triadic,
    SplitComplementary,
    Tetradic,
    Monochrome
}
