/*
 * Wraps a single 64-bit value as a public field in a struct.
 */
namespace ThemeLibrary.WebView2Interop;

public struct EventToken
{
    public long Value;
}
