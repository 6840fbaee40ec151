using System.Text.Json;

namespace ValraLor;

internal sealed record RoomSlotReservationSnapshot(int ReservedSlotCount, DateTimeOffset? NextAvailableAtUtc);

internal sealed record RoomSlotReservationResult(bool Granted, DateTimeOffset? NextAvailableAtUtc);

/// <summary>
/// Persists the end time of every reserved room slot in "room-slot-reservations.json", a JSON
/// array of UTC timestamps. A slot is held while its end lies in the future; there is no release.
/// All state is guarded by sync.
/// </summary>
internal sealed class RoomSlotReservationStore
{
    private readonly object sync = new();
    private readonly string statePath;
    private List<DateTimeOffset> reservedUntilUtc;

    internal RoomSlotReservationStore(string dataDirectory)
    {
        statePath = Path.Combine(dataDirectory, "room-slot-reservations.json");
        reservedUntilUtc = File.Exists(statePath)
            ? JsonSerializer.Deserialize<List<DateTimeOffset>>(File.ReadAllText(statePath)) ?? []
            : [];
    }

    internal RoomSlotReservationSnapshot GetSnapshot(int maxConcurrentRooms)
    {
        lock (sync)
        {
            List<DateTimeOffset> active = GetActiveLocked(DateTimeOffset.UtcNow);
            return new RoomSlotReservationSnapshot(active.Count, GetNextAvailable(active, maxConcurrentRooms));
        }
    }

    /// <summary>
    /// The slot is written to disk before Granted is returned. A failed write throws and leaves
    /// the slot unreserved.
    /// </summary>
    internal RoomSlotReservationResult TryReserveSlot(int maxConcurrentRooms, DateTimeOffset reservedUntilUtc)
    {
        lock (sync)
        {
            List<DateTimeOffset> active = GetActiveLocked(DateTimeOffset.UtcNow);
            if (active.Count >= maxConcurrentRooms)
                return new RoomSlotReservationResult(false, GetNextAvailable(active, maxConcurrentRooms));

            // Expired slots are dropped from the file with this write.
            active.Add(reservedUntilUtc.ToUniversalTime());
            string tempPath = statePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(active));
            File.Move(tempPath, statePath, overwrite: true);
            this.reservedUntilUtc = active;
            return new RoomSlotReservationResult(true, null);
        }
    }

    private List<DateTimeOffset> GetActiveLocked(DateTimeOffset nowUtc) =>
        reservedUntilUtc.Where(until => until > nowUtc).Order().ToList();

    /// <summary>
    /// Null while a slot is free. Otherwise the time at which enough slots have ended for one to
    /// be free: with 3 active slots and a limit of 2, the second-earliest end.
    /// </summary>
    private static DateTimeOffset? GetNextAvailable(List<DateTimeOffset> activeAscending, int maxConcurrentRooms)
    {
        if (activeAscending.Count == 0 || activeAscending.Count < maxConcurrentRooms)
            return null;

        return activeAscending[Math.Min(activeAscending.Count - maxConcurrentRooms, activeAscending.Count - 1)];
    }
}
