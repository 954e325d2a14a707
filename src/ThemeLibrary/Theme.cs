using System.Windows.Media;

namespace ThemeLibrary;

/// <summary>
/// One colour scheme: the colours ThemeManager turns into application brushes, plus the family
/// and tone the theme picker groups by.
/// </summary>
public sealed class Theme
{
    /// <summary>Stable identifier, the value a host stores to remember the choice.</summary>
    public required string Id { get; init; }

    public ThemeFamily Family { get; init; }

    public ThemeTone Tone { get; init; }

    /// <summary>Window background.</summary>
    public Color Background { get; init; }

    /// <summary>Raised panels drawn over the background: the title bar and cards.</summary>
    public Color Surface { get; init; }

    /// <summary>Main text, readable on both Background and Surface.</summary>
    public Color Text { get; init; }

    /// <summary>Secondary text: captions, hints, units.</summary>
    public Color TextDim { get; init; }

    /// <summary>Highlight colour: headings, the checked state, hover tints.</summary>
    public Color Accent { get; init; }

    /// <summary>Second highlight for numbers and sub-headings, distinct from Accent.</summary>
    public Color Gold { get; init; }

    /// <summary>Thin outlines of cards, buttons and chips.</summary>
    public Color Border { get; init; }
}
