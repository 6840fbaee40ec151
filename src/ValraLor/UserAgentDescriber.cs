namespace ValraLor;

/// <summary>
/// A short label for room-log lines, such as "Chrome on Windows" or "Safari on iPhone (touch)".
/// Only fixed words are returned, never text from the header itself.
/// </summary>
internal static class UserAgentDescriber
{
    internal static string Describe(string? userAgent, int touchPoints)
    {
        if (string.IsNullOrWhiteSpace(userAgent))
            return "unknown browser";

        bool Has(string text) => userAgent.Contains(text, StringComparison.OrdinalIgnoreCase);

        // Order matters: Edge and Opera also name Chrome, and Chrome also names Safari.
        string browser = Has("Edg") ? "Edge"
            : Has("OPR/") || Has("Opera") ? "Opera"
            : Has("Firefox/") || Has("FxiOS") ? "Firefox"
            : Has("Chrome/") || Has("CriOS") ? "Chrome"
            : Has("Safari/") ? "Safari"
            : "unknown browser";
        string system = Has("iPhone") ? "iPhone"
            : Has("iPad") ? "iPad"
            : Has("Android") ? "Android"
            : Has("Windows") ? "Windows"
            : Has("Mac OS") ? "macOS"
            : Has("CrOS") ? "ChromeOS"
            : Has("Linux") ? "Linux"
            : "unknown system";
        return $"{browser} on {system}" + (touchPoints > 0 ? " (touch)" : "");
    }
}
