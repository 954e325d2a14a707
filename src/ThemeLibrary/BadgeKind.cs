/*
 * Lists five badge styles, valued zero (Accent) to four (Neutral).
 */
namespace ThemeLibrary;

public enum BadgeKind
{
    Accent,
    Success,
    Warning,
    Danger,
    Neutral
}
