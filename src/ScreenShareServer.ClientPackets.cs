/*
 * Routes one framed packet from a room client. A packet whose first byte is '{' is parsed as an
 * FSCommunicationDTO. Its identity and server-only fields are overwritten from the sender's
 * ClientConnection, and it is checked against per-action permission and size rules. It may then
 * update shared room state (remote controller, web-viewer flags, PINs, media state, pending
 * clipboard copies), mostly under the rooms lock. After that it is handled here, sent to one
 * client, or re-serialized and broadcast to the room. Other packets, including JSON that fails to
 * parse or has no Action, are routed by first byte, and any exception is caught and logged so the
 * method never throws to its caller.
 */
using System.Text;
using FsCSDMO;
using ValraLor;
using Newtonsoft.Json;

internal static partial class ScreenShareServer
{
    /// <summary>
    /// senderInfo is the connection the packet arrived on and data is the packet body. lengthBytes
    /// is the prefix already read for it, and it is reused only when data is relayed untouched at
    /// the end. Every JSON path re-serializes the message and builds a fresh prefix with
    /// BitConverter.GetBytes(payload.Length), so that prefix uses the machine's byte order.
    /// </summary>
    private static async Task BroadcastDataToRoomAsync(ClientConnection senderInfo, byte[] lengthBytes, byte[] data)
    {
        // The outer try covers both JSON and binary handling. Any exception not caught by the
        // inner JsonException handler ends processing of this packet.
        try
        {
            // Only packets starting with '{' are tried as JSON. A binary packet that happens to
            // start with that byte is also tried, and on a parse failure it continues to the
            // binary routing below.
            if (data.Length > 0 && data[0] == '{')
            {
                // Only Newtonsoft JsonException is swallowed here, so the packet then falls
                // through to binary routing. Any other exception from a handler below reaches the
                // outer catch instead.
                try
                {
                    // The whole buffer is decoded, so data must hold exactly one JSON document
                    // with no trailing binary bytes.
                    string json = Encoding.UTF8.GetString(data, 0, data.Length);
                    FSCommunicationDTO message = JsonConvert.DeserializeObject<FSCommunicationDTO>(json);
                    // DeserializeObject can return null, for example for the JSON literal null. A
                    // null message or one with an empty Action skips this block and goes on to the
                    // binary routing below.
                    if (message != null && !string.IsNullOrEmpty(message.Action))
                    {
                        // The client's requested name is saved before DisplayName is overwritten
                        // further down. Only UPDATE_DISPLAY_NAME uses this saved value, and every
                        // other action carries the name the server holds.
                        string requestedDisplayName = message.DisplayName;

                        // Never trust identity or licensing fields coming from the client.
                        message.RoomId = senderInfo.RoomId;
                        message.ClientId = senderInfo.ClientId;
                        // Key and token fields are nulled and the installation id is zeroed.
                        // Because the message is always re-serialized before being sent, nothing a
                        // client puts in these fields reaches other participants.
                        message.ClientInstallationId = Guid.Empty;
                        message.ComputerName = senderInfo.ComputerName;
                        message.SupporterKey = null;
                        message.SupporterId = senderInfo.SupporterId;
                        message.SupporterLicenseState = null;
                        message.IsSupporter = senderInfo.IsSupporter;
                        message.IsRoomOwner = senderInfo.IsRoomOwner;
                        message.IsDemoRoom = senderInfo.IsDemoRoom;
                        message.IsTrialRoom = senderInfo.IsTrialRoom;
                        message.DemoRoomToken = null;
                        message.RoomCloseReason = null;
                        message.RetryAfterSeconds = null;
                        message.AudioSessionToken = null;
                        message.OwnedRooms = null;
                        // The client's KeepRoomOpen wish is kept only for the BYEBYE branch. The
                        // field itself is cleared so the outgoing value is always set by the
                        // server.
                        bool keepRoomOpenRequested = message.KeepRoomOpen;
                        message.KeepRoomOpen = false;

                        // The allow-list check runs before any action-specific branch. A rejected
                        // action is logged and dropped with no reply to the sender.
                        if (!IsAllowedInRoomClientAction(message.Action))
                        {
                            LogRejectedAction(senderInfo, $"Rejected disallowed action '{message.Action}' from {senderInfo.ComputerName} in room {senderInfo.RoomId}");
                            return;
                        }

                        // Owned-room open and close are handled entirely by
                        // HandleOwnedRoomActionAsync and are never broadcast.
                        if (message.Action == "OWNED_ROOM_OPEN" || message.Action == "OWNED_ROOM_CLOSE")
                        {
                            await HandleOwnedRoomActionAsync(senderInfo, message);
                            return;
                        }

                        if (message.Action == "CHAT")
                        {
                            // The limit is measured in UTF-8 bytes, not characters, so a character
                            // that encodes to 3 bytes counts as 3 against MAX_REMOTE_PASTE_BYTES.
                            // A null chat text is rejected too.
                            if (message.ChatMessage == null || Encoding.UTF8.GetByteCount(message.ChatMessage) > MAX_REMOTE_PASTE_BYTES)
                            {
                                LogRejectedAction(senderInfo, "Chat message from " + senderInfo.ComputerName + " rejected because of invalid text length");
                                return;
                            }
                        }

                        // The demo chat limit applies only in demo rooms. It is checked after the
                        // general byte limit, so a message must pass both.
                        if (message.Action == "CHAT" && senderInfo.IsDemoRoom && ExceedsDemoChatLimit(message.ChatMessage))
                        {
                            LogRejectedAction(senderInfo, $"Chat message from {senderInfo.ComputerName} rejected: demo rooms allow 30 characters");
                            return;
                        }

                        // The normalized name is stored on the connection before GetDisplayName is
                        // read below, so the broadcast already carries the new name. An invalid
                        // name drops the whole message.
                        if (message.Action == "UPDATE_DISPLAY_NAME")
                        {
                            if (!TryNormalizeDisplayName(requestedDisplayName, out string normalizedDisplayName))
                            {
                                LogRejectedAction(senderInfo, "Invalid display name update from " + senderInfo.ComputerName + " rejected");
                                return;
                            }
                            senderInfo.DisplayName = normalizedDisplayName;
                        }

                        // The compare and the assignment share the rooms lock. An update that
                        // repeats the current language returns without a broadcast, so identical
                        // updates produce no traffic.
                        if (message.Action == "UPDATE_SPOKEN_LANGUAGE")
                        {
                            string spokenLanguage = NormalizeSpokenLanguage(message.SpokenLanguage);
                            lock (rooms)
                            {
                                if (string.Equals(senderInfo.SpokenLanguage, spokenLanguage, StringComparison.Ordinal))
                                {
                                    return;
                                }
                                senderInfo.SpokenLanguage = spokenLanguage;
                            }
                            message.SpokenLanguage = spokenLanguage;
                        }

                        // Every forwarded message carries the server's view of the sender's name,
                        // whatever the client sent.
                        message.DisplayName = GetDisplayName(senderInfo);

                        string action = message.Action;
                        // RTF and HTML clipboard fields survive only for formatted paste and copy
                        // response, so no other action can carry large rich-text payloads onward.
                        if (action != "RC_PASTE_FORMATTED" && action != "RC_COPY_RESPONSE")
                        {
                            message.ClipboardRtf = null;
                            message.ClipboardHtml = null;
                        }

                        // The clipboard request id and error are meaningful only in the copy
                        // request/response exchange, so they are reset for every other action.
                        if (action != "RC_COPY_REQUEST" && action != "RC_COPY_RESPONSE")
                        {
                            message.ClipboardRequestId = Guid.Empty;
                            message.ClipboardError = null;
                        }

                        // TargetClientId is kept only for actions aimed at one participant. For
                        // every other action it becomes Guid.Empty, so a target set on, say,
                        // SCREEN_SHARE_REQUEST has no effect. CHAT keeps its target, which is what
                        // makes private chat possible further down.
                        if (action != "RC_COPY_REQUEST" && action != "RC_COPY_RESPONSE"
                            && action != "REMOTECONTROL_ALLOW" && action != "REMOTECONTROL_REVOKE"
                            && action != "WEB_COMMUNICATION_ALLOW" && action != "WEB_COMMUNICATION_REVOKE"
                            && action != "KICK_PARTICIPANT"
                            && action != "MUTE_PARTICIPANT_MICROPHONE" && action != "MUTE_PARTICIPANT_SPEAKER"
                            && action != "CHAT")
                        {
                            message.TargetClientId = Guid.Empty;
                        }

                        if (message.Action == "REMOTECONTROL_ALLOW")
                        {
                            // A grant is valid only from the current sharer to another active
                            // client in the same room. Granting to oneself or to Guid.Empty is
                            // rejected. The check and the grant hold the rooms lock, under which a
                            // change of sharer clears remote control, so a grant never outlives
                            // the sharer that gave it.
                            ClientConnection controller;
                            lock (rooms)
                            {
                                if (GetCurrentSharer(senderInfo.RoomId) != senderInfo.ClientId
                                    || message.TargetClientId == Guid.Empty
                                    || message.TargetClientId == senderInfo.ClientId
                                    || !TryGetActiveRoomClient(senderInfo.RoomId, message.TargetClientId, out controller))
                                {
                                    LogRejectedAction(senderInfo, "Remote control grant from " + senderInfo.ComputerName + " rejected because the target is invalid");
                                    return;
                                }
                                // The grant is stored only after every check has passed, and under
                                // the same lock. The message then continues to the general
                                // broadcast so the room learns of the new controller.
                                roomRemoteControllers[senderInfo.RoomId] = message.TargetClientId;
                            }
                            // ChatMessage is reused to carry the controller's display name.
                            // controller is always assigned here, because TryGetActiveRoomClient
                            // is the last operand and any earlier true condition returns first.
                            message.ChatMessage = GetDisplayName(controller);
                        }
                        else if (message.Action == "REMOTECONTROL_REVOKE")
                        {
                            // Only the client that GetCurrentSharer reports for the room may
                            // revoke. Any other client is logged and dropped.
                            if (GetCurrentSharer(senderInfo.RoomId) != senderInfo.ClientId)
                            {
                                LogRejectedAction(senderInfo, "Remote control revoke from " + senderInfo.ComputerName + " rejected because the sender is not sharing");
                                return;
                            }
                            // The previous controller is read before the entry is cleared so the
                            // broadcast can name whose control ended. The name is empty when that
                            // client is no longer active in the room.
                            Guid previousController = GetRemoteController(senderInfo.RoomId);
                            roomRemoteControllers[senderInfo.RoomId] = Guid.Empty;
                            message.TargetClientId = previousController;
                            message.ChatMessage = TryGetActiveRoomClient(senderInfo.RoomId, previousController, out ClientConnection previousClient)
                                ? GetDisplayName(previousClient)
                                : string.Empty;
                        }
                        else if (message.Action == "WEB_VIEWERS_ALLOW" || message.Action == "WEB_VIEWERS_REVOKE")
                        {
                            // Switching web viewers on or off is limited to the room owner. The
                            // new flag is stored per room and copied into the message for the room
                            // broadcast.
                            if (!senderInfo.IsRoomOwner)
                            {
                                LogRejectedAction(senderInfo, "Web viewers toggle from " + senderInfo.ComputerName + " rejected because the sender is not the room owner");
                                return;
                            }
                            bool webViewersAllowed = message.Action == "WEB_VIEWERS_ALLOW";
                            roomWebViewersAllowed[senderInfo.RoomId] = webViewersAllowed;
                            message.WebViewersAllowed = webViewersAllowed;
                            // TryRemove returns true only if a broadcast was marked active, so
                            // disabling viewers stops it and sends the room the new broadcast
                            // state. That send is started without being awaited.
                            if (!webViewersAllowed && roomBroadcastActive.TryRemove(senderInfo.RoomId, out _))
                            {
                                LogRoomEvent(senderInfo, "BROADCAST_STOPPED", "web viewers disabled");
                                _ = SendBroadcastStateToRoomAsync(senderInfo.RoomId);
                            }
                            // The gateway is told of the change only when the web gateway is
                            // enabled, again without awaiting the call.
                            if (webGatewayEnabled)
                            {
                                _ = NotifyGatewayViewersOfSharingStateAsync(senderInfo.RoomId, webViewersAllowed);
                            }
                        }
                        else if (message.Action == "AUTO_ALLOW_COMMUNICATION_ALLOW" || message.Action == "AUTO_ALLOW_COMMUNICATION_REVOKE")
                        {
                            // The request is refused when the web gateway is disabled as well as
                            // when the sender is not the owner, although the log text names only
                            // ownership.
                            if (!senderInfo.IsRoomOwner || !webGatewayEnabled)
                            {
                                LogRejectedAction(senderInfo, "Auto-allow-communication toggle from " + senderInfo.ComputerName + " rejected because the sender is not the room owner");
                                return;
                            }
                            bool autoAllow = message.Action == "AUTO_ALLOW_COMMUNICATION_ALLOW";
                            roomAutoAllowCommunication[senderInfo.RoomId] = autoAllow;
                            message.AutoAllowCommunication = autoAllow;
                        }
                        else if (message.Action == "WEB_COMMUNICATION_ALLOW" || message.Action == "WEB_COMMUNICATION_REVOKE")
                        {
                            // ChangeGatewayCommunicationAsync decides whether the viewer and grant
                            // id are still valid. A false result drops the request with no room
                            // broadcast.
                            if (!senderInfo.IsRoomOwner || !webGatewayEnabled)
                            {
                                LogRejectedAction(senderInfo, "Web communication change from " + senderInfo.ComputerName + " rejected because the sender is not the room owner");
                                return;
                            }
                            bool communicationAllowed = message.Action == "WEB_COMMUNICATION_ALLOW";
                            if (!await ChangeGatewayCommunicationAsync(senderInfo.RoomId, message.TargetClientId, message.CommunicationGrantId, communicationAllowed))
                            {
                                LogRejectedAction(senderInfo, "Web communication change from " + senderInfo.ComputerName + " rejected because the viewer is no longer active or the grant is invalid");
                                return;
                            }
                            // The action is renamed so the room receives the resulting state
                            // rather than the command. Communication, chat and microphone all take
                            // the same value, and the grant token is cleared so it is not
                            // forwarded. TargetClientId is kept because WEB_COMMUNICATION_ALLOW
                            // was exempt from the reset above.
                            message.Action = "WEB_COMMUNICATION_STATE";
                            message.CommunicationAllowed = communicationAllowed;
                            message.ChatAllowed = communicationAllowed;
                            message.MicrophoneAllowed = communicationAllowed;
                            message.CommunicationGrantToken = null;
                        }
                        else if (message.Action == "ROOM_PIN_SET")
                        {
                            // Only the owner may change the PIN, and never in a demo room.
                            if (!senderInfo.IsRoomOwner || senderInfo.IsDemoRoom)
                            {
                                LogRejectedAction(senderInfo, "Room PIN change from " + senderInfo.ComputerName + " rejected because the sender is not the room owner");
                                return;
                            }
                            // A null, empty or whitespace PIN means removal. A non-blank PIN that
                            // fails normalization is rejected. For example, "   " gives hasPin
                            // false and removes the PIN, while a malformed non-blank value returns
                            // before any change.
                            bool hasPin = TryNormalizeRoomPin(message.RoomPin, out string roomPin);
                            if (!hasPin && !string.IsNullOrWhiteSpace(message.RoomPin))
                            {
                                LogRejectedAction(senderInfo, "Room PIN change from " + senderInfo.ComputerName + " rejected because the PIN is malformed");
                                return;
                            }
                            if (hasPin)
                            {
                                roomPins[senderInfo.RoomId] = roomPin;
                            }
                            else
                            {
                                roomPins.TryRemove(senderInfo.RoomId, out _);
                            }
                            LogRoomEvent(senderInfo, hasPin ? "PIN_SET" : "PIN_REMOVED", null);
                            // Only the sender's owned-room list is refreshed. The branch returns
                            // without a room broadcast, so the PIN never goes to other
                            // participants.
                            await PushOwnedRoomsAsync(senderInfo, null, true);
                            return;
                        }
                        else if (message.Action == "KICK_PARTICIPANT")
                        {
                            // The room the kick applies to comes from TryResolveModerationRoom
                            // rather than from senderInfo.RoomId. A false result is treated as the
                            // sender not owning that room.
                            if (!TryResolveModerationRoom(senderInfo, message, out string moderationRoomId))
                            {
                                LogRejectedAction(senderInfo, "Kick request from " + senderInfo.ComputerName + " rejected because the sender is not the room owner");
                                return;
                            }
                            // An empty target or a request to kick oneself is ignored silently,
                            // with no log and no reply.
                            if (message.TargetClientId == Guid.Empty || message.TargetClientId == senderInfo.ClientId)
                            {
                                return;
                            }
                            // The kick passes the name stored on the sender's connection, then
                            // refreshes the sender's owned-room list. Nothing is broadcast from
                            // this branch.
                            await KickParticipantAsync(moderationRoomId, message.TargetClientId, senderInfo.DisplayName);
                            await PushOwnedRoomsAsync(senderInfo, null, true);
                            return;
                        }
                        else if (message.Action == "MUTE_PARTICIPANT_MICROPHONE" || message.Action == "MUTE_PARTICIPANT_SPEAKER")
                        {
                            // Audio moderation resolves its room the same way as a kick, and it
                            // silently ignores empty or self targets.
                            if (!TryResolveModerationRoom(senderInfo, message, out string moderationRoomId))
                            {
                                LogRejectedAction(senderInfo, "Audio moderation from " + senderInfo.ComputerName + " rejected because the sender is not the room owner");
                                return;
                            }
                            if (message.TargetClientId == Guid.Empty || message.TargetClientId == senderInfo.ClientId)
                            {
                                return;
                            }
                            // The action name picks which mute is recorded in roomAudioModeration
                            // for the target in the resolved room. No owner command here lifts a
                            // mute; participants clear their own with UNMUTE_SELF_* below.
                            bool muteMicrophone = message.Action == "MUTE_PARTICIPANT_MICROPHONE";
                            if (muteMicrophone)
                            {
                                roomAudioModeration.MuteMicrophone(moderationRoomId, message.TargetClientId);
                            }
                            else
                            {
                                roomAudioModeration.MuteSpeaker(moderationRoomId, message.TargetClientId);
                            }
                            Console.WriteLine($"Room owner {senderInfo.ComputerName} muted the {(muteMicrophone ? "microphone" : "speaker")} of {message.TargetClientId} in room {moderationRoomId}");
                            // The target's new audio state goes to the resolved room before the
                            // sender's owned-room list is refreshed.
                            await BroadcastParticipantAudioStateAsync(moderationRoomId, message.TargetClientId);
                            await PushOwnedRoomsAsync(senderInfo, null, true);
                            return;
                        }
                        else if (message.Action == "RECORDING_STARTED" || message.Action == "RECORDING_STOPPED")
                        {
                            // Recording notices require room ownership and the
                            // sessionRecordingEnabled flag, and they are refused in demo rooms.
                            if (!senderInfo.IsRoomOwner || !sessionRecordingEnabled || senderInfo.IsDemoRoom)
                            {
                                LogRejectedAction(senderInfo, "Recording notice from " + senderInfo.ComputerName + " rejected because the sender is not the room owner, recording is not licensed, or this is a demo room");
                                return;
                            }
                            bool recordingStarted = message.Action == "RECORDING_STARTED";
                            LogRoomEvent(senderInfo, message.Action, null);
                            // Starting sets the room's flag to true, and stopping removes the
                            // entry rather than storing false.
                            if (recordingStarted)
                            {
                                roomRecordingActive[senderInfo.RoomId] = true;
                            }
                            else
                            {
                                roomRecordingActive.TryRemove(senderInfo.RoomId, out _);
                            }
                            // The client's ChatMessage is replaced with a fixed notice. The
                            // message then continues to the general broadcast at the end of the
                            // JSON path.
                            message.ChatMessage = recordingStarted
                                ? "The room owner has started recording this session."
                                : "The room owner has stopped recording this session.";
                        }
                        else if (message.Action == "TRANSCRIPTION_STARTED" || message.Action == "TRANSCRIPTION_STOPPED")
                        {
                            // Transcription toggles need the same owner and non-demo conditions as
                            // recording, with transcriptionEnabled as the feature flag.
                            if (!senderInfo.IsRoomOwner || !transcriptionEnabled || senderInfo.IsDemoRoom)
                            {
                                LogRejectedAction(senderInfo, "Transcription toggle from " + senderInfo.ComputerName + " rejected because the sender is not the room owner, transcription is not licensed/configured, or this is a demo room");
                                return;
                            }
                            bool transcriptionStarted = message.Action == "TRANSCRIPTION_STARTED";
                            if (transcriptionStarted)
                            {
                                roomTranscriptionActive[senderInfo.RoomId] = true;
                            }
                            else
                            {
                                roomTranscriptionActive.TryRemove(senderInfo.RoomId, out _);
                                // Stopping also clears the room's data in transcriptionTap when a
                                // tap exists. The null-conditional call makes a missing tap a
                                // no-op.
                                transcriptionTap?.ClearRoom(senderInfo.RoomId);
                            }
                            Console.WriteLine($"Transcription switched {(transcriptionStarted ? "ON" : "OFF")} in room {senderInfo.RoomId} by {senderInfo.ComputerName}");
                            LogRoomEvent(senderInfo, message.Action, null);
                            message.ChatMessage = transcriptionStarted
                                ? "Live subtitles are active in this room. Speech and chat messages are processed by an external service."
                                : "Live subtitles have been switched off.";
                            // This branch serializes and broadcasts on its own, passing Guid.Empty
                            // instead of the sender's id as the second argument. It returns
                            // without running HandleJsonAction or chat translation.
                            byte[] transcriptionPayload = Encoding.UTF8.GetBytes(message.JsonSerialize());
                            byte[] transcriptionLength = BitConverter.GetBytes(transcriptionPayload.Length);
                            await BroadcastToRoomAsync(senderInfo.RoomId, Guid.Empty, transcriptionLength, transcriptionPayload);
                            return;
                        }
                        else if (message.Action == "UNMUTE_SELF_MICROPHONE" || message.Action == "UNMUTE_SELF_SPEAKER")
                        {
                            // A participant can clear only their own mute. This can lift a mute
                            // the owner placed, and the new state is then broadcast to the room.
                            if (message.Action == "UNMUTE_SELF_MICROPHONE")
                            {
                                roomAudioModeration.ClearMicrophoneMute(senderInfo.RoomId, senderInfo.ClientId);
                            }
                            else
                            {
                                roomAudioModeration.ClearSpeakerMute(senderInfo.RoomId, senderInfo.ClientId);
                            }
                            await BroadcastParticipantAudioStateAsync(senderInfo.RoomId, senderInfo.ClientId);
                            return;
                        }

                        // Remote-control input needs a current sharer, a sender who is not that
                        // sharer, and a sender recorded as the room's controller. Any failure is
                        // logged and dropped here, before the clipboard checks below.
                        if (IsRemoteControlInputAction(message.Action))
                        {
                            Guid currentSharer = GetCurrentSharer(senderInfo.RoomId);
                            Guid currentController = GetRemoteController(senderInfo.RoomId);
                            if (currentSharer == Guid.Empty || currentSharer == senderInfo.ClientId || currentController != senderInfo.ClientId)
                            {
                                LogRejectedAction(senderInfo, $"Remote control action {message.Action} from {senderInfo.ComputerName} rejected because the client is not authorized");
                                return;
                            }
                        }

                        if (message.Action == "RC_COPY_REQUEST")
                        {
                            // Expired pending copies are swept only when a new copy request
                            // arrives, so stale entries stay until the next request or a matching
                            // response.
                            foreach (KeyValuePair<Guid, PendingClipboardCopy> expired in pendingClipboardCopies.Where(item => item.Value.ExpiresUtc <= DateTime.UtcNow))
                            {
                                pendingClipboardCopies.TryRemove(expired.Key, out _);
                            }

                            Guid sharerId = GetCurrentSharer(senderInfo.RoomId);
                            // A request needs a non-empty request id and a current sharer other
                            // than the requester. Otherwise there is no one to copy from.
                            if (message.ClipboardRequestId == Guid.Empty || sharerId == Guid.Empty || sharerId == senderInfo.ClientId)
                            {
                                LogRejectedAction(senderInfo, "Remote copy request from " + senderInfo.ComputerName + " rejected because no valid target is available");
                                return;
                            }

                            // The pending entry binds the request id to the requester, the sharer
                            // and the room, and gives the sharer 15 seconds to answer.
                            PendingClipboardCopy pendingCopy = new PendingClipboardCopy
                            {
                                RequestingClientId = senderInfo.ClientId,
                                SharingClientId = sharerId,
                                RoomId = senderInfo.RoomId,
                                ExpiresUtc = DateTime.UtcNow.AddSeconds(15)
                            };
                            // The client-chosen request id is the key. A second request reusing an
                            // id that is still pending is rejected as a duplicate.
                            if (!pendingClipboardCopies.TryAdd(message.ClipboardRequestId, pendingCopy))
                            {
                                LogRejectedAction(senderInfo, "Duplicate remote copy request from " + senderInfo.ComputerName + " rejected");
                                return;
                            }

                            // The request goes only to the sharer, with every content field
                            // cleared, so a copy request carries no clipboard data of its own.
                            message.TargetClientId = sharerId;
                            message.ChatMessage = string.Empty;
                            message.ClipboardRtf = null;
                            message.ClipboardHtml = null;
                            message.ClipboardError = null;
                            byte[] requestPayload = Encoding.UTF8.GetBytes(message.JsonSerialize());
                            await SendToRoomClientAsync(senderInfo.RoomId, sharerId, BitConverter.GetBytes(requestPayload.Length), requestPayload);
                            return;
                        }

                        if (message.Action == "RC_COPY_RESPONSE")
                        {
                            // The size counts the plain, RTF and HTML text together, and it is
                            // compared with the same limit used for pastes.
                            long payloadSize = GetRemoteClipboardPayloadSize(message.ChatMessage, message.ClipboardRtf, message.ClipboardHtml);
                            bool hasError = !string.IsNullOrEmpty(message.ClipboardError);
                            bool found = pendingClipboardCopies.TryGetValue(message.ClipboardRequestId, out PendingClipboardCopy pending);

                            // A response is accepted only if the pending entry exists and is
                            // unexpired, belongs to the same room (compared case-insensitively),
                            // names the sender as its sharer, is still answered by the current
                            // sharer, and is addressed to the original requester. An error
                            // response only needs an error within MAX_OWNER_SECRET_FIELD_LENGTH
                            // characters. A success response must have a payload above 0 and
                            // within MAX_REMOTE_PASTE_BYTES.
                            bool invalidResponse = message.ClipboardRequestId == Guid.Empty
                                || !found
                                || pending == null
                                || pending.ExpiresUtc <= DateTime.UtcNow
                                || !string.Equals(pending.RoomId, senderInfo.RoomId, StringComparison.OrdinalIgnoreCase)
                                || pending.SharingClientId != senderInfo.ClientId
                                || GetCurrentSharer(senderInfo.RoomId) != senderInfo.ClientId
                                || pending.RequestingClientId != message.TargetClientId
                                || payloadSize > MAX_REMOTE_PASTE_BYTES
                                || (hasError ? message.ClipboardError.Length > MAX_OWNER_SECRET_FIELD_LENGTH : payloadSize == 0L);

                            if (invalidResponse)
                            {
                                // On rejection the entry is removed only if it has expired. A
                                // mismatched response leaves an unexpired entry in place so a
                                // correct response can still arrive. With a null pending the
                                // lifted comparison is false.
                                if (found && pending?.ExpiresUtc <= DateTime.UtcNow)
                                {
                                    pendingClipboardCopies.TryRemove(message.ClipboardRequestId, out _);
                                }
                                LogRejectedAction(senderInfo, "Remote copy response from " + senderInfo.ComputerName + " rejected because of invalid clipboard data");
                                return;
                            }

                            // The entry is consumed before forwarding, so a second response with
                            // the same id fails the lookup. Delivery goes only to the requester
                            // recorded in the entry.
                            pendingClipboardCopies.TryRemove(message.ClipboardRequestId, out _);
                            message.TargetClientId = pending.RequestingClientId;
                            // An error response is stripped of all clipboard content so the
                            // requester receives only the error text.
                            if (hasError)
                            {
                                message.ChatMessage = string.Empty;
                                message.ClipboardRtf = null;
                                message.ClipboardHtml = null;
                            }
                            byte[] responsePayload = Encoding.UTF8.GetBytes(message.JsonSerialize());
                            await SendToRoomClientAsync(senderInfo.RoomId, message.TargetClientId, BitConverter.GetBytes(responsePayload.Length), responsePayload);
                            return;
                        }

                        if (message.Action == "RC_PASTE_TEXT")
                        {
                            // Plain-text paste uses the same UTF-8 byte limit as chat, and a null
                            // text is rejected.
                            if (message.ChatMessage == null || Encoding.UTF8.GetByteCount(message.ChatMessage) > MAX_REMOTE_PASTE_BYTES)
                            {
                                LogRejectedAction(senderInfo, "Remote paste from " + senderInfo.ComputerName + " rejected because of invalid text length");
                                return;
                            }
                        }

                        if (message.Action == "RC_PASTE_FORMATTED")
                        {
                            // A formatted paste must have RTF or HTML, and its plain, RTF and HTML
                            // text together must fit within MAX_REMOTE_PASTE_BYTES.
                            if ((string.IsNullOrEmpty(message.ClipboardRtf) && string.IsNullOrEmpty(message.ClipboardHtml))
                                || GetRemoteClipboardPayloadSize(message.ChatMessage, message.ClipboardRtf, message.ClipboardHtml) > MAX_REMOTE_PASTE_BYTES)
                            {
                                LogRejectedAction(senderInfo, "Formatted remote paste from " + senderInfo.ComputerName + " rejected because of invalid clipboard data");
                                return;
                            }
                        }

                        // Authorization for input actions was checked earlier in this method. Here
                        // the input is sent only to the sharer, whose id is read again, and is
                        // never broadcast.
                        if (IsRemoteControlInputAction(message.Action))
                        {
                            Guid sharerId = GetCurrentSharer(senderInfo.RoomId);
                            byte[] inputPayload = Encoding.UTF8.GetBytes(message.JsonSerialize());
                            await SendToRoomClientAsync(senderInfo.RoomId, sharerId, BitConverter.GetBytes(inputPayload.Length), inputPayload);
                            return;
                        }

                        // Any client's request makes it the screen sharer and replaces a previous
                        // one. The revision grows and the controller is cleared only when the mode
                        // or sharer actually changes. A media-state message is built and broadcast
                        // even when nothing changed.
                        if (message.Action == "SCREEN_SHARE_REQUEST")
                        {
                            FSCommunicationDTO mediaState;
                            lock (rooms)
                            {
                                RoomMediaState state = GetOrCreateRoomMediaStateLocked(senderInfo.RoomId);
                                if (!(state.Mode == RoomMediaMode.ScreenShare && state.ScreenSharerId == senderInfo.ClientId))
                                {
                                    state.Mode = RoomMediaMode.ScreenShare;
                                    state.ScreenSharerId = senderInfo.ClientId;
                                    state.Revision++;
                                    roomRemoteControllers[senderInfo.RoomId] = Guid.Empty;
                                    LogRoomEvent(senderInfo, "SCREEN_SHARE_STARTED", null);
                                }
                                // The participant limit is null when there is no licenseManager or
                                // no License in its decision.
                                mediaState = BuildMediaStateMessage(senderInfo.RoomId, state, licenseManager?.GetDecision(null).License?.MaxParticipantsPerRoom);
                            }
                            byte[] mediaPayload = Encoding.UTF8.GetBytes(mediaState.JsonSerialize());
                            await BroadcastToRoomAsync(senderInfo.RoomId, Guid.Empty, BitConverter.GetBytes(mediaPayload.Length), mediaPayload);
                            return;
                        }

                        // Only the current screen sharer can stop sharing. The room returns to
                        // Cameras mode, and when the sender is not the sharer nothing changes and
                        // nothing is sent.
                        if (message.Action == "SCREEN_SHARE_STOP")
                        {
                            FSCommunicationDTO mediaState = null;
                            lock (rooms)
                            {
                                if (roomMediaStates.TryGetValue(senderInfo.RoomId, out RoomMediaState state) && state.ScreenSharerId == senderInfo.ClientId)
                                {
                                    state.Mode = RoomMediaMode.Cameras;
                                    state.ScreenSharerId = Guid.Empty;
                                    state.Revision++;
                                    roomRemoteControllers[senderInfo.RoomId] = Guid.Empty;
                                    LogRoomEvent(senderInfo, "SCREEN_SHARE_STOPPED", null);
                                    mediaState = BuildMediaStateMessage(senderInfo.RoomId, state, licenseManager?.GetDecision(null).License?.MaxParticipantsPerRoom);
                                }
                            }
                            if (mediaState != null)
                            {
                                byte[] mediaPayload = Encoding.UTF8.GetBytes(mediaState.JsonSerialize());
                                await BroadcastToRoomAsync(senderInfo.RoomId, Guid.Empty, BitConverter.GetBytes(mediaPayload.Length), mediaPayload);
                            }
                            return;
                        }

                        // The client's camera wish is recorded in CameraIntent and mirrored into
                        // CameraActive.
                        if (message.Action == "CAMERA_INTENT_SET")
                        {
                            FSCommunicationDTO mediaState;
                            lock (rooms)
                            {
                                RoomMediaState state = GetOrCreateRoomMediaStateLocked(senderInfo.RoomId);
                                if (message.CameraDesired)
                                {
                                    state.CameraIntent.Add(senderInfo.ClientId);
                                }
                                else
                                {
                                    state.CameraIntent.Remove(senderInfo.ClientId);
                                }
                                // The Add and Remove results tell whether CameraActive changed,
                                // and only then does the revision grow. For example, sending
                                // CameraDesired true twice leaves the revision unchanged the
                                // second time, though the state is still broadcast.
                                if (message.CameraDesired ? state.CameraActive.Add(senderInfo.ClientId) : state.CameraActive.Remove(senderInfo.ClientId))
                                {
                                    state.Revision++;
                                }
                                mediaState = BuildMediaStateMessage(senderInfo.RoomId, state, licenseManager?.GetDecision(null).License?.MaxParticipantsPerRoom);
                            }
                            byte[] mediaPayload = Encoding.UTF8.GetBytes(mediaState.JsonSerialize());
                            await BroadcastToRoomAsync(senderInfo.RoomId, Guid.Empty, BitConverter.GetBytes(mediaPayload.Length), mediaPayload);
                            return;
                        }

                        // The microphone and speaker flags are taken as the client reports them,
                        // stored on the connection, and then broadcast to the room.
                        if (message.Action == "SELF_AUDIO_STATE")
                        {
                            senderInfo.MicrophoneOn = message.MicrophoneLive;
                            senderInfo.SpeakerOn = message.SpeakerLive;
                            await BroadcastSelfAudioStateAsync(senderInfo.RoomId, senderInfo.ClientId, message.MicrophoneLive, message.SpeakerLive);
                            return;
                        }

                        // A resync answers only the requester, with the room's current media
                        // state. If the room has no media state, nothing is sent.
                        if (message.Action == "MEDIA_STATE_RESYNC")
                        {
                            FSCommunicationDTO mediaState = null;
                            lock (rooms)
                            {
                                if (roomMediaStates.TryGetValue(senderInfo.RoomId, out RoomMediaState state))
                                {
                                    mediaState = BuildMediaStateMessage(senderInfo.RoomId, state, licenseManager?.GetDecision(null).License?.MaxParticipantsPerRoom);
                                }
                            }
                            if (mediaState != null)
                            {
                                byte[] mediaPayload = Encoding.UTF8.GetBytes(mediaState.JsonSerialize());
                                await SendToRoomClientAsync(senderInfo.RoomId, senderInfo.ClientId, BitConverter.GetBytes(mediaPayload.Length), mediaPayload);
                            }
                            return;
                        }

                        // A keyframe request reaches the sharer only while the room is in
                        // ScreenShare mode, when the requester is not the sharer, and when
                        // TryClaimKeyFrameRequestSlotLocked grants a slot under the rooms lock.
                        // Any other request is dropped silently.
                        if (message.Action == "SCREEN_KEYFRAME_REQUEST")
                        {
                            Guid sharerId = Guid.Empty;
                            bool slotClaimed = false;
                            lock (rooms)
                            {
                                if (roomMediaStates.TryGetValue(senderInfo.RoomId, out RoomMediaState state) && state.Mode == RoomMediaMode.ScreenShare)
                                {
                                    sharerId = state.ScreenSharerId;
                                }
                                if (sharerId != Guid.Empty && sharerId != senderInfo.ClientId)
                                {
                                    slotClaimed = TryClaimKeyFrameRequestSlotLocked(senderInfo.RoomId);
                                }
                            }
                            if (slotClaimed)
                            {
                                byte[] keyFramePayload = Encoding.UTF8.GetBytes(message.JsonSerialize());
                                await SendToRoomClientAsync(senderInfo.RoomId, sharerId, BitConverter.GetBytes(keyFramePayload.Length), keyFramePayload);
                            }
                            return;
                        }

                        // FromRoomId is cleared for every action that reaches this point.
                        message.FromRoomId = null;
                        // A chat to the owner stops here if SendChatToRoomOwnerAsync returns true.
                        // Otherwise it continues as an ordinary chat with ToRoomOwner reset to
                        // false.
                        if (message.Action == "CHAT" && message.ToRoomOwner)
                        {
                            if (await SendChatToRoomOwnerAsync(senderInfo.RoomId, senderInfo.ClientId, message))
                            {
                                return;
                            }
                        }

                        message.ToRoomOwner = false;
                        // StampChatTranslation decides whether this chat is translated. For every
                        // other action the translation fields are reset so clients cannot set
                        // them.
                        bool translateChat = false;
                        if (message.Action == "CHAT")
                        {
                            translateChat = StampChatTranslation(senderInfo.RoomId, senderInfo.ClientId, message);
                        }
                        else
                        {
                            message.TranslateChat = false;
                            message.ChatMessageId = Guid.Empty;
                            message.ChatTranslationLanguage = null;
                        }

                        // A chat that still has a target after the earlier filter is sent
                        // privately, and any translation is started for that same target.
                        if (message.Action == "CHAT" && message.TargetClientId != Guid.Empty)
                        {
                            await SendPrivateChatAsync(senderInfo.RoomId, senderInfo.ClientId, message);
                            if (translateChat)
                            {
                                chatTranslator.Start(senderInfo.RoomId, senderInfo.ClientId, message.ChatMessageId, message.TargetClientId, message.ChatMessage);
                            }
                            return;
                        }

                        // ExplicitDisconnectRequested is always set. LeavesRoomOpen becomes true
                        // only when the client asked, CanHoldSeveralRooms allows it, and
                        // roomOwnerships shows the sender as the active owner. If those conditions
                        // are not met, it keeps its previous value.
                        if (message.Action == "BYEBYE")
                        {
                            senderInfo.ExplicitDisconnectRequested = true;
                            if (keepRoomOpenRequested && CanHoldSeveralRooms(senderInfo))
                            {
                                lock (rooms)
                                {
                                    senderInfo.LeavesRoomOpen = roomOwnerships.TryGetValue(senderInfo.RoomId, out RoomOwnership ownership)
                                        && ownership.ActiveOwnerClientId == senderInfo.ClientId;
                                }
                            }
                            // The outgoing KeepRoomOpen reflects the server's decision, not the
                            // client's request.
                            message.KeepRoomOpen = senderInfo.LeavesRoomOpen;
                        }

                        // HandleJsonAction runs before serialization, and the result goes to the
                        // room with the sender's id as the second argument.
                        HandleJsonAction(message);
                        byte[] payload = Encoding.UTF8.GetBytes(message.JsonSerialize());
                        byte[] payloadLength = BitConverter.GetBytes(payload.Length);
                        await BroadcastToRoomAsync(senderInfo.RoomId, senderInfo.ClientId, payloadLength, payload);
                        if (translateChat)
                        {
                            // Room-wide translation starts only after the original chat has been
                            // broadcast, using Guid.Empty as its target.
                            chatTranslator.Start(senderInfo.RoomId, senderInfo.ClientId, message.ChatMessageId, Guid.Empty, message.ChatMessage);
                        }
                        return;
                    }
                }
                catch (Newtonsoft.Json.JsonException)
                {
                }
            }

            // Audio packets arriving on this main channel are discarded, and they are logged only
            // when debugMessages is set.
            if (data.Length > 1 && (PacketCategory)data[0] == PacketCategory.AUDIO)
            {
                if (debugMessages)
                {
                    LogRejectedAction(senderInfo, "[AUDIO] Packet on main channel from " + senderInfo.ComputerName + " discarded");
                }
                return;
            }

            // Packets of type 5 are handed to HandleBinaryMessage and are not relayed.
            if (data.Length > 0 && data[0] == 5)
            {
                await HandleBinaryMessage(data, senderInfo);
                return;
            }

            // In demo rooms, packets whose first byte is 2 or 4 are dropped, and they are logged
            // only in debug mode.
            if (senderInfo.IsDemoRoom && data.Length != 0 && (data[0] == 2 || data[0] == 4))
            {
                if (debugMessages)
                {
                    LogRejectedAction(senderInfo, "[DEMO] File packet from " + senderInfo.ComputerName + " discarded (demo room)");
                }
                return;
            }

            // Any other packet is relayed unchanged with the original length prefix.
            await BroadcastToRoomAsync(senderInfo.RoomId, senderInfo.ClientId, lengthBytes, data);
        }
        catch (Exception ex)
        {
            // Only the exception message is written to stderr, and the packet that caused it is
            // dropped.
            Console.Error.WriteLine("Error in BroadcastDataToRoomAsync: " + ex.Message);
        }
    }
}
