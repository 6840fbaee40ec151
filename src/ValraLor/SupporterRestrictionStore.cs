using System.Globalization;
using System.Text.Json;

namespace ValraLor;

internal sealed record SupporterRestrictionListing(
    string SupporterId,
    SupporterRestriction Restriction,
    DateTimeOffset? ValidFrom,
    DateTimeOffset? ValidTo,
    bool Malformed,
    string? Note);

/// <summary>
/// WireState is sent to the client as SupporterLicenseState: "valid", "blocked", "expired" or
/// "not-yet-valid".
/// </summary>
internal sealed record SupporterRestrictionOutcome(SupporterRestriction Restriction, string WireState, string? Note)
{
    /// <summary>
    /// No supporter key was recognised, so no restriction applies.
    /// </summary>
    internal static SupporterRestrictionOutcome Unrestricted { get; } =
        new(SupporterRestriction.NoKeyconfigured, "none", null);
}

/// <summary>
/// Reads the operator's restriction list "supporter-restrictions.json" in the data directory and
/// never writes it. The file is a JSON array of entries such as
/// { "SupporterId": "S1", "Blocked": false, "ValidFrom": "2025-01-01", "ValidTo": "2025-12-31T23:59Z", "Note": "..." };
/// every field but SupporterId may be left out or null, and times without an offset are UTC. An
/// entry that cannot be read is kept as blocked and malformed. The file is read again whenever its
/// write time or length changes; a file that is not a JSON array throws. A missing file means no
/// restrictions. Supporter ids compare case-insensitively. All state is guarded by sync.
/// </summary>
internal sealed class SupporterRestrictionStore
{
    private sealed record Entry(
        string SupporterId,
        bool Blocked,
        DateTimeOffset? ValidFrom,
        DateTimeOffset? ValidTo,
        bool Malformed,
        string? Note);

    private readonly object sync = new();
    private List<Entry> entries = [];
    private (bool Exists, DateTime WriteTimeUtc, long Length) loadedStamp = (false, default, 0);

    internal SupporterRestrictionStore(string dataDirectory)
    {
        StatePath = Path.Combine(Path.GetFullPath(dataDirectory), "supporter-restrictions.json");
        // The initial stamp equals a missing file, so only an existing file is read here.
        RefreshLocked();
    }

    internal string StatePath { get; }

    internal string Describe()
    {
        lock (sync)
        {
            RefreshLocked();
            if (!loadedStamp.Exists)
                return "no restriction file, all supporter keys unrestricted";

            int malformed = entries.Count(entry => entry.Malformed);
            return $"{entries.Count} entr{(entries.Count == 1 ? "y" : "ies")}" +
                (malformed > 0 ? $", {malformed} malformed (treated as blocked)" : "");
        }
    }

    internal IReadOnlyList<SupporterRestrictionListing> List(DateTimeOffset now)
    {
        lock (sync)
        {
            RefreshLocked();
            return entries
                .Select(entry => new SupporterRestrictionListing(
                    entry.SupporterId,
                    Evaluate(entry, now).Restriction,
                    entry.ValidFrom,
                    entry.ValidTo,
                    entry.Malformed,
                    entry.Note))
                .ToList();
        }
    }

