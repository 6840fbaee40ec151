/*
 * Throttles demo rooms. TryGrant hands out a short-lived room id and random token, IsGrantedTo
 * checks a presented token, and ConsumeGrant drops it. StartOrContinueDemoWindow records a demo
 * window followed by a cooldown, keyed by installation id and by remote address. TryGrant refuses
 * while a window has ended but its cooldown has not, and it caps grants per address within a
 * sliding five-minute span. All state sits in four dictionaries guarded by one lock, pruned by
 * SweepLocked.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ValraLor;

internal sealed class DemoRoomRegistry
{
    /// <summary>
    /// This also caps how many times TryGrant calls the room-id factory.
    /// </summary>
    private const int MaxGrantsPerAddressPerWindow = 10;
    private static readonly TimeSpan GrantLifetime = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan GrantRateWindow = TimeSpan.FromMinutes(5);

    private readonly object gate = new();
    private readonly Dictionary<string, PendingGrant> pendingGrants = new(
        StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, DemoWindow> installationWindows = [];
    private readonly Dictionary<string, DemoWindow> addressWindows = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each list holds grant times in insertion order, so its first entry is the oldest.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> grantsByAddress = new(
        StringComparer.OrdinalIgnoreCase);

    public DemoGrantResult TryGrant(
        Guid installationId,
        IPAddress? remoteAddress,
        Func<string> roomIdFactory)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string? address = remoteAddress?.ToString();

        lock (gate)
        {
            SweepLocked(now);

            // An active window does not block a grant; only the cooldown phase does. Example: a
            // 30-minute window with a 60-minute cooldown started at T ends at T+30. A request at
            // T+45 gets Cooldown with 45 minutes left until T+90.
            if (TryGetWindowLocked(installationId, address, out DemoWindow window)
                && window.EndsAtUtc <= now)
            {
                return DemoGrantResult.Cooldown(window.CooldownEndsAtUtc - now);
            }

            // Requests with no address skip this cap and are never counted. Example: with ten
            // grants and the oldest at 12:00, a request at 12:03 is told to retry in 2 minutes.
            if (address is not null
                && grantsByAddress.TryGetValue(address, out List<DateTimeOffset>? grants)
                && grants.Count >= MaxGrantsPerAddressPerWindow)
            {
                return DemoGrantResult.RateLimited(
                    grants[0] + GrantRateWindow - now);
            }

            string? roomId = null;
            // A null candidate or one that is already pending is skipped. Only pending grants are
            // checked for clashes.
            for (int attempt = 0;
                attempt < MaxGrantsPerAddressPerWindow && roomId is null;
                attempt++)
            {
                string? candidate = roomIdFactory();
                if (candidate is not null
                    && !pendingGrants.ContainsKey(candidate))
                {
                    roomId = candidate;
                }
            }

            if (roomId is null)
            {
                return DemoGrantResult.Unavailable();
            }

            // 24 random bytes become a 48-character uppercase hex token.
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            pendingGrants[roomId] = new PendingGrant(
                installationId,
                token,
                now + GrantLifetime);

            if (address is not null)
            {
                if (!grantsByAddress.TryGetValue(address, out grants))
                {
                    grants = [];
                    grantsByAddress[address] = grants;
                }

                grants.Add(now);
            }

            return DemoGrantResult.Granted(roomId, token);
        }
    }

    public bool IsGrantedTo(string roomId, string token, Guid installationId)
    {
        if (string.IsNullOrEmpty(roomId) || string.IsNullOrEmpty(token))
        {
            return false;
        }

        lock (gate)
        {
            if (!pendingGrants.TryGetValue(roomId, out PendingGrant grant))
            {
                return false;
            }

            // An expired grant is removed here as well as in SweepLocked, because this path does
            // not sweep.
            if (grant.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                pendingGrants.Remove(roomId);
                return false;
            }

            if (grant.InstallationId != installationId)
            {
                return false;
            }

            // The bytes are compared exactly, so a token in a different letter case fails.
            // FixedTimeEquals takes the same time however many bytes match.
            byte[] expected = Encoding.ASCII.GetBytes(grant.Token);
            byte[] actual = Encoding.ASCII.GetBytes(token);
            return expected.Length == actual.Length
                && CryptographicOperations.FixedTimeEquals(expected, actual);
        }
    }

    /// <summary>
    /// Checking a grant does not remove it, so the caller consumes it separately once the room is
    /// claimed.
    /// </summary>
    public void ConsumeGrant(string roomId)
    {
        lock (gate)
        {
            pendingGrants.Remove(roomId);
        }
    }

    /// <summary>
    /// This does not enforce the cooldown itself. A window that has ended is simply replaced, so
    /// TryGrant is what gates entry.
    /// </summary>
    public DateTimeOffset StartOrContinueDemoWindow(
        Guid installationId,
        string? remoteAddress,
        int durationMinutes,
        int cooldownMinutes)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;

        lock (gate)
        {
            SweepLocked(now);

            if (TryGetWindowLocked(installationId, remoteAddress, out DemoWindow existing)
                && existing.EndsAtUtc > now)
            {
                return existing.EndsAtUtc;
            }

            // The duration is clamped to at least 1 minute and the cooldown to at least 0.
            // Example: durationMinutes 0 with cooldownMinutes -5 gives a 1-minute window whose
            // cooldown ends at the same instant.
            DateTimeOffset endsAtUtc = now.AddMinutes(Math.Max(1, durationMinutes));
            var window = new DemoWindow(
                endsAtUtc,
                endsAtUtc.AddMinutes(Math.Max(0, cooldownMinutes)));

            // The same window is stored under every key that is usable, so either key later finds
            // it.
            if (installationId != Guid.Empty)
            {
                installationWindows[installationId] = window;
            }

            if (!string.IsNullOrEmpty(remoteAddress))
            {
                addressWindows[remoteAddress] = window;
            }

            return endsAtUtc;
        }
    }

    /// <summary>
    /// This does not sweep, and it reports only windows that have not yet ended.
    /// </summary>
    public bool TryGetActiveWindowEnd(
        Guid installationId,
        string? remoteAddress,
        out DateTimeOffset endsAtUtc)
    {
        lock (gate)
        {
            if (TryGetWindowLocked(installationId, remoteAddress, out DemoWindow window)
                && window.EndsAtUtc > DateTimeOffset.UtcNow)
            {
                endsAtUtc = window.EndsAtUtc;
                return true;
            }
        }

        endsAtUtc = default;
        return false;
    }

    private bool TryGetWindowLocked(
        Guid installationId,
        string? remoteAddress,
        out DemoWindow window)
    {
        // The installation id is consulted first. Guid.Empty and a null or empty address are never
        // used as keys.
        if (installationId != Guid.Empty
            && installationWindows.TryGetValue(installationId, out window))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(remoteAddress)
            && addressWindows.TryGetValue(remoteAddress, out window))
        {
            return true;
        }

        window = default;
        return false;
    }

    /// <summary>
    /// A window stays until its cooldown ends, not its active end, so TryGrant can still detect the
    /// cooldown.
    /// </summary>
    private void SweepLocked(DateTimeOffset now)
    {
        var staleGrants = pendingGrants
            .Where((entry) => entry.Value.ExpiresAtUtc <= now)
            .Select((entry) => entry.Key)
            .ToList();
        foreach (string roomId in staleGrants)
        {
            pendingGrants.Remove(roomId);
        }

        var staleInstallationWindows = installationWindows
            .Where((entry) => entry.Value.CooldownEndsAtUtc <= now)
            .Select((entry) => entry.Key)
            .ToList();
        foreach (Guid installationId in staleInstallationWindows)
        {
            installationWindows.Remove(installationId);
        }

        var staleAddressWindows = addressWindows
            .Where((entry) => entry.Value.CooldownEndsAtUtc <= now)
            .Select((entry) => entry.Key)
            .ToList();
        foreach (string address in staleAddressWindows)
        {
            addressWindows.Remove(address);
        }

        // Timestamps at or before now minus five minutes are dropped, and empty lists are removed
        // with them.
        DateTimeOffset windowStart = now - GrantRateWindow;
        foreach (string address in grantsByAddress.Keys.ToList())
        {
            List<DateTimeOffset> grants = grantsByAddress[address];
            grants.RemoveAll((timestamp) => timestamp <= windowStart);
            if (grants.Count == 0)
            {
                grantsByAddress.Remove(address);
            }
        }
    }

    private readonly record struct PendingGrant(
        Guid InstallationId,
        string Token,
        DateTimeOffset ExpiresAtUtc);

    private readonly record struct DemoWindow(
        DateTimeOffset EndsAtUtc,
        DateTimeOffset CooldownEndsAtUtc);
}
