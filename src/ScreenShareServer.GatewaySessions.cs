/*
 * Serves browser web viewers that reach a room through the gateway. It announces their joins and
 * leaves to the room, relays their screen frames and file uploads to native clients, grants and
 * revokes their chat and microphone rights, and forwards room audio back to them. Room media state
 * is read and changed under the rooms lock, while image-transfer bookkeeping has its own
 * gatewayImageTransfersSync lock. Screen frames and uploads go out only while the session's grant
 * is active. Revoking a grant clears the session's flags, tells its browser, drops any screen
 * share it owned and cancels an in-flight upload.
 */
using System.Net.WebSockets;
using System.Text;
using FsCSDMO;
using ValraLor;
using ValraLor.WebGateway;
using Newtonsoft.Json;

internal static partial class ScreenShareServer
{
    /// <summary>
    /// Sends a READY message about the web viewer to the rest of the room, passing the viewer's own
    /// ClientId as the excluded sender. It carries the current sharer, room expiry and the viewer's
    /// communication rights.
    /// </summary>
    private static Task AnnounceGatewayJoinAsync(GatewayViewerSession session)
    {
        var data = Encoding.UTF8.GetBytes(new FSCommunicationDTO
        {
            Action = "READY",
            RoomId = session.RoomId,
            ClientId = session.ClientId,
            ComputerName = session.DisplayName,
            DisplayName = session.DisplayName,
            CurrentSharerId = GetCurrentSharer(session.RoomId),
            IsWebViewer = true,
            RoomExpiresAtUtc = roomExpirations.TryGetValue(session.RoomId, out var expiresAt) ? expiresAt : null,
            RoomRemainingSeconds = roomExpirations.TryGetValue(session.RoomId, out var remainingAt)
                ? Math.Max(0, (int)Math.Ceiling((remainingAt - DateTimeOffset.UtcNow).TotalSeconds))
                : null,
            IsRoomOwner = session.IsRoomOwner,
            SpokenLanguage = session.SpokenLanguage,
            MicrophoneLive = session.MicrophoneOn,
            SpeakerLive = session.SpeakerOn,
            CommunicationGrantId = session.CommunicationGrantId ?? Guid.Empty,
            CommunicationAllowed = session.ChatAllowed || session.MicrophoneAllowed,
            ChatAllowed = session.ChatAllowed,
            MicrophoneAllowed = session.MicrophoneAllowed,
        }.JsonSerialize());
        // Native clients get a length prefix (BitConverter bytes of the payload length) followed
        // by the UTF-8 JSON.
        return BroadcastToRoomAsync(session.RoomId, session.ClientId, BitConverter.GetBytes(data.Length), data);
    }

    /// <summary>
    /// The leave notice carries only identity fields, framed the same way as READY.
    /// </summary>
    private static Task AnnounceGatewayLeaveAsync(GatewayViewerSession session)
    {
        var data = Encoding.UTF8.GetBytes(new FSCommunicationDTO
        {
            Action = "BYEBYE",
            RoomId = session.RoomId,
            ClientId = session.ClientId,
            ComputerName = session.DisplayName,
            DisplayName = session.DisplayName,
        }.JsonSerialize());
        return BroadcastToRoomAsync(session.RoomId, session.ClientId, BitConverter.GetBytes(data.Length), data);
    }

    /// <summary>
    /// Drops the room's media state only when it is a screen share owned by this client. A share by
    /// someone else, or another mode, is left in place.
    /// </summary>
    private static async Task RemoveGatewayMediaStateAsync(string roomId, Guid clientId)
    {
        lock (rooms)
        {
            if (roomMediaStates.TryGetValue(roomId, out RoomMediaState? state) &&
                state.Mode == RoomMediaMode.ScreenShare &&
                state.ScreenSharerId == clientId)
            {
                roomMediaStates.TryRemove(roomId, out _);
            }
        }

        // Runs whether or not anything was removed. The builder returns null while a screen share
        // is still running, for example one by another client, and then nothing is broadcast.
        byte[]? mediaStateMessage = BuildScreenKeyFrameNotRestoredMessage(roomId);
        if (mediaStateMessage != null)
            await BroadcastToRoomAsync(roomId, Guid.Empty, BitConverter.GetBytes(mediaStateMessage.Length), mediaStateMessage);
    }

