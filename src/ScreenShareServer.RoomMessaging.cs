/*
 * Relays packets among the participants of a room and tears down participants and rooms. Every TCP
 * send goes through TrySendPacketAsync, which holds the target's StreamLock under a deadline so a
 * length prefix and its payload stay together; a receiver whose send fails is usually passed to
 * CleanupClient. Membership is read from the shared rooms dictionary under lock (rooms), and the
 * network writes happen after the lock is released, on a copied list. CleanupClient removes one
 * participant and may start CloseRoomAfterOwnerDepartureAsync, which calls RemoveRoomStateLocked
 * under the lock and then NotifyAndDisconnectRoomClientsAsync outside it. Web viewers are reached
 * through gatewayRegistry alongside the TCP clients.
 */
using System.Text;
using FsCSDMO;
using FsRdpLicensing;
using ValraLor;
using ValraLor.WebGateway;

internal static partial class ScreenShareServer
{
    // Sends a length-prefixed packet to exactly one id-addressed room
    // participant. Stream writes are serialized by the target's stream lock.
    private static async Task SendToRoomClientAsync(string roomId, Guid targetClientId,
        byte[] lengthBytes, byte[] data)
    {
        // The target is chosen under the rooms lock but written to after the lock is released, so
        // no await runs while the lock is held. A missing room, an unknown id or a disconnected
        // socket ends the call silently.
        ClientConnection? targetClient = null;

        lock (rooms)
        {
            if (rooms.TryGetValue(roomId, out List<ClientConnection>? roomClients))
            {
                // If several entries carry the same id, only the first connected one is used.
                targetClient = roomClients.FirstOrDefault(client =>
                    client.ClientId == targetClientId
                    && client.Stream != null
                    && client.Client != null
                    && client.Client.Connected);
            }
        }

        if (targetClient == null)
        {
            return;
        }

        // CleanupClient's Interlocked guard keeps this teardown from running twice when another
        // path has already dropped the same client.
        if (!await TrySendPacketAsync(targetClient.Stream, targetClient.StreamLock,
            lengthBytes, data))
        {
            FileLogger.LogEvent(targetClient.RemoteAddress,
                "Receiver " + targetClient.ComputerName +
                " exceeded the send timeout; disconnecting.");
            CleanupClient(targetClient);
        }
    }

    private static async Task SendPrivateChatAsync(string roomId, Guid senderId,
        FSCommunicationDTO chat)
    {
        Guid targetClientId = chat.TargetClientId;
        // An empty target id, or a message addressed to its own sender, is dropped without reply.
        if (targetClientId == Guid.Empty || targetClientId == senderId)
        {
            return;
        }

        // The bytes are serialized once and reused on both paths: TCP receivers get them after a
        // four-byte length prefix, while the gateway gets them as one text frame with no prefix.
        byte[] dataToSend = Encoding.UTF8.GetBytes(chat.JsonSerialize());

        // TCP participants take precedence; web viewers are searched only when no active room
        // client has the target id.
        if (TryGetActiveRoomClient(roomId, targetClientId, out ClientConnection? target) && target != null)
        {
            Console.WriteLine(
                $"Private chat in room {roomId} from {senderId} to {target.ComputerName}");
            if (!await TrySendPacketAsync(target.Stream, target.StreamLock,
                BitConverter.GetBytes(dataToSend.Length), dataToSend))
            {
                FileLogger.LogEvent(target.RemoteAddress,
                    "Receiver " + target.ComputerName +
                    " exceeded the send timeout; disconnecting.");
                CleanupClient(target);
            }

            return;
        }

        // Web viewers can receive a private chat only while the gateway is enabled and the room
        // allows web viewers.
        if (!webGatewayEnabled || !GetWebViewersAllowed(roomId))
        {
            return;
        }

        GatewayViewerSession? webTarget = gatewayRegistry.Find(roomId, targetClientId);
        // Broadcast viewers are never private-chat targets, even when their id matches.
        if (webTarget == null || webTarget.IsBroadcastViewer)
        {
            return;
        }

        Console.WriteLine(
            $"Private chat in room {roomId} from {senderId} to web viewer {webTarget.DisplayName}");
        await gatewayRegistry.SendAsync(webTarget, dataToSend,
            System.Net.WebSockets.WebSocketMessageType.Text);
    }

/// <summary>
/// Removes one participant: records a ban, sends a KICKED notice, disconnects it and then announces
/// BYEBYE to the rest of the room. TCP participants are tried first; a web viewer is looked up only
/// when no active TCP client matches, and when neither exists the method returns without any
/// broadcast.
/// </summary>
private static async Task KickParticipantAsync(string roomId,
    Guid targetClientId, string kickedBy)
{
    if (TryGetActiveRoomClient(roomId, targetClientId,
        out ClientConnection? target) && target != null)
    {
        // The ban covers both the installation id and the remote address and is recorded before
        // the notice goes out.
        roomKickBanStore.Ban(roomId, target.ClientInstallationId,
            GetRemoteAddress(target.Client)?.ToString());
        FSCommunicationDTO kickMessage = new()
        {
            Action = "KICKED",
            RoomId = roomId,
            ChatMessage =
                "You have been removed from this room. You may try again in about 1 hour."
        };
        byte[] kickData = Encoding.UTF8.GetBytes(kickMessage.JsonSerialize());
        byte[] kickLength = BitConverter.GetBytes(kickData.Length);
        // The send result is not checked; a timed-out notice still leads to the log entry and
        // cleanup below.
        await TrySendPacketAsync(target.Stream, target.StreamLock, kickLength, kickData);
        LogRoomEvent(target, "KICKED", "by " + kickedBy);
        CleanupClient(target);
    }
    else
    {
        GatewayViewerSession? webTarget = gatewayRegistry.Find(roomId, targetClientId);
        if (webTarget == null)
        {
            return;
        }

        // Web viewers carry no installation id here, so Guid.Empty is passed in its place together
        // with the viewer's remote address.
        roomKickBanStore.Ban(roomId, Guid.Empty, webTarget.RemoteAddress);
        LogRoomEvent(webTarget, "KICKED", "by " + kickedBy);
        FSCommunicationDTO kickMessage = new()
        {
            Action = "KICKED",
            RoomId = roomId,
            ChatMessage =
                "You have been removed from this room. You may try again in about 1 hour."
        };
        byte[] kickData = Encoding.UTF8.GetBytes(kickMessage.JsonSerialize());
        await gatewayRegistry.SendAsync(webTarget, kickData,
            System.Net.WebSockets.WebSocketMessageType.Text);
        // Disconnect aborts the connection, so the notice gets a short time to flush first,
        // as when a room closes.
        await Task.Delay(250);
        gatewayRegistry.Disconnect(webTarget, null);
    }

    // Announce the removal after the target has either received (or failed to
    // receive) the kick packet.
    FSCommunicationDTO byeMessage =
        new()
        {
            Action = "BYEBYE",
            ClientId = targetClientId,
            RoomId = roomId
        };
    byte[] byeData = Encoding.UTF8.GetBytes(byeMessage.JsonSerialize());

    // Passing the kicked id as the sender excludes it from the BYEBYE broadcast; CleanupClient has
    // usually removed it from the room list already.
    await BroadcastToRoomAsync(
        roomId,
        targetClientId,
        BitConverter.GetBytes(byeData.Length),
        byeData);
}

