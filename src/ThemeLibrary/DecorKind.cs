using System;

namespace ThemeLibrary;

/// <summary>
/// Decorative overlay laid over the window background.
/// Flags: a theme can combine several.
/// </summary>
[Flags]
public enum DecorKind
{
    /// <summary>
    /// Combine values with |. None is 0, so no overlay is drawn when no bit is set.
    /// </summary>
    None       = 0,
    Orbs       = 1 << 0,
    Stars      = 1 << 1,
    Vignette   = 1 << 2,
    Grid       = 1 << 3,
    Scanlines  = 1 << 4,
    PolarGrid  = 1 << 5
}
