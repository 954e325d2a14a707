namespace ThemeLibrary;

/// <summary>
/// Native system backdrop applied to the window host.
/// </summary>
public enum WindowMaterial
{
    /// <summary>
    /// None is 0, so no backdrop is applied by default.
    /// </summary>
    None,
    Blur,
    Acrylic,
    Mica
}
