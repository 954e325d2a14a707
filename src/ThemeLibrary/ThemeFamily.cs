namespace ThemeLibrary;

/// <summary>
/// Visual-language family of a theme: groups themes by the
/// material metaphor the theme stands for.
/// </summary>
public enum ThemeFamily
{
    /// <summary>
    /// Glass is 0 and is the default family.
    /// </summary>
    Glass,
    Steel,
    Parchment,
    Stone,
    Terminal
}
