namespace ThemeLibrary;

/// <summary>
/// Decorative window frame drawn around the layout. None by default.
/// </summary>
public enum FrameKind
{
    /// <summary>
    /// None is 0 and is the default.
    /// </summary>
    None,
    TripleLine,
    DoubleGold,
    ArtNouveau,
    Egyptian,
    Engraved,
    Seal,
    Riveted,
}
