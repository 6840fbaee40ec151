/*
 * Manages the life of rooms on the screen-sharing server: it creates web-owned rooms within
 * licence limits, grants demo rooms, starts and enforces room expiry, closes rooms, handles
 * supporter room-name reservations and owner secrets, and relays audio packets. The per-room
 * dictionaries (rooms, roomOwnerships, roomCancellationTokens, roomExpirations and the rest) are
 * changed under the lock on rooms, and the methods here ending in Locked are called with that lock
 * already held. Each room that can expire gets its own CancellationTokenSource and a background
 * MonitorRoomExpirationAsync task. The source registered for a room marks which monitor still owns
 * it, so registering a new source hands the room to a new monitor. Every reply is framed as a
 * length prefix followed by UTF-8 JSON of an FSCommunicationDTO.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FsCSDMO;
using FsRdpLicensing;
using ValraLor;

internal static partial class ScreenShareServer
{
    /// <summary>
    /// Runs in the background, started without being awaited, until the room expires or its token
    /// is cancelled. On expiry it removes the room's state and then tells the room's clients and
    /// disconnects them. Every exception is caught here, so callers can discard the returned task.
    /// </summary>
    private static async Task MonitorRoomExpirationAsync(
        string roomId,
        DateTimeOffset expiresAtUtc,
        System.Threading.CancellationTokenSource roomCancellation)
    {
        try
        {
            while (true)
            {
                // The remaining time is recomputed from the clock on each pass, so an early
                // wake-up simply loops again. Once the deadline has passed, the loop ends without
                // waiting.
                var delay = expiresAtUtc - DateTimeOffset.UtcNow;
                if (delay <= TimeSpan.Zero)
                    break;

                // Re-check periodically as a defensive measure against timer drift.
                await Task.Delay(delay > TimeSpan.FromHours(12) ? TimeSpan.FromHours(12) : delay, roomCancellation.Token);
            }

            List<ClientConnection> roomClients;
            bool wasDemoRoom;
            bool completedDemo;
            lock (rooms)
            {
                // Only the monitor whose token source is still registered may expire the room.
                // TryStartDemoClockLocked replaces the source when a demo starts, and an older
                // monitor that got past its delay must then leave the room alone. The method also
                // returns quietly when the room is already gone.
                if (!roomCancellationTokens.TryGetValue(roomId, out var activeCancellation) ||
                    !ReferenceEquals(activeCancellation, roomCancellation) ||
                    !rooms.TryGetValue(roomId, out roomClients))
                {
                    return;
                }

                // Both flags are read before RemoveRoomStateLocked clears the room's state,
                // because they choose the close reason and the message sent to clients.
                wasDemoRoom = demoRooms.ContainsKey(roomId);
                completedDemo = roomOwnerships.TryGetValue(roomId, out var ownership) && ownership.DemoStarted;
                // The value stored is unused; only the key marks the room as expired.
                expiredRooms[roomId] = 0;
                DisableReservedRoomReopenLocked(roomId);
                roomClients = RemoveRoomStateLocked(roomId, wasDemoRoom
                    ? (completedDemo ? "demo finished" : "demo room closed, nobody joined")
                    : "maximum room duration reached");
            }

            // A demo room that reached its clock has DemoStarted set, which gives the
            // finished-demo text. A demo room that expired without it gets the nobody-joined text,
            // and every other room gets the duration text.
            var message = wasDemoRoom
                ? (completedDemo
                    ? "The demo has ended. A licence removes the time limit — licensing.example/product"
                    : "The demo room was closed because nobody joined.")
                : "The maximum room duration has been reached.";
            Console.WriteLine(wasDemoRoom
                ? $"Demo room {roomId} closed ({(completedDemo ? "demo finished" : "nobody joined")})."
                : $"Room {roomId} reached its licensed maximum duration.");

            var notification = new FSCommunicationDTO
            {
                Action = "ROOM_EXPIRED",
                RoomId = roomId,
                RoomExpiresAtUtc = expiresAtUtc,
                RoomRemainingSeconds = 0,
                IsDemoRoom = wasDemoRoom,
                ChatMessage = message
            };

            // Clients are notified outside the lock, using the list that RemoveRoomStateLocked
            // returned.
            await NotifyAndDisconnectRoomClientsAsync(roomId, roomClients, notification);
        }
        catch (OperationCanceledException) when (roomCancellation.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            // For any other failure, the room is still torn down if this monitor owns it, so the
            // room does not linger after its deadline. The sockets are then closed without a
            // notification.
            Console.Error.WriteLine($"Room expiration failed for {roomId}: {ex.Message}");
            List<ClientConnection> roomClients;
            lock (rooms)
            {
                roomClients = roomCancellationTokens.TryGetValue(roomId, out var activeCancellation) &&
                    ReferenceEquals(activeCancellation, roomCancellation)
                    ? RemoveExpiredRoomStateLocked(roomId)
                    : new List<ClientConnection>();
            }

            foreach (var roomClient in roomClients)
            {
                try { roomClient.Client.Close(); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Returns null when the room has no ownership record.
    /// </summary>
    private static string? GetRoomOwnerSupporterId(string roomId)
    {
        lock (rooms)
        {
            return roomOwnerships.TryGetValue(roomId, out var ownership) ? ownership.SupporterId : null;
        }
    }

    /// <summary>
    /// Returns true both when a room is created and when the room already exists; only created
    /// tells the two apart. It returns false with errorMessage set when the licence refuses new
    /// rooms, no slot can be reserved, or the concurrency cap is reached.
    /// </summary>
    private static bool TryCreateWebOwnerRoom(string roomId, out bool created, out string? errorMessage)
    {
        created = false;
        errorMessage = null;
        var latestDecision = licenseManager.GetDecision();
        var license = latestDecision.License;
        if (license == null || !latestDecision.CanAcceptConnections)
        {
            errorMessage = "The server does not currently allow new rooms.";
            return false;
        }

        CancellationTokenSource? cancellation = null;
        DateTimeOffset? expiresAtUtc = null;
        lock (rooms)
        {
            if (rooms.ContainsKey(roomId))
            {
                return true;
            }

            var now = DateTimeOffset.UtcNow;
            // A trial licence gives the fixed room id compared here a deadline without any
            // persisted slot reservation. When the duration is 0 or less, this branch is skipped
            // and the room falls through to the concurrency check.
            if (latestDecision.IsTrial && string.Equals(roomId, "123456789", StringComparison.Ordinal) &&
                license.MaxRoomDurationMinutes > 0)
            {
                expiresAtUtc = now.AddMinutes(license.MaxRoomDurationMinutes);
            }
            else if (license.MaxRoomDurationMinutes > 0)
            {
                expiresAtUtc = now.AddMinutes(license.MaxRoomDurationMinutes);
                try
                {
                    // The slot is held past the room's end by the cooldown. For example, with a
                    // 60-minute duration and a 15-minute cooldown, the slot stays reserved until
                    // 75 minutes from now.
                    var slotReservation = roomSlotReservationStore.TryReserveSlot(
                        license.MaxConcurrentRooms,
                        expiresAtUtc.Value.AddMinutes(license.RoomSlotCooldownMinutes));
                    if (!slotReservation.Granted)
                    {
                        errorMessage = "All licensed room slots are currently reserved. Please try again later.";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Room-slot reservation failed: {ex.Message}");
                    errorMessage = "The server could not persist its room-slot state.";
                    return false;
                }
            }
            else if (rooms.Count >= license.MaxConcurrentRooms)
            {
                errorMessage = $"The licensed maximum of {license.MaxConcurrentRooms} concurrent room(s) is in use.";
                return false;
            }

            // Every per-room dictionary is set up before the lock is released, so other threads
            // never see a half-created room. Any leftover expired marker is cleared, so a reused
            // id is not treated as expired.
            rooms[roomId] = new List<ClientConnection>();
            roomMediaStates[roomId] = new RoomMediaState();
            roomRemoteControllers[roomId] = Guid.Empty;
            roomWebViewersAllowed[roomId] = true;
            roomAutoAllowCommunication[roomId] = true;
            expiredRooms.TryRemove(roomId, out _);
            if (expiresAtUtc.HasValue)
            {
                cancellation = new CancellationTokenSource();
                roomCancellationTokens[roomId] = cancellation;
                roomExpirations[roomId] = expiresAtUtc.Value;
            }
            else
            {
                // Removes any deadline left from an earlier room with the same id.
                roomExpirations.TryRemove(roomId, out _);
            }

            created = true;
        }

        if (cancellation != null && expiresAtUtc.HasValue)
        {
            // The monitor starts outside the lock because it takes that lock itself when the
            // deadline passes. The task is discarded on purpose, since the monitor catches its own
            // exceptions.
            _ = MonitorRoomExpirationAsync(roomId, expiresAtUtc.Value, cancellation);
        }
        TryCancelPendingWebOwnerRoomClose(roomId);
        Console.WriteLine($"Web owner created room: {roomId}");
        return true;
    }

    /// <summary>
    /// The state is removed under the lock and the clients are notified afterwards. A second call
    /// for the same id returns early because the room is no longer in rooms.
    /// </summary>
    private static async Task CloseWebOwnerRoomAsync(string roomId)
    {
        List<ClientConnection> roomClients;
        lock (rooms)
        {
            if (!rooms.ContainsKey(roomId))
                return;
            roomClients = RemoveRoomStateLocked(roomId, "web owner left");
        }

        Console.WriteLine($"Web-owned room {roomId} closed after its web owner left.");
        await NotifyAndDisconnectRoomClientsAsync(roomId, roomClients, new FSCommunicationDTO
        {
            Action = "ROOM_CLOSED",
            RoomId = roomId,
            RoomCloseReason = "OwnerLeft",
            ChatMessage = "The room was closed because its owner left."
        });
    }

    /// <summary>
    /// The checks run in a set order: secret, licence, demo mode enabled, installation id, free
    /// demo capacity, and then the registry grant. A wrong secret is only logged and gets no reply
    /// at all, while every other refusal sends DEMO_UNAVAILABLE or LICENSE_ERROR.
    /// </summary>
    private static async Task HandleDemoRoomRequestAsync(TcpClient client, Stream stream, ClientConnection clientInfo)
    {
        if (!string.IsNullOrEmpty(requiredSecret) && clientInfo.Secret != requiredSecret)
        {
            FileLogger.Log(client, "Invalid secret for demo room request from " + FileLogger.GetRemoteEndpoint(client));
            return;
        }

        var decision = licenseManager.GetDecision();
        if (!decision.CanAcceptConnections || decision.License == null)
        {
            await SendHandshakeResponseAsync(stream, "LICENSE_ERROR", decision.ClientMessage, decision);
            return;
        }

        var license = decision.License;
        if (!demoModeEnabled)
        {
            await SendDemoRoomResponseAsync(stream, "DEMO_UNAVAILABLE", decision,
                "This server does not offer demo rooms.");
            return;
        }
        if (clientInfo.ClientInstallationId == Guid.Empty)
        {
            await SendDemoRoomResponseAsync(stream, "DEMO_UNAVAILABLE", decision,
                "This client cannot request a demo room. Please update.");
            return;
        }

        if (demoRooms.Count >= license.MaxConcurrentDemoRooms)
        {
            await SendDemoRoomResponseAsync(stream, "DEMO_UNAVAILABLE", decision,
                "All demo rooms are currently in use. Please try again in a few minutes.");
            return;
        }

        // The registry is given a factory for room ids. When no unused id can be generated, the
        // factory returns null, which lands in the default could-not-allocate message below.
        var grant = demoRoomRegistry.TryGrant(clientInfo.ClientInstallationId,
            GetRemoteAddress(client), () => TryGenerateUnusedRoomId(out var candidate) ? candidate : null);
        if (grant.State != DemoGrantState.Granted)
        {
            // Minutes are rounded down with a floor of 1. For example, 150 seconds shows as 2
            // minutes and 30 seconds shows as 1.
            var message = grant.State switch
            {
                DemoGrantState.Cooldown => "A demo session has already been used from this installation. The next one is " +
                    $"available in {Math.Max(1, grant.RetryAfterSeconds / 60)} minute(s).",
                DemoGrantState.RateLimited => "Too many demo room requests. Please try again in a few minutes.",
                _ => "Could not allocate a demo room number, please try again."
            };
            await SendDemoRoomResponseAsync(stream, "DEMO_UNAVAILABLE", decision, message,
                retryAfterSeconds: grant.RetryAfterSeconds > 0 ? grant.RetryAfterSeconds : null);
            return;
        }

        Console.WriteLine($"Demo room {grant.RoomId} granted to installation {clientInfo.ClientInstallationId}.");
        await SendDemoRoomResponseAsync(stream, "DEMO_ROOM_GRANTED", decision,
            roomId: grant.RoomId!, demoRoomToken: grant.Token);
    }

    private static async Task SendDemoRoomResponseAsync(
        Stream stream,
        string action,
        ServerLicenseDecision licenseDecision,
        string? message = null,
        string? roomId = null,
        string? demoRoomToken = null,
        int? retryAfterSeconds = null)
    {
        // Null message and roomId are sent as empty strings, while a null token or retry time
        // stays null in the DTO.
        var response = new FSCommunicationDTO
        {
            Action = action,
            ChatMessage = message ?? string.Empty,
            RoomId = roomId ?? string.Empty,
            DemoRoomToken = demoRoomToken,
            RetryAfterSeconds = retryAfterSeconds
        };
        ApplyLicenseMetadata(response, licenseDecision);
        var responseJson = Encoding.UTF8.GetBytes(response.JsonSerialize());
        // The length prefix is the four bytes that BitConverter gives for an int, in the machine's
        // byte order, and it precedes the JSON body.
        var responseLength = BitConverter.GetBytes(responseJson.Length);
        await SendPacketWithoutLockAsync(stream, responseLength, responseJson);
    }

    // Chat messages are limited to 30 characters (text elements keep emoji intact).
    private static bool ExceedsDemoChatLimit(string message)
    {
        // A letter followed by a combining accent counts as one text element, so it counts as one
        // toward the 30-character limit.
        return new StringInfo(message).LengthInTextElements > 30;
    }

    private static int GetParticipantLimitLocked(string roomId, LicensePayload license)
    {
        // Demo rooms use the demo participant cap; every other room uses the regular cap.
        return demoRooms.ContainsKey(roomId) ? license.MaxDemoParticipantsPerRoom : license.MaxParticipantsPerRoom;
    }

    private static int CountRoomAudienceLocked(string roomId)
    {
        // Counts the room's direct connections plus gateway clients, leaving out broadcast
        // viewers. For example, 2 direct clients and 3 gateway clients, 1 of them a broadcast
        // viewer, give 2 + 3 − 1 = 4.
        var watcherCount = rooms.TryGetValue(roomId, out var participants) ? participants.Count : 0;
        if (webGatewayEnabled)
        {
            watcherCount += gatewayRegistry.CountInRoom(roomId) - gatewayRegistry.CountBroadcastViewers(roomId);
        }
        return watcherCount;
    }

    /// <summary>
    /// Called when a gateway client joins a room. If the join brings a demo room to two or more
    /// people, the demo clock starts, and the expiry monitor is launched once the lock has been
    /// released.
    /// </summary>
    internal static void StartDemoClockForGatewayJoin(string roomId)
    {
        // Returns without doing anything when there is no licence manager or no licence.
        var license = licenseManager?.GetDecision().License;
        if (license == null)
            return;
        CancellationTokenSource? cancellation;
        DateTimeOffset expiresAtUtc;
        lock (rooms)
        {
            if (!TryStartDemoClockLocked(roomId, CountRoomAudienceLocked(roomId), license,
                    out expiresAtUtc, out cancellation) || cancellation == null)
                return;
        }
        _ = MonitorRoomExpirationAsync(roomId, expiresAtUtc, cancellation);
    }

    /// <summary>
    /// The clock starts only for a demo room that has not started yet and has at least two
    /// participants. Setting DemoStarted first makes later joins return false, so the demo window
    /// is never restarted.
    /// </summary>
    private static bool TryStartDemoClockLocked(
        string roomId,
        int participantCount,
        LicensePayload license,
        out DateTimeOffset expiresAtUtc,
        out CancellationTokenSource? cancellation)
    {
        expiresAtUtc = default;
        cancellation = null;
        if (participantCount < 2 || !roomOwnerships.TryGetValue(roomId, out var ownership) ||
            !ownership.IsDemoRoom || ownership.DemoStarted)
        {
            return false;
        }

        ownership.DemoStarted = true;
        // The registry works out the deadline from the owner's installation id and address,
        // together with the licence's demo duration and cooldown.
        expiresAtUtc = demoRoomRegistry.StartOrContinueDemoWindow(
            ownership.ClientInstallationId,
            ownership.OwnerRemoteAddress,
            license.DemoRoomDurationMinutes,
            license.DemoRoomCooldownMinutes);
        roomExpirations[roomId] = expiresAtUtc;
        cancellation = new CancellationTokenSource();
        // The previous source is cancelled and disposed so its monitor ends through the
        // cancellation or disposal catches. Even if that monitor does wake up, the ReferenceEquals
        // check no longer matches it.
        if (roomCancellationTokens.TryGetValue(roomId, out var previousCancellation))
        {
            try { previousCancellation.Cancel(); }
            catch { }
            previousCancellation.Dispose();
        }
        roomCancellationTokens[roomId] = cancellation;
        Console.WriteLine($"Demo room {roomId} started - " +
            $"{Math.Max(0, (int)Math.Ceiling((expiresAtUtc - DateTimeOffset.UtcNow).TotalMinutes))} " +
            "minute(s) remaining in the demo window.");
        return true;
    }

    /// <summary>
    /// Lists the five actions that are routed to HandleRoomReservationActionAsync.
    /// </summary>
    private static bool IsRoomReservationManagementAction(string action)
    {
        return action == "LIST_RESERVED_ROOMS" || action == "RESERVE_ROOM_NAME" ||
            action == "RELEASE_ROOM_NAME" || action == "GENERATE_ROOM_ID" ||
            action == "SET_OWNER_SECRET";
    }

    /// <summary>
    /// Checks the shared secret, the licence and the supporter key, in that order, before running
    /// the requested action. A wrong secret is only logged, with no reply. An action not covered by
    /// the switch returns without sending anything.
    /// </summary>
    private static async Task HandleRoomReservationActionAsync(TcpClient client, Stream stream, ClientConnection clientInfo)
    {
        if (!string.IsNullOrEmpty(requiredSecret) && clientInfo.Secret != requiredSecret)
        {
            FileLogger.Log(client, "Invalid secret for room-reservation action from " + FileLogger.GetRemoteEndpoint(client));
            return;
        }

        var decision = licenseManager.GetDecision();
        if (!decision.CanAcceptConnections || decision.License == null)
        {
            await SendHandshakeResponseAsync(stream, "LICENSE_ERROR", decision.ClientMessage, decision);
            return;
        }

        if (!TryResolveActiveSupporter(decision.License, clientInfo.SupporterKey,
                FileLogger.GetRemoteEndpoint(client), out var supporterId, out var supporterOutcome))
        {
            // Blocked, expired and not-yet-valid supporter licences each get their own message;
            // any other failure gets the generic one.
            var reason = supporterOutcome.Restriction switch
            {
                SupporterRestriction.Blocked => "This supporter license has been blocked by the administrator.",
                SupporterRestriction.Expired => "This supporter license has expired. Contact your administrator.",
                SupporterRestriction.NotYetValid => "This supporter license is not valid yet. Contact your administrator.",
                _ => "A valid supporter license is required to manage room name reservations."
            };
            await SendRoomReservationResponseAsync(stream, "RESERVATION_ERROR", reason);
            return;
        }

        switch (clientInfo.Action)
        {
            case "LIST_RESERVED_ROOMS":
                await SendRoomReservationResponseAsync(
                    stream,
                    "RESERVED_ROOMS",
                    reservedNames: supporterRoomNameReservationStore.GetReservedNames(supporterId),
                    ownerSecretRoomIds: supporterOwnerSecretStore.GetRoomIdsWithSecret(supporterId));
                return;

            case "RESERVE_ROOM_NAME":
                if (!TryNormalizeRoomId(clientInfo.RoomId, out var reservedRoomId))
                {
                    await SendRoomReservationResponseAsync(stream, "RESERVATION_ERROR", "Enter 1 to 32 letters or digits.");
                    return;
                }

                var reserveOutcome = supporterRoomNameReservationStore.TryReserve(supporterId, reservedRoomId);
                if (!reserveOutcome.Granted)
                {
                    // The limit message is chosen when the supporter already holds 10 or more
                    // names. Otherwise the name is assumed to belong to another supporter.
                    var reason = reserveOutcome.ReservedRoomIds.Count >= 10
                        ? $"You already have {10} reserved room names. Release one first."
                        : "This room name is already reserved by another supporter.";
                    await SendRoomReservationResponseAsync(stream, "RESERVATION_ERROR", reason);
                    return;
                }

                await SendRoomReservationResponseAsync(
                    stream,
                    "RESERVED_ROOMS",
                    reservedNames: reserveOutcome.ReservedRoomIds,
                    ownerSecretRoomIds: supporterOwnerSecretStore.GetRoomIdsWithSecret(supporterId));
                return;

            case "RELEASE_ROOM_NAME":
                if (!TryNormalizeRoomId(clientInfo.RoomId, out var releasedRoomId))
                {
                    await SendRoomReservationResponseAsync(stream, "RESERVATION_ERROR", "Enter 1 to 32 letters or digits.");
                    return;
                }

                var releaseOutcome = supporterRoomNameReservationStore.Release(supporterId, releasedRoomId);
                // The room-specific owner secret is dropped along with the name, so no secret
                // remains for a name the supporter no longer holds.
                supporterOwnerSecretStore.RemoveRoomSecret(supporterId, releasedRoomId);
                await SendRoomReservationResponseAsync(
                    stream,
                    "RESERVED_ROOMS",
                    reservedNames: releaseOutcome.ReservedRoomIds,
                    ownerSecretRoomIds: supporterOwnerSecretStore.GetRoomIdsWithSecret(supporterId));
                return;

            case "SET_OWNER_SECRET":
            {
                // An empty RoomId selects the supporter's account-wide secret. A non-empty one
                // must be a valid room id that this supporter has reserved.
                string secretRoomId = string.Empty;
                if (!string.IsNullOrWhiteSpace(clientInfo.RoomId))
                {
                    if (!TryNormalizeRoomId(clientInfo.RoomId, out secretRoomId))
                    {
                        await SendRoomReservationResponseAsync(stream, "RESERVATION_ERROR", "Enter 1 to 32 letters or digits.");
                        return;
                    }
                    if (!string.Equals(
                        supporterRoomNameReservationStore.GetOwningSupporterId(secretRoomId),
                        supporterId, StringComparison.Ordinal))
                    {
                        await SendRoomReservationResponseAsync(
                            stream, "RESERVATION_ERROR",
                            "You can only set a password for a room name you have reserved.");
                        return;
                    }
                }

                // A blank hash or a blank salt means the secret should be removed. The length
                // limit is checked only when a secret is being saved.
                var remove = string.IsNullOrWhiteSpace(clientInfo.OwnerSecretHash)
                    || string.IsNullOrWhiteSpace(clientInfo.OwnerSecretSalt);
                if (!remove && (clientInfo.OwnerSecretHash.Length > MAX_OWNER_SECRET_FIELD_LENGTH
                    || clientInfo.OwnerSecretSalt.Length > MAX_OWNER_SECRET_FIELD_LENGTH))
                {
                    await SendRoomReservationResponseAsync(stream, "RESERVATION_ERROR", "The owner-secret is invalid.");
                    return;
                }

                if (secretRoomId.Length == 0)
                {
                    if (remove)
                        supporterOwnerSecretStore.RemoveAccountSecret(supporterId);
                    else
                        supporterOwnerSecretStore.SetAccountSecret(supporterId,
                            clientInfo.OwnerSecretHash.Trim(), clientInfo.OwnerSecretSalt.Trim());
                }
                else if (remove)
                {
                    supporterOwnerSecretStore.RemoveRoomSecret(supporterId, secretRoomId);
                }
                else
                {
                    // Hash and salt are trimmed before being stored. The server keeps only what
                    // the client has already hashed, never a plain password.
                    supporterOwnerSecretStore.SetRoomSecret(supporterId, secretRoomId,
                        clientInfo.OwnerSecretHash.Trim(), clientInfo.OwnerSecretSalt.Trim());
                }
                await SendRoomReservationResponseAsync(stream, "OWNER_SECRET_SAVED",
                    remove ? "The owner-secret was removed." : "The owner-secret was saved.",
                    reservedNames: supporterRoomNameReservationStore.GetReservedNames(supporterId),
                    ownerSecretRoomIds: supporterOwnerSecretStore.GetRoomIdsWithSecret(supporterId));
                return;
            }

            case "GENERATE_ROOM_ID":
                if (!TryGenerateUnusedRoomId(out var generatedRoomId))
                {
                    await SendRoomReservationResponseAsync(stream, "RESERVATION_ERROR", "Could not generate a free room ID, please try again.");
                    return;
                }

                await SendRoomReservationResponseAsync(stream, "GENERATED_ROOM_ID", generatedRoomId: generatedRoomId);
                return;
        }
    }

    private static bool TryGenerateUnusedRoomId(out string roomId)
    {
        // Tries at most MAX_DISPLAY_NAME_LENGTH random candidates. Each one is a 9-digit number
        // from 100000000 to 999999999, because the upper bound of GetInt32 is exclusive.
        for (var i = 0; i < MAX_DISPLAY_NAME_LENGTH; i++)
        {
            var candidate = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString();
            // A candidate is skipped if a room with that id is open, if any supporter has reserved
            // it as a name, or if a slot reservation for it has not yet ended.
            if (!rooms.ContainsKey(candidate) && !supporterRoomNameReservationStore.IsReservedByAnyone(candidate))
            {
                // Do not hand out the number of a room that is still being reopened for
                // its previous owner.
                if (!reservedRoomIds.TryGetValue(candidate, out var slotReservation) ||
                    slotReservation.SlotReservedUntilUtc <= DateTimeOffset.UtcNow)
                {
                    roomId = candidate;
                    return true;
                }
            }
        }

        roomId = string.Empty;
        return false;
    }

    private static async Task SendRoomReservationResponseAsync(
        Stream stream,
        string action,
        string? message = null,
        IReadOnlyList<string>? reservedNames = null,
        string? generatedRoomId = null,
        IReadOnlyList<string>? ownerSecretRoomIds = null)
    {
        // The lists are copied into the DTO. Unlike the handshake and demo replies, this reply
        // carries no licence metadata.
        var response = new FSCommunicationDTO
        {
            Action = action,
            ChatMessage = message ?? string.Empty,
            ReservedRoomIds = reservedNames?.ToList(),
            OwnerSecretRoomIds = ownerSecretRoomIds?.ToList(),
            RoomId = generatedRoomId ?? string.Empty
        };
        var responseJson = Encoding.UTF8.GetBytes(response.JsonSerialize());
        var responseLength = BitConverter.GetBytes(responseJson.Length);
        await SendPacketWithoutLockAsync(stream, responseLength, responseJson);
    }

    private static async Task SendClientVersionAsync(Stream stream)
    {
        var response = new FSCommunicationDTO
        {
            Action = "CLIENT_VERSION",
            LatestClientVersion = GetLatestClientVersion(),
            UpdateDownloadUrl = UPDATE_DOWNLOAD_URL
        };
        var responseJson = Encoding.UTF8.GetBytes(response.JsonSerialize());
        var responseLength = BitConverter.GetBytes(responseJson.Length);
        await SendPacketWithoutLockAsync(stream, responseLength, responseJson);
    }

    private static async Task SendHandshakeResponseAsync(
        Stream stream,
        string action,
        string message,
        ServerLicenseDecision? licenseDecision = null,
        DateTimeOffset? roomSlotAvailableAtUtc = null,
        FSCommunicationDTO? clientInfo = null,
        int retryAfterSeconds = 0)
    {
        // A retry time of zero is sent as null. The remaining slot time is rounded up and never
        // negative: 10.2 seconds left gives 11, and a time already past gives 0.
        var response = new FSCommunicationDTO
        {
            Action = action,
            ChatMessage = message,
            ServerVersion = GetServerVersion(),
            RetryAfterSeconds = retryAfterSeconds > 0 ? retryAfterSeconds : null,
            RoomSlotAvailableAtUtc = roomSlotAvailableAtUtc?.ToUniversalTime(),
            RoomSlotRemainingSeconds = roomSlotAvailableAtUtc.HasValue
                ? Math.Max(0, (int)Math.Ceiling((roomSlotAvailableAtUtc.Value.ToUniversalTime() - DateTimeOffset.UtcNow).TotalSeconds))
                : null
        };
        ApplyLicenseMetadata(response, licenseDecision);
        ApplyClientRoleMetadata(response, clientInfo);
        var responseJson = Encoding.UTF8.GetBytes(response.JsonSerialize());
        var responseLength = BitConverter.GetBytes(responseJson.Length);
        await SendPacketWithoutLockAsync(stream, responseLength, responseJson);
    }

    private static async Task BroadcastAudioPacketAsync(
        string roomId,
        Guid senderId,
        byte[] data,
        Guid gatewaySenderId = default)
    {
        // Audio from a muted microphone is dropped before transcription, gateway forwarding and
        // relaying. The data must hold at least its type byte.
        if (roomAudioModeration.IsMicrophoneMuted(roomId, senderId))
            return;

        // Transcription needs each participant's audio separated.
        if (transcriptionTap != null && GetTranscriptionActive(roomId))
            transcriptionTap.Ingest(roomId, senderId, data);
        // [type][16 sender id][payload]
        var relayed = new byte[data.Length + 16];
        relayed[0] = data[0];
        senderId.TryWriteBytes(relayed.AsSpan(1, 16));
        Buffer.BlockCopy(data, 1, relayed, 17, data.Length - 1);
        if (webGatewayEnabled)
        {
            // The gateway receives the packet as it arrived, without the sender id spliced in.
            await ForwardAudioToGatewayAsync(roomId, senderId, data, gatewaySenderId);
        }
        byte[] lengthBytes = BitConverter.GetBytes(relayed.Length);

        // Receivers are connected audio clients in the same room (room id compared ignoring case),
        // excluding the sender and anyone whose speaker is muted. The list is built once, so the
        // log count and the sends match.
        var receivers = audioClients.Values
            .Where(c => string.Equals(c.RoomId, roomId, StringComparison.OrdinalIgnoreCase)
                     && c.ClientId != senderId
                     && c.Client.Connected
                     && !roomAudioModeration.IsSpeakerMuted(roomId, c.ClientId))
            .ToList();

        if (debugMessages)
        {
            Interlocked.Increment(ref audioPacketCount);
            long now = DateTime.UtcNow.Ticks;
            // The packet count is logged and reset at most once per second, and only while debug
            // messages are on.
            long last = Interlocked.Read(ref lastAudioLogTicks);
            if (now - last > TimeSpan.FromSeconds(1).Ticks)
            {
                Interlocked.Exchange(ref lastAudioLogTicks, now);
                int count = Interlocked.Exchange(ref audioPacketCount, 0);
                Console.WriteLine($"[AUDIO:{audioPort}] {count} packets/s, {data.Length - 1} bytes/packet → {receivers.Count} receiver(s)");
            }
        }

        // Sends to all receivers run at the same time. A slow receiver is handled inside its own
        // send, so it cannot hold up the others.
        await Task.WhenAll(receivers.Select(c => SendAudioToSeparateClientAsync(c, lengthBytes, relayed)));
    }

    private static async Task SendAudioToSeparateClientAsync(AudioClientConnection client, byte[] lengthBytes, byte[] data)
    {
        if (!await TrySendPacketAsync(client.Stream, client.StreamLock, lengthBytes, data))
        {
            FileLogger.LogEvent(FileLogger.GetRemoteEndpoint(client.Client),
                $"Audio receiver {client.ComputerName} exceeded the send timeout on port {audioPort}; disconnecting.");
            // Removes the entry only if it still points to this same connection, so a newer
            // connection with the same client id is kept. ClosedByServer is set before the socket
            // is closed.
            audioClients.TryRemove(KeyValuePair.Create(client.ClientId, client));
            client.ClosedByServer = true;
            try { client.Client.Close(); } catch { }
        }
    }
}