    /// <summary>
    /// Sends one packet to every connected room member except senderId. Callers that pass
    /// Guid.Empty exclude nobody, so the subject of a state message receives it as well.
    /// </summary>
    private static async Task BroadcastToRoomAsync(string roomId, Guid senderId,
        byte[] lengthBytes, byte[] data)
    {
        if (string.IsNullOrEmpty(roomId))
        {
            return;
        }

        // Web-gated rooms mirror their stream into the gateway first.
        if (webGatewayEnabled)
        {
            // The gateway gets the payload without the length prefix, and it is forwarded before
            // the room lookup, so viewers receive it even when rooms has no entry for the id.
            await ForwardToGatewayAsync(roomId, data);
        }

        try
        {
            List<ClientConnection>? roomClients;
            lock (rooms)
            {
                if (!rooms.TryGetValue(roomId, out roomClients))
                {
                    return;
                }

                // The packet type is computed once, not per client.
                bool visualOrFilePacket = IsVisualOrFilePacket(data);
                // ToList copies the filtered members, so the sends below can iterate them without
                // the lock while CleanupClient removes entries from the original list.
                roomClients = roomClients
                    .Where(x =>
                        x.ClientId != senderId &&
                        x.Stream != null &&
                        x.Client != null &&
                        x.Client.Connected &&
                        !(x.AudioOnly && visualOrFilePacket))
                    .ToList();
            }

            if (roomClients.Count == 0)
            {
                return;
            }

            // Sends run concurrently, each under its own client's lock, so one slow receiver
            // delays the WhenAll by at most CLIENT_SEND_TIMEOUT and is then disconnected without
            // holding up the others.
            await Task.WhenAll(roomClients.Select(async client =>
            {
                if (await TrySendPacketAsync(
                    client.Stream, client.StreamLock, lengthBytes, data))
                {
                    return;
                }

                FileLogger.LogEvent(
                    client.RemoteAddress,
                    "Receiver " + client.ComputerName +
                    " exceeded the send timeout; disconnecting.");
                CleanupClient(client);
            }));
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged by message only and not rethrown, so callers awaiting a
            // broadcast continue.
            Console.Error.WriteLine($"Error in BroadcastToRoomAsync: {ex.Message}");
        }
    }

