/*
 * Appends one pipe-separated line per room event to a dated log file, using a shared lock so
 * appends from different threads do not overlap. Configure moves the log directory away from the
 * app base and creates it; room, name, address and details pass through Clean first.
 */
using System.Text;

namespace ValraLor;

internal static class RoomEventLogger
{
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    private static readonly object FileLock = new();
    private static string logDirectory = AppContext.BaseDirectory;

    public static void Configure(string directory)
    {
        logDirectory = Path.GetFullPath(directory);
        Directory.CreateDirectory(logDirectory);
    }

    public static void Log(string roomId, string name, string ipAddress, string action, string? details = null)
    {
        var now = DateTime.Now;
        var suffix = string.IsNullOrWhiteSpace(details) ? string.Empty : " | " + Clean(details);
        var line = $"{now:yyyy-MM-dd HH:mm:ss} | {Clean(roomId)} | {Clean(name)} | {Clean(ipAddress)} | {action}{suffix}{Environment.NewLine}";
        // A failed append is swallowed, so that entry is lost without an exception reaching the
        // caller.
        try
        {
            lock (FileLock)
            {
                File.AppendAllText(Path.Combine(logDirectory, $"rooms-{now:yyyyMMdd}.log"), line, Utf8NoBom);
            }
        }
        catch
        {
        }
    }

    private static string Clean(string value)
    {
        // Null or blank input yields "-" so the field is never empty.
        if (string.IsNullOrWhiteSpace(value))
            return "-";
        var sb = new StringBuilder(value.Length);
        var trimmed = value.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            // Control characters such as newlines become spaces and '|' becomes '/', which keeps
            // each cleaned field on one line and free of separators.
            sb.Append(char.IsControl(ch) ? ' ' : ch == '|' ? '/' : ch);
        }
        return sb.ToString();
    }
}
