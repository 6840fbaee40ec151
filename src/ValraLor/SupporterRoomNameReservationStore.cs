using System.Text.Json;

namespace ValraLor;

/// <summary>
/// ReservedRoomIds lists the supporter's names after the call.
/// </summary>
internal sealed record SupporterRoomNameReservationResult(bool Granted, IReadOnlyList<string> ReservedRoomIds);

/// <summary>
/// Persists which supporter holds which room name in "supporter-room-names.json", a JSON object
/// mapping room id to supporter id. Room ids compare case-insensitively, supporter ids ordinally.
/// All state is guarded by sync; every change is written before the call returns.
/// </summary>
internal sealed class SupporterRoomNameReservationStore
{
    private const int MaxNamesPerSupporter = 10;

    private readonly object sync = new();
    private readonly string statePath;
    private Dictionary<string, string> ownerByRoomId;

    internal SupporterRoomNameReservationStore(string dataDirectory)
    {
        statePath = Path.Combine(dataDirectory, "supporter-room-names.json");
        Dictionary<string, string> stored = File.Exists(statePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(statePath)) ?? []
            : [];
        ownerByRoomId = new Dictionary<string, string>(stored, StringComparer.OrdinalIgnoreCase);
    }

    internal bool IsReservedByAnyone(string roomId)
    {
        lock (sync)
            return ownerByRoomId.ContainsKey(roomId);
    }

    internal string? GetOwningSupporterId(string roomId)
    {
        lock (sync)
            return ownerByRoomId.TryGetValue(roomId, out string? supporterId) ? supporterId : null;
    }

    internal IReadOnlyList<string> GetReservedNames(string supporterId)
    {
        lock (sync)
            return GetNamesLocked(supporterId);
    }

    /// <summary>
    /// Reserving a name the supporter already holds is granted without change. Refused when the
    /// name belongs to another supporter or the supporter already holds 10 names.
    /// </summary>
    internal SupporterRoomNameReservationResult TryReserve(string supporterId, string roomId)
    {
        lock (sync)
        {
            List<string> names = GetNamesLocked(supporterId);
            if (ownerByRoomId.TryGetValue(roomId, out string? owner))
                return new SupporterRoomNameReservationResult(string.Equals(owner, supporterId, StringComparison.Ordinal), names);

            if (names.Count >= MaxNamesPerSupporter)
                return new SupporterRoomNameReservationResult(false, names);

            CommitLocked(next => next[roomId] = supporterId);
            return new SupporterRoomNameReservationResult(true, GetNamesLocked(supporterId));
        }
    }

    /// <summary>
    /// Granted is true when the supporter held the name and it was released.
    /// </summary>
    internal SupporterRoomNameReservationResult Release(string supporterId, string roomId)
    {
        lock (sync)
        {
            bool released = ownerByRoomId.TryGetValue(roomId, out string? owner)
                && string.Equals(owner, supporterId, StringComparison.Ordinal);
            if (released)
                CommitLocked(next => next.Remove(roomId));

            return new SupporterRoomNameReservationResult(released, GetNamesLocked(supporterId));
        }
    }

    internal IReadOnlyList<string> ReleaseAll(string supporterId)
    {
        lock (sync)
        {
            List<string> released = GetNamesLocked(supporterId);
            if (released.Count == 0)
                return released;

            CommitLocked(next =>
            {
                foreach (string roomId in released)
                    next.Remove(roomId);
            });
            return released;
        }
    }

    private List<string> GetNamesLocked(string supporterId) =>
        ownerByRoomId
            .Where(entry => string.Equals(entry.Value, supporterId, StringComparison.Ordinal))
            .Select(entry => entry.Key)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Applies the change to a copy, writes it to a temporary file moved over the state file, and
    /// only then replaces the in-memory map, so a failed write throws and changes nothing.
    /// </summary>
    private void CommitLocked(Action<Dictionary<string, string>> change)
    {
        var next = new Dictionary<string, string>(ownerByRoomId, StringComparer.OrdinalIgnoreCase);
        change(next);
        string tempPath = statePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(next));
        File.Move(tempPath, statePath, overwrite: true);
        ownerByRoomId = next;
    }
}