    /// <summary>
    /// Only the first byte is examined; an empty payload is not of this kind. For example, data
    /// starting with 2 is withheld from AudioOnly clients, while data starting with 3 reaches them.
    /// </summary>
    private static bool IsVisualOrFilePacket(byte[] data)
    {
        if (data.Length == 0)
        {
            return false;
        }

        byte packetType = data[0];
        return packetType == 255 ||
            packetType == 2 ||
            packetType == 4;
    }

    // Sends asynchronously under a deadline. Releasing the per-client semaphore
    // in finally prevents a slow receiver from permanently suspending relay.
    private static async Task<bool> TrySendPacketAsync(Stream stream,
        SemaphoreSlim streamLock, byte[] lengthBytes, byte[] data)
    {
        using CancellationTokenSource timeout = new(CLIENT_SEND_TIMEOUT);

        // Keep each packet's four-byte length and payload contiguous.
        bool lockTaken = false;
        // One token bounds the whole operation: waiting for the lock and both writes share the
        // same CLIENT_SEND_TIMEOUT rather than getting one each.
        try
        {
            await streamLock.WaitAsync(timeout.Token);
            // The flag is set only after WaitAsync succeeds, so a timeout while waiting does not
            // release a semaphore this call never acquired and inflate its count.
            lockTaken = true;
            await stream.WriteAsync(lengthBytes.AsMemory(), timeout.Token);
            await stream.WriteAsync(data.AsMemory(), timeout.Token);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
            or OperationCanceledException)
        {
            // Only I/O, disposal and cancellation errors become false; any other exception reaches
            // the caller. If cancellation falls between the two writes, the length may already be
            // on the stream without its payload.
            return false;
        }
        finally
        {
            if (lockTaken)
            {
                streamLock.Release();
            }
        }
    }

    /// <summary>
    /// Writes without taking StreamLock, so the caller must make sure nothing else writes to this
    /// stream at the same time. A timeout surfaces as an exception instead of a false result.
    /// </summary>
    private static async Task SendPacketWithoutLockAsync(Stream stream, byte[] lengthBytes, byte[] data)
    {
        using CancellationTokenSource timeout = new(CLIENT_SEND_TIMEOUT);
        await stream.WriteAsync(lengthBytes.AsMemory(), timeout.Token);
        await stream.WriteAsync(data.AsMemory(), timeout.Token);
    }

    /// <summary>
    /// Copies the license limits and the server's feature flags into an outgoing message. A null
    /// decision or license leaves the message untouched, including WebGatewayAvailable and the
    /// other feature flags, which are set only alongside a license.
    /// </summary>
    private static void ApplyLicenseMetadata(FSCommunicationDTO response, ServerLicenseDecision licenseDecision)
    {
        if (licenseDecision?.License == null)
        {
            return;
        }

        response.LicensedTo = licenseDecision.License.CustomerId;
        response.LicensedServerHost = licenseDecision.License.LicensedServerHost;
        response.LicenseState = licenseDecision.State;
        response.LicenseValidUntilUtc = licenseDecision.License.ValidUntilUtc;
        response.LicenseMaxConcurrentRooms = licenseDecision.License.MaxConcurrentRooms;
        response.LicenseMaxParticipantsPerRoom = licenseDecision.License.MaxParticipantsPerRoom;
        response.LicenseMaxRoomDurationMinutes = licenseDecision.License.MaxRoomDurationMinutes;
        response.LicenseRoomSlotCooldownMinutes = licenseDecision.License.RoomSlotCooldownMinutes;
        response.WebGatewayAvailable = webGatewayEnabled;
        // An empty configured URL is sent as null instead of an empty string.
        response.WebViewerUrl = webViewerUrl.Length == 0 ? null : webViewerUrl;
        response.SessionRecordingAvailable = sessionRecordingEnabled;
        response.TranscriptionAvailable = transcriptionEnabled;
        response.DemoModeAvailable = demoModeEnabled;
        // Demo limits are included only while demo mode is enabled; otherwise those fields keep
        // whatever the message already held.
        if (demoModeEnabled)
        {
            response.DemoJoinWindowMinutes = licenseDecision.License.DemoJoinWindowMinutes;
            response.DemoRoomDurationMinutes = licenseDecision.License.DemoRoomDurationMinutes;
            response.DemoMaxParticipants = licenseDecision.License.MaxDemoParticipantsPerRoom;
            response.LicenseInfoUrl = "https://www.vendor.example/product/license.aspx";
        }
        response.LicenseSupporterCount = licenseDecision.License.SupporterLicenses.Count;
        // A license without a security policy yields null for both of these limits.
        response.LicenseMaxInvalidRoomIdAttemptsPerClient =
            licenseDecision.License.SecurityPolicy?.MaxInvalidRoomIdAttemptsPerClient;
        response.LicenseClientLockoutMinutes =
            licenseDecision.License.SecurityPolicy?.ClientLockoutMinutes;
    }

