/*
 * Exercises the file-backed stores for trial state, supporter restrictions and room slot
 * reservations directly, without starting a server. Each test writes or reads JSON files in its
 * own temporary directory, made without a certificate and deleted in Dispose.
 */
using System.Text.Json;
using FsRdpLicensing;
using Xunit;

namespace ValraLor.Tests;

/// <summary>The rules the trial, the supporter restrictions and the room slots rest on.</summary>
public sealed class StoreRuleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with its own empty
    /// directory.
    /// </summary>
    private readonly string directory = ServerHarness.NewDataDirectory(withCertificate: false);

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void TrialState_KeepsFirstStartAcrossRestarts_AndAClockTurnedBackDoesNotExtendIt()
    {
        var firstStart = new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero);
        var store = new TrialStateStore(directory);
        // The second Advance moves the stored last-seen time to day 5.
        store.Advance(firstStart);
        store.Advance(firstStart.AddDays(5));

        var restarted = new TrialStateStore(directory);
        // A fresh store reads the file back; asked with day 1, it still returns day 5, so the
        // last-seen time never moves backwards when the clock does.
        Assert.Equal(firstStart.AddDays(5), restarted.Advance(firstStart.AddDays(1)));
        Assert.Equal(firstStart, restarted.FirstStartUtc);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("""{"FirstStartUtc":"2026-03-10T00:00:00+00:00","LastSeenUtc":"2026-03-01T00:00:00+00:00"}""")]
    public void TrialState_CorruptStateMakesTheTrialUnusable(string content)
    {
        // The third row is valid JSON, but its first start lies nine days after its last-seen
        // time, which the store also treats as corrupt.
        string path = Path.Combine(directory, "trial-state.json");
        File.WriteAllText(path, content);

        var store = new TrialStateStore(directory);
        Assert.False(store.IsUsable);
        // An unusable store answers with DateTimeOffset.MaxValue, and the check below shows it
        // leaves the file exactly as written.
        Assert.Equal(DateTimeOffset.MaxValue, store.Advance(DateTimeOffset.UtcNow));
        Assert.Equal(content, File.ReadAllText(path));
    }

    [Theory]
    [InlineData("BLOCKED", "blocked")]
    [InlineData("LATER", "not-yet-valid")]
    [InlineData("OVER", "expired")]
    [InlineData("BROKEN", "blocked")]
    [InlineData("twice", "blocked")]
    [InlineData("NOW", "valid")]
    [InlineData("UNLISTED", "valid")]
    public void SupporterRestriction_Evaluate(string supporterId, string expectedWireState)
    {
        // Entries cover a blocked id, one not yet valid, one expired, one with a misspelt field,
        // two ids that differ only in case, and one valid window; UNLISTED has no entry and is
        // expected to be valid.
        File.WriteAllText(Path.Combine(directory, "supporter-restrictions.json"), """
            [
              {"SupporterId": "BLOCKED", "Blocked": true, "ValidFrom": "2020-01-01", "ValidTo": "2030-01-01"},
              {"SupporterId": "LATER", "ValidFrom": "2026-07-01T00:00:00Z"},
              {"SupporterId": "OVER", "ValidTo": "2026-05-01T00:00:00Z"},
              {"SupporterId": "BROKEN", "Blokced": false},
              {"SupporterId": "TWICE", "ValidTo": "2026-05-01"},
              {"SupporterId": "twice", "Blocked": true},
              {"SupporterId": "NOW", "ValidFrom": "2026-05-01", "ValidTo": "2026-07-01"}
            ]
            """);
        // The evaluation time lies after OVER's end, before LATER's start and inside NOW's window.
        var now = new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

        Assert.Equal(expectedWireState, new SupporterRestrictionStore(directory).Evaluate(supporterId, now).WireState);
    }

    [Fact]
    public void SupporterRestriction_AFileThatIsNotAnArrayIsRefused()
    {
        // A single object instead of a JSON array makes the constructor throw
        // InvalidDataException.
        File.WriteAllText(Path.Combine(directory, "supporter-restrictions.json"), """{"SupporterId": "S1"}""");

        Assert.Throws<InvalidDataException>(() => new SupporterRestrictionStore(directory));
    }

    [Fact]
    public void RoomSlots_CountOnlyActiveReservations_AndNameTheNextFreeSlot()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The reservations expire two hours ahead, one hour in the past and one hour ahead; the
        // past one no longer counts, leaving two active.
        File.WriteAllText(Path.Combine(directory, "room-slot-reservations.json"),
            JsonSerializer.Serialize(new[] { now.AddHours(2), now.AddHours(-1), now.AddHours(1) }));
        var store = new RoomSlotReservationStore(directory);

        // With three slots one is still free, so there is no next-free time; with two, the
        // earliest expiry at +1 h frees one; with one slot both must expire, so +2 h.
        Assert.Equal(new RoomSlotReservationSnapshot(2, null), store.GetSnapshot(3));
        Assert.Equal(new RoomSlotReservationSnapshot(2, now.AddHours(1)), store.GetSnapshot(2));
        Assert.Equal(new RoomSlotReservationSnapshot(2, now.AddHours(2)), store.GetSnapshot(1));

        // A full store refuses and names when a slot frees; with capacity 3 the reservation is
        // granted, and a new store reading the same file sees all three.
        Assert.Equal(new RoomSlotReservationResult(false, now.AddHours(1)), store.TryReserveSlot(2, now.AddHours(3)));
        Assert.True(store.TryReserveSlot(3, now.AddHours(3)).Granted);
        Assert.Equal(3, new RoomSlotReservationStore(directory).GetSnapshot(3).ReservedSlotCount);
    }
}
