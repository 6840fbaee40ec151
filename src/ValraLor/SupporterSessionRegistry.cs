/*
 * Tracks which client installation owns each supporter ID. Several connections from the same
 * installation can share one lease, and any other installation is refused. TryRegister creates or
 * joins a lease. Release drops a connection; once none remain, it either deletes the lease on an
 * explicit disconnect or reserves it for the reconnect grace period. Lapsed reservations are
 * purged at the start of each TryRegister, and one lock guards all state.
 */
namespace ValraLor;

internal sealed class SupporterSessionRegistry
{
    private readonly object sync = new();
    private readonly Dictionary<string, SessionLease> leases = new(StringComparer.Ordinal);

    internal SupporterSessionDecision TryRegister(string supporterId, Guid clientInstallationId, Guid connectionId, TimeSpan reconnectGrace, DateTimeOffset? timestamp = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(supporterId);
        if (clientInstallationId == Guid.Empty)
            throw new ArgumentException("A supporter session requires a client installation ID.", nameof(clientInstallationId));
        if (connectionId == Guid.Empty)
            throw new ArgumentException("A supporter session requires a connection ID.", nameof(connectionId));

        // Converted to UTC so comparisons against ReservedUntilUtc use one clock basis.
        var now = (timestamp ?? DateTimeOffset.UtcNow).ToUniversalTime();
        lock (sync)
        {
            // Purging first stops a lapsed reservation from refusing a different installation.
            RemoveExpiredLeases(now);
            if (!leases.TryGetValue(supporterId, out var lease))
            {
                lease = new SessionLease(clientInstallationId);
                leases.Add(supporterId, lease);
            }
            else if (lease.ClientInstallationId != clientInstallationId)
            {
                // A time is reported only while the lease is reserved with no live connections; if
                // the owner is still connected, AvailableAtUtc is null.
                return new SupporterSessionDecision(
                    false,
                    lease.ConnectionIds.Count == 0 ? lease.ReservedUntilUtc : null);
            }

            lease.ConnectionIds.Add(connectionId);
            // Joining makes the lease live again, so any pending reservation is cleared.
            lease.ReservedUntilUtc = null;
            return new SupporterSessionDecision(true, null);
        }
    }

    internal void Release(string supporterId, Guid clientInstallationId, Guid connectionId, bool explicitDisconnect, TimeSpan reconnectGrace, DateTimeOffset? timestamp = null)
    {
        // Invalid arguments are ignored here instead of throwing as in TryRegister.
        if (string.IsNullOrWhiteSpace(supporterId) || clientInstallationId == Guid.Empty || connectionId == Guid.Empty)
            return;

        var now = (timestamp ?? DateTimeOffset.UtcNow).ToUniversalTime();
        lock (sync)
        {
            if (!leases.TryGetValue(supporterId, out var lease)
                || lease.ClientInstallationId != clientInstallationId)
            {
                return;
            }

            lease.ConnectionIds.Remove(connectionId);
            // Other connections remain, so the lease stays active and unreserved.
            if (lease.ConnectionIds.Count != 0)
                return;
            if (explicitDisconnect)
            {
                leases.Remove(supporterId);
                return;
            }

            // With now 12:00:00 and a 30-second grace, the reservation ends at 12:00:30, and the
            // lease is purged once a later register sees a time at or after that.
            lease.ReservedUntilUtc = now + reconnectGrace;
        }
    }

    private void RemoveExpiredLeases(DateTimeOffset nowUtc)
    {
        // Keys are copied with ToList before removal, because removing from the dictionary while
        // enumerating it throws.
        foreach (var supporterId in leases
                     .Where(item => item.Value.ConnectionIds.Count == 0 && item.Value.ReservedUntilUtc is { } until && until <= nowUtc)
                     .Select(item => item.Key)
                     .ToList())
        {
            leases.Remove(supporterId);
        }
    }

    private sealed class SessionLease(Guid clientInstallationId)
    {
        internal Guid ClientInstallationId { get; } = clientInstallationId;
        internal HashSet<Guid> ConnectionIds { get; } = [];
        internal DateTimeOffset? ReservedUntilUtc { get; set; }
    }
}

internal sealed record SupporterSessionDecision(bool Granted, DateTimeOffset? AvailableAtUtc);
