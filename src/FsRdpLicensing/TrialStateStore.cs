using System.Text.Json;

namespace FsRdpLicensing;

/// <summary>
/// Keeps the trial's first start and the highest clock value seen in the data directory. Advance
/// never goes backwards, so turning the clock back does not lengthen the trial. State that cannot
/// be read or written makes the trial unusable; it is never started again. The caller
/// (ServerLicenseManager) holds its lock around every call.
/// </summary>
internal sealed class TrialStateStore
{
    private const string StateFileName = "trial-state.json";

    private DateTimeOffset? firstStartUtc;
    private DateTimeOffset highWaterUtc;

    public string StatePath { get; }
    public bool IsUsable => UnusableReason is null;
    public string? UnusableReason { get; private set; }
    public DateTimeOffset FirstStartUtc => firstStartUtc ?? highWaterUtc;

    public TrialStateStore(string directory)
    {
        StatePath = Path.Combine(directory, StateFileName);
        try
        {
            if (!File.Exists(StatePath))
                return;
            var state = JsonSerializer.Deserialize<TrialState>(File.ReadAllText(StatePath))
                ?? throw new InvalidDataException("The trial state file is empty.");
            if (state.LastSeenUtc < state.FirstStartUtc)
                throw new InvalidDataException("The trial state file is inconsistent.");
            firstStartUtc = state.FirstStartUtc;
            highWaterUtc = state.LastSeenUtc;
        }
        catch (Exception ex)
        {
            UnusableReason = $"The trial state in {StatePath} could not be read: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns max(now, highest value seen so far) and records it. A failed write makes the store
    /// unusable and returns DateTimeOffset.MaxValue, so the trial is judged over.
    /// </summary>
    public DateTimeOffset Advance(DateTimeOffset now)
    {
        if (!IsUsable)
            return DateTimeOffset.MaxValue;
        now = now.ToUniversalTime();
        if (firstStartUtc is not null && now <= highWaterUtc)
            return highWaterUtc;

        firstStartUtc ??= now;
        highWaterUtc = now;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            var temporaryPath = StatePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new TrialState(firstStartUtc.Value, highWaterUtc)));
            File.Move(temporaryPath, StatePath, true);
        }
        catch (Exception ex)
        {
            UnusableReason = $"The trial state in {StatePath} could not be written: {ex.Message}";
            return DateTimeOffset.MaxValue;
        }
        return highWaterUtc;
    }

    private sealed record TrialState(DateTimeOffset FirstStartUtc, DateTimeOffset LastSeenUtc);
}
