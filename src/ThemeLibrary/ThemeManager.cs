using System;
using System.Windows;
using System.Windows.Media;

namespace ThemeLibrary;

/// <summary>
/// Holds the active theme and publishes its colours as brushes in the application's resources.
/// Everything that refers to a Theme.* key through DynamicResource or SetResourceReference
/// follows a change at once; code that copied a brush at build time listens to ThemeChanged.
/// </summary>
public static class ThemeManager
{
    /// <summary>The active theme; null until the first Apply.</summary>
    public static Theme Current { get; private set; }

    /// <summary>
    /// Raised after a notifying Apply has set Current and replaced the brushes.
    /// </summary>
    public static event EventHandler ThemeChanged;

    /// <summary>
    /// Makes the theme with this id the active one; an unknown id falls back to the first
    /// built-in theme. The brushes are written in any case. With notify true, ThemeChanged is
    /// raised so that open views rebuild whatever they drew from the old colours (a choice made
    /// while windows are shown); with notify false it is not (the start, before any window
    /// exists, when the caller prepares what depends on the theme itself).
    /// </summary>
    public static void Apply(string id, bool notify)
    {
        Theme theme = Themes.Find(id) ?? Themes.All[0];
        Current = theme;
        if (Application.Current != null)
        {
            ResourceDictionary res = Application.Current.Resources;
            res["Theme.Window.Background"] = Solid(theme.Background, 255);
            res["Theme.Surface"] = Solid(theme.Surface, 255);
            res["Theme.Text"] = Solid(theme.Text, 255);
            res["Theme.Text.Dim"] = Solid(theme.TextDim, 255);
            res["Theme.Accent"] = Solid(theme.Accent, 255);
            res["Theme.Border"] = Solid(theme.Border, 255);
            res["Theme.Button.Border"] = Solid(theme.Border, 255);
            // A faint tint of the text colour marks an item as clickable; the stronger accent
            // tint is the hovered (or selected) state.
            res["Theme.Item.Hover"] = Solid(theme.Text, 14);
            res["Theme.Caption.Hover"] = Solid(theme.Accent, 48);
        }
        if (notify) ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>A frozen brush of the colour with the given opacity (0–255).</summary>
    private static SolidColorBrush Solid(Color c, byte alpha)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }
}