    /// <summary>
    /// An id without an entry is Active. With several entries for one id, a blocked one wins,
    /// otherwise the first restricting one.
    /// </summary>
    internal SupporterRestrictionOutcome Evaluate(string supporterId, DateTimeOffset now)
    {
        lock (sync)
        {
            RefreshLocked();
            return entries
                .Where(entry => string.Equals(entry.SupporterId, supporterId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(entry => entry.Blocked)
                .Select(entry => Evaluate(entry, now))
                .FirstOrDefault(outcome => outcome.Restriction != SupporterRestriction.Active)
                ?? new SupporterRestrictionOutcome(SupporterRestriction.Active, "valid", null);
        }
    }

    private static SupporterRestrictionOutcome Evaluate(Entry entry, DateTimeOffset now)
    {
        if (entry.Blocked)
            return new SupporterRestrictionOutcome(SupporterRestriction.Blocked, "blocked", entry.Note);
        if (entry.ValidFrom is { } validFrom && now < validFrom)
            return new SupporterRestrictionOutcome(SupporterRestriction.NotYetValid, "not-yet-valid", entry.Note);
        if (entry.ValidTo is { } validTo && now > validTo)
            return new SupporterRestrictionOutcome(SupporterRestriction.Expired, "expired", entry.Note);
        return new SupporterRestrictionOutcome(SupporterRestriction.Active, "valid", entry.Note);
    }

    /// <summary>
    /// Reloads when the file appeared, disappeared or changed its write time or length. A failed
    /// read throws and keeps the old stamp, so the next call tries again.
    /// </summary>
    private void RefreshLocked()
    {
        var file = new FileInfo(StatePath);
        (bool, DateTime, long) stamp = file.Exists ? (true, file.LastWriteTimeUtc, file.Length) : (false, default, 0);
        if (stamp == loadedStamp)
            return;

        List<Entry> loaded = [];
        string json = file.Exists ? File.ReadAllText(StatePath) : string.Empty;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                    throw new JsonException("The top level must be a JSON array.");
                int index = 0;
                foreach (JsonElement element in document.RootElement.EnumerateArray())
                    loaded.Add(ReadEntry(element, ++index));
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException($"The supporter restriction file is invalid: {StatePath}: {ex.Message}", ex);
            }
        }

        entries = loaded;
        loadedStamp = stamp;
    }

    /// <summary>
    /// Unknown fields count as malformed, so a misspelt "Blocked" cannot silently unblock anyone.
    /// </summary>
    private static Entry ReadEntry(JsonElement element, int index)
    {
        string? supporterId = null;
        bool blocked = false;
        DateTimeOffset? validFrom = null;
        DateTimeOffset? validTo = null;
        string? note = null;
        string? problem = element.ValueKind == JsonValueKind.Object ? null : "not a JSON object";

        if (problem is null)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                JsonElement value = property.Value;
                switch (property.Name.ToLowerInvariant())
                {
                    case "supporterid" when value.ValueKind == JsonValueKind.String:
                        supporterId = value.GetString()!.Trim();
                        break;
                    case "blocked" when value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                        blocked = value.GetBoolean();
                        break;
                    case "blocked" when value.ValueKind == JsonValueKind.Null:
                    case "validfrom" when value.ValueKind == JsonValueKind.Null:
                    case "validto" when value.ValueKind == JsonValueKind.Null:
                    case "note" when value.ValueKind == JsonValueKind.Null:
                        break;
                    case "validfrom" when TryReadDate(value, out DateTimeOffset parsedFrom):
                        validFrom = parsedFrom;
                        break;
                    case "validto" when TryReadDate(value, out DateTimeOffset parsedTo):
                        validTo = parsedTo;
                        break;
                    case "note" when value.ValueKind == JsonValueKind.String:
                        note = value.GetString();
                        break;
                    default:
                        problem ??= $"unreadable field \"{property.Name}\"";
                        break;
                }
            }

            if (string.IsNullOrEmpty(supporterId))
                problem ??= "missing SupporterId";
            else if (validFrom > validTo)
                problem ??= "ValidFrom is after ValidTo";
        }

        if (problem is null)
            return new Entry(supporterId!, blocked, validFrom, validTo, false, note);

        // The note explains the problem; the operator's own note follows when there is one.
        return new Entry(
            string.IsNullOrEmpty(supporterId) ? $"(entry {index})" : supporterId,
            true,
            validFrom,
            validTo,
            true,
            "malformed: " + problem + (string.IsNullOrEmpty(note) ? "" : "; " + note));
    }

    private static bool TryReadDate(JsonElement value, out DateTimeOffset date)
    {
        date = default;
        return value.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(
                value.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out date);
    }
}