    /// <summary>
    /// Copies the caller's role flags into the outgoing message; a null source leaves it unchanged.
    /// </summary>
    private static void ApplyClientRoleMetadata(FSCommunicationDTO response,
        FSCommunicationDTO? clientInfo)
    {
        if (clientInfo == null)
        {
            return;
        }

        response.SupporterId = clientInfo.SupporterId;
        response.SupporterLicenseState = clientInfo.SupporterLicenseState;
        response.IsSupporter = clientInfo.IsSupporter;
        response.IsRoomOwner = clientInfo.IsRoomOwner;
        response.IsDemoRoom = clientInfo.IsDemoRoom;
        response.IsTrialRoom = clientInfo.IsTrialRoom;
    }

    private static void ApplyRoomExpirationMetadata(FSCommunicationDTO response, string roomId)
    {
        // Rooms with no recorded expiration get neither field set.
        if (!roomExpirations.TryGetValue(roomId, out DateTimeOffset expiresAtUtc))
        {
            return;
        }

        response.RoomExpiresAtUtc = expiresAtUtc;
        // The remaining time is rounded up and clamped at zero. For example, 12.2 seconds left
        // reports 13; an expiry 5 seconds past gives Ceiling(-5) = -5, which Max turns into 0.
        response.RoomRemainingSeconds = Math.Max(0,
            (int)Math.Ceiling((expiresAtUtc - DateTimeOffset.UtcNow).TotalSeconds));
    }

    private static void ApplyWebViewersMetadata(FSCommunicationDTO response, string roomId)
    {
        // The three room settings are each read through their own getters, not as a single
        // snapshot.
        response.WebViewersAllowed = GetWebViewersAllowed(roomId);
        response.AutoAllowCommunication = GetAutoAllowCommunication(roomId);
        response.AwayRoomOwnerName = GetAwayRoomOwnerName(roomId);
    }

    /// <summary>
    /// Broadcasts the owner-imposed microphone and speaker mutes for one participant, read from
    /// roomAudioModeration, to the whole room.
    /// </summary>
    private static async Task BroadcastParticipantAudioStateAsync(string roomId,
        Guid targetClientId)
    {
        (bool microphoneMutedByOwner, bool speakerMutedByOwner) =
            roomAudioModeration.GetState(roomId, targetClientId);
        FSCommunicationDTO message = new()
        {
            Action = "PARTICIPANT_AUDIO_STATE",
            RoomId = roomId,
            TargetClientId = targetClientId,
            MicrophoneMutedByOwner = microphoneMutedByOwner,
            SpeakerMutedByOwner = speakerMutedByOwner
        };
        byte[] data = Encoding.UTF8.GetBytes(message.JsonSerialize());
        byte[] lengthBytes = BitConverter.GetBytes(data.Length);
        // Guid.Empty as the sender excludes no one, so the muted participant also learns its own
        // state.
        await BroadcastToRoomAsync(roomId, Guid.Empty, lengthBytes, data);
    }

    // Forwards a client's own microphone and speaker state to the room.
    internal static async Task BroadcastSelfAudioStateAsync(
        string roomId, Guid targetClientId,
        bool microphoneLive, bool speakerLive)
    {
        // Unlike the owner-imposed state, these flags come from the caller and are not stored here
        // before broadcasting.
        FSCommunicationDTO message = new()
        {
            Action = "SELF_AUDIO_STATE",
            RoomId = roomId,
            TargetClientId = targetClientId,
            MicrophoneLive = microphoneLive,
            SpeakerLive = speakerLive
        };
        byte[] data = Encoding.UTF8.GetBytes(message.JsonSerialize());
        byte[] lengthBytes = BitConverter.GetBytes(data.Length);
        await BroadcastToRoomAsync(roomId, Guid.Empty, lengthBytes, data);
    }

    /// <summary>
    /// Announces a newly joined client. The new client receives READY with its audio token first;
    /// the token is then cleared, the message is serialized again and broadcast to everyone else.
    /// </summary>
    private static async Task BroadcastReadyMessageAsync(
        ClientConnection newClient, ServerLicenseDecision licenseDecision)
    {
        // GuestAutoShare is reported only for supporters; for other clients it is false whatever
        // they requested.
        FSCommunicationDTO readyMessage = new()
        {
            Action = "READY",
            RoomId = newClient.RoomId,
            ClientId = newClient.ClientId,
            CurrentSharerId = GetCurrentSharer(newClient.RoomId),
            ComputerName = newClient.ComputerName,
            DisplayName = GetDisplayName(newClient),
            SpokenLanguage = newClient.SpokenLanguage,
            MicrophoneLive = newClient.MicrophoneOn,
            SpeakerLive = newClient.SpeakerOn,
            GuestAutoShare = newClient.IsSupporter && newClient.GuestAutoShare,
            ServerVersion = GetServerVersion(),
            ChatMessage = licenseDecision.ClientMessage
        };
        ApplyLicenseMetadata(readyMessage, licenseDecision);
        ApplyClientRoleMetadata(readyMessage, newClient);
        ApplyRoomExpirationMetadata(readyMessage, newClient.RoomId);
        ApplyWebViewersMetadata(readyMessage, newClient.RoomId);

        // Reveal the audio token only to its client; observers never receive it.
        readyMessage.AudioSessionToken = newClient.AudioTokenSecret;

        byte[] readyData = Encoding.UTF8.GetBytes(readyMessage.JsonSerialize());
        // The result is not checked, so the room is told about the client even if its own READY
        // did not arrive.
        await TrySendPacketAsync(newClient.Stream, newClient.StreamLock,
            BitConverter.GetBytes(readyData.Length), readyData);

        // Clearing the token before the second serialization is what keeps it out of the
        // broadcast; reusing readyData would send the secret to every participant.
        readyMessage.AudioSessionToken = null;
        byte[] data = Encoding.UTF8.GetBytes(readyMessage.JsonSerialize());
        byte[] lengthBytes = BitConverter.GetBytes(data.Length);
        await BroadcastToRoomAsync(newClient.RoomId, newClient.ClientId, lengthBytes, data);
    }

