using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace ThemeLibrary;

/// <summary>
/// The built-in themes. The list is ordered by family so that a grouped list shows each family
/// once; the first entry, Cosmos, is the default.
/// </summary>
public static class Themes
{
    public static IReadOnlyList<Theme> All { get; } = new[]
    {
        new Theme
        {
            Id = "Cosmos", Family = ThemeFamily.Glass, Tone = ThemeTone.Dark,
            Background = Rgb(0x0D, 0x11, 0x2B), Surface = Rgb(0x17, 0x1D, 0x42),
            Text = Rgb(0xE8, 0xEA, 0xF6), TextDim = Rgb(0x9A, 0xA3, 0xC8),
            Accent = Rgb(0x9B, 0xB8, 0xFF), Gold = Rgb(0xFF, 0xD2, 0x6E), Border = Rgb(0x35, 0x3F, 0x78),
        },
        new Theme
        {
            Id = "Dawn", Family = ThemeFamily.Glass, Tone = ThemeTone.Light,
            Background = Rgb(0xF3, 0xF1, 0xFA), Surface = Rgb(0xFF, 0xFF, 0xFF),
            Text = Rgb(0x22, 0x23, 0x3A), TextDim = Rgb(0x66, 0x69, 0x86),
            Accent = Rgb(0x4B, 0x4F, 0xC8), Gold = Rgb(0xA8, 0x6A, 0x00), Border = Rgb(0xCF, 0xCD, 0xE6),
        },
        new Theme
        {
            Id = "Graphite", Family = ThemeFamily.Steel, Tone = ThemeTone.Dark,
            Background = Rgb(0x1C, 0x1F, 0x24), Surface = Rgb(0x26, 0x2A, 0x31),
            Text = Rgb(0xE3, 0xE6, 0xEA), TextDim = Rgb(0x94, 0x9B, 0xA6),
            Accent = Rgb(0x6F, 0xC3, 0xE8), Gold = Rgb(0xE6, 0xB4, 0x5C), Border = Rgb(0x3C, 0x42, 0x4C),
        },
        new Theme
        {
            Id = "Scroll", Family = ThemeFamily.Parchment, Tone = ThemeTone.Light,
            Background = Rgb(0xF1, 0xE6, 0xCC), Surface = Rgb(0xFA, 0xF3, 0xE1),
            Text = Rgb(0x3B, 0x2A, 0x1A), TextDim = Rgb(0x7D, 0x66, 0x4C),
            Accent = Rgb(0x8C, 0x2F, 0x1E), Gold = Rgb(0x9A, 0x6B, 0x12), Border = Rgb(0xD2, 0xBE, 0x94),
        },
        new Theme
        {
            Id = "Marble", Family = ThemeFamily.Stone, Tone = ThemeTone.Light,
            Background = Rgb(0xE9, 0xEA, 0xEC), Surface = Rgb(0xF7, 0xF7, 0xF8),
            Text = Rgb(0x26, 0x29, 0x2E), TextDim = Rgb(0x6A, 0x70, 0x78),
            Accent = Rgb(0x2E, 0x6B, 0x5E), Gold = Rgb(0x93, 0x6A, 0x1E), Border = Rgb(0xC6, 0xC9, 0xCE),
        },
        new Theme
        {
            Id = "Phosphor", Family = ThemeFamily.Terminal, Tone = ThemeTone.Dark,
            Background = Rgb(0x06, 0x0C, 0x08), Surface = Rgb(0x0E, 0x18, 0x11),
            Text = Rgb(0xC8, 0xF5, 0xD2), TextDim = Rgb(0x6F, 0xA8, 0x7C),
            Accent = Rgb(0x4C, 0xF0, 0x7A), Gold = Rgb(0xF2, 0xD0, 0x5A), Border = Rgb(0x1F, 0x4A, 0x2C),
        },
    };

    /// <summary>
    /// The theme with this id, or null for an unknown or null id. Case is ignored, so a
    /// hand-edited "cosmos" still finds Cosmos; the returned theme carries the canonical id.
    /// </summary>
    public static Theme Find(string id)
    {
        return All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private static Color Rgb(byte r, byte g, byte b)
    {
        return Color.FromRgb(r, g, b);
    }
}
