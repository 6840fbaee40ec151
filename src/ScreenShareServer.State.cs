/*
 * Holds the shared static state of the screen-share server: certificates, license and reservation
 * stores, listeners, timeouts, and per-room maps that most often key by room id ignoring case. It
 * also declares the nested record types kept in those maps. TranscriptDispatcher reads a room's
 * client list while holding the rooms lock, and the web gateway's viewer snapshot, to decide which
 * spoken languages a chat or transcript must reach. It then serializes one FSCommunicationDTO and
 * sends it twice over: with a length prefix to each matching room client, and as a WebSocket text
 * frame to each matching gateway viewer.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FsCSDMO;
using FsRdpLicensing;
using ValraLor;
using ValraLor.Transcription;
using ValraLor.WebGateway;

static partial class ScreenShareServer
{
    static X509Certificate2? cert = null;
    static X509Certificate2Collection? certificateBundle = null;
    static ServerLicenseManager? licenseManager;
    static RoomSlotReservationStore? roomSlotReservationStore;
    static SupporterRoomNameReservationStore? supporterRoomNameReservationStore;
    private static SupporterOwnerSecretStore? supporterOwnerSecretStore;
    private static SupporterRestrictionStore? supporterRestrictions;
    static TcpListener? listener;
    static TcpListener? audioListener;
    /// <summary>
    /// Glob patterns for the log families; each * matches whatever text sits between the prefix and
    /// the .log suffix.
    /// </summary>
    static readonly string[] RetainedLogPatterns = { "ValraLor-*.log", "security-*.log", "rooms-*.log" };
    static readonly TimeSpan LogRetentionSweepInterval = TimeSpan.FromHours(6);
    static string requiredSecret = string.Empty;
    static string webViewerUrl = string.Empty;
    static readonly DemoRoomRegistry demoRoomRegistry = new();
    static ConcurrentDictionary<string, bool> demoRooms = new(StringComparer.OrdinalIgnoreCase);
    static readonly TimeSpan MediaFrameTimeout = TimeSpan.FromSeconds(15);
    static readonly TimeSpan MediaActivitySweepInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Per-room record of when each client last sent a frame, kept separately for screen-share and
    /// camera streams. Revision starts at -1 rather than 0, so it differs from a RoomMediaState
    /// whose Revision still holds its default of 0.
    /// </summary>
    sealed class RoomMediaActivityTracker
    {
        public long Revision = -1;
        public readonly Dictionary<(Guid ClientId, bool IsScreenShare), DateTime> LastFrameUtc = new();
    }

    /// <summary>
    /// A plain Dictionary, unlike the concurrent maps around it, so concurrent use has to be
    /// serialized by the code that touches it.
    /// </summary>
    static readonly Dictionary<string, RoomMediaActivityTracker> mediaActivityTrackers =
        new(StringComparer.OrdinalIgnoreCase);
    static readonly ConcurrentDictionary<string, RoomMediaState> roomMediaStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One rate counter per client and media kind, so a client's camera frames and screen frames
    /// are counted apart.
    /// </summary>
    static readonly ConcurrentDictionary<(Guid ClientId, MediaKind MediaKind), MediaRateState> mediaRateStates = new();
    static readonly ConcurrentDictionary<Guid, long> lastMediaGateRejectLogTicks = new();

    /// <summary>
    /// Holds a window start in ticks and the number of frames counted since that start.
    /// </summary>
    sealed class MediaRateState
    {
        public long WindowStartTicks;
        public int FrameCount;
    }

    /// <summary>
    /// A plain Dictionary of tick values per room. It has no built-in thread safety.
    /// </summary>
    static readonly Dictionary<string, long> roomKeyFrameRequestTicks = new(StringComparer.OrdinalIgnoreCase);
    static readonly TimeSpan SupporterRestrictionSweepInterval = TimeSpan.FromSeconds(60);
    static readonly HashSet<string> releasedBlockedSupporters = new(StringComparer.OrdinalIgnoreCase);
    static readonly TimeSpan OwnedRoomSweepInterval = TimeSpan.FromSeconds(2);
    static readonly TimeSpan OwnedRoomIdleTimeout = TimeSpan.FromMinutes(15);
    static readonly TimeSpan OwnedRoomOwnerAbsentTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Uses an ordinal, case-sensitive comparer, unlike the room maps nearby that ignore case.
    /// </summary>
    static readonly Dictionary<string, DateTimeOffset> ownerLastSeenUtc = new(StringComparer.Ordinal);
    static readonly TimeSpan CONNECTION_HANDSHAKE_TIMEOUT = TimeSpan.FromSeconds(10);
    static readonly TimeSpan CLIENT_SEND_TIMEOUT = TimeSpan.FromSeconds(5);
    static readonly TimeSpan SUPPORTER_RECONNECT_GRACE = TimeSpan.FromSeconds(60);
    static readonly TimeSpan GatewayImageTransferTimeout = TimeSpan.FromMinutes(2);
    static readonly TimeSpan GatewayJoinTimeout = TimeSpan.FromSeconds(10);
    static readonly TimeSpan GatewayControlSendTimeout = TimeSpan.FromSeconds(3);
    static long lastAudioLogTicks = 0;
    static int audioPacketCount = 0;
    /// <summary>
    /// Each room maps to a List that is not thread-safe. The dictionary instance itself is the
    /// monitor that TranscriptDispatcher locks before reading any of these lists.
    /// </summary>
    static ConcurrentDictionary<string, List<ClientConnection>> rooms = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, Guid> roomRemoteControllers = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, CancellationTokenSource> roomCancellationTokens = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, DateTimeOffset> roomExpirations = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, byte> expiredRooms = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// ClosedByServer is volatile, so a flag set on one thread is seen by a reader on another
    /// without a lock. StreamLock, with a count of 1 and a maximum of 1, lets one writer use Stream
    /// at a time, and unlike lock it can be awaited.
    /// </summary>
    sealed class AudioClientConnection
    {
        public volatile bool ClosedByServer;
        public required Guid ClientId { get; init; }
        public required string RoomId { get; init; }
        public required string ComputerName { get; init; }
        public required string DisplayName { get; init; }
        public required TcpClient Client { get; init; }
        public required Stream Stream { get; init; }
        public SemaphoreSlim StreamLock { get; } = new(1, 1);
    }

    /// <summary>
    /// Pairs the client asking for a clipboard copy with the client sharing it, inside one room,
    /// until ExpiresUtc. These records are stored in pendingClipboardCopies.
    /// </summary>
    sealed class PendingClipboardCopy
    {
        public required Guid RequestingClientId { get; init; }
        public required Guid SharingClientId { get; init; }
        public required string RoomId { get; init; }
        public required DateTime ExpiresUtc { get; init; }
    }

    /// <summary>
    /// Identity fields are init-only and fixed once the record exists. ActiveOwnerClientId,
    /// ReconnectCancellation, DemoStarted, EmptySinceUtc and AwayOwnerName are settable and can
    /// change while the room lives.
    /// </summary>
    sealed class RoomOwnership
    {
        public string? SupporterId { get; init; }
        public required Guid ClientInstallationId { get; init; }
        public Guid ActiveOwnerClientId { get; set; }
        public CancellationTokenSource? ReconnectCancellation { get; set; }
        public bool IsDemoRoom { get; init; }
        public bool IsTrialRoom { get; init; }
        public string? OwnerRemoteAddress { get; init; }
        public bool DemoStarted { get; set; }
        public DateTimeOffset? EmptySinceUtc { get; set; }
        public string? AwayOwnerName { get; set; }
    }

    static ConcurrentDictionary<string, RoomOwnership> roomOwnerships = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, bool> roomWebViewersAllowed = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, bool> roomBroadcastActive = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, bool> roomAutoAllowCommunication = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, bool> roomRecordingActive = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, bool> roomTranscriptionActive = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, string> roomPins = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, RoomIdReservation> reservedRoomIds = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<Guid, AudioClientConnection> audioClients = new();
    static ConcurrentDictionary<Guid, PendingClipboardCopy> pendingClipboardCopies = new();
    static readonly RoomJoinAttemptLimiter roomJoinAttemptLimiter = new();
    /// <summary>
    /// Used for gateway joins: after 10 invalid room ids, from one client or from one IP address,
    /// that source is locked out for 60 minutes.
    /// </summary>
    static readonly LicenseSecurityPolicy GatewayInvalidRoomIdLockoutPolicy =
        new()
        {
            MaxInvalidRoomIdAttemptsPerClient = 10,
            ClientLockoutMinutes = 60,
            MaxInvalidRoomIdAttemptsPerIp = 10,
            IpLockoutMinutes = 60
        };
    /// <summary>
    /// A separate limiter from roomJoinAttemptLimiter, so failed gateway joins and failed direct
    /// joins are counted apart.
    /// </summary>
    static readonly RoomJoinAttemptLimiter gatewayJoinAttemptLimiter = new();
    static readonly RoomKickBanStore roomKickBanStore = new();
    static readonly RoomAudioModerationStore roomAudioModeration = new();
    static readonly SupporterSessionRegistry supporterSessionRegistry = new();
    static readonly GatewayRoomRegistry gatewayRegistry = new();
    static readonly WebViewerCommunicationGrantStore gatewayCommunicationGrants = new();
    /// <summary>
    /// The initial count equals the maximum count, so every slot starts free. A Release beyond the
    /// maximum throws SemaphoreFullException.
    /// </summary>
    static readonly SemaphoreSlim mainConnectionSlots = new(MAX_MAIN_CONNECTIONS, MAX_MAIN_CONNECTIONS);
    static readonly SemaphoreSlim audioConnectionSlots = new(MAX_AUDIO_CONNECTIONS, MAX_AUDIO_CONNECTIONS);
    static readonly TimeSpan WebOwnerReconnectGrace = TimeSpan.FromSeconds(45);
    /// <summary>
    /// A plain Dictionary guarded by the lock object declared on the next line.
    /// </summary>
    static readonly Dictionary<string, PendingWebOwnerRoomClose> pendingWebOwnerRoomCloses = new(StringComparer.OrdinalIgnoreCase);
    static readonly object pendingWebOwnerRoomClosesSync = new();
    /// <summary>
    /// Transfers are keyed by room and transfer id. The per-room byte and count totals below
    /// describe the same transfers, and all three maps share gatewayImageTransfersSync.
    /// </summary>
    static readonly Dictionary<(string RoomId, long TransferId), GatewayImageTransferState> gatewayImageTransfers = new();
    static readonly Dictionary<string, long> gatewayImageBytesByRoom = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, int> gatewayImageTransferCountsByRoom = new(StringComparer.OrdinalIgnoreCase);
    static readonly object gatewayImageTransfersSync = new();
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "chat" does not match "CHAT".
    /// </summary>
    static readonly HashSet<string> GatewayForwardedActions = new(StringComparer.Ordinal)
    {
        "READY",
        "BYEBYE",
        "CURSOR",
        "MEDIA_STATE",
        "CHAT",
        "ROOM_EXPIRED",
        "ROOM_CLOSED",
        "PARTICIPANT_AUDIO_STATE",
        "SELF_AUDIO_STATE",
        "UPDATE_SPOKEN_LANGUAGE",
        "RECORDING_STARTED",
        "RECORDING_STOPPED",
        "TRANSCRIPTION_STARTED",
        "TRANSCRIPTION_STOPPED",
        "CHAT_TYPING_START",
        "CHAT_TYPING_STOP",
        "BROADCAST_STATE"
    };

    /// <summary>
    /// Runs once, on the first read of Value, and the default Lazy mode lets only one thread run
    /// the factory. It replaces the version placeholder with the URL-escaped server version, so a
    /// version "1.2.3 beta" is inserted as "1.2.3%20beta". A missing resource gives null, and that
    /// null is cached like any other result.
    /// </summary>
    static readonly Lazy<string?> StampedIndexHtml = new(() =>
    {
        using Stream? resourceStream = GetEmbeddedResource("index.html");
        if (resourceStream == null)
        {
            return null;
        }

        using StreamReader reader = new(resourceStream, Encoding.UTF8);
        return reader.ReadToEnd().Replace(
            "__ALREDEX_VERSION__",
            Uri.EscapeDataString(GetServerVersion()),
            StringComparison.Ordinal);
    });

    /// <summary>
    /// Two separate deadlines: when the room itself expires, and how long its slot stays reserved.
    /// OwnerMayReopen is the only field that can change after creation.
    /// </summary>
    sealed class RoomIdReservation
    {
        public required DateTimeOffset RoomExpiresAtUtc { get; init; }
        public required DateTimeOffset SlotReservedUntilUtc { get; init; }
        public string? SupporterId { get; init; }
        public Guid ClientInstallationId { get; init; }
        public bool OwnerMayReopen { get; set; }
    }

    /// <summary>
    /// Serves both transcript and chat-translation requests from the same room membership data, and
    /// sends to room clients and gateway viewers.
    /// </summary>
    sealed class TranscriptDispatcher : ITranscriptDispatcher, IChatTranslationDispatcher
    {
        /// <summary>
        /// Returns null when transcription is off for the room or the room does not exist. Example:
        /// the sender speaks "en" and others speak "de", "EN" and "fr". The set collects de, EN and
        /// fr, and removing "en" ignoring case drops EN, which leaves de and fr.
        /// </summary>
        public ChatTranslationContext GetChatTranslationContext(string roomId, Guid senderId, Guid privateTargetId)
        {
            if (!GetTranscriptionActive(roomId))
            {
                return null;
            }

            string speakerLanguage = null;
            HashSet<string> targetLanguages = new(StringComparer.OrdinalIgnoreCase);
            // The room's list is not thread-safe, so it is read under the rooms lock.
            lock (rooms)
            {
                if (!rooms.TryGetValue(roomId, out var roomClients))
                {
                    return null;
                }
                foreach (ClientConnection client in roomClients)
                {
                    // The sender's own language is never added to the targets. It is kept only so
                    // it can be removed at the end.
                    if (client.ClientId == senderId)
                    {
                        speakerLanguage = client.SpokenLanguage;
                    }
                    else if (privateTargetId == Guid.Empty || client.ClientId == privateTargetId)
                    {
                        if (!string.IsNullOrEmpty(client.SpokenLanguage))
                        {
                            targetLanguages.Add(client.SpokenLanguage);
                        }
                    }
                }
            }

            // A gateway sender's language is taken even when web viewers are not allowed. Viewers
            // add target languages only when they are allowed and are not broadcast viewers.
            if (webGatewayEnabled)
            {
                bool allowed = GetWebViewersAllowed(roomId);
                foreach (GatewayViewerSession viewer in gatewayRegistry.SnapshotRoom(roomId))
                {
                    if (viewer.ClientId == senderId)
                    {
                        speakerLanguage = viewer.SpokenLanguage;
                    }
                    else if (allowed && !viewer.IsBroadcastViewer &&
                        (privateTargetId == Guid.Empty || viewer.ClientId == privateTargetId) &&
                        !string.IsNullOrEmpty(viewer.SpokenLanguage))
                    {
                        targetLanguages.Add(viewer.SpokenLanguage);
                    }
                }
            }
            // If no sender was found, speakerLanguage stays null and nothing is removed.
            if (!string.IsNullOrEmpty(speakerLanguage))
            {
                targetLanguages.Remove(speakerLanguage);
            }
            return new ChatTranslationContext(speakerLanguage, targetLanguages.ToList());
        }
        /// <summary>
        /// Sends a translated chat message only to recipients whose spoken language equals the
        /// target language.
        /// </summary>
        public async Task DeliverChatTranslationAsync(
            string roomId, Guid senderId, Guid chatMessageId,
            Guid privateTargetId, string language, string text)
        {
            FSCommunicationDTO dto = new()
            {
                Action = "CHAT_TRANSLATION",
                RoomId = roomId,
                ClientId = senderId,
                ChatMessageId = chatMessageId,
                ChatMessage = text,
                ChatTranslationLanguage = language,
                TargetClientId = privateTargetId
            };

            // The JSON is serialized once and reused for every recipient. The prefix is the 4-byte
            // length in the machine's byte order.
            byte[] data = Encoding.UTF8.GetBytes(dto.JsonSerialize());
            byte[] lengthBytes = BitConverter.GetBytes(data.Length);
            List<Guid> recipients;
            // Recipient ids are copied out under the lock because C# does not allow await inside a
            // lock statement. The sends run after the lock is released.
            lock (rooms)
            {
                if (!rooms.TryGetValue(roomId, out var roomClients))
                {
                    return;
                }
                // Selects everyone except the sender, narrowed to the private target when one is
                // set, whose language matches ignoring case. A null language matches clients whose
                // SpokenLanguage is also null.
                recipients = roomClients
                    .Where(client => client.ClientId != senderId &&
                        (privateTargetId == Guid.Empty || client.ClientId == privateTargetId) &&
                        string.Equals(client.SpokenLanguage, language, StringComparison.OrdinalIgnoreCase))
                    .Select(client => client.ClientId)
                    .ToList();
            }

            // Sends run one after another, so a slow recipient delays the ones after it.
            foreach (Guid recipientId in recipients)
            {
                await SendToRoomClientAsync(roomId, recipientId, lengthBytes, data);
            }

            if (webGatewayEnabled && GetWebViewersAllowed(roomId))
            {
                foreach (GatewayViewerSession viewer in gatewayRegistry.SnapshotRoom(roomId))
                {
                    if (!viewer.IsBroadcastViewer && viewer.ClientId != senderId &&
                        (privateTargetId == Guid.Empty || viewer.ClientId == privateTargetId) &&
                        string.Equals(viewer.SpokenLanguage, language, StringComparison.OrdinalIgnoreCase))
                    {
                        // Gateway viewers receive the same JSON bytes as a text frame, with no
                        // length prefix.
                        await gatewayRegistry.SendAsync(viewer, data, System.Net.WebSockets.WebSocketMessageType.Text);
                    }
                }
            }
        }
        /// <summary>
        /// Unlike the chat context, every room client adds its language, including the speaker, and
        /// the speaker's language is not removed. Example: speaker "en" with listeners "de" gives
        /// targets en and de.
        /// </summary>
        public TranscriptRoomContext GetRoomContext(string roomId, Guid speakerId)
        {
            if (!GetTranscriptionActive(roomId))
            {
                return null;
            }

            string speakerLanguage = null;
            HashSet<string> targetLanguages = new(StringComparer.OrdinalIgnoreCase);
            bool roomExists;
            lock (rooms)
            {
                roomExists = rooms.TryGetValue(roomId, out var roomClients);
                if (roomExists)
                {
                    speakerLanguage = roomClients.FirstOrDefault(client => client.ClientId == speakerId)?.SpokenLanguage;
                    foreach (ClientConnection client in roomClients)
                    {
                        if (!string.IsNullOrEmpty(client.SpokenLanguage))
                        {
                            targetLanguages.Add(client.SpokenLanguage);
                        }
                    }
                }
            }

            // The existence check is made after leaving the lock, using the flag captured inside
            // it.
            if (!roomExists)
            {
                return null;
            }

            // Here viewers add languages with no web-viewers-allowed check and no broadcast-viewer
            // filter.
            if (webGatewayEnabled)
            {
                foreach (GatewayViewerSession viewer in gatewayRegistry.SnapshotRoom(roomId))
                {
                    if (viewer.ClientId == speakerId)
                    {
                        speakerLanguage = viewer.SpokenLanguage;
                    }
                    if (!string.IsNullOrEmpty(viewer.SpokenLanguage))
                    {
                        targetLanguages.Add(viewer.SpokenLanguage);
                    }
                }
            }

            return new TranscriptRoomContext(speakerLanguage, targetLanguages.ToList());
        }

        /// <summary>
        /// With a language set, every room client whose spoken language matches receives the
        /// segment, the speaker included. With a null or empty language, only the speaker receives
        /// it, and gateway viewers receive nothing.
        /// </summary>
        public async Task DeliverTranscriptAsync(
            string roomId, Guid speakerId, string language, string text,
            long segmentId, bool final)
        {
            FSCommunicationDTO dto = new()
            {
                Action = "TRANSCRIPT",
                RoomId = roomId,
                ClientId = speakerId,
                TranscriptText = text,
                TranscriptLanguage = language,
                TranscriptSegmentId = segmentId,
                TranscriptFinal = final
            };

            byte[] data = Encoding.UTF8.GetBytes(dto.JsonSerialize());
            byte[] lengthBytes = BitConverter.GetBytes(data.Length);
            List<Guid> recipients;
            lock (rooms)
            {
                if (!rooms.TryGetValue(roomId, out var roomClients))
                {
                    return;
                }
                recipients = roomClients
                    .Where(client => !string.IsNullOrEmpty(language) &&
                        string.Equals(client.SpokenLanguage, language, StringComparison.OrdinalIgnoreCase))
                    .Select(client => client.ClientId)
                    .ToList();
                // Replaces the list built above, which is always empty in this case because of its
                // first condition.
                if (string.IsNullOrEmpty(language))
                {
                    recipients = roomClients
                        .Where(client => client.ClientId == speakerId)
                        .Select(client => client.ClientId)
                        .ToList();
                }
            }

            foreach (Guid recipientId in recipients)
            {
                await SendToRoomClientAsync(roomId, recipientId, lengthBytes, data);
            }

            if (webGatewayEnabled && !string.IsNullOrEmpty(language))
            {
                foreach (GatewayViewerSession viewer in gatewayRegistry.SnapshotRoom(roomId))
                {
                    if (string.Equals(viewer.SpokenLanguage, language, StringComparison.OrdinalIgnoreCase))
                    {
                        await gatewayRegistry.SendAsync(
                            viewer,
                            data,
                            System.Net.WebSockets.WebSocketMessageType.Text);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stored in roomMediaStates. CameraIntent and CameraActive are separate sets, and HashSet is
    /// not thread-safe even though the outer map is concurrent.
    /// </summary>
    internal sealed class RoomMediaState
    {
        public Guid ScreenSharerId { get; set; } = Guid.Empty;
        public HashSet<Guid> CameraIntent { get; } = new();
        public HashSet<Guid> CameraActive { get; } = new();

        public RoomMediaMode Mode { get; set; }
        public long Revision { get; set; }
    }

    /// <summary>
    /// Buffer accumulates the incoming bytes of one image against TotalSize. LastActivityUtc is the
    /// only timestamp that can change after creation.
    /// </summary>
    sealed class GatewayImageTransferState
    {
        public required string SenderName { get; init; }
        public required string FileName { get; init; }
        public required long TotalSize { get; init; }
        public required MemoryStream Buffer { get; init; }
        public required DateTime StartedAtUtc { get; init; }
        public DateTime LastActivityUtc { get; set; }
    }

    /// <summary>
    /// Holds the token source that can cancel the pending close, and the RoomMediaState instance
    /// the close was scheduled for.
    /// </summary>
    sealed class PendingWebOwnerRoomClose
    {
        public required CancellationTokenSource Cancellation { get; init; }
        public required RoomMediaState RoomInstance { get; init; }
    }
}