    /// <summary>
    /// Tells the room that no screen picture follows once a web viewer's share is gone: the room's
    /// current MEDIA_STATE, or null while a screen share is still running.
    /// </summary>
    private static byte[]? BuildScreenKeyFrameNotRestoredMessage(string roomId)
    {
        // The license lookup happens before the rooms lock is taken, so the lock is held only for
        // the state read.
        int? maxActiveCameras = licenseManager?.GetDecision().License?.MaxParticipantsPerRoom;
        FSCommunicationDTO message;
        lock (rooms)
        {
            // This may create a state entry for a room that has none, so a state removed just
            // before still yields a MEDIA_STATE message.
            RoomMediaState state = GetOrCreateRoomMediaStateLocked(roomId);
            if (state.Mode == RoomMediaMode.ScreenShare)
                return null;
            message = BuildMediaStateMessage(roomId, state, maxActiveCameras);
        }
        // Serialization happens after the lock is released.
        return Encoding.UTF8.GetBytes(message.JsonSerialize());
    }

    /// <summary>
    /// Sessions whose grant allows chat get the larger granted limit, while all others, including a
    /// null session, get the base limit.
    /// </summary>
    private static int GatewayControlMessageLimit(GatewayViewerSession? session) =>
        session is not null && session.ChatAllowed
            ? MaxGatewayGrantedControlMessageBytes
            : MaxGatewayControlMessageBytes;

    /// <summary>
    /// The first byte of data is the gateway frame type and the rest is the screen payload. Frames
    /// are dropped silently if the payload is empty or too large, if the session has no chat or
    /// microphone right or no active grant, or if it is over the screen frame rate limit.
    /// </summary>
    private static async Task HandleGatewayScreenFrameAsync(GatewayViewerSession session, byte[] data)
    {
        int payloadLength = data.Length - 1;
        if (payloadLength <= 0 || payloadLength > MaxGatewayScreenPayloadBytes ||
            (!session.ChatAllowed && !session.MicrophoneAllowed) ||
            !IsGatewayCommunicationActive(session) ||
            !CheckMediaRateLimit(session.ClientId, MediaKind.Screen, MaxScreenFramesPerSecond))
        {
            return;
        }

        bool isActiveSharer;
        long revision = 0;
        // Only the room's current screen sharer may relay frames. The revision is read under the
        // same lock as the check, so the frame is tagged with the revision that made this client
        // the sharer.
        lock (rooms)
        {
            isActiveSharer = roomMediaStates.TryGetValue(session.RoomId, out RoomMediaState? state) &&
                state.Mode == RoomMediaMode.ScreenShare &&
                state.ScreenSharerId == session.ClientId;
            if (isActiveSharer)
            {
                revision = roomMediaStates[session.RoomId].Revision;
                TouchMediaActivityLocked(session.RoomId, session.ClientId, MediaKind.Screen);
            }
        }

        if (!isActiveSharer) return;

        // ScreenSequence is incremented before use, so a session's first relayed frame carries
        // sequence 1.
        byte[] frame = MediaV2Protocol.CreateFrame(
            MediaKind.Screen,
            session.ClientId,
            revision,
            ++session.ScreenSequence,
            data.AsSpan(1),
            0);
        await BroadcastMediaFrameToRoomAsync(session.RoomId, session.ClientId, frame);
    }

