/*
 * Checks, relays and tracks binary media frames for a room's camera and screen-share state, and
 * sends that state to joining gateway viewers. HandleBinaryMessage checks each frame against the
 * header, a size cap, a per-sender rate limit and the room's media revision and roles. It then
 * relays the frame, or sends a rebuilt state message instead. ReleaseCameraMediaForSenderAsync
 * takes a client out of that state and bumps the revision, so frames stamped with the old revision
 * no longer pass. Room media state is read and changed only while holding the rooms lock. Messages
 * are built under the lock and sent after it is released, as a 4-byte length prefix followed by
 * UTF-8 JSON.
 */
using System.Net.WebSockets;
using System.Text;
using FsCSDMO;
using ValraLor;
using ValraLor.WebGateway;

internal static partial class ScreenShareServer
{
    /// <summary>
    /// Checks run from cheapest to the one that needs the lock: header, size, rate, then revision
    /// and role. Each rejection logs and returns, and nothing is sent back to the sender.
    /// </summary>
    public static async Task HandleBinaryMessage(byte[] data, ClientConnection senderInfo)
    {
        if (!MediaV2Protocol.TryParseHeader(data, out MediaFrameHeader header))
        {
            LogMediaGateRejection(senderInfo, "malformed Media-V2 header");
            return;
        }

        // Camera frames are capped at 200000 bytes and every other kind at 3000000. For example, a
        // 250000-byte payload is rejected as Camera but passes as ScreenShare.
        var maxPayload = header.Kind == MediaKind.Camera ? 200000 : 3000000;
        if (header.PayloadLength > maxPayload)
        {
            LogMediaGateRejection(senderInfo, $"{header.Kind} payload too large ({header.PayloadLength} bytes)");
            return;
        }

        var rateLimitCapacity = header.Kind == MediaKind.Camera ? MaxCameraFramesPerSecond : MaxScreenFramesPerSecond;
        // ScreenShareCamera frames are counted in the ScreenShare bucket, so the two kinds share
        // one per-client budget, while the capacity still comes from the screen limit.
        var limiterKind = header.Kind == MediaKind.ScreenShareCamera ? MediaKind.ScreenShare : header.Kind;
        if (!CheckMediaRateLimit(senderInfo.ClientId, limiterKind, rateLimitCapacity))
        {
            LogMediaGateRejection(senderInfo, $"{header.Kind} frame rate exceeded");
            return;
        }

        // The sender id inside the frame is replaced with the connection's own ClientId, so
        // receivers never see a client-written id. This changes data in place before
        // authorization, so a frame rejected later is modified too.
        MediaV2Protocol.OverwriteSenderId(data, senderInfo.ClientId);

        bool authorized;
        Guid effectiveSharerId = Guid.Empty;

        FSCommunicationDTO reactivationState = null;
        lock (rooms)
        {
            roomMediaStates.TryGetValue(senderInfo.RoomId, out var roomMediaState);

            // A frame passes only if the room has media state and its MediaRevision equals the
            // current Revision. A camera sender must also be in CameraActive; any other kind
            // requires ScreenShare mode with the sender as sharer. For example, with Revision 5, a
            // camera frame stamped 4 fails even from an active camera.
            authorized =
                roomMediaState != null
                && header.MediaRevision == roomMediaState.Revision
                && (
                    header.Kind == MediaKind.Camera
                        ? roomMediaState.CameraActive.Contains(senderInfo.ClientId)
                        : roomMediaState.Mode == RoomMediaMode.ScreenShare
                          && roomMediaState.ScreenSharerId == senderInfo.ClientId
                );

            if (authorized)
            {
                if (header.Kind == MediaKind.Camera
                    && roomMediaState.Mode == RoomMediaMode.ScreenShare)
                {
                    // While a screen share runs, camera frames are relayed to the sharer alone.
                    // Otherwise effectiveSharerId stays Guid.Empty and the frame goes to the room.
                    effectiveSharerId = roomMediaState.ScreenSharerId;
                }

                TouchMediaActivityLocked(senderInfo.RoomId, senderInfo.ClientId, header.Kind);
            }
            else if (roomMediaState != null
                     && header.Kind == MediaKind.Camera)
            {
                // An unauthorized camera frame tries to rebind its sender to
                // the current room media revision.
                reactivationState = TryReactivateCameraSenderLocked(
                    senderInfo.RoomId,
                    roomMediaState,
                    senderInfo.ClientId,
                    licenseManager?.GetDecision().License?.MaxParticipantsPerRoom);
            }
        }

        // When reactivation returns a state, the whole room gets the new state and this frame is
        // dropped rather than relayed.
        if (reactivationState != null)
        {
            var stateBytes = Encoding.UTF8.GetBytes(reactivationState.JsonSerialize());
            await BroadcastToRoomAsync(
                senderInfo.RoomId,
                Guid.Empty,
                BitConverter.GetBytes(stateBytes.Length),
                stateBytes);
            return;
        }
        else if (!authorized)
        {
            LogMediaGateRejection(senderInfo, $"{header.Kind} not authorized in current room media state");
            return;
        }

        // Only authorized frames reach this call, and data already carries the connection's
        // ClientId.
        await BroadcastMediaFrameToRoomAsync(
            senderInfo.RoomId,
            senderInfo.ClientId,
            data,
            effectiveSharerId);
    }

