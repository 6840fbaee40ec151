/*
 * Runs one browser connection to the web gateway from the first message to disconnect. It reads a
 * single JOIN message within a time limit and checks it in a fixed order: name and room id, terms,
 * lockout, kick-ban, room creation, web-viewer permission, then owner password or PIN. The result
 * is a broadcast-only viewer, a room owner or an ordinary viewer, and the method then pumps that
 * session's messages until the socket ends. Most refusals send an error text, close the socket and
 * return. The finally block undoes registration according to the session kind and closes the
 * socket if it is still open.
 */
using System.Net.WebSockets;
using System.Text;
using ValraLor;
using ValraLor.WebGateway;
using Newtonsoft.Json;

internal static partial class ScreenShareServer
{
    public static async Task HandleGatewaySessionAsync(
        WebSocket socket,
        System.Net.IPAddress? remoteAddress,
        string? userAgent,
        string termsUrl,
        string termsUrlEnglish,
        CancellationToken stoppingToken)
    {
        // The JOIN is read with one ReceiveAsync, so only its first frame, up to 4096 bytes, is
        // decoded.
        byte[] receiveBuffer = new byte[4096];
        // This stays null until a session has been admitted. The finally block keys all leave
        // cleanup on it, so it is assigned only after registration succeeds.
        GatewayViewerSession? gatewaySession = null;
        try
        {
            WebSocketReceiveResult joinResult;
            // The linked source ends the wait on server shutdown or after GatewayJoinTimeout,
            // whichever comes first. The resulting OperationCanceledException falls into the
            // silent catch below. The source is disposed right after this receive, so later
            // receives depend only on stoppingToken.
            using (var joinCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
            {
                joinCts.CancelAfter(GatewayJoinTimeout);
                joinResult = await socket.ReceiveAsync(
                    new ArraySegment<byte>(receiveBuffer),
                    joinCts.Token);
            }
            // A binary or close frame in place of the JOIN is refused without an error message.
            if (joinResult.MessageType != WebSocketMessageType.Text)
            {
                await CloseGatewaySocketAsync(socket, "Expected a JOIN message.");
                return;
            }

            // JSON that is malformed throws and ends up in the general catch, which logs it. A
            // literal null yields a null join, which is refused below.
            var join = JsonConvert.DeserializeObject<GatewayJoinRequest>(
                Encoding.UTF8.GetString(receiveBuffer, 0, joinResult.Count));
            // A broadcast JOIN skips every later check here and relies on TryJoinBroadcastAsync to
            // admit or refuse it. A null result means refused, and the method returns in either
            // case.
            if (join?.Broadcast == true)
            {
                gatewaySession = await TryJoinBroadcastAsync(
                    socket,
                    join,
                    remoteAddress,
                    userAgent);
                if (gatewaySession is not null)
                    await ReceiveGatewayMessagesAsync(gatewaySession, stoppingToken);
                return;
            }

            // All later lookups use the normalized displayName and roomId, not the raw request
            // fields.
            if (join is null
                || !TryNormalizeDisplayName(join.DisplayName, out string displayName)
                || !TryNormalizeRoomId(join.RoomId, out string roomId))
            {
                await SendGatewayErrorAsync(socket, "Room ID and display name are required.");
                await CloseGatewaySocketAsync(socket, "Invalid JOIN request.");
                return;
            }

            // Terms are enforced only when termsUrl is non-empty, and either URL must match
            // exactly and case-sensitively. For example, with termsUrlEnglish empty and
            // AcceptedTermsUrl null, the join is refused.
            if (termsUrl.Length > 0
                && !string.Equals(join.AcceptedTermsUrl, termsUrl, StringComparison.Ordinal)
                && !(termsUrlEnglish.Length > 0 && string.Equals(join.AcceptedTermsUrl, termsUrlEnglish, StringComparison.Ordinal)))
            {
                await SendGatewayErrorAsync(socket, "Please accept the terms of use.");
                await CloseGatewaySocketAsync(socket, "Terms not accepted.");
                return;
            }

            // Lockout is keyed by remote address with Guid.Empty as the client id. Check only
            // reads the state; failures are recorded later, under the same policy, for unavailable
            // rooms and for wrong PINs.
            if (gatewayJoinAttemptLimiter.Check(
                Guid.Empty,
                remoteAddress,
                GatewayInvalidRoomIdLockoutPolicy).IsLocked)
            {
                await SendGatewayErrorAsync(socket, "Too many attempts. Please try again later.");
                await CloseGatewaySocketAsync(socket, "Locked out.");
                return;
            }

            bool roomExists;
            // The rooms lock covers only this lookup, so roomExists is a snapshot that later steps
            // act on.
            lock (rooms)
            {
                roomExists = rooms.ContainsKey(roomId);
            }

            // Bans are checked only for rooms that already exist. The remaining time is rounded up
            // to whole minutes: 90 seconds gives 1.5, which shows as 2.
            if (roomExists
                && roomKickBanStore.IsBanned(
                    roomId,
                    Guid.Empty,
                    remoteAddress?.ToString(),
                    out TimeSpan remainingBan))
            {
                await SendGatewayErrorAsync(
                    socket,
                    $"You were removed from this room. Try again in about {Math.Ceiling(remainingBan.TotalMinutes)} minute(s).");
                await CloseGatewaySocketAsync(socket, "Kick-banned.");
                return;
            }

            bool roomMissing = !roomExists;
            // Loopback requests in development mode may open rooms and enable web viewers without
            // a claim.
            bool localDevelopmentRequest = devMode
                && remoteAddress is not null
                && System.Net.IPAddress.IsLoopback(remoteAddress);
            bool webCreatedRoom = false;

            if (roomMissing)
            {
                // A missing room can be created from the browser by supplying the owner secret of
                // the supporter who holds the room-name reservation.
                string? password = join.Password?.Trim();
                string supporterId = supporterRoomNameReservationStore.GetOwningSupporterId(roomId);
                bool supporterClaim = !string.IsNullOrEmpty(password)
                    && password.Length <= MaxGatewayPasswordLength
                    && supporterOwnerSecretStore.Verify(
                        supporterId,
                        roomId,
                        password);
                if (supporterClaim)
                {
                    // webCreatedRoom takes createdRoom, so it is true only when this call actually
                    // created the room, while roomMissing clears on any success.
                    if (TryCreateWebOwnerRoom(
                            roomId,
                            out bool createdRoom,
                            out string? claimError))
                    {
                        roomMissing = false;
                        webCreatedRoom = createdRoom;
                    }
                    else
                    {
                        await SendGatewayErrorAsync(
                            socket,
                            claimError ?? "The room could not be created.");
                        await CloseGatewaySocketAsync(socket, "Room not created.");
                        return;
                    }
                }

                // The development fallback runs only when no supporter claim has already produced
                // the room, and it checks the license first.
                if (roomMissing && localDevelopmentRequest)
                {
                    if (!IsRoomIdAllowedByLicense(roomId, out string? slotError))
                    {
                        await SendGatewayErrorAsync(socket, slotError!);
                        await CloseGatewaySocketAsync(socket, "Room not available.");
                        return;
                    }

                    if (TryCreateWebOwnerRoom(roomId, out webCreatedRoom, out string? createError))
                    {
                        roomMissing = false;
                        Console.WriteLine(
                            $"Development mode: browser viewer on {remoteAddress} opened room {roomId}.");
                    }
                    else
                    {
                        await SendGatewayErrorAsync(
                            socket,
                            createError ?? "The room could not be created.");
                        await CloseGatewaySocketAsync(socket, "Room not created.");
                        return;
                    }
                }
            }

            // For development loopback requests, web viewing is switched on for the room before
            // the permission check that follows.
            if (!roomMissing
                && localDevelopmentRequest
                && !GetWebViewersAllowed(roomId))
            {
                SetWebViewersAllowed(roomId, true);
                Console.WriteLine(
                    $"Development mode: web viewers enabled for room {roomId} (request from {remoteAddress}).");
            }

            // A missing room and a room closed to web viewers give the same message. The attempts
            // suffix appears only when the limiter reports a count: 1 gives " 1 attempt
            // remaining.", 3 gives " 3 attempts remaining.".
            if (roomMissing || !GetWebViewersAllowed(roomId))
            {
                RoomJoinLockoutDecision lockout = gatewayJoinAttemptLimiter.RecordFailure(
                    Guid.Empty,
                    remoteAddress,
                    GatewayInvalidRoomIdLockoutPolicy);
                FileLogger.LogEvent(
                    remoteAddress?.ToString(),
                    $"Web join refused: room {roomId} does not exist or is not open for web viewers");
                string message = "This room does not exist or is not open for web viewers." +
                    (lockout.RemainingAttempts is int remaining
                        ? $" {remaining} attempt{(remaining == 1 ? "" : "s")} remaining." : "");
                await SendGatewayErrorAsync(socket, message);
                await CloseGatewaySocketAsync(socket, "Room not available.");
                return;
            }

            // Whoever created the room in this join is its owner without a password check.
            bool ownerClaim = webCreatedRoom;
            bool broadcastViewer = false;
            if (!webCreatedRoom)
            {
                string? password = join.Password?.Trim();
                // The room's current supporter owner takes precedence, and the name reservation is
                // used only when it returns null.
                string ownerId =
                    GetRoomOwnerSupporterId(roomId)
                    ?? supporterRoomNameReservationStore.GetOwningSupporterId(roomId);
                string? roomPin = null;
                lock (rooms)
                {
                    // roomPins is read under the rooms lock, the same lock used for the room
                    // lookup.
                    roomPins.TryGetValue(roomId, out roomPin);
                }
                // The checks run in order of precedence. A valid owner password wins. Next, while
                // a broadcast is active, a joiner without a valid communication grant becomes a
                // broadcast viewer and no PIN is asked. Only after that is a room PIN enforced.
                // With no PIN set and no claim, the joiner continues as an ordinary viewer.
                if (!string.IsNullOrEmpty(password)
                    && password.Length <= MaxGatewayPasswordLength
                    && supporterOwnerSecretStore.Verify(ownerId, roomId, password))
                {
                    ownerClaim = true;
                }
                else if (GetBroadcastActive(roomId)
                    && !gatewayCommunicationGrants.IsValid(
                        roomId,
                        join.CommunicationGrantId,
                        join.CommunicationGrantToken))
                {
                    broadcastViewer = true;
                }
                else if (!string.IsNullOrEmpty(roomPin)
                    && (string.IsNullOrEmpty(password)
                        || !RoomPinMatches(roomPin, password)))
                {
                    // A missing or wrong PIN counts against the same address-based limit as joins
                    // to unavailable rooms.
                    RoomJoinLockoutDecision lockout = gatewayJoinAttemptLimiter.RecordFailure(
                        Guid.Empty,
                        remoteAddress,
                        GatewayInvalidRoomIdLockoutPolicy);
                    FileLogger.LogEvent(
                        remoteAddress?.ToString(),
                        $"Web join refused: room {roomId}, {(string.IsNullOrEmpty(password) ? "PIN missing" : "wrong PIN")}");
                    string message = string.IsNullOrEmpty(password)
                        ? "This room requires a PIN."
                        : "The PIN for this room is not correct.";
                    message += lockout.RemainingAttempts is int remaining
                        ? $" {remaining} attempt{(remaining == 1 ? "" : "s")} remaining."
                        : "";
                    await SendGatewayErrorAsync(socket, message);
                    await CloseGatewaySocketAsync(socket, "Room PIN required or invalid.");
                    return;
                }
            }

            if (broadcastViewer)
            {
                // Broadcast viewers are admitted by a separate path and follow the same
                // null-means-refused pattern as a broadcast JOIN.
                gatewaySession = await AdmitBroadcastViewerAsync(
                    socket,
                    roomId,
                    displayName,
                    join,
                    remoteAddress,
                    userAgent);
                if (gatewaySession is not null)
                    await ReceiveGatewayMessagesAsync(gatewaySession, stoppingToken);
                return;
            }

            // Every connection gets a fresh ClientId, and an unknown remote address is stored as
            // an empty string.
            var session = new GatewayViewerSession
            {
                Socket = socket,
                ClientId = Guid.NewGuid(),
                RoomId = roomId,
                DisplayName = displayName,
                RemoteAddress = remoteAddress?.ToString() ?? string.Empty,
                BrowserDescription = UserAgentDescriber.Describe(
                    userAgent, join.TouchPoints),
                IsRoomOwner = ownerClaim,
                WebCreatedRoom = webCreatedRoom,
                SpokenLanguage = NormalizeSpokenLanguage(join.SpokenLanguage)
            };

            // Browser viewers of a demo room count against its own ceiling.
            bool isDemoRoom = demoRooms.ContainsKey(roomId);
            // A viewer ceiling is passed only for demo rooms. It is null otherwise, or when there
            // is no license manager or license.
            int? limit = isDemoRoom
                ? licenseManager?.GetDecision().License?.MaxDemoViewersPerRoom
                : null;
            // If registration is refused, a room that this join just created is closed again
            // before the error is sent.
            if (!gatewayRegistry.TryAdd(session, limit))
            {
                if (webCreatedRoom)
                    await CloseWebOwnerRoomAsync(roomId);

                await SendGatewayErrorAsync(
                    socket,
                    isDemoRoom
                        ? $"This demo room is limited to {limit} browser viewers."
                        : "The web viewer limit has been reached.");
                await CloseGatewaySocketAsync(socket, "Viewer limit reached.");
                return;
            }

            // These flags are set only after the registry has accepted the session.
            session.IsDemoRoom = isDemoRoom;
            session.IsTrialRoom = licenseManager?.GetDecision().IsTrial ?? false;
            if (isDemoRoom)
                StartDemoClockForGatewayJoin(roomId);

            // From here on, the finally block runs full leave cleanup for this session.
            gatewaySession = session;

            // An owner who returns to a room that is pending close cancels the close and takes
            // over WebCreatedRoom, so their own departure again runs the owner-ended handling.
            if (ownerClaim && !webCreatedRoom
                && TryCancelPendingWebOwnerRoomClose(roomId))
            {
                session.WebCreatedRoom = true;
                Console.WriteLine($"Web owner returned to room {roomId}; pending close cancelled.");
            }

            // A grant id and token from an earlier connection restore that grant's chat and
            // microphone permissions. Other sessions still holding the same grant, apart from this
            // client, are then deactivated.
            WebViewerCommunicationGrant? resumedGrant =
                gatewayCommunicationGrants.Resume(
                    roomId,
                    session.ClientId,
                    join.CommunicationGrantId,
                    join.CommunicationGrantToken);
            if (resumedGrant is not null)
            {
                session.CommunicationGrantId = resumedGrant.GrantId;
                session.ChatAllowed = resumedGrant.ChatAllowed;
                session.MicrophoneAllowed = resumedGrant.MicrophoneAllowed;
                await DeactivateGatewaySessionsForGrantAsync(
                    roomId,
                    resumedGrant.GrantId,
                    session.ClientId,
                    false);
            }
            else if (ownerClaim || GetAutoAllowCommunication(roomId))
            {
                // Without a resumed grant, owners always get communication, and other viewers get
                // it only when the room auto-allows it.
                await ChangeGatewayCommunicationAsync(
                    roomId,
                    session.ClientId,
                    Guid.Empty,
                    true);
            }

            Console.WriteLine(
                $"Web gateway viewer joined: {displayName} ({gatewaySession.RemoteAddress}), room {roomId}");
            if (webCreatedRoom)
                LogRoomEvent(gatewaySession, "ROOM_CREATED");
            LogRoomEvent(gatewaySession, "JOINED");
            // The joiner receives its own state, the presence list and its communication state
            // before the room is told about the join. The receive loop then blocks until the
            // connection ends.
            await SendGatewaySessionStateAsync(gatewaySession);
            await SeedJoinerAndBroadcastPresenceAsync(gatewaySession);
            await SendGatewayCommunicationStateAsync(gatewaySession, null);
            await AnnounceGatewayJoinAsync(gatewaySession);
            await ReceiveGatewayMessagesAsync(gatewaySession, stoppingToken);
        }
        catch (WebSocketException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, with no stack trace.
            Console.Error.WriteLine($"Web gateway session error: {ex.Message}");
        }
        finally
        {
            // Broadcast viewers get lighter cleanup with no presence, media, upload or audio
            // moderation state to remove. The room instead receives an updated broadcast state.
            if (gatewaySession?.IsBroadcastViewer == true)
            {
                gatewayRegistry.Remove(gatewaySession);
                LogRoomEvent(
                    gatewaySession,
                    gatewaySession.ExplicitLeave ? "LEFT" : "DISCONNECTED");
                await SendBroadcastStateToRoomAsync(gatewaySession.RoomId);
            }
            else if (gatewaySession is not null)
            {
                // The session is removed from the registry first, so the leave announcement and
                // state updates no longer include it.
                gatewayRegistry.Remove(gatewaySession);
                await AnnounceGatewayLeaveAsync(gatewaySession);
                await RemoveGatewayMediaStateAsync(gatewaySession.RoomId, gatewaySession.ClientId);
                await CancelGatewayFileUploadAsync(gatewaySession);
                roomAudioModeration.ClearClient(
                    gatewaySession.RoomId,
                    gatewaySession.ClientId);
                Console.WriteLine($"Web gateway viewer left: {gatewaySession.DisplayName}, room {gatewaySession.RoomId}");
                LogRoomEvent(
                    gatewaySession,
                    gatewaySession.ExplicitLeave ? "LEFT" : "DISCONNECTED");

                // A departing web owner triggers the room's owner-ended handling, which is told
                // whether the leave was explicit.
                if (gatewaySession.WebCreatedRoom)
                    HandleWebOwnerSessionEnded(
                        gatewaySession.RoomId,
                        gatewaySession.ExplicitLeave);
            }

            try
            {
                // Closing is attempted only when the socket is Open or CloseReceived and is
                // bounded by GatewayControlSendTimeout. Any exception is swallowed so that the
                // finally block cannot throw.
                if (socket.State == WebSocketState.Open
                    || socket.State == WebSocketState.CloseReceived)
                {
                    using var closeCts = new CancellationTokenSource(GatewayControlSendTimeout);
                    await socket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure, "closing", closeCts.Token);
                }
            }
            catch { }
        }
    }
}
