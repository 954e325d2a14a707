/*
 * Lists four notification severities, valued zero (Info) to three (Error).
 */
namespace ThemeLibrary;

public enum NotificationKind
{
    Info,
    Success,
    Warning,
    Error
}
