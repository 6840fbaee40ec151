/*
 * Appends security events to a daily log file and keeps a time-limited, in-memory block list of
 * remote IP addresses. Log records the event and blocks the address for an hour, while the other
 * two entry points only record. IsBlocked consults that list and purges expired entries at most
 * once per sweep interval.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ValraLor
{
    internal static class FileLogger
    {
        private static readonly TimeSpan BlockDuration = TimeSpan.FromHours(1);
        private static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Block end time in UTC per address; case is ignored, so IPv6 text that differs only in
        /// hex case shares one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTimeOffset> blockedIps =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new();
        private static string _logDirectory = AppContext.BaseDirectory;
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        private const string UnknownAddress = "unknown";
        /// <summary>
        /// UTC ticks of the next allowed sweep; starting at zero makes the first IsBlocked call
        /// sweep.
        /// </summary>
        private static long nextSweepTicksUtc;


        /// <summary>
        /// Until this runs, logs go to the application base directory.
        /// </summary>
        public static void Configure(string logDirectory)
        {
            _logDirectory = Path.GetFullPath(logDirectory);
            Directory.CreateDirectory(_logDirectory);
        }


        public static void Log(TcpClient client, string message) =>
            Write(GetRemoteEndpoint(client), message, true);

        public static void LogWithoutBlock(TcpClient client, string message) =>
            Write(GetRemoteEndpoint(client), message, false);

        public static void LogEvent(string address, string message) =>
            Write(string.IsNullOrEmpty(address) ? UnknownAddress : address, message, false);

        private static void Write(string ipAddress, string message, bool block)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {ipAddress} {message}{Environment.NewLine}";
            // A repeat block renews the full hour. The block is set before the write, so it holds
            // even if the append fails.
            if (block && ipAddress != UnknownAddress)
                blockedIps[ipAddress] = DateTimeOffset.UtcNow + BlockDuration;
            // Any file error is swallowed, so logging never throws to the caller.
            try
            {
                lock (_lock)
                    File.AppendAllText(
                        Path.Combine(_logDirectory, $"security-{DateTime.Now:yyyyMMdd}.log"),
                        line,
                        Utf8NoBom
                    );
            }
            catch { }
        }

        public static bool IsBlocked(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress) || ipAddress == UnknownAddress)
                return false;

            DateTimeOffset now = DateTimeOffset.UtcNow;
            SweepExpiredIfDue(now);

            if (!blockedIps.TryGetValue(ipAddress, out DateTimeOffset until))
                return false;

            if (until > now)
                return true;

            RemoveIfUnchanged(ipAddress, until);
            return false;
        }

        public static string GetRemoteEndpoint(TcpClient client)
        {
            if (client?.Client?.RemoteEndPoint is IPEndPoint endPoint)
            {
                // Unwraps IPv4-mapped IPv6 and drops the port, so dual-stack clients share the
                // IPv4 key.
                IPAddress address = endPoint.Address.IsIPv4MappedToIPv6
                    ? endPoint.Address.MapToIPv4()
                    : endPoint.Address;
                return $"{address}";
            }

            return UnknownAddress;
        }

        private static void SweepExpiredIfDue(DateTimeOffset nowUtc)
        {
            long dueTicksUtc = Interlocked.Read(ref nextSweepTicksUtc);
            // Only the thread whose compare-exchange moves the due time forward runs the sweep.
            // Other threads see a changed value and return, so one sweep runs per interval.
            if (nowUtc.UtcTicks < dueTicksUtc || Interlocked.CompareExchange(
                    ref nextSweepTicksUtc,
                    (nowUtc + SweepInterval).UtcTicks,
                    dueTicksUtc) != dueTicksUtc)
            {
                return;
            }

            foreach (KeyValuePair<string, DateTimeOffset> entry in blockedIps)
            {
                if (entry.Value <= nowUtc)
                    RemoveIfUnchanged(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Removes the pair only when the stored expiry still equals the one seen, so a block
        /// renewed by another thread meanwhile survives.
        /// </summary>
        private static void RemoveIfUnchanged(string ipAddress, DateTimeOffset expectedUntilUtc)
        {
            ((ICollection<KeyValuePair<string, DateTimeOffset>>)blockedIps)
                .Remove(new KeyValuePair<string, DateTimeOffset>(ipAddress, expectedUntilUtc));
        }
    }
}