    /// <summary>
    /// Takes the client out of both camera sets and, if it is the current sharer, ends the screen
    /// share. The state message is built and sent only when something changed, so a second call, or
    /// a call for a client with no media, sends nothing.
    /// </summary>
    public static async Task ReleaseCameraMediaForSenderAsync(
        string roomId,
        Guid clientId)
    {
        FSCommunicationDTO stateMessage = null;
        lock (rooms)
        {
            if (roomMediaStates.TryGetValue(roomId, out var roomMediaState))
            {
                bool changed =
                    roomMediaState.CameraIntent.Remove(clientId);
                // The non-short-circuit |= ensures the CameraActive removal runs even when the
                // CameraIntent removal already succeeded.
                changed |=
                    roomMediaState.CameraActive.Remove(clientId);

                if (
                    roomMediaState.Mode == RoomMediaMode.ScreenShare
                    && roomMediaState.ScreenSharerId == clientId
                )
                {
                    roomMediaState.Mode = RoomMediaMode.Cameras;
                    roomMediaState.ScreenSharerId = Guid.Empty;
                    // Ending the share also clears the room's remote controller, so no one keeps
                    // control of a share that no longer exists.
                    roomRemoteControllers[roomId] = Guid.Empty;
                    changed = true;
                }

                if (changed)
                {
                    // Bumping the revision makes in-flight frames stamped with the old value fail
                    // authorization in HandleBinaryMessage. For example, after a release moves 7
                    // to 8, a camera frame stamped 7 is rejected or goes the reactivation path.
                    roomMediaState.Revision++;
                    stateMessage = BuildMediaStateMessage(
                        roomId,
                        roomMediaState,
                        licenseManager
                            ?.GetDecision()
                            .License
                            ?.MaxParticipantsPerRoom);
                }
            }
        }

        // The broadcast happens outside the lock because C# does not allow await inside a lock
        // body, and holding the lock during network I/O would block other room work.
        if (stateMessage != null)
        {
            var stateBytes = Encoding.UTF8.GetBytes(stateMessage.JsonSerialize());
            await BroadcastToRoomAsync(
                roomId,
                Guid.Empty,
                BitConverter.GetBytes(stateBytes.Length),
                stateBytes);
        }
    }

