/*
 * Counts failed room-join attempts per client installation id and per remote address, and locks
 * either key out once too many fall inside a sliding window. Check reads the current lockouts
 * without counting, client first. RecordFailure adds one failure to each key and may start a
 * lockout. Both take the same lock and first prune stale entries. Results come back as a
 * RoomJoinLockoutDecision that names the locked scope.
 */
using System.Net;
using FsRdpLicensing;

namespace ValraLor
{
    internal sealed record RoomJoinLockoutDecision(bool IsLocked, DateTimeOffset? LockedUntilUtc, string Scope, int? RemainingAttempts = null)
    {
        /// <summary>
        /// This is computed from the live clock at each read, not from the timestamp used to
        /// decide, and is clamped at zero once the lock has passed; for example, 90.2 s left gives
        /// 91.
        /// </summary>
        internal int RetryAfterSeconds
        {
            get
            {
                if (LockedUntilUtc is not DateTimeOffset lockedUntilUtc)
                    return 0;

                return Math.Max(0, (int)Math.Ceiling((lockedUntilUtc - DateTimeOffset.UtcNow).TotalSeconds));
            }
        }
    }

    internal sealed partial class RoomJoinAttemptLimiter
    {
        private sealed class AttemptState
        {
            /// <summary>
            /// Failure times still inside the window.
            /// </summary>
            internal List<DateTimeOffset> FailuresUtc { get; } = [];
            internal DateTimeOffset LastActivityUtc { get; set; }
            /// <summary>
            /// Set once the count reaches the maximum; while it lies in the future, further
            /// counting is blocked.
            /// </summary>
            internal DateTimeOffset? LockedUntilUtc { get; set; }
        }

        private readonly object sync = new();
        private readonly Dictionary<Guid, AttemptState> clients = [];
        private readonly Dictionary<string, AttemptState> addresses = new(StringComparer.Ordinal);

        internal RoomJoinLockoutDecision Check(
            Guid clientInstallationId,
            IPAddress? remoteAddress,
            LicenseSecurityPolicy policy,
            DateTimeOffset? timestamp = null)
        {
            DateTimeOffset nowUtc = (timestamp ?? DateTimeOffset.UtcNow).ToUniversalTime();
            string? address = NormalizeAddress(remoteAddress);

            lock (sync)
            {
                RemoveExpiredEntries(nowUtc);
                RoomJoinLockoutDecision clientDecision = GetDecision(
                    clients,
                    clientInstallationId,
                    nowUtc,
                    "client");
                // A locked client short-circuits, so the address is not examined and the decision
                // names the client scope.
                if (clientDecision.IsLocked)
                    return clientDecision;

                return address is null
                    ? new RoomJoinLockoutDecision(false, null, string.Empty)
                    : GetDecision(addresses, address, nowUtc, "IP address");
            }
        }

        internal RoomJoinLockoutDecision RecordFailure(
            Guid clientInstallationId,
            IPAddress? remoteAddress,
            LicenseSecurityPolicy policy,
            DateTimeOffset? timestamp = null)
        {
            DateTimeOffset nowUtc = (timestamp ?? DateTimeOffset.UtcNow).ToUniversalTime();
            string? address = NormalizeAddress(remoteAddress);

            lock (sync)
            {
                RemoveExpiredEntries(nowUtc);
                // Both keys are evaluated; a key that is already locked returns early without
                // adding a failure.
                RoomJoinLockoutDecision clientDecision = RecordFailure(
                    clients,
                    clientInstallationId,
                    policy.MaxInvalidRoomIdAttemptsPerClient,
                    TimeSpan.FromMinutes(policy.ClientLockoutMinutes),
                    nowUtc,
                    "client");

                RoomJoinLockoutDecision addressDecision = address is null
                    ? new RoomJoinLockoutDecision(false, null, string.Empty)
                    : RecordFailure(
                        addresses,
                        address,
                        policy.MaxInvalidRoomIdAttemptsPerIp,
                        TimeSpan.FromMinutes(policy.IpLockoutMinutes),
                        nowUtc,
                        "IP address");

                // The client lockout wins. Otherwise the address decision is returned, so
                // RemainingAttempts then reflects the address count, or is null when there is no
                // address.
                return clientDecision.IsLocked ? clientDecision : addressDecision;
            }
        }

