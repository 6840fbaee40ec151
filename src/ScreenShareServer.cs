/*
 * Provides the server's background sweeps for old log files and media activity, the routing of
 * media frames to room receivers, and the rules by which a supporter owns, leaves open, opens and
 * closes rooms. A media frame is placed into a bounded per-sender lane on each receiver, and a
 * single send loop per receiver drains those lanes onto its stream. Room, ownership, reservation
 * and per-room setting dictionaries are shared state, read and changed under lock (rooms). The
 * Locked helpers that are called here run inside that lock. Network sends happen after the lock is
 * released.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;
using FsCSDMO;
using FsRdpLicensing;
using ValraLor;
using ValraLor.Transcription;
using ValraLor.WebGateway;

internal static partial class ScreenShareServer
{

    private const string ScreenShareEndedFrameTimeoutReason = "No picture arrived for 15 seconds.";
    /// <summary>
    /// With a capacity of one and DropOldest, each sender's lane on a receiver holds at most one
    /// pending frame, so a newer frame replaces an unsent one and a slow receiver gets the latest
    /// picture instead of a growing backlog.
    /// </summary>
    private const int MediaOutboxCapacity = 1;
    private const int MaxCameraFramesPerSecond = 8;
    private const int MaxScreenFramesPerSecond = 20;
    /// <summary>
    /// TryClaimKeyFrameRequestSlotLocked grants at most one claim per room within this many
    /// seconds.
    /// </summary>
    private const int KeyFrameRequestThrottleSeconds = 2;

    private static int mainPort = 4001;
    private static int audioPort = 5001;
    private static bool debugMessages = false;


    private const int MAX_AUDIO_PACKET_SIZE = 262_144;
    private const int MAX_REMOTE_PASTE_BYTES = 4 * 1024 * 1024;
    private const int MAX_LOGGED_CHAT_CHARS = 100;
    private const int MAX_DISPLAY_NAME_LENGTH = 50;
    private const int MAX_ROOM_PIN_LENGTH = 8;
    private const int MAX_OWNER_SECRET_FIELD_LENGTH = 512;

    // Prevents extreme connection bursts from allocating unbounded buffers before protocol validation.
    // Real supporters and attendees should remain far below these operational limits.
    private const int MAX_MAIN_CONNECTIONS = 256;
    private const int MAX_AUDIO_CONNECTIONS = 256;
    private static TranscriptionAudioTap transcriptionTap;
    private static TranscriptionCoordinator transcriptionCoordinator;
    private static ChatTranslator chatTranslator;

    private const int CurrentProtocolVersion = 1;
    private static X509Certificate2 webGatewayCert;
    private static X509Certificate2Collection webGatewayCertificateBundle;
    private static bool devMode = false;
    private static bool webGatewayEnabled;
    private static bool sessionRecordingEnabled;
    private static bool transcriptionEnabled;
    private static bool demoModeEnabled;
    private const string DemoLicenceHint = "vendor.example/FsRdp";
    private const string UPDATE_DOWNLOAD_URL = "https://vendor.example/Sandbox/FSRdpClient/Setup_FSRdpClient.exe";

    // Binary WebSocket frames use one byte type followed by the existing MediaPacket payload.
    // The server does not reinterpret the payload; it only routes it through the same media layer.
    private const byte GatewayFrameJpeg = 1;
    private const byte GatewayFrameAudio = 2;
    private const byte GatewayFrameImage = 3;
    private const byte GatewayFrameMicrophone = 4;
    private const byte GatewayFrameCamera = 5;
    private const byte GatewayFrameCameraTile = 6;
    private const byte GatewayFrameScreen = 7;
    private const byte GatewayFrameFileStart = 8;
    private const byte GatewayFrameFileChunk = 9;
    private const byte GatewayFrameFileEnd = 10;
    private const byte GatewayFrameFileCancel = 11;
    private const byte GatewayFrameScreenDelta = 12;
    private const long MaxGatewayFileUploadBytes = 200L * 1024L * 1024L;
    private const int MaxGatewayFileChunkBytes = 512 * 1024;
    private const int MaxGatewayControlMessageBytes = 16 * 1024;
    /// <summary>
    /// 8 MiB plus 16 KiB gives 8,404,992 bytes, far above the 16 KiB ordinary control message
    /// limit.
    /// </summary>
    private const int MaxGatewayGrantedControlMessageBytes = 8 * 1024 * 1024 + 16 * 1024;
    private const int GatewayReceiveChunkBytes = 16 * 1024;
    private const int MaxGatewayScreenPayloadBytes = 1_000_000;
    /// <summary>
    /// 1,000,000 + 16,384 = 1,016,384 bytes, which is the largest screen payload plus 16 KiB of
    /// headroom.
    /// </summary>
    private const int MaxGatewayBinaryMessageBytes = MaxGatewayScreenPayloadBytes + 16 * 1024;
    private const int MaxGatewayPasswordLength = 128;
    private const int MaxGatewayImageTransfersPerRoom = 4;
    private const int MaxGatewayImageTransfersTotal = 16;
    private const long MaxGatewayImageBytesPerRoom = 40L * 1024L * 1024L;
    private const long MaxGatewayImageBytesTotal = 80L * 1024L * 1024L;
    private const long MaxForwardedImageBytes = 20L * 1024L * 1024L;
    private const string BroadcastViewerDisplayName = "Broadcast viewer";
    private static long gatewayImageBytesReserved;
    private static int gatewayImageTransfersReserved;
    /// <summary>
    /// MediaSendLoopAsync waits this long only after a pass in which no lane had a frame; the real
    /// pause can be longer, because Task.Delay is bound by the system timer resolution.
    /// </summary>
    private static readonly TimeSpan MediaSendLoopIdleDelay = TimeSpan.FromMilliseconds(1);

    /// <summary>
    /// Runs until cancelled, sweeping once at the start and then once per
    /// LogRetentionSweepInterval.
    /// </summary>
    private static async Task RunLogRetentionSweepAsync(string logDirectory, int retentionDays, CancellationToken stoppingToken)
    {
        // Zero or negative retention keeps logs forever, so no sweep is ever run.
        if (retentionDays <= 0)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                DeleteExpiredLogFiles(logDirectory, retentionDays);
            }
            catch (Exception ex)
            {
                // A failed sweep is logged and the loop continues, so one bad pass does not stop
                // later ones.
                Console.Error.WriteLine($"[LOGS] Retention sweep error: {ex.Message}");
            }

            // Cancellation during this wait throws out of the method, which ends the task as
            // cancelled rather than returning normally.
            await Task.Delay(LogRetentionSweepInterval, stoppingToken);
        }
    }

    /// <summary>
    /// Deletes files in the top level of logDirectory that match any RetainedLogPatterns entry and
    /// were last written before the cutoff. A missing directory is a no-op.
    /// </summary>
    private static void DeleteExpiredLogFiles(string logDirectory, int retentionDays)
    {
        if (!Directory.Exists(logDirectory))
        {
            return;
        }

        // With retentionDays = 7, a file last written eight days ago is before the cutoff and is
        // deleted, while one written six days ago is kept.
        DateTime cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);
        int deletedCount = 0;

        foreach (string pattern in RetainedLogPatterns)
        {
            foreach (string logFilePath in Directory.EnumerateFiles(logDirectory, pattern, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    // A file written exactly at the cutoff or later is kept.
                    if (File.GetLastWriteTimeUtc(logFilePath) >= cutoffUtc)
                    {
                        continue;
                    }

                    File.Delete(logFilePath);
                    deletedCount++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        // Nothing is printed when no file was deleted.
        if (deletedCount > 0)
        {
            Console.WriteLine($"Log retention: deleted {deletedCount} log file(s) older than {retentionDays} day(s).");
        }
    }

    /// <summary>
    /// Creates the room's tracker on first use. The key's bool is true for every kind other than
    /// Camera, so all non-camera kinds of one client share a single timestamp, while camera has its
    /// own.
    /// </summary>
    private static void TouchMediaActivityLocked(string roomId, Guid clientId, MediaKind kind)
    {
        if (!mediaActivityTrackers.TryGetValue(roomId, out RoomMediaActivityTracker tracker))
        {
            tracker = new RoomMediaActivityTracker();
            mediaActivityTrackers[roomId] = tracker;
        }

        tracker.LastFrameUtc[(clientId, kind != MediaKind.Camera)] = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike the log sweep, this loop waits before its first tick. A failed tick is logged and the
    /// loop continues, and cancellation during the wait ends the task.
    /// </summary>
    private static async Task RunMediaActivitySweepAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(MediaActivitySweepInterval, stoppingToken);
            try
            {
                await BroadcastRoomMediaStateTickAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[MEDIA] Activity sweep error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Sends the notice over the main connection if the sharer is an active room client. Otherwise,
    /// and only when the web gateway is on, it goes to the matching gateway viewer. If neither is
    /// found, nothing is sent.
    /// </summary>
    private static async Task NotifyScreenShareEndedAsync(string roomId, Guid sharerId, string reason)
    {
        FSCommunicationDTO endedDto = new()
        {
            Action = "SCREEN_SHARE_ENDED",
            RoomId = roomId,
            ClientId = sharerId,
            ChatMessage = reason
        };

        byte[] bytes = Encoding.UTF8.GetBytes(endedDto.JsonSerialize());
        if (TryGetActiveRoomClient(roomId, sharerId, out ClientConnection targetClient) && targetClient != null)
        {
            // Main-connection messages carry a 4-byte length prefix from BitConverter, which uses
            // the machine's byte order.
            await SendToRoomClientAsync(roomId, sharerId, BitConverter.GetBytes(bytes.Length), bytes);
        }
        else if (webGatewayEnabled)
        {
            GatewayViewerSession gatewaySession = gatewayRegistry.Find(roomId, sharerId);
            if (gatewaySession != null)
            {
                // The gateway path sends the JSON as one text WebSocket message without the length
                // prefix.
                await gatewayRegistry.SendAsync(gatewaySession, bytes, WebSocketMessageType.Text);
            }
        }
    }

    /// <summary>
    /// Returns null unless the sender wants its camera on but is not currently active. In that case
    /// it re-activates the tile, bumps Revision and returns a media state message for the caller to
    /// send.
    /// </summary>
    private static FSCommunicationDTO TryReactivateCameraSenderLocked(string roomId, RoomMediaState state, Guid senderId, int? maxActiveCameras)
    {
        if (state.CameraActive.Contains(senderId) || !state.CameraIntent.Contains(senderId))
        {
            return null;
        }

        state.CameraActive.Add(senderId);
        state.Revision++;
        TouchMediaActivityLocked(roomId, senderId, MediaKind.Camera);
        Console.WriteLine($"[MEDIA] Room {roomId}: camera participant {senderId} came back - tile re-activated");
        return BuildMediaStateMessage(roomId, state, maxActiveCameras);
    }

    /// <summary>
    /// Queues a frame for delivery rather than sending it, and returns once every target's lane has
    /// been written. A default onlyReceiverId of Guid.Empty means the whole room. A non-empty value
    /// limits delivery to that one client and skips the gateway.
    /// </summary>
    private static async Task BroadcastMediaFrameToRoomAsync(
        string roomId,
        Guid senderId,
        byte[] payload,
        Guid onlyReceiverId = default)
    {
        if (webGatewayEnabled && onlyReceiverId == Guid.Empty)
        {
            // The gateway forward is awaited before the room targets are collected, so it runs
            // first for whole-room broadcasts.
            await ForwardToGatewayAsync(roomId, payload);
        }

        List<ClientConnection> targets;
        lock (rooms)
        {
            if (!rooms.TryGetValue(roomId, out List<ClientConnection> roomClients))
            {
                return;
            }

            // The target list is copied inside the lock so later enumeration does not race with
            // clients joining or leaving. Senders, audio-only clients and clients without a
            // connected stream are excluded.
            targets = roomClients.Where(x =>
                x.ClientId != senderId &&
                !x.AudioOnly &&
                (onlyReceiverId == Guid.Empty || x.ClientId == onlyReceiverId) &&
                x.Stream != null && x.Client != null && x.Client.Connected).ToList();
        }

        foreach (ClientConnection target in targets)
        {
            EnsureMediaSendLoopStarted(target);
            // Each receiver keeps one lane per source sender, so one busy sender cannot crowd out
            // others. SingleReader matches the one send loop per receiver. SingleWriter is false
            // because concurrent broadcasts may write to the same lane.
            Channel<byte[]> lane = target.MediaOutboxBySource.GetOrAdd(senderId, static _ =>
                Channel.CreateBounded<byte[]>(new BoundedChannelOptions(MediaOutboxCapacity)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    SingleReader = true,
                    SingleWriter = false
                }));
            // The result is ignored. On a full lane, DropOldest discards the queued frame to make
            // room for this one.
            lane.Writer.TryWrite(payload);
        }
    }

    /// <summary>
    /// The CompareExchange flips the flag from 0 to 1 for only one caller, so concurrent broadcasts
    /// start a single loop per client. The loop runs fire-and-forget, and the flag is not reset
    /// here.
    /// </summary>
    private static void EnsureMediaSendLoopStarted(ClientConnection client)
    {
        if (Interlocked.CompareExchange(ref client.MediaSendLoopStarted, 1, 0) != 0)
        {
            return;
        }

        _ = MediaSendLoopAsync(client);
    }

    /// <summary>
    /// Each pass reads at most one frame from every lane in turn, sending each with a 4-byte length
    /// header. For example, with three senders each having one frame queued, one pass sends three
    /// frames and the next pass starts at once without the idle delay.
    /// </summary>
    private static async Task MediaSendLoopAsync(ClientConnection client)
    {
        CancellationToken cancellationToken = client.MediaSendLoopCancellation.Token;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                bool sentAny = false;
                // ToArray takes a snapshot of the lanes, so a lane added during a pass is picked
                // up on the next pass.
                foreach (Channel<byte[]> lane in client.MediaOutboxBySource.Values.ToArray())
                {
                    if (!lane.Reader.TryRead(out byte[] payload))
                    {
                        continue;
                    }

                    sentAny = true;
                    byte[] header = BitConverter.GetBytes(payload.Length);
                    bool sent = await TrySendPacketAsync(client.Stream, client.StreamLock, header, payload);
                    // A failed or timed-out send logs, cleans up the receiver and ends the loop
                    // for good.
                    if (!sent)
                    {
                        FileLogger.LogEvent(
                            client.RemoteAddress,
                            $"Receiver {client.ComputerName} exceeded the send timeout; disconnecting.");
                        CleanupClient(client);
                        return;
                    }
                }

                if (!sentAny)
                {
                    await Task.Delay(MediaSendLoopIdleDelay, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Limits log entries to about one per sender per second. For example, rejections at 0.0 s, 0.4
    /// s and 1.2 s log the first and the third.
    /// </summary>
    private static void LogMediaGateRejection(ClientConnection sender, string reason)
    {
        Guid senderId = sender.ClientId;
        long nowTicks = DateTime.UtcNow.Ticks;
        // A first rejection finds 0 ticks, so it is always logged.
        long lastTicks = lastMediaGateRejectLogTicks.GetOrAdd(senderId, 0L);
        if (nowTicks - lastTicks < TimeSpan.TicksPerSecond)
        {
            return;
        }
        lastMediaGateRejectLogTicks[senderId] = nowTicks;
        FileLogger.LogEvent(
            sender.RemoteAddress,
            $"[MEDIA] Frame from {sender.ComputerName} ({senderId}) in room {sender.RoomId} rejected: {reason}");
    }

    /// <summary>
    /// The first claim for a room always succeeds. Claims at 0 s, 1.5 s and 2.0 s return true,
    /// false and true, since exactly two seconds is no longer within the throttle. A refused claim
    /// does not move the window.
    /// </summary>
    private static bool TryClaimKeyFrameRequestSlotLocked(string roomId)
    {
        long nowTicks = DateTime.UtcNow.Ticks;
        if (roomKeyFrameRequestTicks.TryGetValue(roomId, out long lastTicks) &&
            nowTicks - lastTicks < KeyFrameRequestThrottleSeconds * TimeSpan.TicksPerSecond)
        {
            return false;
        }
        roomKeyFrameRequestTicks[roomId] = nowTicks;
        return true;
    }

    // Per-second rate limiter.
    // Each (clientId, mediaKind) pair has its own one-second window.
    private static bool CheckMediaRateLimit(Guid clientId, MediaKind kind, int maxFramesPerSecond)
    {
        // The window is fixed, not sliding. It restarts on the first frame that arrives at least
        // one second after the window start. Refused frames are still counted. With a limit of 8,
        // the ninth frame in a window returns false, and different (client, kind) pairs never
        // block each other.
        MediaRateState state = mediaRateStates.GetOrAdd((clientId, kind), static _ => new MediaRateState());
        long nowTicks = DateTime.UtcNow.Ticks;
        lock (state) // locking the MediaRateState object itself
        {
            if (nowTicks - state.WindowStartTicks >= TimeSpan.TicksPerSecond)
            {
                state.WindowStartTicks = nowTicks;
                state.FrameCount = 0;
            }
            state.FrameCount++;
            return state.FrameCount <= maxFramesPerSecond;
        }
    }

    // ──────────────────────────────────────────────────
    //  Message processing
    // ──────────────────────────────────────────────────

    private static string OwnerKey(string supporterId, Guid clientInstallationId)
    {
        // The "N" format writes the GUID as 32 hex digits without hyphens. For example, supporter
        // "s1" yields "s1|" followed by 32 hex digits. This is the key of ownerLastSeenUtc.
        return supporterId + "|" + clientInstallationId.ToString("N");
    }

    // True when the room belongs to this supporter installation and is neither a demo nor a trial room.
    private static bool IsOwnedBy(RoomOwnership ownership, string supporterId, Guid clientInstallationId)
    {
        // The supporter comparison is ordinal and case-sensitive, and an empty supporter never
        // owns a room.
        return !ownership.IsDemoRoom
            && !ownership.IsTrialRoom
            && !String.IsNullOrEmpty(supporterId)
            && String.Equals(ownership.SupporterId, supporterId, StringComparison.Ordinal)
            && ownership.ClientInstallationId == clientInstallationId;
    }

    // Only a supporter with a known installation, outside demo and trial rooms, may hold more than one room.
    private static bool CanHoldSeveralRooms(ClientConnection client)
    {
        // The same test picks the connection that receives an owner's chats from a room left open.
        return client.IsSupporter
            && !client.IsDemoRoom
            && !client.IsTrialRoom
            && !String.IsNullOrEmpty(client.SupporterId)
            && client.ClientInstallationId != Guid.Empty;
    }

    // A room its owner left behind: no active owner and no pending reconnect, so the owner can come back any time.
    private static bool IsLeftOpenLocked(RoomOwnership ownership)
    {
        // A non-null ReconnectCancellation means a reconnect is still pending, so the room is not
        // yet counted as left open.
        return ownership.SupporterId != null
            && !ownership.IsDemoRoom
            && !ownership.IsTrialRoom
            && ownership.ActiveOwnerClientId == Guid.Empty
            && ownership.ReconnectCancellation == null;
    }

    // True while at least one connection of the installation is in a room.
    private static bool IsOwnerConnectedLocked(string supporterId, Guid clientInstallationId)
    {
        // Scans every client in every room, so the cost grows with the total number of
        // connections.
        return rooms.Values.Any(roomClients => roomClients.Any(client =>
            client.IsSupporter &&
            client.ClientInstallationId == clientInstallationId &&
            String.Equals(client.SupporterId, supporterId, StringComparison.Ordinal)));
    }

    // Marks the room as left open by its owner and records when the owner was last seen.
    // The caller holds the rooms lock.
    private static void LeaveRoomOpenLocked(RoomOwnership ownership, ClientConnection owner)
    {
        // The active owner is cleared and the pending reconnect removed, so IsLeftOpenLocked
        // treats the room as left open right after this call.
        ownership.ActiveOwnerClientId = Guid.Empty;

        CancellationTokenSource reconnectCancellation = ownership.ReconnectCancellation;
        ownership.ReconnectCancellation = null;
        if (reconnectCancellation != null)
        {
            // The reconnect source is detached before it is cancelled. An exception from a
            // cancellation callback is swallowed so that disposal and the remaining updates still
            // run.
            try { reconnectCancellation.Cancel(); }
            catch { }
            reconnectCancellation.Dispose();
        }

        ownership.EmptySinceUtc = null;
        // Stored for GetAwayRoomOwnerName, which returns it only while the room counts as left
        // open.
        ownership.AwayOwnerName = owner.ParticipantName;
        ownerLastSeenUtc[OwnerKey(owner.SupporterId, owner.ClientInstallationId)] = DateTimeOffset.UtcNow;

        Console.WriteLine($"Supporter {owner.SupporterId} left room {owner.RoomId} open.");
    }

    // The name of the owner who left the room open; null otherwise.
    private static string GetAwayRoomOwnerName(string roomId)
    {
        lock (rooms)
        {
            return roomOwnerships.TryGetValue(roomId, out RoomOwnership ownership) && IsLeftOpenLocked(ownership)
                ? ownership.AwayOwnerName
                : null;
        }
    }

    // Routes a private chat meant for the room owner. Returns false when the chat was retargeted to
    // the owner inside the room and still has to be delivered; true otherwise, including when it was
    // sent on to the owner sitting in another room.
    private static async Task<bool> SendChatToRoomOwnerAsync(string roomId, Guid senderId, FSCommunicationDTO chat)
    {
        ClientConnection away = null;
        lock (rooms)
        {
            if (!roomOwnerships.TryGetValue(roomId, out RoomOwnership senderOwnership))
            {
                return true;
            }

            if (senderOwnership.ActiveOwnerClientId != Guid.Empty)
            {
                // The owner sent it: nothing to redirect.
                if (senderOwnership.ActiveOwnerClientId == senderId)
                {
                    return true;
                }

                chat.TargetClientId = senderOwnership.ActiveOwnerClientId;
                chat.ToRoomOwner = false;
                return false;
            }

            if (!IsLeftOpenLocked(senderOwnership))
            {
                return true;
            }

            // The first matching connection across all rooms, in dictionary order, is chosen. If
            // the installation sits in several rooms, only that one connection receives the chat.
            away = rooms.Values.SelectMany(roomClients => roomClients)
                .FirstOrDefault(client => CanHoldSeveralRooms(client) &&
                                          IsOwnedBy(senderOwnership, client.SupporterId, client.ClientInstallationId));
            if (away == null)
            {
                return true;
            }
        }

        // These fields are changed after the lock is released, and the send below happens outside
        // the lock as well.
        chat.TargetClientId = away.ClientId;
        chat.ToRoomOwner = false;
        chat.FromRoomId = roomId;
        // The text is forwarded untranslated.
        chat.TranslateChat = false;
        chat.ChatMessageId = Guid.Empty;
        chat.ChatTranslationLanguage = null;

        byte[] bytes = Encoding.UTF8.GetBytes(chat.JsonSerialize());
        Console.WriteLine($"Private chat from room {roomId} ({senderId}) to its owner in room {away.RoomId}");
        // A failed send disconnects the receiving owner. True is returned either way, so the
        // caller does not deliver the chat again.
        if (!await TrySendPacketAsync(away.Stream, away.StreamLock, BitConverter.GetBytes(bytes.Length), bytes))
        {
            FileLogger.LogEvent(away.RemoteAddress, "Receiver " + away.ComputerName + " exceeded the send timeout; disconnecting.");
            CleanupClient(away);
        }
        return true;
    }

    // Closes the rooms a supporter installation left open once none of its connections is in a room any more.
    private static async Task CloseRoomsLeftOpenByAsync(string supporterId, Guid clientInstallationId)
    {
        List<(string RoomId, List<ClientConnection> RoomClients)> notifications = new();
        lock (rooms)
        {
            // Nothing is closed while any connection of the installation is still in a room.
            if (IsOwnerConnectedLocked(supporterId, clientInstallationId))
            {
                return;
            }

            foreach (string roomId in roomOwnerships
                .Where(entry => IsOwnedBy(entry.Value, supporterId, clientInstallationId) && IsLeftOpenLocked(entry.Value))
                .Select(entry => entry.Key)
                .ToList())
            {
                notifications.Add((roomId, RemoveRoomStateLocked(roomId, "owner closed all rooms")));
            }

            ownerLastSeenUtc.Remove(OwnerKey(supporterId, clientInstallationId));
        }

        // Clients are notified and disconnected after the lock is released, one room after
        // another.
        foreach ((string roomId, List<ClientConnection> roomClientsToNotify) in notifications)
        {
            Console.WriteLine($"Room {roomId} closed together with the other rooms of supporter {supporterId}.");
            await NotifyAndDisconnectRoomClientsAsync(
                roomId,
                roomClientsToNotify,
                RoomClosedMessage(roomId, "OwnerLeft", "The supporter closed the room."));
        }
    }

    // Builds the ROOM_CLOSED notice sent to a room's clients.
    private static FSCommunicationDTO RoomClosedMessage(string roomId, string reason, string message)
    {
        return new FSCommunicationDTO
        {
            Action = "ROOM_CLOSED",
            RoomId = roomId,
            RoomCloseReason = reason,
            ChatMessage = message
        };
    }

    // Opens or closes another room of the sender's installation and pushes the updated room list.
    private static async Task HandleOwnedRoomActionAsync(ClientConnection sender, FSCommunicationDTO dto)
    {
        // Any action other than OWNED_ROOM_OPEN is treated as a close request.
        if (!CanHoldSeveralRooms(sender))
        {
            await SendOwnedRoomErrorAsync(sender, "Only a supporter can open further rooms.");
            return;
        }

        if (!TryNormalizeRoomId(dto.TargetRoomId, out string targetRoomId))
        {
            await SendOwnedRoomErrorAsync(sender, "A room name has 1 to " + 32 + " letters or digits.");
            return;
        }

        if (dto.Action == "OWNED_ROOM_OPEN")
        {
            if (!TryOpenRoomLeftOpen(sender, targetRoomId, out string error))
            {
                await SendOwnedRoomErrorAsync(sender, error);
                return;
            }

            await PushOwnedRoomsAsync(sender, "Room " + targetRoomId + " is open.", true);
            return;
        }

        List<ClientConnection> roomClientsToNotify = new();
        string closeError = null;
        lock (rooms)
        {
            // A close is refused for a room this installation does not own and for a room whose
            // owner is active, which includes the room the sender is in. The room name comparison
            // ignores case.
            if (!roomOwnerships.TryGetValue(targetRoomId, out RoomOwnership ownership) ||
                !IsOwnedBy(ownership, sender.SupporterId, sender.ClientInstallationId))
            {
                closeError = "You have no open room " + targetRoomId + ".";
            }
            else if (String.Equals(targetRoomId, sender.RoomId, StringComparison.OrdinalIgnoreCase) ||
                     ownership.ActiveOwnerClientId != Guid.Empty)
            {
                // Closing the room you are sitting in would kick yourself out of it.
                closeError = "Leave the room you are in to close it.";
            }
            else
            {
                // State is removed under the lock, and the clients it returns are notified after
                // the lock is released.
                roomClientsToNotify = RemoveRoomStateLocked(targetRoomId, "closed by its owner from room " + sender.RoomId);
            }
        }

        if (closeError != null)
        {
            await SendOwnedRoomErrorAsync(sender, closeError);
            return;
        }

        await NotifyAndDisconnectRoomClientsAsync(
            targetRoomId,
            roomClientsToNotify,
            RoomClosedMessage(targetRoomId, "OwnerLeft", "The supporter closed the room."));
        await PushOwnedRoomsAsync(sender, "Room " + targetRoomId + " is closed.", true);
    }

    // Opens a room for its owner without the owner inside it. Returns false with the reason otherwise.
    private static bool TryOpenRoomLeftOpen(ClientConnection owner, string roomId, out string error)
    {
        // Checks license, then room name, then, under the lock, use, name reservation, cooldown
        // and slot limits. Only when all checks pass does it create the room's state with no owner
        // inside.
        error = null;
        ServerLicenseDecision decision = licenseManager.GetDecision(null);
        LicensePayload license = decision.License;
        // A missing license, a server that cannot accept connections, or a trial all refuse
        // further rooms.
        if (license == null || !decision.CanAcceptConnections || decision.IsTrial)
        {
            error = "This server does not allow further rooms at the moment.";
            return false;
        }

        if (!IsRoomIdAllowedByLicense(roomId, out string roomIdError))
        {
            error = roomIdError;
            return false;
        }

        string supporterId = owner.SupporterId;
        CancellationTokenSource cancellationTokenSource = null;
        DateTimeOffset? roomExpiresAtUtc = null;

        lock (rooms)
        {
            // The error tells an existing room of this installation apart from a room used by
            // someone else.
            if (rooms.ContainsKey(roomId))
            {
                error = roomOwnerships.TryGetValue(roomId, out RoomOwnership inUse) && IsOwnedBy(inUse, supporterId, owner.ClientInstallationId)
                    ? "Room " + roomId + " is already open."
                    : "Room " + roomId + " is already in use.";
                return false;
            }

            // The room's owner - not this connection - is the party to whom the name belongs.
            if (supporterRoomNameReservationStore.IsReservedByAnyone(roomId) &&
                !String.Equals(supporterRoomNameReservationStore.GetOwningSupporterId(roomId), supporterId, StringComparison.Ordinal))
            {
                error = $"The room name {roomId} is reserved by another supporter.";
                return false;
            }

            DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
            RoomIdReservation existingReservation = null;
            // During a reservation's slot period, only the same supporter and installation may
            // reopen, and only before the room's own expiry. It then keeps that expiry and slot
            // and takes no new slot.
            if (reservedRoomIds.TryGetValue(roomId, out RoomIdReservation cooldownReservation) &&
                cooldownReservation.SlotReservedUntilUtc > nowUtc)
            {
                // The owner may reopen its own room until it expires.
                if (cooldownReservation.OwnerMayReopen &&
                    cooldownReservation.RoomExpiresAtUtc > nowUtc &&
                    String.Equals(cooldownReservation.SupporterId, supporterId, StringComparison.Ordinal) &&
                    cooldownReservation.ClientInstallationId == owner.ClientInstallationId)
                {
                    existingReservation = cooldownReservation;
                    roomExpiresAtUtc = cooldownReservation.RoomExpiresAtUtc;
                }
                else
                {
                    error = $"Room {roomId} is currently unavailable.";
                    return false;
                }
            }
            else
            {
                // A reservation whose slot period has passed is dropped so that a new one can be
                // written below.
                reservedRoomIds.TryRemove(roomId, out RoomIdReservation formerReservation);
            }

            DateTimeOffset? roomSlotReservedUntilUtc = null;
            // For example, with MaxRoomDurationMinutes 60 and RoomSlotCooldownMinutes 10, a room
            // opened at time T expires at T+60 min and holds its licensed slot until T+70 min.
            if (existingReservation == null && license.MaxRoomDurationMinutes > 0)
            {
                roomExpiresAtUtc = nowUtc.AddMinutes(license.MaxRoomDurationMinutes);
                roomSlotReservedUntilUtc = roomExpiresAtUtc.Value.AddMinutes(license.RoomSlotCooldownMinutes);
                try
                {
                    RoomSlotReservationResult reservation = roomSlotReservationStore.TryReserveSlot(
                        license.MaxConcurrentRooms,
                        roomSlotReservedUntilUtc.Value);
                    if (!reservation.Granted)
                    {
                        error = $"All {license.MaxConcurrentRooms} licensed room slots are in use.";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Room-slot reservation failed: {ex.Message}");
                    error = "The server could not persist its room-slot state.";
                    return false;
                }
            }
            else if (existingReservation == null && rooms.Count >= license.MaxConcurrentRooms)
            {
                error = $"The licensed maximum of {license.MaxConcurrentRooms} concurrent room(s) is in use.";
                return false;
            }

            // Creating the room resets its media state, remote controller, cancellation source,
            // transcription flag and expired marker.
            rooms[roomId] = new List<ClientConnection>();
            roomMediaStates[roomId] = new RoomMediaState();
            roomRemoteControllers[roomId] = Guid.Empty;
            cancellationTokenSource = new CancellationTokenSource();
            roomCancellationTokens[roomId] = cancellationTokenSource;
            roomTranscriptionActive.TryRemove(roomId, out _);
            expiredRooms.TryRemove(roomId, out _);

            // The new room takes the web viewer and auto-allow settings from the room the owner is
            // in.
            if (GetWebViewersAllowed(owner.RoomId))
            {
                SetWebViewersAllowed(roomId, true);
            }

            if (GetAutoAllowCommunication(owner.RoomId))
            {
                roomAutoAllowCommunication[roomId] = true;
            }

            if (roomExpiresAtUtc.HasValue)
            {
                roomExpirations[roomId] = roomExpiresAtUtc.Value;
                reservedRoomIds[roomId] = existingReservation ?? new RoomIdReservation
                {
                    RoomExpiresAtUtc = roomExpiresAtUtc.Value,
                    SlotReservedUntilUtc = roomSlotReservedUntilUtc.Value,
                    SupporterId = supporterId,
                    ClientInstallationId = owner.ClientInstallationId,
                    OwnerMayReopen = true
                };
            }
            else
            {
                roomExpirations.TryRemove(roomId, out _);
            }

            // ActiveOwnerClientId stays empty, so the room counts as left open as soon as it is
            // created.
            roomOwnerships[roomId] = new RoomOwnership
            {
                SupporterId = supporterId,
                ClientInstallationId = owner.ClientInstallationId,
                ActiveOwnerClientId = Guid.Empty,
                AwayOwnerName = owner.ParticipantName
            };
            ownerLastSeenUtc[OwnerKey(supporterId, owner.ClientInstallationId)] = nowUtc;
        }

        if (roomExpiresAtUtc.HasValue)
        {
            // The expiry monitor runs fire-and-forget with the room's token, after the lock is
            // released.
            _ = MonitorRoomExpirationAsync(roomId, roomExpiresAtUtc.Value, cancellationTokenSource);
        }

        Console.WriteLine($"Supporter {supporterId} opened room {roomId} from room {owner.RoomId}.");
        RoomEventLogger.Log(roomId, owner.DisplayName, owner.RemoteAddress, "ROOM_CREATED", "opened from room " + owner.RoomId + ", owner not inside");
        return true;
    }

    /// <summary>
    /// Sends the error only to the requesting connection, using the usual 4-byte length prefix. The
    /// send result is not checked here.
    /// </summary>
    private static async Task SendOwnedRoomErrorAsync(ClientConnection target, string message)
    {
        FSCommunicationDTO errorDto = new()
        {
            Action = "OWNED_ROOM_ERROR",
            RoomId = target.RoomId,
            ChatMessage = message
        };
        byte[] bytes = Encoding.UTF8.GetBytes(errorDto.JsonSerialize());
        await TrySendPacketAsync(target.Stream, target.StreamLock, BitConverter.GetBytes(bytes.Length), bytes);
    }
}
