using System.Net;

namespace ValraLor;

/// <summary>
/// In-memory kick bans, held per room for one hour and matched by installation id or by remote
/// address. An empty installation id and a null or empty address match nothing, so web viewers
/// (banned with Guid.Empty) are banned by address alone. Room ids compare case-insensitively, and
/// all state is guarded by sync.
/// </summary>
internal sealed class RoomKickBanStore
{
    private static readonly TimeSpan BanDuration = TimeSpan.FromHours(1);

    private readonly object sync = new();
    private readonly Dictionary<string, Dictionary<string, DateTimeOffset>> bansByRoom =
        new(StringComparer.OrdinalIgnoreCase);

    internal void Ban(string roomId, Guid clientInstallationId, string? remoteAddress)
    {
        DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
        lock (sync)
        {
            if (!bansByRoom.TryGetValue(roomId, out Dictionary<string, DateTimeOffset>? bans))
                bansByRoom[roomId] = bans = new(StringComparer.OrdinalIgnoreCase);

            // Ended bans of this room are dropped here; ClearRoom drops the rest when the room
            // closes.
            foreach (string key in bans.Where(ban => ban.Value <= nowUtc).Select(ban => ban.Key).ToList())
                bans.Remove(key);

            foreach (string key in GetKeys(clientInstallationId, remoteAddress))
                bans[key] = nowUtc + BanDuration;
        }
    }

    /// <summary>
    /// When both keys are banned, remaining is the longer of the two.
    /// </summary>
    internal bool IsBanned(string roomId, Guid clientInstallationId, string? remoteAddress, out TimeSpan remaining)
    {
        DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
        remaining = TimeSpan.Zero;
        lock (sync)
        {
            if (!bansByRoom.TryGetValue(roomId, out Dictionary<string, DateTimeOffset>? bans))
                return false;

            foreach (string key in GetKeys(clientInstallationId, remoteAddress))
            {
                if (bans.TryGetValue(key, out DateTimeOffset untilUtc) && untilUtc - nowUtc > remaining)
                    remaining = untilUtc - nowUtc;
            }
        }

        return remaining > TimeSpan.Zero;
    }

    internal void ClearRoom(string roomId)
    {
        lock (sync)
            bansByRoom.Remove(roomId);
    }

    /// <summary>
    /// Mapped IPv4 addresses reduce to plain IPv4, so a desktop ban and a web join from one
    /// address share a key.
    /// </summary>
    private static IEnumerable<string> GetKeys(Guid clientInstallationId, string? remoteAddress)
    {
        if (clientInstallationId != Guid.Empty)
            yield return "id:" + clientInstallationId.ToString("D");

        if (!string.IsNullOrEmpty(remoteAddress))
        {
            yield return "ip:" + (IPAddress.TryParse(remoteAddress, out IPAddress? address) && address.IsIPv4MappedToIPv6
                ? address.MapToIPv4().ToString()
                : remoteAddress);
        }
    }
}
