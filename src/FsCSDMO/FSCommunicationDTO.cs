/*
 * Defines the one JSON shape used for messages, plus the room listings it can nest. A sender fills
 * in only the properties its Action needs and turns the object into text with JsonSerialize.
 * Because JsonSerialize passes no settings, every other property is still written with its default
 * value, so each message carries the full set of keys. OwnedRooms holds OwnedRoomInfo objects, and
 * each of those holds OwnedRoomParticipant entries. Newtonsoft serializes these nested types by
 * their public property names even though they carry no attributes.
 */
using Newtonsoft.Json;

namespace FsCSDMO;

/// <summary>
/// One JSON message on the main, audio and gateway connections. Property names go on the wire
/// as written here.
/// </summary>
internal class FSCommunicationDTO
{
    /// <summary>
    /// Audio-port actions; only their names are sent (nameof).
    /// </summary>
    public enum Actions
    {
        /// <summary>
        /// These values go out as text. For example, Action = nameof(Actions.AUDIO_READY) gives
        /// "AUDIO_READY". Reordering or renumbering the members changes nothing on the wire, but
        /// renaming one does.
        /// </summary>
        AUDIO_CONNECT,
        AUDIO_READY,
    }

    // Envelope
    [JsonProperty] public string Action { get; set; } = string.Empty;
    [JsonProperty] public string RoomId { get; set; } = string.Empty;
    /// <summary>
    /// Newtonsoft writes Guid properties as the 36-character hyphenated string form.
    /// </summary>
    [JsonProperty] public Guid ClientId { get; set; }
    [JsonProperty] public string ComputerName { get; set; } = string.Empty;
    [JsonProperty] public string? DisplayName { get; set; }
    [JsonProperty] public string? ChatMessage { get; set; }

    // Handshake and requests
    [JsonProperty] public Guid ClientInstallationId { get; set; }
    [JsonProperty] public string? Secret { get; set; }
    [JsonProperty] public int ProtocolVersion { get; set; }
    [JsonProperty] public string? ClientPlatform { get; set; }
    [JsonProperty] public bool AudioOnly { get; set; }
    [JsonProperty] public string? SupporterKey { get; set; }
    [JsonProperty] public string? RoomPin { get; set; }
    [JsonProperty] public string? DemoRoomToken { get; set; }
    [JsonProperty] public string? AudioSessionToken { get; set; }
    [JsonProperty] public bool GuestAutoShare { get; set; }
    [JsonProperty] public bool KeepRoomOpen { get; set; }
    [JsonProperty] public string? OwnerSecretHash { get; set; }
    [JsonProperty] public string? OwnerSecretSalt { get; set; }
    [JsonProperty] public string ParticipantName { get; set; } = string.Empty;

    // Role
    [JsonProperty] public string? SupporterId { get; set; }
    [JsonProperty] public string? SupporterLicenseState { get; set; }
    [JsonProperty] public bool IsSupporter { get; set; }
    [JsonProperty] public bool IsRoomOwner { get; set; }
    [JsonProperty] public bool IsDemoRoom { get; set; }
    [JsonProperty] public bool IsTrialRoom { get; set; }
    [JsonProperty] public bool IsWebViewer { get; set; }
    [JsonProperty] public bool IsBroadcastViewer { get; set; }

    // Chat and targets
    [JsonProperty] public Guid TargetClientId { get; set; }
    [JsonProperty] public string? TargetRoomId { get; set; }
    [JsonProperty] public string? FromRoomId { get; set; }
    [JsonProperty] public bool ToRoomOwner { get; set; }
    [JsonProperty] public Guid ChatMessageId { get; set; }
    [JsonProperty] public string? ChatTranslationLanguage { get; set; }
    [JsonProperty] public bool TranslateChat { get; set; }

    // Audio and media state
    [JsonProperty] public bool MicrophoneLive { get; set; }
    [JsonProperty] public bool SpeakerLive { get; set; }
    [JsonProperty] public bool MicrophoneMutedByOwner { get; set; }
    [JsonProperty] public bool SpeakerMutedByOwner { get; set; }
    [JsonProperty] public bool CameraDesired { get; set; }
    [JsonProperty] public Guid CurrentSharerId { get; set; }
    /// <summary>
    /// This uses the same 64-bit width as the revision at bytes 20-27 of a Media-V2 frame, so one
    /// value fits in either place unchanged.
    /// </summary>
    [JsonProperty] public long MediaRevision { get; set; }
    [JsonProperty] public string? RoomMediaMode { get; set; }
    /// <summary>
    /// A null list is written as JSON null and an empty list as [], so the two cases stay distinct
    /// on the wire.
    /// </summary>
    [JsonProperty] public List<Guid>? CameraParticipantIds { get; set; }
    [JsonProperty] public int? MaxActiveCameras { get; set; }

    // Cursor, as fractions 0..1 of the shared screen
    [JsonProperty] public double CursorX { get; set; }
    [JsonProperty] public double CursorY { get; set; }

    // Clipboard
    [JsonProperty] public Guid ClipboardRequestId { get; set; }
    [JsonProperty] public string? ClipboardRtf { get; set; }
    [JsonProperty] public string? ClipboardHtml { get; set; }
    [JsonProperty] public string? ClipboardError { get; set; }

