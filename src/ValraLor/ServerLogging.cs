using System.Text;

namespace ValraLor;

/// <summary>
/// Copies every line written to Console.Out and Console.Error into the daily file
/// "ValraLor-yyyy-MM-dd.log" (local date) in the log directory, which the retention sweep's
/// "ValraLor-*.log" pattern covers. The console still receives everything unchanged.
/// </summary>
internal static class ServerLogging
{
    private static readonly object WriteLock = new();
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    private static string configuredDirectory = AppContext.BaseDirectory;

    internal static void Configure(string logDirectory)
    {
        configuredDirectory = Path.GetFullPath(logDirectory);
        Directory.CreateDirectory(configuredDirectory);
        // SetOut/SetError wrap the writers in synchronized ones, so each tee sees one call at a
        // time; the two tees share WriteLock for the file.
        Console.SetOut(new TeeWriter(Console.Out, "OUT"));
        Console.SetError(new TeeWriter(Console.Error, "ERR"));
    }

    private static void AppendLine(string stream, string line)
    {
        try
        {
            lock (WriteLock)
                File.AppendAllText(
                    Path.Combine(configuredDirectory, $"ValraLor-{DateTime.Now:yyyy-MM-dd}.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {stream} {line}{Environment.NewLine}",
                    Utf8WithoutBom);
        }
        catch
        {
            // A failed file write is dropped; the console already has the text.
        }
    }

    /// <summary>
    /// Forwards all text to the console writer and collects it into lines; each completed line is
    /// appended to the file with a timestamp. Carriage returns are dropped from the file copy.
    /// </summary>
    private sealed class TeeWriter(TextWriter console, string stream) : TextWriter
    {
        private readonly StringBuilder pending = new();

        public override Encoding Encoding => console.Encoding;

        public override void Write(char value)
        {
            console.Write(value);
            Collect(value);
        }

        public override void Write(string? value)
        {
            console.Write(value);
            foreach (char character in value ?? string.Empty)
                Collect(character);
        }

        public override void Write(char[] buffer, int index, int count)
        {
            console.Write(buffer, index, count);
            for (int i = index; i < index + count; i++)
                Collect(buffer[i]);
        }

        public override void Flush() => console.Flush();

        private void Collect(char character)
        {
            if (character == '\n')
            {
                AppendLine(stream, pending.ToString());
                pending.Clear();
            }
            else if (character != '\r')
            {
                pending.Append(character);
            }
        }
    }
}