    /// <summary>
    /// Sends a joining gateway viewer a READY message for each room member and other viewer,
    /// followed by the current media, broadcast, recording and transcription state.
    /// </summary>
    private static async Task SeedJoinerAndBroadcastPresenceAsync(GatewayViewerSession session)
    {
        // The member list is copied under the lock, so the awaited sends below iterate a stable
        // snapshot while the room may change.
        List<ClientConnection> snapshot;
        lock (rooms)
        {
            snapshot = rooms.TryGetValue(session.RoomId, out var list)
                ? new List<ClientConnection>(list)
                : new List<ClientConnection>();
        }

        // The sharer is read once, so every READY message sent to this joiner carries the same
        // CurrentSharerId.
        var currentSharerId = GetCurrentSharer(session.RoomId);
        foreach (var existing in snapshot)
        {
            var readyMsg = new FSCommunicationDTO
            {
                Action = "READY",
                RoomId = session.RoomId,
                ClientId = existing.ClientId,
                ComputerName = existing.ComputerName,
                DisplayName  = GetDisplayName(existing),
                CurrentSharerId = currentSharerId,
                IsRoomOwner = existing.IsRoomOwner,
                SpokenLanguage = existing.SpokenLanguage,
                MicrophoneLive = existing.MicrophoneOn,
                SpeakerLive = existing.SpeakerOn,
                IsDemoRoom = session.IsDemoRoom,
                IsTrialRoom = session.IsTrialRoom
            };
            ApplyRoomExpirationMetadata(readyMsg, session.RoomId);
            var readyBytes = Encoding.UTF8.GetBytes(readyMsg.JsonSerialize());
            await gatewayRegistry.SendAsync(session, readyBytes, WebSocketMessageType.Text);
        }

        var webViewers = gatewayRegistry
            .SnapshotRoom(session.RoomId);

        // Web viewers are announced without the joiner itself and without broadcast viewers, using
        // DisplayName as ComputerName.
        foreach (var viewer in webViewers)
        {
            if (viewer.ClientId == session.ClientId) continue;
            if (viewer.IsBroadcastViewer) continue;
            var readyMsg = new FSCommunicationDTO
            {
                Action = "READY",
                RoomId = session.RoomId,
                ClientId = viewer.ClientId,
                ComputerName = viewer.DisplayName,
                DisplayName  = viewer.DisplayName,
                CurrentSharerId = currentSharerId,
                IsWebViewer = true,
                IsRoomOwner = viewer.IsRoomOwner,
                SpokenLanguage = viewer.SpokenLanguage,
                MicrophoneLive = viewer.MicrophoneOn,
                SpeakerLive = viewer.SpeakerOn,
                CommunicationGrantId = viewer.CommunicationGrantId ?? Guid.Empty,
                CommunicationAllowed = viewer.ChatAllowed || viewer.MicrophoneAllowed,
                ChatAllowed = viewer.ChatAllowed,
                MicrophoneAllowed = viewer.MicrophoneAllowed
            };
            var readyBytes = Encoding.UTF8.GetBytes(readyMsg.JsonSerialize());
            await gatewayRegistry.SendAsync(session, readyBytes, WebSocketMessageType.Text);
        }

        // The license is read before taking the lock, so only the media state lookup runs while
        // holding rooms.
        int? maxParticipants = licenseManager?.GetDecision().License?.MaxParticipantsPerRoom;
        FSCommunicationDTO mediaStateMsg = null;
        lock (rooms)
        {
            // The media state message is built under the lock, so it matches one consistent
            // state. It is sent after the lock is released.
            if (roomMediaStates.TryGetValue(session.RoomId, out var roomMediaState))
                mediaStateMsg = BuildMediaStateMessage(session.RoomId, roomMediaState, maxParticipants);
        }

        if (mediaStateMsg != null)
        {
            var mediaStateBytes = Encoding.UTF8.GetBytes(mediaStateMsg.JsonSerialize());
            await gatewayRegistry.SendAsync(session, mediaStateBytes, WebSocketMessageType.Text);
        }

        // Broadcast state goes only to non-broadcast joiners, while the recording and
        // transcription notices below go to every joiner when active.
        if (!session.IsBroadcastViewer && GetBroadcastActive(session.RoomId))
        {
            var broadcastStateMsg = BuildBroadcastStateMessage(session.RoomId);
            var broadcastStateBytes = Encoding.UTF8.GetBytes(broadcastStateMsg.JsonSerialize());
            await gatewayRegistry.SendAsync(session, broadcastStateBytes, WebSocketMessageType.Text);
        }

        if (GetRecordingActive(session.RoomId))
        {
            var recMsg = new FSCommunicationDTO
            {
                Action = "RECORDING_STARTED",
                RoomId = session.RoomId,
                ChatMessage = "The room owner has started recording this session."
            };
            var recBytes = Encoding.UTF8.GetBytes(recMsg.JsonSerialize());
            await gatewayRegistry.SendAsync(session, recBytes, WebSocketMessageType.Text);
        }

        if (GetTranscriptionActive(session.RoomId))
        {
            var transcriptionMsg = new FSCommunicationDTO
            {
                Action = "TRANSCRIPTION_STARTED",
                RoomId = session.RoomId,
                ChatMessage = "Live subtitles are active in this room. Speech and chat messages are processed by an external service."
            };
            var transcriptionBytes = Encoding.UTF8.GetBytes(transcriptionMsg.JsonSerialize());
            await gatewayRegistry.SendAsync(session, transcriptionBytes, WebSocketMessageType.Text);
        }
    }
}