    /// <summary>
    /// Removes one participant from every structure that refers to it and closes its sockets.
    /// Interlocked.Exchange flips CleanupStarted from 0 to 1, so only the first of any concurrent
    /// or repeated calls proceeds; later ones return at once.
    /// </summary>
    private static void CleanupClient(ClientConnection clientInfo)
    {
        if (clientInfo == null || Interlocked.Exchange(ref clientInfo.CleanupStarted, 1) != 0)
        {
            return;
        }

        // ToList snapshots the matching entries before removal, so the dictionary is not modified
        // while the query runs over it.
        foreach (KeyValuePair<Guid, PendingClipboardCopy> pendingCopy in pendingClipboardCopies
            .Where(item =>
                item.Value.RequestingClientId == clientInfo.ClientId ||
                item.Value.SharingClientId == clientInfo.ClientId)
            .ToList())
        {
            pendingClipboardCopies.TryRemove(pendingCopy.Key, out _);
        }

        // Cancel the participant's independent audio connection before the main
        // control connection disappears from the room participant list.
        if (audioClients.TryRemove(clientInfo.ClientId, out AudioClientConnection? audioClient))
        {
            // The flag is set before Close, so it is already in place when the closed socket's
            // receive side fails.
            audioClient.ClosedByServer = true;
            try
            {
                audioClient.Client.Close();
            }
            catch
            {
                // The control cleanup below remains the authoritative path.
            }
        }
        // Audio moderation and transcription entries are cleared by room and client id before the
        // room lock is taken.
        roomAudioModeration.ClearClient(clientInfo.RoomId, clientInfo.ClientId);
        transcriptionTap?.RemoveSpeaker(clientInfo.RoomId, clientInfo.ClientId);

        string roomId = clientInfo.RoomId;
        RoomOwnership? ownershipToWatch = null;
        CancellationTokenSource? ownerDepartureCancellation = null;
        TimeSpan ownerDepartureDelay = TimeSpan.Zero;
        string ownerDepartureReason = string.Empty;

        // Do room mutation and logging under rooms lock. Avoid waiting here.
        bool mediaStateChanged = false;
        // Without a room id, room mutation is skipped, but the supporter session is still released
        // and the sockets are still closed.
        if (!string.IsNullOrEmpty(roomId))
        {
            lock (rooms)
            {
                if (rooms.TryGetValue(roomId, out List<ClientConnection>? roomClients))
                {
                    // If nothing was removed, the client was already gone and no LEFT or
                    // DISCONNECTED event is logged.
                    int removed = roomClients.RemoveAll(c => c.ClientId == clientInfo.ClientId);
                    if (removed > 0)
                    {
                        LogRoomEvent(clientInfo,
                            clientInfo.ExplicitDisconnectRequested ? "LEFT" : "DISCONNECTED",
                            clientInfo.LeavesRoomOpen ? "room stays open" : null);
                    }
                    bool wasSharer = false;
                    if (roomMediaStates.TryGetValue(roomId, out RoomMediaState? mediaState))
                    {
                        // When the sharer leaves, the room falls back to camera mode with no
                        // sharer, and Revision is incremented so the next MEDIA_STATE carries a
                        // new MediaRevision.
                        wasSharer = mediaState.ScreenSharerId == clientInfo.ClientId;
                        if (wasSharer)
                        {
                            mediaState.Mode = RoomMediaMode.Cameras;
                            mediaState.ScreenSharerId = Guid.Empty;
                            mediaState.Revision++;
                        }
                        bool intentChanged = mediaState.CameraIntent.Remove(clientInfo.ClientId);
                        intentChanged |= mediaState.CameraActive.Remove(clientInfo.ClientId);
                        // A state message is needed only if the sharer left or the client's camera
                        // intent or active camera entry existed.
                        mediaStateChanged = wasSharer || intentChanged;
                    }
                    // Remote control is revoked when the sharer leaves, or when the departing
                    // client was itself the controller.
                    if (wasSharer)
                    {
                        roomRemoteControllers[roomId] = Guid.Empty;
                    }
                    else if (roomRemoteControllers.TryGetValue(roomId, out Guid controllerClientId) &&
                        controllerClientId == clientInfo.ClientId)
                    {
                        roomRemoteControllers[roomId] = Guid.Empty;
                    }

                    // An explicit leave that keeps the room open goes through LeaveRoomOpenLocked
                    // and starts no departure timer.
                    if (roomOwnerships.TryGetValue(roomId, out RoomOwnership? ownership) &&
                        ownership.ActiveOwnerClientId == clientInfo.ClientId &&
                        clientInfo.ExplicitDisconnectRequested && clientInfo.LeavesRoomOpen)
                    {
                        LeaveRoomOpenLocked(ownership, clientInfo);
                    }
                    else if (roomOwnerships.TryGetValue(roomId, out ownership) &&
                        ownership.ActiveOwnerClientId == clientInfo.ClientId)
                    {
                        // Any other owner departure clears the active owner and replaces the
                        // previous departure token, cancelling and disposing the old one. The new
                        // token is stored on the ownership so a reconnect or RemoveRoomStateLocked
                        // can cancel it; the timer itself is started after the lock is released.
                        ownership.ActiveOwnerClientId = Guid.Empty;
                        CancellationTokenSource? oldDepartureCancellation =
                            ownership.ReconnectCancellation;
                        if (oldDepartureCancellation != null)
                        {
                            try { oldDepartureCancellation.Cancel(); }
                            catch { }
                            oldDepartureCancellation.Dispose();
                        }

                        ownerDepartureCancellation = new CancellationTokenSource();
                        ownership.ReconnectCancellation =
                            ownerDepartureCancellation;
                        ownershipToWatch = ownership;
                        // An explicit leave closes the room at once, while a dropped connection
                        // waits SUPPORTER_RECONNECT_GRACE for the owner to return.
                        ownerDepartureDelay =
                            clientInfo.ExplicitDisconnectRequested
                                ? TimeSpan.Zero
                                : SUPPORTER_RECONNECT_GRACE;
                        ownerDepartureReason =
                            clientInfo.ExplicitDisconnectRequested
                                ? "OwnerLeft" : "OwnerDisconnected";
                    }

                    Console.WriteLine(
                        $"Client {clientInfo.ComputerName} removed from room {roomId}. " +
                        $"Remaining clients: {roomClients.Count}");

                    // Legacy empty rooms are removed immediately. Owned rooms
                    // retain durable settings until their owner's grace expires.
                    if (roomClients.Count == 0 &&
                        !roomOwnerships.ContainsKey(roomId))
                    {
                        RemoveRoomStateLocked(roomId, "last participant left");
                        // The room's media state has just been removed, so no state message is
                        // sent for it.
                        mediaStateChanged = false;
                        Console.WriteLine($"Legacy room {roomId} closed");
                    }
                }
            }
        }
        // This runs outside the rooms lock, so the send does not happen while the lock is held.
        if (mediaStateChanged)
        {
            // Fire-and-forget: clean-up of a dropped client does not hinge
            // on announcing the state change successfully.
            _ = SendVideoCodecStateToRoomAsync(roomId);
        }

        // The supporter session is released with the same grace period used for the owner's
        // departure.
        supporterSessionRegistry.Release(clientInfo.SupporterId,
            clientInfo.ClientInstallationId, clientInfo.ClientId,
            clientInfo.ExplicitDisconnectRequested, SUPPORTER_RECONNECT_GRACE);

        // A transient network failure leaves the room intact during grace;
        // an explicit departure closes it without delay.
        if (ownershipToWatch != null && ownerDepartureCancellation != null)
        {
            // Started without awaiting and outside the lock, because the task waits on a delay and
            // then takes the rooms lock itself.
            _ = CloseRoomAfterOwnerDepartureAsync(roomId, ownershipToWatch,
                ownerDepartureCancellation, ownerDepartureDelay,
                ownerDepartureReason);
        }

        try
        {
            // Best effort encoder/cache shutdown before closing media sockets.
            clientInfo.MediaSendLoopCancellation.Cancel();
        }
        catch
        {
            // The disposed-session guard in media paths is the authoritative
            // final defense if this cancellation races with capture shutdown.
        }

        // Close connection
        try
        {
            // Replacing the field with Stream.Null makes later sends that read it write to a
            // discarding stream instead of the closed connection; sends that already hold the old
            // stream are unaffected.
            clientInfo.Stream = Stream.Null;
            if (clientInfo.Client != null && clientInfo.Client.Connected)
            {
                clientInfo.Client.Close();
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error closing client connection: {ex.Message}");
        }
    }

    /// <summary>
    /// Closes an owned room after its owner departs, unless something changed in the meantime.
    /// After the delay it re-checks under the lock that the same ownership object is still
    /// registered, still holds this token and still has no active owner; any mismatch means a
    /// reconnect or another close took over, and it returns.
    /// </summary>
    private static async Task CloseRoomAfterOwnerDepartureAsync(
        string roomId, RoomOwnership expectedOwnership,
        CancellationTokenSource cancellation, TimeSpan delay, string reason)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                // A cancelled token ends the wait with OperationCanceledException, handled by the
                // first catch below.
                await Task.Delay(delay, cancellation.Token);
            }