    /// <summary>
    /// Receives browser upload frames and turns them into native file-transfer packets broadcast to
    /// the rest of the room. Frames are refused and logged when there is no active grant or the
    /// room is a demo room. Frame types not handled by the switch are ignored.
    /// </summary>
    private static async Task HandleGatewayFileUploadAsync(GatewayViewerSession session, byte[] data)
    {
        if ((!session.ChatAllowed && !session.MicrophoneAllowed) || !IsGatewayCommunicationActive(session))
        {
            FileLogger.LogEvent(session.RemoteAddress, $"[WEBFILE] {session.DisplayName} ({session.RoomId}): frame 0x{data[0]:X2} rejected - no active communication grant");
            return;
        }

        if (session.IsDemoRoom)
        {
            FileLogger.LogEvent(session.RemoteAddress, $"[WEBFILE] {session.DisplayName} ({session.RoomId}): frame 0x{data[0]:X2} rejected - demo room");
            return;
        }

        switch (data[0])
        {
            case GatewayFrameFileStart: // Browser-to-native FileTransferStart, without the native host path.
            {
                if (session.ActiveFileUpload != null)
                {
                    FileLogger.LogEvent(session.RemoteAddress, $"[WEBFILE] {session.DisplayName} ({session.RoomId}): start rejected - another upload is already in flight");
                    return; // One browser upload per session.
                }
                // A start frame needs the type byte, an 8-byte size at offset 1, and at least one
                // byte of file name from offset 9.
                if (data.Length < 9 + 1) return;
                long totalSize = BitConverter.ToInt64(data, 1);
                string? fileName = TryNormalizeUploadFileName(data.AsSpan(9));
                // Because of short-circuiting, a rate-limit token is consumed only when the name
                // and size are already valid.
                if (fileName == null || totalSize <= 0 || totalSize > MaxGatewayFileUploadBytes ||
                    !session.FileStartRateLimiter.TryConsume(1))
                {
                    FileLogger.LogEvent(session.RemoteAddress, $"[WEBFILE] {session.DisplayName} ({session.RoomId}): start rejected - fileName={fileName ?? "(invalid)"}, size={totalSize}");
                    return;
                }
                var upload = new GatewayFileUploadState
                {
                    TransferId = CreateGatewayTransferId(),
                    FileName = fileName,
                    TotalSize = totalSize,
                };
                // The upload is stored on the session before the start packet is sent, so chunks
                // that arrive later find it.
                session.ActiveFileUpload = upload;
                Console.WriteLine($"[WEBFILE] {session.DisplayName} ({session.RoomId}): upload started - {fileName}, {totalSize} bytes, transfer {upload.TransferId:X16}");
                byte[] packet = FileTransferProtocol.CreateStart(upload.TransferId, session.DisplayName, fileName, totalSize);
                await BroadcastGatewayFilePacketAsync(session, packet);
                return;
            }
            case GatewayFrameFileChunk: // Browser-to-native FileTransferChunk.
            {
                var upload = session.ActiveFileUpload;
                int payloadLength = data.Length - 1;
                // Chunks with no upload in progress, or with an empty or oversized payload, are
                // dropped. A chunk that would pass the declared size cancels the whole upload:
                // with a total of 100 and 90 received, a 20-byte chunk makes 110, which is over
                // 100.
                if (upload == null || payloadLength <= 0 || payloadLength > MaxGatewayFileChunkBytes) return;
                if (upload.BytesReceived + payloadLength > upload.TotalSize)
                {
                    await CancelGatewayFileUploadAsync(session);
                    return;
                }
                upload.BytesReceived += payloadLength;
                // The hash covers every accepted byte, in order, and is sent with the end packet.
                upload.Sha256.AppendData(data, 1, payloadLength);
                // The payload is split into 64 KiB native chunks. A 150,001-byte frame carries
                // 150,000 payload bytes, sent as segments of 65536, 65536 and 18928 starting at
                // offsets 1, 65537 and 131073.
                for (int offset = 1; offset < data.Length; offset += 65536)
                {
                    int segmentLength = Math.Min(65536, data.Length - offset);
                    byte[] packet = FileTransferProtocol.CreateChunk(upload.TransferId, data.AsSpan(offset, segmentLength));
                    await BroadcastGatewayFilePacketAsync(session, packet);
                }
                return;
            }
            case GatewayFrameFileEnd: // Browser-to-native FileTransferEnd. Always release the hash even if the byte count is wrong.
            {
                var upload = session.ActiveFileUpload;
                if (upload == null) return;
                // The upload is detached before any await, so a frame arriving during the
                // broadcast cannot reuse it.
                session.ActiveFileUpload = null;
                try
                {
                    // A short upload is cancelled rather than ended, so receivers never get an end
                    // packet with a hash of incomplete data.
                    if (upload.BytesReceived != upload.TotalSize)
                    {
                        FileLogger.LogEvent(session.RemoteAddress, $"[WEBFILE] {session.DisplayName} ({session.RoomId}): upload ended short - {upload.FileName}, {upload.BytesReceived}/{upload.TotalSize} bytes, cancelling transfer {upload.TransferId:X16}");
                        await BroadcastGatewayFilePacketAsync(session, FileTransferProtocol.CreateCancel(upload.TransferId));
                    }
                    else
                    {
                        Console.WriteLine($"[WEBFILE] {session.DisplayName} ({session.RoomId}): upload finished - {upload.FileName}, {upload.TotalSize} bytes, transfer {upload.TransferId:X16}");
                        byte[] packet = FileTransferProtocol.CreateEnd(upload.TransferId, upload.Sha256.GetHashAndReset());
                        await BroadcastGatewayFilePacketAsync(session, packet);
                    }
                }
                finally
                {
                    upload.Dispose();
                }
                return;
            }
            case GatewayFrameFileCancel: // Browser cancel.
                await CancelGatewayFileUploadAsync(session);
                return;
        }
    }

