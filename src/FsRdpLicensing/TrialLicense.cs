/*
 * Builds the fixed trial license as a LicensePayload whose validity starts at the given
 * first-start time and lasts TrialDays days, with hard-coded room, participant and lockout limits
 * taken from the constants here.
 */
namespace FsRdpLicensing;

/// <summary>試用授權固定界線。</summary>
internal static class TrialLicense
{
    /// <summary>試用固定 30 天，自首次啟動起算；<c>MaxConcurrentRooms</c>＝1（同時只能開 1 個房間）。</summary>
    internal const int TrialDays = 30;

    internal const string TrialCustomerId = "TRIAL";
    /// <summary>
    /// Copied unchanged into the payload along with MaxParticipantsPerRoom and RoomDurationMinutes.
    /// </summary>
    internal const int MaxConcurrentRooms = 1;
    internal const int MaxParticipantsPerRoom = 5;

    /// <summary>單一房間存活上限，固定 1 天（1440 分鐘）。</summary>
    internal const int RoomDurationMinutes = 1440;

    /// <summary>兩次開房之間的最短間隔為 0。</summary>
    internal const int RoomSlotCooldownMinutes = 0;

    /// <summary>
    /// These four lockout values are private, so they reach callers only through the SecurityPolicy
    /// that Create builds.
    /// </summary>
    private const int MaxInvalidRoomIdAttemptsPerClient = 10;
    private const int ClientLockoutMinutes = 60;
    private const int MaxInvalidRoomIdAttemptsPerIp = 100;
    private const int IpLockoutMinutes = 60;

    /// <summary>試用授權固定許可 ID。</summary>
    private static readonly Guid TrialLicenseId = new("00000000-0000-0000-0000-00000000714a");

    /// <summary>
    /// 建立固定試用授權：<c>validFrom</c>＝首次啟動，
    /// <c>validTo</c>＝首次啟動＋<see cref="TrialDays"/> 天。
    /// </summary>
    internal static LicensePayload Create(Guid installationId, DateTimeOffset firstStartUtc)
    {
        // Converting to UTC gives IssuedAt, ValidFrom and ValidUntil a zero offset; a start at
        // 09:00 +08:00 becomes 01:00 +00:00, and ValidUntil is 01:00 +00:00 thirty days later.
        var from = firstStartUtc.ToUniversalTime();
        // GraceDays is 0, so validity ends exactly at ValidUntilUtc; LicensedServerHost is empty
        // and the payload carries the caller's installationId.
        return new LicensePayload
        {
            SchemaVersion = 1,
            LicenseId = TrialLicenseId,
            Product = "ValraLor",
            CustomerId = TrialCustomerId,
            LicensedServerHost = string.Empty,
            ServerInstallationId = installationId,
            IssuedAtUtc = from,
            ValidFromUtc = from,
            ValidUntilUtc = from.AddDays(TrialDays),
            GraceDays = 0,
            MaxConcurrentRooms = MaxConcurrentRooms,
            MaxParticipantsPerRoom = MaxParticipantsPerRoom,
            MaxRoomDurationMinutes = RoomDurationMinutes,
            RoomSlotCooldownMinutes = RoomSlotCooldownMinutes,
            SupporterLicenses = [],
            SecurityPolicy = new LicenseSecurityPolicy
            {
                MaxInvalidRoomIdAttemptsPerClient = MaxInvalidRoomIdAttemptsPerClient,
                ClientLockoutMinutes = ClientLockoutMinutes,
                MaxInvalidRoomIdAttemptsPerIp = MaxInvalidRoomIdAttemptsPerIp,
                IpLockoutMinutes = IpLockoutMinutes
            },
            WebGatewayEnabled = true,
            SessionRecordingEnabled = true,
            TranscriptionEnabled = true,
            DemoModeEnabled = false
        };
    }
}
