/*
 * Writes crash reports for exceptions that escape the process or are never observed by a task.
 * RegisterGlobalHandlers hooks both runtime events once, and each event is funnelled into
 * WriteCrashLog. WriteCrashLog writes one report file to the configured directory, or to the
 * application base directory if none was set. If that write fails it retries in the temp
 * directory. If that also fails it falls back to standard error. The returned string is the file
 * path, or the failure text when no file could be written.
 */
using System.Diagnostics;
using System.Text;

namespace ValraLor;

internal static class CrashLogger
{
    private static readonly object WriteLock = new();
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);
    /// <summary>
    /// This is 0 or 1 and is set atomically, so that concurrent or repeated calls attach the event
    /// handlers only once.
    /// </summary>
    private static int handlersRegistered;
    /// <summary>
    /// It stays null until ConfigureDirectory runs, and then WriteCrashLog uses the application
    /// base directory instead.
    /// </summary>
    private static string? configuredDirectory;

    internal static void ConfigureDirectory(string directory)
    {
        // The path is resolved to an absolute one now, so a later change of working directory does
        // not move where logs land.
        configuredDirectory = Path.GetFullPath(directory);
        Directory.CreateDirectory(configuredDirectory);
    }

    internal static void RegisterGlobalHandlers()
    {
        // Exchange returns the old value, so only the first caller sees 0 and continues.
        if (Interlocked.Exchange(ref handlersRegistered, 1) != 0)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            // ExceptionObject may be any object. A non-Exception value is wrapped so that its text
            // still reaches the log.
            Exception exception = eventArgs.ExceptionObject as Exception
                ?? new Exception($"Unknown unhandled exception object: {eventArgs.ExceptionObject}");
            WriteCrashLog("Unhandled process exception", exception,
                eventArgs.IsTerminating);
        };

        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            WriteCrashLog("Unobserved task exception", eventArgs.Exception,
                isTerminating: false);
            // Marking the exception observed stops the runtime's unobserved-task policy from
            // escalating it after it has been logged.
            eventArgs.SetObserved();
        };
    }

    // Never throws. A crash handler that fails must preserve the original
    // diagnosis instead of replacing it with a logging exception.
    internal static string WriteCrashLog(
        string context,
        Exception exception,
        bool isTerminating)
    {
        // The millisecond timestamp plus the process id keeps names apart for crashes in different
        // processes or seconds. Both tries reuse this one name.
        string fileName =
            $"ValraLor-crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}-pid{Environment.ProcessId}.log";
        string primaryDirectory = configuredDirectory ?? AppContext.BaseDirectory;

        try
        {
            string path = WriteCrashLogToDirectory(
                primaryDirectory,
                fileName,
                context,
                exception,
                isTerminating);
            TryWriteConsole(path);
            return path;
        }
        catch (Exception primaryException)
        {
            // The second try writes to the temp directory with the same name. The first failure's
            // message is appended to the context so that the log records why it is there.
            try
            {
                string fallbackPath = WriteCrashLogToDirectory(
                    Path.GetTempPath(),
                    fileName,
                    context +
                        " (writing beside the executable failed: " +
                        primaryException.Message + ")",
                    exception,
                    isTerminating);
                TryWriteConsole(fallbackPath);
                return fallbackPath;
            }
            catch (Exception fallbackException)
            {
                // When both directories fail, the caller gets both error messages instead of a
                // path.
                string report =
                    $"Crash log could not be written. Primary error: " +
                    $"{primaryException.Message}; " +
                    $"fallback error: {fallbackException.Message}";

                try
                {
                    Console.Error.WriteLine(report);
                }
                catch
                {
                    // There is no remaining output channel.
                }

                return report;
            }
        }
    }

    private static string WriteCrashLogToDirectory(
        string directory,
        string fileName,
        string context,
        Exception exception,
        bool isTerminating)
    {
        // CreateDirectory succeeds if the directory already exists, so the first write into a
        // fresh directory works too.
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, fileName);
        // The version is read from the executing assembly's name. It reads "unknown" when no
        // version is present.
        string serverVersion = System.Reflection.Assembly
            .GetExecutingAssembly()
            .GetName()
            .Version?.ToString() ?? "unknown";

        var report = new StringBuilder()
            .AppendLine($"Timestamp: {DateTime.Now:O}")
            .AppendLine($"UTC timestamp: {DateTime.UtcNow:O}")
            .AppendLine($"Context: {context}")
            .AppendLine($"Process terminating: {isTerminating}")
            .AppendLine($"Process ID: {Environment.ProcessId}")
            .AppendLine($"Process path: {Environment.ProcessPath ?? "unknown"}")
            .AppendLine($"Base directory: {AppContext.BaseDirectory}")
            .AppendLine($"Server version: {serverVersion}")
            .AppendLine($"Operating system: {Environment.OSVersion}")
            .AppendLine($"Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}")
            .AppendLine($"Process architecture: " +
                $"{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}")
            .AppendLine($"Operating-system architecture: " +
                $"{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}")
            .AppendLine($"Working set: {SafeGetWorkingSet():N0} bytes")
            .AppendLine($"Process uptime: {TimeSpan.FromMilliseconds(
                Environment.TickCount64)}")
            .AppendLine()
            .AppendLine("Exception:")
            .AppendLine(exception.ToString())
            .ToString();

        // The lock only stops threads of this process from writing at the same moment. Separate
        // processes are kept apart by the pid in the file name.
        lock (WriteLock)
        {
            File.WriteAllText(path, report, Utf8WithoutBom);
        }

        return path;
    }

    /// <summary>
    /// This returns -1 rather than throwing, so that a failed process query cannot abort the
    /// report.
    /// </summary>
    private static long SafeGetWorkingSet()
    {
        try
        {
            return Process.GetCurrentProcess().WorkingSet64;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Output errors are swallowed, because the log file has already been written by the time this
    /// runs.
    /// </summary>
    private static void TryWriteConsole(string path)
    {
        try
        {
            Console.Error.WriteLine($"Crash log written to: {path}");
        }
        catch
        {
        }
    }
}
