/*
 * Names four levels a gauge zone can take, Success through Accent.
 */
namespace ThemeLibrary;

public enum GaugeZoneLevel
{
    Success,
    Warning,
    Danger,
    Accent
}