    /// <summary>
    /// Does nothing when no upload is active, so it can be called freely on grant changes and on
    /// cancel frames. Otherwise it detaches and disposes the upload, then broadcasts a cancel for
    /// its transfer id.
    /// </summary>
    private static async Task CancelGatewayFileUploadAsync(GatewayViewerSession session)
    {
        var upload = session.ActiveFileUpload;
        if (upload == null) return;
        session.ActiveFileUpload = null;
        upload.Dispose();
        Console.WriteLine($"[WEBFILE] {session.DisplayName} ({session.RoomId}): upload cancelled - {upload.FileName}, {upload.BytesReceived}/{upload.TotalSize} bytes, transfer {upload.TransferId:X16}");
        await BroadcastGatewayFilePacketAsync(session, FileTransferProtocol.CreateCancel(upload.TransferId));
    }

    /// <summary>
    /// Uses the same length-prefixed framing as the other room messages and excludes the uploading
    /// viewer.
    /// </summary>
    private static Task BroadcastGatewayFilePacketAsync(GatewayViewerSession session, byte[] packet) =>
        BroadcastToRoomAsync(session.RoomId, session.ClientId, BitConverter.GetBytes(packet.Length), packet);

    /// <summary>
    /// Accepts only a bare file name. Input that is empty, over 1024 bytes or not valid UTF-8 is
    /// rejected, since the decoder throws on invalid bytes. Surrounding whitespace is trimmed, so "
    /// a.txt " becomes "a.txt". "docs/a.txt" is rejected because its base name "a.txt" differs from
    /// the whole string.
    /// </summary>
    private static string? TryNormalizeUploadFileName(ReadOnlySpan<byte> raw)
    {
        if (raw.Length == 0 || raw.Length > 1024) return null;
        string fileName;
        try { fileName = new UTF8Encoding(false, true).GetString(raw); }
        catch (DecoderFallbackException) { return null; }
        fileName = fileName.Trim();
        string baseName = Path.GetFileName(fileName);
        if (baseName.Length == 0 || baseName != fileName || baseName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;
        return baseName;
    }

    private static long CreateGatewayTransferId()
    {
        long id;
        // NextInt64 with these bounds never returns long.MaxValue, and the loop ensures zero is
        // never returned.
        do { id = Random.Shared.NextInt64(long.MinValue, long.MaxValue); } while (id == 0);
        return id;
    }

    /// <summary>
    /// Grants or revokes a viewer's communication rights and returns whether the change was made.
    /// Granting requires a connected target. Any previous grant is revoked first, and other
    /// sessions holding it are suspended, though the target itself is skipped. A new grant is then
    /// issued, and its token is sent only to the target.
    /// </summary>
    private static async Task<bool> ChangeGatewayCommunicationAsync(string roomId, Guid targetClientId, Guid grantId, bool allow)
    {
        var target = gatewayRegistry.Find(roomId, targetClientId);
        if (allow)
        {
            if (target == null) return false;
            if (target.CommunicationGrantId is { } previousGrant)
            {
                gatewayCommunicationGrants.TryRevoke(roomId, target.ClientId, previousGrant, out _);
                await DeactivateGatewaySessionsForGrantAsync(roomId, previousGrant, target.ClientId, false);
            }
            var issued = gatewayCommunicationGrants.Issue(roomId, target.ClientId);
            target.CommunicationGrantId = issued.Grant.GrantId;
            target.ChatAllowed = issued.Grant.ChatAllowed;
            target.MicrophoneAllowed = issued.Grant.MicrophoneAllowed;
            await SendGatewayCommunicationStateAsync(target, issued.Token);
            return true;
        }
        // When revoking, an empty grantId falls back to the target's current grant. A failed
        // revoke returns false without touching any session.
        var targetGrant = grantId != Guid.Empty ? grantId : target?.CommunicationGrantId ?? Guid.Empty;
        if (!gatewayCommunicationGrants.TryRevoke(roomId, targetClientId, targetGrant, out WebViewerCommunicationGrant? revoked)) return false;
        if (revoked != null)
            await DeactivateGatewaySessionsForGrantAsync(roomId, revoked.GrantId, Guid.Empty, true);
        if (target != null)
        {
            // If the deactivation above already cleared the target, this check skips a second
            // notice and a second cleanup.
            if (target.ChatAllowed || target.MicrophoneAllowed || target.CommunicationGrantId != null)
            {
                target.CommunicationGrantId = null;
                target.ChatAllowed = false;
                target.MicrophoneAllowed = false;
                await SendGatewayCommunicationStateAsync(target, null);
                await RemoveGatewayMediaStateAsync(roomId, target.ClientId);
                await CancelGatewayFileUploadAsync(target);
            }
        }
        return true;
    }

    /// <summary>
    /// Clears rights on every session in the room holding the grant, except exceptClientId. It
    /// tells each one, drops its screen share and cancels its upload. When discardStoredGrant is
    /// false, as during a re-grant, the sessions get WEB_COMMUNICATION_SUSPENDED; otherwise they
    /// get WEB_COMMUNICATION_STATE.
    /// </summary>
    private static async Task DeactivateGatewaySessionsForGrantAsync(string roomId, Guid grantId, Guid exceptClientId, bool discardStoredGrant)
    {
        foreach (var other in gatewayRegistry.FindByGrant(roomId, grantId))
        {
            if (other.ClientId == exceptClientId) continue;
            other.CommunicationGrantId = null;
            other.ChatAllowed = false;
            other.MicrophoneAllowed = false;
            await SendGatewayCommunicationStateAsync(other, null, grantSuspended: !discardStoredGrant);
            await RemoveGatewayMediaStateAsync(roomId, other.ClientId);
            await CancelGatewayFileUploadAsync(other);
        }
    }

    /// <summary>
    /// Both conditions must hold: the session has a grant id, and the grant store considers that
    /// grant active for this client.
    /// </summary>
    private static bool IsGatewayCommunicationActive(GatewayViewerSession session) =>
        session.CommunicationGrantId is { } grantId && gatewayCommunicationGrants.IsActive(grantId, session.ClientId);

    private static Task SendGatewaySessionStateAsync(GatewayViewerSession session) =>
        gatewayRegistry.SendAsync(session, Encoding.UTF8.GetBytes(new FSCommunicationDTO
        {
            Action = "WEB_SESSION_STATE",
            RoomId = session.RoomId,
            ClientId = session.ClientId,
            IsRoomOwner = session.IsRoomOwner,
            IsBroadcastViewer = session.IsBroadcastViewer,
            TranscriptionAvailable = transcriptionEnabled,
            AwayRoomOwnerName = GetAwayRoomOwnerName(session.RoomId),
        }.JsonSerialize()), WebSocketMessageType.Text);

    /// <summary>
    /// Suspension takes priority. Otherwise the message is GRANTED only when a token is included,
    /// which happens only right after a grant is issued.
    /// </summary>
    private static Task SendGatewayCommunicationStateAsync(GatewayViewerSession session, string? includeToken, bool grantSuspended = false) =>
        gatewayRegistry.SendAsync(session, Encoding.UTF8.GetBytes(new FSCommunicationDTO
        {
            Action = grantSuspended ? "WEB_COMMUNICATION_SUSPENDED" : (includeToken is null ? "WEB_COMMUNICATION_STATE" : "WEB_COMMUNICATION_GRANTED"),
            RoomId = session.RoomId,
            ClientId = session.ClientId,
            CommunicationGrantId = session.CommunicationGrantId ?? Guid.Empty,
            CommunicationGrantToken = includeToken,
            CommunicationAllowed = session.ChatAllowed || session.MicrophoneAllowed,
            ChatAllowed = session.ChatAllowed,
            MicrophoneAllowed = session.MicrophoneAllowed,
        }.JsonSerialize()), WebSocketMessageType.Text);

    private static Task SendGatewayErrorAsync(WebSocket socket, string message) =>
        SendGatewayJsonBeforeJoinAsync(socket, new { action = "ERROR", message });

    private static Task SendGatewayActionAsync(WebSocket socket, string action) =>
        SendGatewayJsonBeforeJoinAsync(socket, new { action });

    /// <summary>
    /// Used for sockets that have not joined a room yet. The payload is serialized first, and the
    /// send is skipped unless the socket is open. The send is bounded by the control timeout, and
    /// any failure aborts the socket with its errors swallowed.
    /// </summary>
    private static async Task SendGatewayJsonBeforeJoinAsync(WebSocket socket, object message)
    {
        var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        if (socket.State != WebSocketState.Open) return;
        using var timeout = new CancellationTokenSource(GatewayControlSendTimeout);
        try { await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, timeout.Token); }
        catch
        {
            try { socket.Abort(); } catch { }
        }
    }