            List<ClientConnection> clients;
            string ownerRole;
            string roomClosedMessage;
            lock (rooms)
            {
                if (cancellation.IsCancellationRequested ||
                    !roomOwnerships.TryGetValue(roomId, out RoomOwnership? ownership) ||
                    !ReferenceEquals(ownership, expectedOwnership) ||
                    !ReferenceEquals(ownership.ReconnectCancellation, cancellation) ||
                    ownership.ActiveOwnerClientId != Guid.Empty)
                {
                    return;
                }

                // Only an unexpected disconnect from a regular, non-demo, non-trial room is spared
                // when the owner is connected elsewhere; the token is detached and disposed so
                // nothing later cancels it.
                if (reason == "OwnerDisconnected" &&
                    ownership.SupporterId is string supporterId &&
                    !ownership.IsDemoRoom && !ownership.IsTrialRoom &&
                    IsOwnerConnectedLocked(supporterId, ownership.ClientInstallationId))
                {
                    // The owner is still connected in another room; keep this one open.
                    ownership.ReconnectCancellation = null;
                    cancellation.Dispose();
                    Console.WriteLine("Room " + roomId +
                        " stays open: its owner is in another of their rooms.");
                    return;
                }

                // RemoveRoomStateLocked cancels and disposes this same token source through the
                // ownership record, so it is not used again below. The returned client list is
                // notified after the lock is released.
                clients = RemoveRoomStateLocked(roomId, reason == "OwnerLeft" ? "owner left" : "owner did not reconnect within 60 s");
            }

