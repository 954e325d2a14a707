namespace ThemeLibrary;

/// <summary>Theme tone: dark, light or any.</summary>
public enum ThemeTone
{
    /// <summary>
    /// Any is 0 and applies no tone constraint.
    /// </summary>
    Any,
    Dark,
    Light
}