    /// <summary>
    /// Closes with PolicyViolation only from Open or CloseReceived, and swallows every exception,
    /// so callers may pass sockets that are already broken.
    /// </summary>
    private static async Task CloseGatewaySocketAsync(WebSocket socket, string reason)
    {
        try
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(GatewayControlSendTimeout);
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, timeout.Token);
            }
        }
        catch { }
    }

    /// <summary>
    /// Releases every image transfer idle longer than the timeout. The keys are copied into a list
    /// first, so the dictionary is not changed while the Where query is being enumerated.
    /// </summary>
    private static void SweepExpiredGatewayImageTransfers()
    {
        var cutoff = DateTime.UtcNow - GatewayImageTransferTimeout;
        lock (gatewayImageTransfersSync)
        {
            foreach (var key in gatewayImageTransfers.Where(transfer => transfer.Value.LastActivityUtc < cutoff)
                                                     .Select(transfer => transfer.Key).ToList())
            {
                if (gatewayImageTransfers.Remove(key, out var state))
                    ReleaseGatewayImageTransferLocked(key.RoomId, state);
            }
        }
    }

    /// <summary>
    /// A per-transfer timer. The reference check makes sure a newer transfer stored under the same
    /// key is not released by a stale timer.
    /// </summary>
    private static async Task ExpireGatewayImageTransferAsync(string roomId, long transferId, GatewayImageTransferState expectedState)
    {
        await Task.Delay(GatewayImageTransferTimeout);
        lock (gatewayImageTransfersSync)
        {
            var key = (roomId, transferId);
            if (gatewayImageTransfers.TryGetValue(key, out var state) && ReferenceEquals(state, expectedState))
            {
                gatewayImageTransfers.Remove(key);
                ReleaseGatewayImageTransferLocked(roomId, state);
            }
        }
    }

    /// <summary>
    /// Must be called while holding gatewayImageTransfersSync. Every counter is clamped at zero,
    /// and room entries that reach zero are removed. A room holding 3 MB that releases a 1 MB
    /// transfer keeps 2 MB, while a room holding exactly 1 MB loses its entry.
    /// </summary>
    private static void ReleaseGatewayImageTransferLocked(string roomId, GatewayImageTransferState state)
    {
        state.Buffer.Dispose();
        gatewayImageBytesReserved = Math.Max(0, gatewayImageBytesReserved - state.TotalSize);
        gatewayImageTransfersReserved = Math.Max(0, gatewayImageTransfersReserved - 1);
        if (gatewayImageBytesByRoom.TryGetValue(roomId, out long roomBytes))
        {
            roomBytes = Math.Max(0, roomBytes - state.TotalSize);
            if (roomBytes == 0) gatewayImageBytesByRoom.Remove(roomId);
            else gatewayImageBytesByRoom[roomId] = roomBytes;
        }
        if (gatewayImageTransferCountsByRoom.TryGetValue(roomId, out int roomTransfers))
        {
            roomTransfers = Math.Max(0, roomTransfers - 1);
            if (roomTransfers == 0) gatewayImageTransferCountsByRoom.Remove(roomId);
            else gatewayImageTransferCountsByRoom[roomId] = roomTransfers;
        }
    }

    /// <summary>
    /// Disconnects all web viewers when they are disallowed. When there is no current sharer or no
    /// viewers, nothing is sent. Otherwise the room's existing media state, if any, is sent to the
    /// browsers as text.
    /// </summary>
    private static Task NotifyGatewayViewersOfSharingStateAsync(string roomId, bool webViewersAllowed)
    {
        if (!webViewersAllowed)
            return DisconnectAllGatewayViewersAsync(roomId, "The room owner disabled web viewers.");
        if (GetCurrentSharer(roomId) == Guid.Empty || gatewayRegistry.CountInRoom(roomId) == 0)
            return Task.CompletedTask;

        int? maxParticipants = licenseManager?.GetDecision().License?.MaxParticipantsPerRoom;
        FSCommunicationDTO? data = null;
        lock (rooms)
        {
            if (roomMediaStates.TryGetValue(roomId, out RoomMediaState? state))
                data = BuildMediaStateMessage(roomId, state, maxParticipants);
        }
        if (data == null) return Task.CompletedTask;

        return gatewayRegistry.BroadcastAsync(roomId, Encoding.UTF8.GetBytes(data.JsonSerialize()), WebSocketMessageType.Text, false);
    }

    private static async Task DisconnectAllGatewayViewersAsync(string roomId, string reason)
    {
        var sessions = gatewayRegistry.SnapshotRoom(roomId);
        if (sessions.Count == 0) return;
        var data = Encoding.UTF8.GetBytes(new FSCommunicationDTO
        {
            Action = "WEB_VIEWERS_REVOKE",
            RoomId = roomId,
            ChatMessage = reason,
        }.JsonSerialize());
        // Sessions are handled in parallel, so the whole room waits about 250 ms in total rather
        // than 250 ms per viewer.
        await Task.WhenAll(sessions.Select(async session =>
        {
            await gatewayRegistry.SendAsync(session, data, WebSocketMessageType.Text);
            // Disconnect aborts the connection, so the notice gets a short time to flush first,
            // as when a room closes.
            await Task.Delay(250);
            gatewayRegistry.Disconnect(session, null);
        }));
    }

    /// <summary>
    /// Asks the current screen sharer for a key frame, but only when a screen share exists, the
    /// sharer is not the requester and a request slot can be claimed. Only the sharer receives the
    /// request.
    /// </summary>
    private static async Task RequestScreenKeyFrameAsync(string roomId, Guid requesterId)
    {
        Guid sharerId = Guid.Empty;
        bool shouldRequest = false;
        lock (rooms)
        {
            if (roomMediaStates.TryGetValue(roomId, out RoomMediaState? state) && state.Mode == RoomMediaMode.ScreenShare)
            {
                sharerId = state.ScreenSharerId;
            }
            if (sharerId != Guid.Empty && sharerId != requesterId)
                shouldRequest = TryClaimKeyFrameRequestSlotLocked(roomId);
        }

        if (!shouldRequest) return;

        var data = Encoding.UTF8.GetBytes(new FSCommunicationDTO
        {
            Action = "SCREEN_KEYFRAME_REQUEST",
            RoomId = roomId,
            ClientId = requesterId
        }.JsonSerialize());
        await SendToRoomClientAsync(roomId, sharerId, BitConverter.GetBytes(data.Length), data);
    }

    /// <summary>
    /// Forwarding is skipped when the audio has no payload after its first byte, when the room has
    /// no gateway viewers, or when web viewers are not allowed.
    /// </summary>
    private static Task ForwardAudioToGatewayAsync(string roomId, Guid senderId, byte[] data, Guid excludedClientId = default)
    {
        if (data.Length <= 1 || gatewayRegistry.CountInRoom(roomId) == 0 || !GetWebViewersAllowed(roomId))
            return Task.CompletedTask;
        try
        {
            byte[] senderBytes = Encoding.UTF8.GetBytes(senderId.ToString());
            // Packet layout: type byte, then the ushort length of the sender id text, then that
            // text, then the audio without its first byte. The default Guid string is 36
            // characters, so a 101-byte input gives 1 + 2 + 36 + 100 = 139 bytes.
            byte[] packet = new byte[1 + 2 + senderBytes.Length + data.Length - 1];
            int offset = 0;
            packet[offset++] = GatewayFrameAudio; // stream id + sender id + payload
            BitConverter.GetBytes((ushort)senderBytes.Length).CopyTo(packet, offset);
            offset += 2;
            senderBytes.CopyTo(packet, offset);
            offset += senderBytes.Length;
            Buffer.BlockCopy(data, 1, packet, offset, data.Length - 1);

            // The same packet array is queued for every viewer except the excluded client and
            // viewers whose speaker is muted in the room.
            foreach (var session in gatewayRegistry.SnapshotRoom(roomId))
                if (session.ClientId != excludedClientId && !roomAudioModeration.IsSpeakerMuted(roomId, session.ClientId))
                    gatewayRegistry.EnqueueAudio(session, packet);
        }
        catch (Exception ex)
        {
            // Errors are logged and never thrown, so the method always returns a completed task.
            Console.Error.WriteLine("Error forwarding audio to web gateway: " + ex.Message);
        }
        return Task.CompletedTask;
    }
}