            // Demo and trial rooms call their owner "host"; every other room says "supporter".
            ownerRole = (expectedOwnership.IsDemoRoom || expectedOwnership.IsTrialRoom)
                ? "host" : "supporter";
            roomClosedMessage = reason == "OwnerLeft"
                ? "The " + ownerRole + " closed the room."
                : "The " + ownerRole + " did not reconnect within 60 seconds.";
            Console.WriteLine("Room " + roomId + " closed: " + reason);
            await NotifyAndDisconnectRoomClientsAsync(roomId, clients,
                new FSCommunicationDTO
                {
                    Action = "ROOM_CLOSED",
                    RoomId = roomId,
                    RoomCloseReason = reason,
                    ChatMessage = roomClosedMessage
                });
            // An explicit leave from a regular room also closes the other rooms the same owner
            // left open.
            if (reason == "OwnerLeft" &&
                expectedOwnership.SupporterId is string ownerLeftSupporterId &&
                !expectedOwnership.IsDemoRoom && !expectedOwnership.IsTrialRoom)
            {
                await CloseRoomsLeftOpenByAsync(ownerLeftSupporterId,
                    expectedOwnership.ClientInstallationId);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A returning owner replaced this cancellation token.
        }
        catch (ObjectDisposedException)
        {
            // A competing reconnect replaced and disposed this cancellation.
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Room owner cleanup failed for " + roomId +
                ": " + ex.Message);
        }
    }

    /// <summary>
    /// Removes every per-room entry and returns a copy of the room's clients for notification; the
    /// caller holds the rooms lock. An absent room yields an empty list and no ROOM_CLOSED log, but
    /// every other per-room entry is still removed.
    /// </summary>
    private static List<ClientConnection> RemoveRoomStateLocked(string roomId, string reason)
    {
        List<ClientConnection> clients = rooms.TryRemove(roomId, out List<ClientConnection>? removed) ? removed.ToList() : [];
        if (removed != null) RoomEventLogger.Log(roomId, null, null, "ROOM_CLOSED", reason);
        roomMediaStates.TryRemove(roomId, out _);
        mediaActivityTrackers.Remove(roomId);
        roomKeyFrameRequestTicks.Remove(roomId);
        roomRemoteControllers.TryRemove(roomId, out _);
        roomWebViewersAllowed.TryRemove(roomId, out _);
        roomBroadcastActive.TryRemove(roomId, out _);
        roomAutoAllowCommunication.TryRemove(roomId, out _);
        roomRecordingActive.TryRemove(roomId, out _);
        roomTranscriptionActive.TryRemove(roomId, out _);
        transcriptionTap?.ClearRoom(roomId);
        transcriptionCoordinator?.OnRoomClosed(roomId);
        roomPins.TryRemove(roomId, out _);
        demoRooms.TryRemove(roomId, out _);
        roomKickBanStore.ClearRoom(roomId);
        roomAudioModeration.ClearRoom(roomId);
        gatewayCommunicationGrants.RemoveRoom(roomId);
        roomExpirations.TryRemove(roomId, out _);
        expiredRooms.TryRemove(roomId, out _);

        if (roomCancellationTokens.TryRemove(roomId, out CancellationTokenSource? cancellation))
        {
            // Errors from Cancel are ignored so the token source is always disposed and removed.
            try { cancellation.Cancel(); } catch { }
            cancellation.Dispose();
        }

        // The departure token is detached before disposal, so a pending departure task fails its
        // ReferenceEquals check and returns without closing the room again.
        if (roomOwnerships.TryRemove(roomId, out RoomOwnership? ownership))
        {
            CancellationTokenSource? departureCancellation =
                ownership.ReconnectCancellation;
            if (departureCancellation != null)
            {
                ownership.ReconnectCancellation = null;
                try { departureCancellation.Cancel(); }
                catch { }
                departureCancellation.Dispose();
            }
        }

        return clients;
    }

