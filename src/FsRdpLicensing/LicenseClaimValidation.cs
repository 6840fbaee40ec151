/*
 * Range and format checks on a decoded license payload, each returning only a bool so that callers
 * can attach their own error text. HasValidUsageLimits passes only when the regular room limits,
 * the supporter list, the security policy and the demo limits all pass. The two TryNormalize
 * methods trim and canonicalize a value, and their callers compare the result with the raw value
 * to require input that is already canonical.
 */
using System.Globalization;

namespace FsRdpLicensing;

internal static class LicenseClaimValidation
{
    public static bool IsSupportedSchemaVersion(int schemaVersion)
    {
        // Only schema version 1 is accepted.
        return schemaVersion >= 1 && schemaVersion <= 1;
    }

    public static bool HasValidUsageLimits(LicensePayload license)
    {
        // A nonzero cooldown needs a nonzero room duration: a duration of 0 with a cooldown of 5
        // fails, while 0 with 0, or 60 with 5, passes.
        var regularLimits =
            license.MaxConcurrentRooms >= 1
            && license.MaxConcurrentRooms <= 10000
            && license.MaxParticipantsPerRoom >= 1
            && license.MaxParticipantsPerRoom <= 10000
            && license.MaxRoomDurationMinutes >= 0
            && license.MaxRoomDurationMinutes <= 525600
            && license.RoomSlotCooldownMinutes >= 0
            && license.RoomSlotCooldownMinutes <= 525600
            && (license.MaxRoomDurationMinutes > 0 || license.RoomSlotCooldownMinutes == 0);

        var supporterLicensesValid =
            HasValidSupporterLicenses(license.SupporterLicenses)
            && HasValidSecurityPolicy(license.SecurityPolicy);

        return regularLimits
            && supporterLicensesValid
            && HasValidDemoLimits(license);
    }

    public static bool HasValidDemoLimits(LicensePayload license)
    {
        // With demo mode off, the demo fields are not inspected, so even out-of-range values there
        // pass.
        if (!license.DemoModeEnabled)
        {
            return true;
        }

        // Demo limits must also fit inside the regular ones. The duration comparison is skipped
        // when MaxRoomDurationMinutes is 0, so a 60-minute demo passes with a regular duration of
        // 0 but fails with one of 30.
        var demoLimitsAreValid =
            license.MaxConcurrentDemoRooms >= 1
            && license.MaxConcurrentDemoRooms <= 100
            && license.MaxDemoParticipantsPerRoom >= 2
            && license.MaxDemoParticipantsPerRoom <= 100
            && license.MaxDemoViewersPerRoom >= 1
            && license.MaxDemoViewersPerRoom <= 100
            && license.DemoRoomDurationMinutes >= 1
            && license.DemoRoomDurationMinutes <= 60
            && license.DemoJoinWindowMinutes >= 1
            && license.DemoJoinWindowMinutes <= 60
            && license.DemoRoomCooldownMinutes >= 0
            && license.DemoRoomCooldownMinutes <= 10080
            && license.MaxConcurrentDemoRooms <= license.MaxConcurrentRooms
            && license.MaxDemoParticipantsPerRoom <= license.MaxParticipantsPerRoom
            && (license.MaxRoomDurationMinutes == 0
                || license.DemoRoomDurationMinutes <= license.MaxRoomDurationMinutes);
        return demoLimitsAreValid;
    }

    private static bool HasValidSupporterLicenses(IReadOnlyCollection<SupporterLicenseClaim>? supporters)
    {
        // A null, empty or over-1000-entry list fails, so a valid license needs at least one
        // supporter.
        if (supporters is null
            || supporters.Count < 1
            || supporters.Count > 1000)
        {
            return false;
        }

        // Both sets fill as a side effect of the All below, which stops at the first failing
        // entry. Add returns false for a repeated ID or hash, so any duplicate fails the whole
        // list.
        var supporterIds = new HashSet<string>(StringComparer.Ordinal);
        var keyHashes = new HashSet<string>(StringComparer.Ordinal);
        return supporters.All(supporter =>
            supporter is not null
            && supporter.SupporterId.Length >= 1
            && supporter.SupporterId.Length <= 32
            && supporter.SupporterId.All(character =>
                char.IsAsciiLetterOrDigit(character) || character == '-')
            && supporter.KeyHash.Length == 64
            && supporter.KeyHash.All(Uri.IsHexDigit)
            && supporter.KeyHash == supporter.KeyHash.ToUpperInvariant()
            && supporterIds.Add(supporter.SupporterId)
            && keyHashes.Add(supporter.KeyHash));
    }

    private static bool HasValidSecurityPolicy(LicenseSecurityPolicy? policy)
    {
        return policy is not null
            && policy.MaxInvalidRoomIdAttemptsPerClient >= 1
            && policy.MaxInvalidRoomIdAttemptsPerClient <= 10000
            && policy.ClientLockoutMinutes >= 1
            && policy.ClientLockoutMinutes <= 10080
            && policy.MaxInvalidRoomIdAttemptsPerIp >= 1
            && policy.MaxInvalidRoomIdAttemptsPerIp <= 10000
            && policy.MaxInvalidRoomIdAttemptsPerIp >= policy.MaxInvalidRoomIdAttemptsPerClient
            && policy.IpLockoutMinutes >= 1
            && policy.IpLockoutMinutes <= 10080;
    }

    public static bool TryNormalizeCustomerId(string? value, out string normalized)
    {
        // A null value becomes empty and then fails the length check.
        normalized = value?.Trim() ?? string.Empty;
        return normalized.Length >= 1
            && normalized.Length <= 200
            && !normalized.Any(char.IsControl);
    }

    public static bool TryNormalizeServerHost(string? value, out string normalized)
    {
        // " host.example. " becomes "host.example". A value containing "//", such as a URL with a
        // scheme, is rejected before IDN mapping.
        normalized = value?.Trim().TrimEnd('.') ?? string.Empty;

        if (normalized.Length == 0 || normalized.Contains("//", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            // IdnMapping converts Unicode labels to ASCII and throws ArgumentException on input it
            // cannot map, which becomes a rejection with an empty out value.
            normalized = new IdnMapping()
                .GetAscii(normalized)
                .ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            normalized = string.Empty;
            return false;
        }

        // The name must contain a dot and be a DNS name to Uri.CheckHostName, so "localhost" or an
        // IPv4 address fails. Each label must be 1–63 ASCII letters, digits or hyphens, with no
        // hyphen at either end; "a..b" fails on its empty label.
        return normalized.Length <= 253
            && normalized.Contains('.', StringComparison.Ordinal)
            && Uri.CheckHostName(normalized) == UriHostNameType.Dns
            && normalized.Split('.').All(label =>
                label.Length > 0
                && label.Length <= 63
                && label[0] != '-'
                && label[label.Length - 1] != '-'
                && label.All(character =>
                    char.IsAsciiLetterOrDigit(character)
                    || character == '-'));
    }
}
