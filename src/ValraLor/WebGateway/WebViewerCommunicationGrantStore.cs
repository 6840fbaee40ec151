/*
 * Keeps an in-memory set of per-room communication grants, each tied to a random bearer token of
 * which only the SHA-256 hash is stored. Issue creates a grant for a client in a room and revokes
 * any earlier grant that client held there. Resume moves a grant to a new client when room, id and
 * token all match, and IsValid makes the same check without changing anything. IsActive checks
 * which client holds a grant, and TryRevoke and RemoveRoom end grants. Every method that reads or
 * changes the dictionary takes _sync, and room ids compare case-insensitively.
 */
using System.Security.Cryptography;

namespace ValraLor.WebGateway;

internal sealed class WebViewerCommunicationGrantStore
{
    /// <summary>
    /// Keyed by GrantId. Revoked grants stay here until RemoveRoom drops their room.
    /// </summary>
    private readonly Dictionary<Guid, WebViewerCommunicationGrant>
        _grants = [];

    private readonly object _sync = new();

    public IssuedCommunicationGrant Issue(
        string roomId,
        Guid clientId)
    {
        var tokenBytes =
            RandomNumberGenerator.GetBytes(32);

        // Base64url without padding: 32 bytes give 44 characters ending in one '=', trimmed to 43.
        // TryDecodeToken reverses this.
        var token = Convert.ToBase64String(tokenBytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

        var grant = new WebViewerCommunicationGrant
        {
            GrantId = Guid.NewGuid(),
            RoomId = roomId,
            TokenHash = SHA256.HashData(tokenBytes),
            ActiveClientId = clientId,
            ChatAllowed = true,
            MicrophoneAllowed = true,
            IssuedAtUtc = DateTimeOffset.UtcNow,
            LastUsedAtUtc = DateTimeOffset.UtcNow
        };

        lock (_sync)
        {
            // The query is lazy and runs inside the foreach under the lock. The new grant is added
            // only afterwards, so it never revokes itself.
            var expiredGrants = _grants.Values.Where(item =>
            {
                return item.ActiveClientId == clientId
                    && string.Equals(
                        item.RoomId,
                        roomId,
                        StringComparison.OrdinalIgnoreCase);
            });

            foreach (var expiredGrant in expiredGrants)
            {
                // ??= keeps the original revocation time of a grant that was already revoked.
                expiredGrant.RevokedAtUtc ??= DateTimeOffset.UtcNow;
                expiredGrant.ActiveClientId = null;
            }

            _grants[grant.GrantId] = grant;
        }

        return new IssuedCommunicationGrant(
            grant,
            token);
    }

    /// <summary>
    /// The client is not checked and LastUsedAtUtc is not touched, so this call only reads.
    /// </summary>
    public bool IsValid(
        string roomId,
        Guid grantId,
        string? token)
    {
        if (grantId == Guid.Empty
            || !TryDecodeToken(token, out var bytes))
        {
            return false;
        }

        lock (_sync)
        {
            // The presented token is hashed and compared in fixed time against the stored hash.
            return _grants.TryGetValue(
                    grantId,
                    out var grant)
                && grant.RevokedAtUtc is null
                && string.Equals(
                    grant.RoomId,
                    roomId,
                    StringComparison.OrdinalIgnoreCase)
                && CryptographicOperations.FixedTimeEquals(
                    grant.TokenHash,
                    SHA256.HashData(bytes));
        }
    }

    public WebViewerCommunicationGrant? Resume(
        string roomId,
        Guid clientId,
        Guid grantId,
        string? token)
    {
        if (grantId == Guid.Empty
            || !TryDecodeToken(token, out var bytes))
        {
            return null;
        }

        lock (_sync)
        {
            if (!_grants.TryGetValue(
                    grantId,
                    out var grant)
                || grant.RevokedAtUtc is not null
                || !string.Equals(
                    grant.RoomId,
                    roomId,
                    StringComparison.OrdinalIgnoreCase)
                || !CryptographicOperations.FixedTimeEquals(
                    grant.TokenHash,
                    SHA256.HashData(bytes)))
            {
                return null;
            }

            // Other grants held by this client are left alone. The grant is taken from its
            // previous holder, so IsActive for that client now returns false.
            grant.ActiveClientId = clientId;
            grant.LastUsedAtUtc = DateTimeOffset.UtcNow;

            return grant;
        }
    }

    public bool IsActive(
        Guid grantId,
        Guid clientId)
    {
        lock (_sync)
        {
            return grantId != Guid.Empty
                && _grants.TryGetValue(
                    grantId,
                    out var grant)
                && grant.RevokedAtUtc is null
                && grant.ActiveClientId == clientId;
        }
    }

    public bool TryRevoke(
        string roomId,
        Guid clientId,
        Guid grantId,
        out WebViewerCommunicationGrant? grant)
    {
        lock (_sync)
        {
            // If grantId is empty or unknown, this falls back to the client's unrevoked grant in
            // the room.
            grant = grantId != Guid.Empty
                    && _grants.TryGetValue(grantId, out var found)
                ? found
                : _grants.Values.FirstOrDefault(item =>
                    item.ActiveClientId == clientId
                    && string.Equals(
                        item.RoomId,
                        roomId,
                        StringComparison.OrdinalIgnoreCase)
                    && item.RevokedAtUtc is null);

            // The room is checked again because a grant found by id may belong to another room.
            if (grant is null
                || !string.Equals(
                    grant.RoomId,
                    roomId,
                    StringComparison.OrdinalIgnoreCase)
                || grant.RevokedAtUtc is not null)
            {
                return false;
            }

            grant.RevokedAtUtc = DateTimeOffset.UtcNow;
            grant.ActiveClientId = null;

            return true;
        }
    }

    /// <summary>
    /// Drops revoked and active grants of the room alike.
    /// </summary>
    public void RemoveRoom(string roomId)
    {
        lock (_sync)
        {
            var ids = _grants
                .Where(pair => string.Equals(
                    pair.Value.RoomId,
                    roomId,
                    StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Key)
                .ToList();

            foreach (var id in ids)
            {
                _grants.Remove(id);
            }
        }
    }

    private static bool TryDecodeToken(
        string? token,
        out byte[] bytes)
    {
        bytes = [];

        // The 64-character cap rejects oversized input before any decoding.
        if (string.IsNullOrWhiteSpace(token)
            || token.Length > 64)
        {
            return false;
        }

        try
        {
            var padded = token
                .Replace('-', '+')
                .Replace('_', '/');

            // Restores padding: a 43-character token gets (43 + 3) / 4 * 4 = 44 characters.
            padded = padded.PadRight(
                (padded.Length + 3) / 4 * 4,
                '=');

            bytes = Convert.FromBase64String(padded);
            // Only the 32-byte length that Issue produces is accepted.
            return bytes.Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