        private static RoomJoinLockoutDecision GetDecision<TKey>(
            Dictionary<TKey, AttemptState> states,
            TKey key,
            DateTimeOffset nowUtc,
            string scope)
        {
            if (IsEmptyKey(key) || !states.TryGetValue(key, out AttemptState? state) ||
                state.LockedUntilUtc is not DateTimeOffset lockedUntilUtc || lockedUntilUtc <= nowUtc)
            {
                return new RoomJoinLockoutDecision(false, null, string.Empty);
            }

            return new RoomJoinLockoutDecision(true, lockedUntilUtc, scope);
        }

        private static RoomJoinLockoutDecision RecordFailure<TKey>(
            Dictionary<TKey, AttemptState> states,
            TKey key,
            int maximumAttempts,
            TimeSpan period,
            DateTimeOffset nowUtc,
            string scope)
        {
            if (IsEmptyKey(key))
                return new RoomJoinLockoutDecision(false, null, string.Empty);

            if (!states.TryGetValue(key, out AttemptState? state))
            {
                state = new AttemptState();
                states.Add(key, state);
            }

            // While a key is locked, failures are not counted, so repeated tries do not extend the
            // lock.
            if (state.LockedUntilUtc is DateTimeOffset lockedUntilUtc && lockedUntilUtc > nowUtc)
                return new RoomJoinLockoutDecision(true, lockedUntilUtc, scope, 0);

            // The lockout length doubles as the counting window. Example: with 5 attempts and 15
            // minutes, failures at minutes 0, 2, 4 and 6 leave 1 remaining. A fifth failure at
            // minute 10 locks until minute 25, while one at minute 16 would first drop the
            // minute-0 failure and still leave 1.
            DateTimeOffset cutoffUtc = nowUtc - period;
            state.FailuresUtc.RemoveAll(timestamp => timestamp <= cutoffUtc);
            state.FailuresUtc.Add(nowUtc);
            state.LastActivityUtc = nowUtc;

            if (state.FailuresUtc.Count < maximumAttempts)
            {
                return new RoomJoinLockoutDecision(
                    false,
                    null,
                    string.Empty,
                    maximumAttempts - state.FailuresUtc.Count);
            }

            // The failure list is not cleared here. Once the lock expires, the next call's pruning
            // removes the whole entry, so counting restarts from zero.
            state.LockedUntilUtc = nowUtc + period;
            return new RoomJoinLockoutDecision(true, state.LockedUntilUtc, scope, 0);
        }

        private void RemoveExpiredEntries(DateTimeOffset nowUtc)
        {
            RemoveExpiredEntries(clients, nowUtc);
            RemoveExpiredEntries(addresses, nowUtc);
        }

        private static void RemoveExpiredEntries<TKey>(
            Dictionary<TKey, AttemptState> states,
            DateTimeOffset nowUtc)
        {
            // Locked entries go once the lock ends, and unlocked ones go after a day with no
            // recorded failure. The keys are copied to a list first because a Dictionary cannot be
            // changed while it is enumerated.
            foreach (TKey key in states
                .Where(item => item.Value.LockedUntilUtc is DateTimeOffset lockedUntilUtc
                    ? lockedUntilUtc <= nowUtc
                    : item.Value.LastActivityUtc <= nowUtc.AddDays(-1))
                .Select(item => item.Key)
                .ToList())
            {
                states.Remove(key);
            }
        }

        private static string? NormalizeAddress(IPAddress? address)
        {
            if (address is null)
                return null;

            // This applies the same unwrapping as the logger's endpoint text, so an IPv4 client
            // counts once whether it is seen over IPv4 or over a dual-stack socket.
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();

            return address.ToString();
        }

        /// <summary>
        /// Guid.Empty and a null or empty address are no identity, so they are never counted or
        /// locked; the gateway passes Guid.Empty to check the address alone.
        /// </summary>
        private static bool IsEmptyKey<TKey>(TKey key) =>
            key is null || (key is Guid id && id == Guid.Empty) || (key is string text && text.Length == 0);
    }
}
