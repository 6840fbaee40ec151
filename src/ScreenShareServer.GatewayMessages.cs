/*
 * Handles messages from a web gateway viewer session. Binary frames are routed by their first
 * byte: microphone audio is re-tagged and broadcast, and camera, screen and file frames go to
 * their own handlers. Text frames are parsed as JSON into FSCommunicationDTO and dispatched on
 * Action. Most text actions check session permissions and IsGatewayCommunicationActive, then build
 * a new DTO from session identity and broadcast it with a 4-byte length prefix. Media-state
 * changes are made under lock(rooms), and the broadcast is sent after the lock is released.
 */
using Newtonsoft.Json;
using FsCSDMO;
using ValraLor;
using ValraLor.WebGateway;
using System.Net.WebSockets;
using System.Text;

internal static partial class ScreenShareServer
{
    /// <summary>
    /// Returns nothing to the caller, and most rejected input is dropped without any reply. The
    /// exception is a broadcast toggle that matches the current state, which sends the state back
    /// to the sender only.
    /// </summary>
    private static async Task HandleGatewayCommunicationAsync(GatewayViewerSession session, WebSocketMessageType messageType, byte[] data)
    {
        // Screen-sharing viewers are receive-only: drop input proactively so a modified
        // client cannot send input the server would otherwise forward into the room.
        if (messageType == WebSocketMessageType.Binary && session.IsBroadcastViewer)
            return;

        // In a binary frame the first byte is the frame type, and the rest is its payload.
        if (messageType == WebSocketMessageType.Binary)
        {
            // An empty frame is dropped here because the checks below read data[0], which would
            // throw on a zero-length array.
            if (data.Length == 0)
                return;
            // A microphone frame needs at least one payload byte, and at most
            // MAX_AUDIO_PACKET_SIZE bytes including the type byte. Because && short-circuits, the
            // rate limiter is charged only after every other check passes. A frame that fails any
            // check falls through to the remaining type comparisons and is dropped at the end of
            // the branch unless one matches.
            if (data[0] == GatewayFrameMicrophone
                && data.Length > 1 && data.Length <= MAX_AUDIO_PACKET_SIZE
                && session.MicrophoneAllowed && IsGatewayCommunicationActive(session)
                && session.MicrophoneRateLimiter.TryConsume(data.Length))
            {
                // Builds a new buffer of the same length, with the gateway type byte replaced by
                // PacketCategory.AUDIO, and leaves the received array untouched. For a 5-byte
                // frame [tag,a,b,c,d], 4 bytes are copied from offset 1, giving [AUDIO,a,b,c,d].
                var forwarded = new byte[data.Length];
                forwarded[0] = (byte)PacketCategory.AUDIO;
                Buffer.BlockCopy(data, 1, forwarded, 1, data.Length - 1);
                await BroadcastAudioPacketAsync(session.RoomId, session.ClientId, forwarded, session.ClientId);
                return;
            }

            if (data[0] == GatewayFrameCamera)
            {
                await ProcessCameraPayloadAsync(session, data);
                return;
            }

            if (data[0] == GatewayFrameScreen)
            {
                await HandleGatewayScreenFrameAsync(session, data);
                return;
            }

            // The comparison is an inclusive numeric range, so every type byte from
            // GatewayFrameFileStart up to GatewayFrameFileCancel goes to the upload handler.
            if (data[0] >= GatewayFrameFileStart && data[0] <= GatewayFrameFileCancel)
            {
                await HandleGatewayFileUploadAsync(session, data);
                return;
            }

            // Binary frames with an unrecognised type byte are ignored.
            return;
        }
        // Only text frames carry control messages; any other message type ends processing here.
        if (messageType != WebSocketMessageType.Text)
            return;
        // The size limit is checked before UTF-8 decoding, so an oversized message is neither
        // decoded nor parsed; the limit depends on the session.
        if (data.Length > GatewayControlMessageLimit(session))
            return;

        FSCommunicationDTO? request;
        try
        {
            // Only JsonException is caught here. A body of the JSON literal null deserializes to a
            // null request, which is handled just below.
            request = JsonConvert.DeserializeObject<FSCommunicationDTO>(Encoding.UTF8.GetString(data));
        }
        catch (JsonException)
        {
            return;
        }

        if (request == null)
            return;

        // Broadcast viewers may send only these two text actions; every other action from them is
        // dropped before dispatch.
        if (session.IsBroadcastViewer && request.Action is not ("SCREEN_KEYFRAME_REQUEST" or "WEB_UPDATE_SPOKEN_LANGUAGE"))
            return;

        if (request.Action is "WEB_BROADCAST_START" or "WEB_BROADCAST_STOP")
        {
            // A demo room refuses the toggle even when the sender is its owner.
            if (!session.IsRoomOwner || session.IsDemoRoom)
            {
                FileLogger.LogEvent(session.RemoteAddress, $"Broadcast toggle from web viewer {session.DisplayName} rejected because the sender is not the room owner or this is a demo room");
                return;
            }

            var start = request.Action == "WEB_BROADCAST_START";
            // If the room is already in the requested state, only the sender is told the current
            // state; nothing is logged or sent to the room.
            if (start == GetBroadcastActive(session.RoomId))
            {
                await gatewayRegistry.SendAsync(session, Encoding.UTF8.GetBytes(BuildBroadcastStateMessage(session.RoomId).JsonSerialize()), WebSocketMessageType.Text);
                return;
            }

            // Starting only sets the flag, while stopping is delegated to EndBroadcastAsync and
            // awaited before the room is notified.
            if (start)
                roomBroadcastActive[session.RoomId] = true;
            else
                await EndBroadcastAsync(session.RoomId);
            Console.WriteLine($"Broadcast {(start ? "started" : "stopped")} in room {session.RoomId} " +
                $"by web owner {session.DisplayName}");
            LogRoomEvent(session, start ? "BROADCAST_STARTED" : "BROADCAST_STOPPED");
            await SendBroadcastStateToRoomAsync(session.RoomId);
            return;
        }

        // These actions have no permission or rate check. They clear mute entries keyed by the
        // sender's own room and client ids, so a client can lift only its own mute.
        if (request.Action is "UNMUTE_SELF_MICROPHONE" or "UNMUTE_SELF_SPEAKER")
        {
            if (request.Action == "UNMUTE_SELF_MICROPHONE")
                roomAudioModeration.ClearMicrophoneMute(session.RoomId, session.ClientId);
            else
                roomAudioModeration.ClearSpeakerMute(session.RoomId, session.ClientId);
            await BroadcastParticipantAudioStateAsync(session.RoomId, session.ClientId);
            return;
        }

        if (request.Action == "WEB_CHAT")
        {
            if (!session.ChatAllowed || !IsGatewayCommunicationActive(session))
                return;
            // A missing message becomes empty and surrounding whitespace is trimmed. The size
            // check and rate limiter use UTF-8 bytes, not characters, so "héllo" counts as 6
            // bytes.
            var message = (request.ChatMessage ?? string.Empty).Trim();
            var messageBytes = Encoding.UTF8.GetByteCount(message);
            if (message.Length == 0 || messageBytes > MAX_REMOTE_PASTE_BYTES ||
                !session.ChatRateLimiter.TryConsume(messageBytes))
            {
                return;
            }
            // The demo-room limit is checked after the rate limiter has consumed tokens, so a
            // message rejected here still uses up allowance.
            if (session.IsDemoRoom && ExceedsDemoChatLimit(message))
                return;

            // Sender identity comes from the session, not the request; only TargetClientId and
            // TranslateChat are copied from the client.
            var chat = new FSCommunicationDTO
            {
                Action = "CHAT",
                RoomId = session.RoomId,
                ClientId = session.ClientId,
                ComputerName = session.DisplayName,
                DisplayName = session.DisplayName,
                ChatMessage = message,
                IsWebViewer = true,
                TargetClientId = request.TargetClientId,
                TranslateChat = request.TranslateChat
            };
            // If owner delivery reports success, the handler returns without starting any
            // translation. A false result falls through to normal routing.
            if (request.ToRoomOwner)
            {
                if (await SendChatToRoomOwnerAsync(session.RoomId, session.ClientId, chat))
                    return;
            }
            // StampChatTranslation is called on the DTO before it is sent, and its result decides
            // whether translation starts after delivery.
            var translateChat = StampChatTranslation(session.RoomId, session.ClientId, chat);
            // A non-empty target makes the chat private, and translation then starts with that
            // target id; room-wide chat starts translation with Guid.Empty instead.
            if (chat.TargetClientId != Guid.Empty)
            {
                await SendPrivateChatAsync(session.RoomId, session.ClientId, chat);
                if (translateChat)
                    chatTranslator.Start(session.RoomId, session.ClientId, chat.ChatMessageId, chat.TargetClientId, chat.ChatMessage);
                return;
            }
            var chatBytes = Encoding.UTF8.GetBytes(chat.JsonSerialize());
            // The prefix is the 4-byte payload length from BitConverter, in the machine's byte
            // order, followed by the JSON bytes.
            await BroadcastToRoomAsync(session.RoomId, session.ClientId, BitConverter.GetBytes(chatBytes.Length), chatBytes);
            if (translateChat)
                chatTranslator.Start(session.RoomId, session.ClientId, chat.ChatMessageId, Guid.Empty, chat.ChatMessage);
            return;
        }

        if (request.Action is "WEB_CHAT_TYPING_START" or "WEB_CHAT_TYPING_STOP")
        {
            if (!session.ChatAllowed || !IsGatewayCommunicationActive(session))
                return;
            // Each typing event, start or stop alike, costs one token.
            if (!session.ChatTypingRateLimiter.TryConsume(1))
                return;
            var typing = new FSCommunicationDTO
            {
                Action = request.Action == "WEB_CHAT_TYPING_START" ? "CHAT_TYPING_START" : "CHAT_TYPING_STOP",
                RoomId = session.RoomId,
                ClientId = session.ClientId,
                ComputerName = session.DisplayName,
                DisplayName = session.DisplayName,
                IsWebViewer = true
            };
            var typingBytes = Encoding.UTF8.GetBytes(typing.JsonSerialize());
            await BroadcastToRoomAsync(session.RoomId, session.ClientId, BitConverter.GetBytes(typingBytes.Length), typingBytes);
            return;
        }

        if (request.Action == "WEB_CLICK")
        {
            // Because && binds tighter than ||, this reads (no chat and no microphone) or
            // inactive; a session with either permission passes while communication is active.
            if (!session.ChatAllowed && !session.MicrophoneAllowed ||
                !IsGatewayCommunicationActive(session))
            {
                return;
            }

            var click = new FSCommunicationDTO
            {
                Action = "CLICK",
                RoomId = session.RoomId,
                ClientId = session.ClientId,
                ComputerName = session.DisplayName,
                DisplayName = session.DisplayName,
                CursorX = Math.Clamp(request.CursorX, 0d, 1d),
                CursorY = Math.Clamp(request.CursorY, 0d, 1d),
                IsWebViewer = true
            };
            var clickBytes = Encoding.UTF8.GetBytes(click.JsonSerialize());
            await BroadcastToRoomAsync(session.RoomId, session.ClientId, BitConverter.GetBytes(clickBytes.Length), clickBytes);
            return;
        }

        if (request.Action == "WEB_SELF_AUDIO_STATE")
        {
            // No permission or rate check applies here. The flags are stored on the session before
            // the new state is broadcast.
            session.MicrophoneOn = request.MicrophoneLive;
            session.SpeakerOn = request.SpeakerLive;
            await BroadcastSelfAudioStateAsync(
                session.RoomId,
                session.ClientId,
                request.MicrophoneLive,
                request.SpeakerLive);
            return;
        }

        if (request.Action == "WEB_UPDATE_SPOKEN_LANGUAGE")
        {
            var spokenLanguage = NormalizeSpokenLanguage(request.SpokenLanguage);
            // An unchanged language returns before the rate limiter is charged, because ||
            // short-circuits.
            if (string.Equals(session.SpokenLanguage, spokenLanguage, StringComparison.Ordinal) ||
                !session.SpokenLanguageRateLimiter.TryConsume(1))
            {
                return;
            }
            session.SpokenLanguage = spokenLanguage;

            // A broadcast viewer's language is stored on the session, but the room is not told.
            if (session.IsBroadcastViewer)
                return;

            var update = new FSCommunicationDTO
            {
                Action = "UPDATE_SPOKEN_LANGUAGE",
                RoomId = session.RoomId,
                ClientId = session.ClientId,
                ComputerName = session.DisplayName,
                DisplayName = session.DisplayName,
                SpokenLanguage = spokenLanguage,
                IsWebViewer = true
            };
            var updateBytes = Encoding.UTF8.GetBytes(update.JsonSerialize());
            await BroadcastToRoomAsync(
                session.RoomId,
                session.ClientId,
                BitConverter.GetBytes(updateBytes.Length),
                updateBytes);
            return;
        }

        if (request.Action == "WEB_CAMERA_INTENT_SET")
        {
            if (!session.ChatAllowed && !session.MicrophoneAllowed ||
                !IsGatewayCommunicationActive(session))
            {
                return;
            }

            FSCommunicationDTO state;
            byte[] stateBytes;
            // The media state is read and changed under lock(rooms), and the message is built
            // inside the lock so it reflects a consistent snapshot. Serialization and the awaited
            // broadcast happen after the lock is released.
            lock (rooms)
            {
                var mediaState = GetOrCreateRoomMediaStateLocked(session.RoomId);
                // Intent and active sets are both updated, but Revision increases only when the
                // active set changed. A repeated request with CameraDesired true leaves Revision
                // as it is, yet the state is still broadcast.
                if (request.CameraDesired)
                    mediaState.CameraIntent.Add(session.ClientId);
                else
                    mediaState.CameraIntent.Remove(session.ClientId);
                bool changed = request.CameraDesired
                    ? mediaState.CameraActive.Add(session.ClientId)
                    : mediaState.CameraActive.Remove(session.ClientId);
                if (changed)
                    mediaState.Revision++;
                state = BuildMediaStateMessage(
                    session.RoomId,
                    mediaState,
                    licenseManager?.GetDecision().License?.MaxParticipantsPerRoom);
            }
            stateBytes = Encoding.UTF8.GetBytes(state.JsonSerialize());

            // Guid.Empty is passed in place of a sender id for the media-state broadcast.
            await BroadcastToRoomAsync(session.RoomId, Guid.Empty, BitConverter.GetBytes(stateBytes.Length), stateBytes);
            return;
        }

        if (request.Action == "SCREEN_KEYFRAME_REQUEST")
        {
            // Only the room-level web-viewer setting is checked; per-session chat or microphone
            // permissions are not required.
            if (!GetWebViewersAllowed(session.RoomId))
                return;
            // Chat-only viewers are allowed to receive the current screen image: the owner must not
            // need to be granted camera+microphone just for someone to see the shared screen.
            await RequestScreenKeyFrameAsync(session.RoomId, session.ClientId);
            return;
        }

        if (request.Action is "WEB_TRANSCRIPTION_START" or "WEB_TRANSCRIPTION_STOP")
        {
            var start = request.Action == "WEB_TRANSCRIPTION_START";
            // The toggle requires a room owner, transcription enabled on the server and a room
            // that is not a demo room.
            if (!session.IsRoomOwner || !transcriptionEnabled || session.IsDemoRoom)
            {
                FileLogger.LogEvent(
                    session.RemoteAddress,
                    $"Transcription toggle from web viewer {session.DisplayName} rejected because the sender is not the room owner, transcription is not licensed/configured, or this is a demo room");
                return;
            }

            if (start)
                roomTranscriptionActive[session.RoomId] = true;
            else
            {
                // Stopping removes the room's entry instead of storing false, and clears room data
                // through transcriptionTap only when it is set.
                roomTranscriptionActive.TryRemove(session.RoomId, out _);
                transcriptionTap?.ClearRoom(session.RoomId);
            }
            Console.WriteLine($"Transcription switched {(start ? "ON" : "OFF")} in room {session.RoomId} " +
                $"by web viewer {session.DisplayName}");
            LogRoomEvent(session, start ? "TRANSCRIPTION_STARTED" : "TRANSCRIPTION_STOPPED");

            var status = new FSCommunicationDTO
            {
                Action = start ? "TRANSCRIPTION_STARTED" : "TRANSCRIPTION_STOPPED",
                RoomId = session.RoomId,
                ChatMessage = start
                    ? "Live subtitles are active in this room. Speech and chat messages are processed by an external service."
                    : "Live subtitles have been switched off."
            };
            var statusBytes = Encoding.UTF8.GetBytes(status.JsonSerialize());
            await BroadcastToRoomAsync(
                session.RoomId,
                Guid.Empty,
                BitConverter.GetBytes(statusBytes.Length),
                statusBytes);
            return;
        }

        if (request.Action == "WEB_SCREEN_SHARE_REQUEST")
        {
            if (!session.ChatAllowed && !session.MicrophoneAllowed ||
                !IsGatewayCommunicationActive(session))
            {
                return;
            }

            FSCommunicationDTO state;
            byte[] stateBytes;
            lock (rooms)
            {
                var mediaState = GetOrCreateRoomMediaStateLocked(session.RoomId);
                // Any session with chat or microphone permission can take over screen sharing from
                // the current sharer, and doing so resets the remote controller to Guid.Empty. A
                // repeat request from the current sharer changes nothing, but the state is
                // broadcast again.
                if (mediaState.Mode != RoomMediaMode.ScreenShare || mediaState.ScreenSharerId != session.ClientId)
                {
                    mediaState.Mode = RoomMediaMode.ScreenShare;
                    mediaState.ScreenSharerId = session.ClientId;
                    mediaState.Revision++;
                    roomRemoteControllers[session.RoomId] = Guid.Empty;
                    LogRoomEvent(session, "SCREEN_SHARE_STARTED");
                }
                state = BuildMediaStateMessage(
                    session.RoomId,
                    mediaState,
                    licenseManager?.GetDecision().License?.MaxParticipantsPerRoom);
            }
            stateBytes = Encoding.UTF8.GetBytes(state.JsonSerialize());

            await BroadcastToRoomAsync(session.RoomId, Guid.Empty, BitConverter.GetBytes(stateBytes.Length), stateBytes);
            return;
        }

        if (request.Action == "WEB_SCREEN_SHARE_STOP")
        {
            FSCommunicationDTO? state = null;
            lock (rooms)
            {
                // Only the current sharer can stop sharing, and no permission check applies.
                // Otherwise state stays null and nothing is sent.
                if (roomMediaStates.TryGetValue(session.RoomId, out var mediaState) &&
                    mediaState.Mode == RoomMediaMode.ScreenShare &&
                    mediaState.ScreenSharerId == session.ClientId)
                {
                    // Stopping returns the room to camera mode with no sharer, and clears the
                    // remote controller as starting does.
                    mediaState.Mode = RoomMediaMode.Cameras;
                    mediaState.ScreenSharerId = Guid.Empty;
                    mediaState.Revision++;
                    roomRemoteControllers[session.RoomId] = Guid.Empty;
                    LogRoomEvent(session, "SCREEN_SHARE_STOPPED");
                    state = BuildMediaStateMessage(
                        session.RoomId,
                        mediaState,
                        licenseManager?.GetDecision().License?.MaxParticipantsPerRoom);
                }
            }

            if (state == null)
                return;

            var stateBytes = Encoding.UTF8.GetBytes(state.JsonSerialize());
            await BroadcastToRoomAsync(session.RoomId, Guid.Empty, BitConverter.GetBytes(stateBytes.Length), stateBytes);
        }
    }

}