    // Web viewers
    [JsonProperty] public Guid CommunicationGrantId { get; set; }
    [JsonProperty] public string? CommunicationGrantToken { get; set; }
    [JsonProperty] public bool CommunicationAllowed { get; set; }
    [JsonProperty] public bool ChatAllowed { get; set; }
    [JsonProperty] public bool MicrophoneAllowed { get; set; }
    [JsonProperty] public bool WebViewersAllowed { get; set; }
    [JsonProperty] public bool AutoAllowCommunication { get; set; }
    [JsonProperty] public string? AwayRoomOwnerName { get; set; }
    [JsonProperty] public bool BroadcastActive { get; set; }
    [JsonProperty] public int BroadcastViewerCount { get; set; }

    // Room lifetime and replies
    [JsonProperty] public string? RoomCloseReason { get; set; }
    /// <summary>
    /// Newtonsoft writes DateTimeOffset as ISO 8601 text that includes the offset, so the receiver
    /// recovers the same instant whatever its time zone. The nullable ints next to it are written
    /// as null when unset.
    /// </summary>
    [JsonProperty] public DateTimeOffset? RoomExpiresAtUtc { get; set; }
    [JsonProperty] public int? RoomRemainingSeconds { get; set; }
    [JsonProperty] public DateTimeOffset? RoomSlotAvailableAtUtc { get; set; }
    [JsonProperty] public int? RoomSlotRemainingSeconds { get; set; }
    [JsonProperty] public int? RetryAfterSeconds { get; set; }
    [JsonProperty] public string? ServerVersion { get; set; }
    [JsonProperty] public string? LatestClientVersion { get; set; }
    [JsonProperty] public string? UpdateDownloadUrl { get; set; }
    [JsonProperty] public List<OwnedRoomInfo>? OwnedRooms { get; set; }
    [JsonProperty] public List<string>? ReservedRoomIds { get; set; }
    [JsonProperty] public List<string>? OwnerSecretRoomIds { get; set; }

    // Transcript and language
    [JsonProperty] public string? TranscriptText { get; set; }
    [JsonProperty] public string? TranscriptLanguage { get; set; }
    [JsonProperty] public long TranscriptSegmentId { get; set; }
    [JsonProperty] public bool TranscriptFinal { get; set; }
    [JsonProperty] public string? SpokenLanguage { get; set; }

    // Licence metadata
    [JsonProperty] public string? LicensedTo { get; set; }
    [JsonProperty] public string? LicensedServerHost { get; set; }
    [JsonProperty] public string? LicenseState { get; set; }
    [JsonProperty] public DateTimeOffset? LicenseValidUntilUtc { get; set; }
    [JsonProperty] public int? LicenseMaxConcurrentRooms { get; set; }
    [JsonProperty] public int? LicenseMaxParticipantsPerRoom { get; set; }
    [JsonProperty] public int? LicenseMaxRoomDurationMinutes { get; set; }
    [JsonProperty] public int? LicenseRoomSlotCooldownMinutes { get; set; }
    [JsonProperty] public bool WebGatewayAvailable { get; set; }
    [JsonProperty] public string? WebViewerUrl { get; set; }
    [JsonProperty] public bool SessionRecordingAvailable { get; set; }
    [JsonProperty] public bool TranscriptionAvailable { get; set; }
    [JsonProperty] public bool DemoModeAvailable { get; set; }
    [JsonProperty] public int? DemoJoinWindowMinutes { get; set; }
    [JsonProperty] public int? DemoRoomDurationMinutes { get; set; }
    [JsonProperty] public int? DemoMaxParticipants { get; set; }
    [JsonProperty] public string? LicenseInfoUrl { get; set; }
    [JsonProperty] public int? LicenseSupporterCount { get; set; }
    [JsonProperty] public int? LicenseMaxInvalidRoomIdAttemptsPerClient { get; set; }
    [JsonProperty] public int? LicenseClientLockoutMinutes { get; set; }

    /// <summary>
    /// Uses Newtonsoft defaults with no settings: names are unchanged, nulls are included and there
    /// is no indentation, so the result is one line of compact JSON.
    /// </summary>
    public string JsonSerialize() => JsonConvert.SerializeObject(this);
}

/// <summary>
/// One room of a multi-room supporter, as listed in OWNED_ROOMS.
/// </summary>
internal class OwnedRoomInfo
{
    public string RoomId { get; set; } = string.Empty;
    public int ParticipantCount { get; set; }
    public bool OwnerPresent { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new object, or a received one without this key, never holds
    /// null here. ParticipantCount is a separate field and is not computed from this list.
    /// </summary>
    public List<OwnedRoomParticipant> Participants { get; set; } = new();
    public string? RoomPin { get; set; }
    public bool WebViewersAllowed { get; set; }
}

/// <summary>
/// Has no JsonProperty attributes. Newtonsoft still writes and reads its public properties under
/// these exact names, inside each OwnedRoomInfo.Participants entry.
/// </summary>
internal class OwnedRoomParticipant
{
    public Guid ClientId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public bool IsWebViewer { get; set; }
    public bool MicrophoneMutedByOwner { get; set; }
    public bool SpeakerMutedByOwner { get; set; }
}
