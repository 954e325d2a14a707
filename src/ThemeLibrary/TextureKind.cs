namespace ThemeLibrary;

/// <summary>
/// Procedural background texture kind.
/// </summary>
public enum TextureKind
{
    /// <summary>
    /// None is 0, so no texture is drawn by default.
    /// </summary>
    None,
    Parchment,
    Lapis,
    Papyrus,
    Washi,
    Marble,
    Malachite,
    Obsidian,
    Brass,
    Aluminium
}