/// <summary>
/// Blocks the reserved id from being reopened by its owner, then removes the room with a fixed log
/// reason; the caller holds the rooms lock.
/// </summary>
private static List<ClientConnection> RemoveExpiredRoomStateLocked(string roomId)
{
    DisableReservedRoomReopenLocked(roomId);

    return RemoveRoomStateLocked(
        roomId,
        "room expiration failed");
}

private static void DisableReservedRoomReopenLocked(string roomId)
{
    // Ids with no reservation are left as they are.
    if (reservedRoomIds.TryGetValue(
        roomId,
        out RoomIdReservation? reservation))
    {
        reservation.OwnerMayReopen = false;
    }
}

    /// <summary>
    /// Sends a final message to a closed room and disconnects everyone in it. Order matters:
    /// gateway viewers and TCP clients get the message first, a 250 ms pause gives it time to
    /// flush, then audio sockets, control sockets and finally gateway sessions are closed.
    /// </summary>
    private static async Task NotifyAndDisconnectRoomClientsAsync(string roomId, IReadOnlyCollection<ClientConnection> clients, FSCommunicationDTO message)
    {
        byte[] data = Encoding.UTF8.GetBytes(message.JsonSerialize());
        byte[] lengthBytes = BitConverter.GetBytes(data.Length);

        if (webGatewayEnabled)
        {
            // The closing message reaches gated viewers before their session ends.
            await ForwardToGatewayAsync(roomId, data);
        }

        // Send results are ignored; every client is closed afterwards whether or not it received
        // the message.
        await Task.WhenAll(clients.Select(async clientInfo =>
        {
            await TrySendPacketAsync(clientInfo.Stream, clientInfo.StreamLock, lengthBytes, data);
        }));

        // Give the TLS layer a short opportunity to flush the final message before
        // the TCP connection closes.
        await Task.Delay(250);

        // Closing the separate audio socket also stops any receive loop for the
        // same participant.
        foreach (AudioClientConnection audioClient in audioClients.Values
            .Where(item => string.Equals(item.RoomId, roomId,
                StringComparison.OrdinalIgnoreCase))
            .ToList())
        {
            try { audioClient.Client.Close(); } catch { }
        }

        foreach (ClientConnection clientInfo in clients)
        {
            // Control sockets are closed directly rather than through CleanupClient, since the
            // room state has already been removed.
            try { clientInfo.Client.Close(); } catch { }
        }

        if (webGatewayEnabled)
        {
            // The control packet above has been flushed; end every session.
            foreach (GatewayViewerSession session in gatewayRegistry.SnapshotRoom(roomId))
            {
                // Every session in the room snapshot is disconnected with the same reason.
                gatewayRegistry.Disconnect(session, "room closed");
            }
        }
    }

    private static RoomMediaState GetOrCreateRoomMediaStateLocked(string roomId)
    {
        // Creates an empty state on first use, so callers always get an instance for the room.
        return roomMediaStates.GetOrAdd(roomId, _ => new RoomMediaState());
    }

    private static Guid GetCurrentSharer(string roomId)
    {
        // Returns Guid.Empty both when the room has no media state and when nobody is sharing.
        return roomMediaStates.TryGetValue(roomId, out RoomMediaState? state)
            ? state.ScreenSharerId
            : Guid.Empty;
    }

    private static FSCommunicationDTO BuildMediaStateMessage(string roomId, RoomMediaState state, int? maxActiveCameras)
    {
        // CameraActive is copied with ToList, and any mode other than ScreenShare is reported as
        // "Cameras".
        return new FSCommunicationDTO
        {
            Action = "MEDIA_STATE",
            RoomId = roomId,
            MediaRevision = state.Revision,
            RoomMediaMode = state.Mode == RoomMediaMode.ScreenShare ? "ScreenShare" : "Cameras",
            CurrentSharerId = state.ScreenSharerId,
            CameraParticipantIds = state.CameraActive.ToList(),
            MaxActiveCameras = maxActiveCameras
        };
    }
}
