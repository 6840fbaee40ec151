/*
 * Runs one accepted TCP client from its first byte to its disconnect. It optionally wraps the
 * socket in server-side TLS, reads a 4-byte length and a JSON request of at most 4096 bytes, and
 * dispatches on its Action. Version, reservation-management and demo-room requests are answered
 * and closed. A CONNECT passes secret, license, protocol-version, lockout and room-name gates,
 * then an admission decision under the rooms monitor joins an existing room or creates one with
 * its PIN, expiry, reservation and ownership. Rejections send a coded response; admitted clients
 * get ready, roster and owned-room pushes before the communication loop.
 */
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ValraLor;
using Newtonsoft.Json;

internal static partial class ScreenShareServer
{
    /// <summary>
    /// Takes ownership of client: every exit, early returns included, reaches the outer finally
    /// that cleans up and closes it. lifecycleEventLogged marks failures already logged where they
    /// happened, so the filtered catch below swallows them without a second log line.
    /// </summary>
    private static async Task HandleClientAsync(TcpClient client)
    {
        // connection stays null until the JSON body deserializes, so the catch and finally blocks
        // must cope with null, hence the null-conditional reads in the log message.
        ClientConnection? connection = null;
        // stream starts as the raw NetworkStream and is replaced by the SslStream once TLS
        // succeeds, so later reads, writes and the final Dispose go through whichever layer is
        // current.
        Stream? stream = null;
        bool lifecycleEventLogged = false;
        try
        {
            // Bound the whole handshake phase: TLS authentication, the
            // length prefix and the request body. A client that completes
            // the TCP connection but never sends anything must not be able
            // to park a connection slot forever.
            using var handshakeTimeout =
                new CancellationTokenSource(CONNECTION_HANDSHAKE_TIMEOUT);
            stream = client.GetStream();
            SslStream? sslStream = null;
            // In devMode no TLS is negotiated and the plaintext NetworkStream is read directly;
            // the invalid-length branch below relies on this to recognise a TLS client on the
            // wrong port.
            if (!devMode)
            {
            // leaveInnerStreamOpen is false, so disposing the SslStream also disposes the
            // NetworkStream beneath it.
            sslStream = new SslStream(stream, false);
            try
            {
                // No client certificate is requested, revocation is not checked, and
                // SslProtocols.None lets the operating system choose the protocol versions. The
                // handshake token cancels authentication once CONNECTION_HANDSHAKE_TIMEOUT
                // elapses.
                await sslStream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = cert,
                    ClientCertificateRequired = false,
                    EnabledSslProtocols = System.Security.Authentication.SslProtocols.None,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                }, handshakeTimeout.Token);
            }
            catch (Exception ex)
            {
                // The failure is logged without blocking, then the flag is set and the exception
                // rethrown, so the filtered catch ends the handler without logging it again.
                FileLogger.LogWithoutBlock(client, $"TLS handshake failed: {ex.Message}");
                lifecycleEventLogged = true;
                throw;
            }

            stream = sslStream;
            }

            // Wire format: a 4-byte length, then that many bytes of UTF-8 JSON. A zero result from
            // ReadExactlyAsync is treated as the peer closing early, and the handler returns
            // without logging anything.
            var lenBuf = new byte[4];
            if (await ReadExactlyAsync(stream, lenBuf, 0, 4, handshakeTimeout.Token) == 0)
                return;

            // BitConverter reads in host byte order, little-endian on common hardware: bytes 00 10
            // 00 00 decode to 4096, the largest accepted value, while 0, negatives and 4097 or
            // more are refused.
            int length = BitConverter.ToInt32(lenBuf, 0);
            if (length <= 0 || length > 4096)
            {
                // Diagnose a TLS client against the plaintext development
                // port, or a client that sends readable plain text.
                string detail;
                // plainText is assigned only through the TryReadAsPlainText out parameter; when
                // neither diagnosis applies the detail falls back to the decoded length.
                string plainText;
                if (devMode && lenBuf[0] == 0x16 && lenBuf[1] == 0x03)
                {
                    // Bytes 0-1 are "16 03", not "16 03 01": the last two bytes are
                    // consumed as the stream-length prefix and only logged here.
                    detail = $"looks like a TLS ClientHello, but this server runs in " +
                             $"DevelopmentMode without TLS on this port (decoded length: {length})";
                }
                else if (TryReadAsPlainText(lenBuf, out plainText))
                    detail = plainText;
                else
                    detail = $"length: {length}";
                // Logged synchronously before throwing; the exception's message repeats the detail
                // but is not logged again because the flag is set.
                FileLogger.Log(client, $"Invalid handshake: {detail}");
                lifecycleEventLogged = true;
                throw new Exception($"Invalid request ({detail})");
            }

            // The body buffer is sized from the validated prefix, so it never exceeds 4096 bytes;
            // a zero result here also ends the handler quietly.
            var buffer = new byte[length];
            if (await ReadExactlyAsync(stream, buffer, 0, length, handshakeTimeout.Token) == 0)
                return;

            // Trim strips surrounding whitespace before Json.NET parses it; a body of the JSON
            // literal null yields a null connection, which the ?. checks below tolerate and the
            // CONNECT pattern then refuses.
            string json = Encoding.UTF8.GetString(buffer).Trim();
            connection = JsonConvert.DeserializeObject<ClientConnection>(json);

            // The secret applies to version queries only when one is configured; a wrong secret is
            // logged and the socket closed with no response, and since nothing is thrown the flag
            // stays unset.
            if (connection?.Action == "GET_CLIENT_VERSION")
            {
                if (!string.IsNullOrEmpty(requiredSecret) && connection.Secret != requiredSecret)
                {
                    FileLogger.Log(client, $"Invalid secret for version query from {FileLogger.GetRemoteEndpoint(client)}");
                    return;
                }

                await SendClientVersionAsync(stream);
                return;
            }

            // Reservation-management and demo-room requests are handed the same client and stream
            // and return after their own exchange, never reaching room admission below.
            if (IsRoomReservationManagementAction(connection?.Action))
            {
                await HandleRoomReservationActionAsync(client, stream, connection);
                return;
            }

            if (connection?.Action == "DEMO_ROOM_REQUEST")
            {
                await HandleDemoRoomRequestAsync(client, stream, connection);
                return;
            }

            // The property pattern refuses a null connection, any action other than CONNECT, and a
            // null or empty RoomId or ComputerName in one test; after it connection is known to be
            // non-null.
            if(connection is not { Action: "CONNECT", RoomId.Length: > 0, ComputerName.Length: > 0 })
            {
                FileLogger.Log(client, $"Invalid handshake: action={connection?.Action ?? "<null>"}");
                lifecycleEventLogged = true;
                throw new Exception($"Invalid Request: Action={connection?.Action}, Room={connection?.RoomId}");
            }

            // Unlike the version query, a wrong CONNECT secret throws, so the socket is closed
            // without any handshake response.
            if (!string.IsNullOrEmpty(requiredSecret) && connection.Secret != requiredSecret)
            {
                FileLogger.Log(client, $"Invalid secret from {FileLogger.GetRemoteEndpoint(client)}");
                lifecycleEventLogged = true;
                throw new Exception("Invalid secret");
            }

            // One license decision is read per handshake and reused for every response and
            // admission limit below, so all checks in this handshake see the same license state.
            var activeDecision = licenseManager.GetDecision();
            if (!activeDecision.CanAcceptConnections)
            {
                ValraLor.FileLogger.Log(client,
                    $"Connection rejected by license state '{activeDecision.State}': {activeDecision.TechnicalMessage}");
                await SendHandshakeResponseAsync(stream, "LICENSE_ERROR", activeDecision.ClientMessage, activeDecision);
                return;
            }

            // From here the connection carries its socket, its stream and a fresh ClientId; that
            // ClientId is what supporter registration and room ownership compare against later.
            connection.Client = client;
            connection.Stream = stream;
            connection.ClientId = Guid.NewGuid();
            // Mint the per-connection token up front so that the
            // response sent below already carries it.
            connection.AudioTokenSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // The display name is computed before the protocol check so the console line can name
            // the client even if it is then refused.
            connection.DisplayName = GetDisplayName(connection);
            Console.WriteLine($"{connection.DisplayName} ({connection.ComputerName}) connecting to room: {connection.RoomId}");

            // Reject clients that did not negotiate the wire-format
            // version this server speaks. Checked before the ready response so a
            // mismatched client never receives state it cannot parse.
            if (connection.ProtocolVersion != CurrentProtocolVersion)
            {
                FileLogger.LogWithoutBlock(client,
                    $"Connection rejected: client {connection.ComputerName} sent ProtocolVersion {connection.ProtocolVersion}, server requires 1.");
                await SendHandshakeResponseAsync(stream, "UPDATE_REQUIRED",
                    "This client is incompatible with the server. Please update.", activeDecision);
                return;
            }

            // An accepting decision must carry a license, and the license a security policy; if
            // either is missing the throw reaches the generic catch, which logs it with the
            // request's action and room.
            var acceptedLicense = activeDecision.License
                ?? throw new InvalidOperationException("An accepted connection has no active license.");
            connection.RemoteAddress = GetRemoteAddress(client)?.ToString();
            var securityPolicy = acceptedLicense.SecurityPolicy
                ?? throw new InvalidDataException("The active license has no security policy.");

            // Anti-abuse check: an installation that is currently
            // locked out of the join path does not even get to
            // validate its room name - we reject it with the same
            // CLIENT_LOCKED response we use for bad PINs, so an
            // attacker cannot tell the two cases apart.
            if (securityPolicy is not null)
            {
                // The lockout check runs before the room name is normalised, keyed by installation
                // id and remote address; a locked client is told RetryAfterSeconds so it knows
                // when to try again.
                var lockout = roomJoinAttemptLimiter.Check(
                    connection.ClientInstallationId,
                    GetRemoteAddress(client),
                    securityPolicy);
                if (lockout.IsLocked)
                {
                    FileLogger.LogEvent(
                        connection.RemoteAddress,
                        $"Join refused: {connection.ComputerName} is locked out after too many invalid room join attempts");
                    await SendHandshakeResponseAsync(stream, "CLIENT_LOCKED",
                        "Too many unsuccessful room join attempts. Please try again later.",
                        activeDecision, clientInfo: connection,
                        retryAfterSeconds: lockout.RetryAfterSeconds);
                    return;
                }
            }

            // A name rejected by TryNormalizeRoomId is charged once via RecordFailure; if that
            // very failure reaches the policy's limit the reply is already CLIENT_LOCKED instead
            // of ROOM_UNAVAILABLE.
            if (!TryNormalizeRoomId(connection.RoomId, out string normalizedRoomId))
            {
                // Count the malformed name against the client's lockout
                // budget, exactly like a wrong room PIN: it is the
                // cheapest way for an attacker to stream traffic at us.
                var roomNameFailure = roomJoinAttemptLimiter.RecordFailure(
                    connection.ClientInstallationId,
                    GetRemoteAddress(client),
                    securityPolicy);
                FileLogger.LogEvent(connection.RemoteAddress,
                    $"Join refused: {connection.ComputerName} sent an invalid room name" +
                    (roomNameFailure.IsLocked ? ", now locked out" : ""));
                await SendHandshakeResponseAsync(stream,
                    roomNameFailure.IsLocked ? "CLIENT_LOCKED" : "ROOM_UNAVAILABLE",
                    roomNameFailure.IsLocked
                        ? "Too many unsuccessful room join attempts. Please try again later."
                        : "The room does not exist or is currently unavailable.",
                    activeDecision,
                    clientInfo: connection,
                    retryAfterSeconds: roomNameFailure.RetryAfterSeconds);
                return;
            }

            // The normalised id replaces the raw one, so every dictionary below is keyed by the
            // same form of the name.
            connection.RoomId = normalizedRoomId;
            // The key is moved into a local and cleared from the connection. Its state starts as
            // none for a blank key and invalid otherwise, then the resolution below refines it.
            var supporterKey = connection.SupporterKey;
            connection.SupporterKey = null;
            connection.SupporterLicenseState = string.IsNullOrWhiteSpace(supporterKey)
                ? "none"
                : "invalid";
            // A resolved supporter still needs a non-empty installation id and a granted
            // registration, which is given the new ClientId and SUPPORTER_RECONNECT_GRACE. Only
            // the granted case sets IsSupporter, which reopening reserved rooms and reconnecting
            // as a supporter owner both test.
            if (TryResolveActiveSupporter(
                acceptedLicense,
                supporterKey,
                connection.RemoteAddress,
                out var normalizedSupporterId,
                out var supporterResolution))
            {
                if (connection.ClientInstallationId == Guid.Empty)
                {
                    connection.SupporterLicenseState = "client-id-required";
                }
                else
                {
                    var registration = supporterSessionRegistry.TryRegister(
                        normalizedSupporterId!,
                        connection.ClientInstallationId,
                        connection.ClientId,
                        SUPPORTER_RECONNECT_GRACE);
                    if (!registration.Granted)
                    {
                        connection.SupporterLicenseState = "in-use";
                    }
                    else
                    {
                        connection.SupporterId = normalizedSupporterId;
                        connection.SupporterLicenseState = "valid";
                        connection.IsSupporter = true;
                    }
                }
            }
            else if (supporterResolution.Restriction is not
                SupporterRestriction.NoKeyconfigured)
            {
                // Only restrictions other than NoKeyconfigured override the none/invalid state set
                // above, by reporting their own WireState.
                connection.SupporterLicenseState = supporterResolution.WireState;
            }

            // failureCode defaults to CAPACITY_ERROR, so branches that set only failureReason,
            // such as a full room or a slot-persistence error, reply with that code.
            string? failureReason = null;
            string failureCode = "CAPACITY_ERROR";
            bool pinFailure = false;
            // ownedRoomCancellation becomes non-null only when this handshake creates the room or
            // starts a demo clock; only then is an expiration monitor started after the lock is
            // released.
            CancellationTokenSource? ownedRoomCancellation = null;
            DateTimeOffset? roomExpiresAtUtc = null;
            DateTimeOffset? nextSlotAvailableAtUtc = null;
            DateTimeOffset? roomSlotReservedUntilUtc = null;
            RoomIdReservation? reopenedReservation = null;
            int? kickBanRetryAfterSec = null;
            // Matching the fixed room id ordinally under a trial license marks a trial connection,
            // which may create a room without being a supporter.
            bool isDemoRoomRequest = string.Equals(
                connection.RoomId,
                "123456789",
                StringComparison.Ordinal);
            bool isTrialConnection = activeDecision.IsTrial && isDemoRoomRequest;
            bool roomLockHeld = false;
            try
            {
                // With the ref flag, roomLockHeld is true only if the lock was actually taken, so
                // the finally releases it exactly when acquired. Everything up to that finally is
                // one decision over rooms and its companion dictionaries that no other handshake
                // can interleave with.
                Monitor.Enter(rooms, ref roomLockHeld);

                // When the room does not exist roomClients is null here; the create branch assigns
                // a new list before using it.
                bool roomExists = rooms.TryGetValue(connection.RoomId, out var roomClients);

                // Licensed room-name restrictions are part of the admission path.
                // A supporter
                // key proves ownership, not authorization to reopen a
                // public licensed-room.
                if (!IsRoomIdAllowedByLicense(connection.RoomId, out var restrictionReason))
                {
                    failureCode = "ROOM_UNAVAILABLE";
                    failureReason = restrictionReason;
                }
                else if (roomExists && expiredRooms.ContainsKey(connection.RoomId))
                {
                    // A room still present but listed in expiredRooms refuses newcomers; the
                    // create path clears that entry when the id is opened again.
                    failureCode = "ROOM_EXPIRED";
                    failureReason = $"Room '{connection.RoomId}' has reached its maximum duration.";
                }
                else
                {
                    // Room-ban gate. A banned installation (or a banned
                    // remote address) is refused here, but only for
                    // rooms that already exist. We check it here, under
                    // the rooms lock, so it composes atomically with the
                    // room-cap check below and adds no extra lock step.
                    if (roomExists &&
                        roomKickBanStore.IsBanned(
                            connection.RoomId,
                            connection.ClientInstallationId,
                            GetRemoteAddress(client)?.ToString(),
                            out TimeSpan banRemaining))
                    {
                        failureCode = "ROOM_KICK_BANNED";
                        failureReason =
                            "You have been removed from this room and cannot rejoin for a limited time.";
                        // The remaining ban is rounded up, so 12.3 seconds becomes 13 and a client
                        // that waits as told does not come back before the ban ends.
                        kickBanRetryAfterSec =
                            (int)Math.Ceiling(banRemaining.TotalSeconds);
                    }
                    else if (roomExists && roomClients.Count >= GetParticipantLimitLocked(connection.RoomId, acceptedLicense))
                    {
                        // A room at or above its limit is refused with the default CAPACITY_ERROR
                        // code; the message quotes the demo cap for demo rooms and the general
                        // per-room cap otherwise.
                        failureReason = demoRooms.ContainsKey(connection.RoomId)
                            ? $"This demo room is limited to {acceptedLicense.MaxDemoParticipantsPerRoom} participants."
                            : $"Room '{connection.RoomId}' has reached the licensed maximum of " +
                              $"{acceptedLicense.MaxParticipantsPerRoom} participant(s).";
                    }
                    else if (roomExists)
                    {
                        // A returning owner needs a vacant owner slot (ActiveOwnerClientId empty)
                        // and the same installation id. Because ?: binds more loosely than ||,
                        // demo or trial rooms then require a non-supporter, while ordinary rooms
                        // require a supporter whose SupporterId matches ordinally.
                        bool isReconnectingOwner = roomOwnerships.TryGetValue(
                            connection.RoomId,
                            out var ownershipCheck)
                            && ownershipCheck.ActiveOwnerClientId == Guid.Empty
                            && ownershipCheck.ClientInstallationId == connection.ClientInstallationId
                            && (ownershipCheck.IsDemoRoom || ownershipCheck.IsTrialRoom
                                ? !connection.IsSupporter
                                : connection.IsSupporter
                                    && string.Equals(
                                        ownershipCheck.SupporterId,
                                        connection.SupporterId,
                                        StringComparison.Ordinal));

                        // Skipped for a recognised situation
                        // - the host rejoining the room they own - because they
                        // set that number themselves and never needed to be told;
                        // other supporters and all ordinary clients are still asked.
                        if (!isReconnectingOwner && roomPins.TryGetValue(connection.RoomId, out var requiredPin))
                        {
                            // An empty PIN and a wrong PIN both set pinFailure, so both are
                            // charged against the lockout budget after the lock is released.
                            if (string.IsNullOrEmpty(connection.RoomPin))
                            {
                                failureCode = "ROOM_PIN_REQUIRED";
                                failureReason = "This room requires a PIN to join.";
                                pinFailure = true;
                            }
                            else if (!RoomPinMatches(requiredPin, connection.RoomPin))
                            {
                                failureCode = "ROOM_PIN_INVALID";
                                failureReason = "The PIN for this room is not correct.";
                                pinFailure = true;
                            }
                        }

                        if (failureReason is null)
                        {
                            // Reconnect ownership is claimed only after the
                            // installation proves knowledge of the room's
                            // current PIN, so a spoofed supporter key cannot
                            // refresh the grace timer.
                            if (isReconnectingOwner)
                            {
                                // The grace source is detached and the owner slot filled before
                                // the old source is cancelled and disposed, so anything reacting
                                // to that cancellation already sees the owner back; exceptions
                                // from Cancel are ignored.
                                var graceCancel = ownershipCheck!.ReconnectCancellation;
                                ownershipCheck.ReconnectCancellation = null;
                                ownershipCheck.ActiveOwnerClientId = connection.ClientId;
                                connection.IsRoomOwner = true;
                                if (graceCancel is not null)
                                {
                                    try { graceCancel.Cancel(); } catch { }
                                    graceCancel.Dispose();
                                }
                                Console.WriteLine(connection.SupporterId is { Length: > 0 }
                                    ? $"Supporter {connection.SupporterId} reconnected as owner of " +
                                      $"room {connection.RoomId}."
                                    : $"The host reconnected as owner of room {connection.RoomId}.");
                            }

                            // The client is added before the demo clock check, so the audience
                            // count passed to it includes this client.
                            roomClients.Add(connection);

                            // Start the demo clock exactly once:
                            // when the second (first non-host) participant arrives.
                            if (demoRooms.ContainsKey(connection.RoomId)
                                && TryStartDemoClockLocked(
                                    connection.RoomId,
                                    CountRoomAudienceLocked(connection.RoomId),
                                    acceptedLicense,
                                    out var demoExpiresAtUtc,
                                    out var demoCancellation))
                            {
                                // Only when TryStartDemoClockLocked reports that it started the
                                // clock does this handler take the expiry and cancellation, which
                                // later starts MonitorRoomExpirationAsync.
                                roomExpiresAtUtc = demoExpiresAtUtc;
                                ownedRoomCancellation = demoCancellation;
                            }
                            Console.WriteLine($"New client {connection.ComputerName}. Room {connection.RoomId} " +
                                $"now has {roomClients.Count} client(s)");
                        }
                    }
                    else
                    {
                        // One timestamp serves every comparison and new expiry in the create path,
                        // so the reservation checks and the times written below agree.
                        var now = DateTimeOffset.UtcNow;
                        bool isAdmittedDemoRoom = false;
                        // A room the supporter owns before disconnecting
                        // keeps its name and slot alive for the configured
                        // cooldown. Before that, it stays reserved for
                        // its owner alone. Expired entries are removed
                        // only under the rooms monitor.
                        if (reservedRoomIds.TryGetValue(
                                connection.RoomId, out var reservedRoom)
                            && reservedRoom.SlotReservedUntilUtc > now)
                        {
                            // Reopening needs OwnerMayReopen, an unexpired room time, a supporter,
                            // and both the same SupporterId and installation id; anyone else,
                            // including the owner on another machine, gets the generic unavailable
                            // message.
                            if (reservedRoom.OwnerMayReopen
                                && reservedRoom.RoomExpiresAtUtc > now
                                && connection.IsSupporter
                                && string.Equals(
                                    reservedRoom.SupporterId,
                                    connection.SupporterId,
                                    StringComparison.Ordinal)
                                && reservedRoom.ClientInstallationId == connection.ClientInstallationId)
                            {
                                // A reopened room keeps its original expiry and slot end, and the
                                // slot store below is skipped because reopenedReservation is now
                                // set.
                                reopenedReservation = reservedRoom;
                                roomExpiresAtUtc = reservedRoom.RoomExpiresAtUtc;
                                roomSlotReservedUntilUtc = reservedRoom.SlotReservedUntilUtc;
                                Console.WriteLine($"Supporter {connection.SupporterId} is reopening reserved " +
                                    $"room {connection.RoomId}.");
                            }
                            else
                            {
                                failureCode = "ROOM_UNAVAILABLE";
                                failureReason = "The room does not exist or is currently unavailable.";
                            }
                        }
                        else
                        {
                            // Reached when no reservation exists or its slot time has passed; any
                            // stale entry is dropped here while the monitor is held.
                            reservedRoomIds.TryRemove(
                                connection.RoomId, out _);
                        }

                        // A name reserved by a supporter can be opened only by that supporter;
                        // everyone else gets the same text as for a room that does not exist.
                        if (failureReason is null
                            && supporterRoomNameReservationStore.IsReservedByAnyone(
                                connection.RoomId)
                            && !string.Equals(
                                supporterRoomNameReservationStore.GetOwningSupporterId(
                                    connection.RoomId),
                                connection.SupporterId,
                                StringComparison.Ordinal))
                        {
                            failureCode = "ROOM_UNAVAILABLE";
                            failureReason = "The room does not exist or is currently unavailable.";
                        }

                        // Non-supporters outside a trial may create a room only while demo mode is
                        // on and through a demo grant matching room id, token and installation id.
                        if (failureReason is null && !connection.IsSupporter && !isTrialConnection)
                        {
                            if (demoModeEnabled
                                && demoRoomRegistry.IsGrantedTo(
                                    connection.RoomId,
                                    connection.DemoRoomToken,
                                    connection.ClientInstallationId))
                            {
                                // The demo cap is checked before the overall room cap, so with
                                // both full the client gets the demo-rooms message.
                                if (demoRooms.Count
                                    >= acceptedLicense.MaxConcurrentDemoRooms)
                                {
                                    failureCode = "DEMO_UNAVAILABLE";
                                    failureReason =
                                        "All demo rooms are currently in use. Please try again in a few minutes.";
                                }
                                else if (rooms.Count
                                    >= acceptedLicense.MaxConcurrentRooms)
                                {
                                    failureCode = "DEMO_UNAVAILABLE";
                                    failureReason =
                                        $"The licensed maximum of {acceptedLicense.MaxConcurrentRooms} " +
                                        "concurrent room(s) is currently in use.";
                                }
                                else
                                {
                                    isAdmittedDemoRoom = true;
                                    // Example: a 10-minute join window, with another window for
                                    // this installation or address ending in 4 minutes, makes this
                                    // room expire in 4 minutes, so a second grant cannot extend
                                    // that machine's time.
                                    roomExpiresAtUtc = now.AddMinutes(
                                        acceptedLicense.DemoJoinWindowMinutes);
                                    // Keep both same-machine start-window paths on
                                    // the same cap: server-assigned installation ID
                                    // and client-asserted fresh demo-room grant.
                                    if (demoRoomRegistry.TryGetActiveWindowEnd(
                                        connection.ClientInstallationId,
                                        GetRemoteAddress(client)?.ToString(),
                                        out var existingWindowEnd)
                                        && existingWindowEnd < roomExpiresAtUtc)
                                    {
                                        roomExpiresAtUtc = existingWindowEnd;
                                    }
                                }
                            }
                            else
                            {
                                // A missing room without a valid grant counts as a credential
                                // failure through pinFailure, so guessing room ids draws down the
                                // lockout budget.
                                failureCode = "ROOM_UNAVAILABLE";
                                failureReason = "The room does not exist or is currently unavailable.";
                                pinFailure = true;
                            }
                        }
                        else if (failureReason is null && isTrialConnection)
                        {
                            // Trial rooms get the full MaxRoomDurationMinutes but no slot
                            // reservation and no reopen record.
                            roomExpiresAtUtc = now.AddMinutes(
                                acceptedLicense.MaxRoomDurationMinutes);
                        }
                        else
                        {
                            // A supporter room under a duration limit reserves a slot that
                            // outlives it by the cooldown: with 60 minutes and a 15-minute
                            // cooldown it expires at now+60 and its slot is held until now+75. A
                            // zero limit skips slot reservation and falls back to the live room
                            // count.
                            if (failureReason is null
                                && reopenedReservation is null
                                && acceptedLicense.MaxRoomDurationMinutes > 0)
                            {
                                var expiry = now.AddMinutes(
                                    acceptedLicense.MaxRoomDurationMinutes);
                                roomExpiresAtUtc = expiry;
                                var cooldownEnds = expiry.AddMinutes(
                                    acceptedLicense.RoomSlotCooldownMinutes);
                                roomSlotReservedUntilUtc = cooldownEnds;
                                try
                                {
                                    var slotReservation =
                                        roomSlotReservationStore.TryReserveSlot(
                                            acceptedLicense.MaxConcurrentRooms,
                                            cooldownEnds);
                                    // A refused slot carries NextAvailableAtUtc, which reaches the
                                    // client as roomSlotAvailableAtUtc.
                                    if (!slotReservation.Granted)
                                    {
                                        failureCode = "ROOM_SLOT_RESERVED";
                                        nextSlotAvailableAtUtc = slotReservation.NextAvailableAtUtc;
                                        failureReason =
                                            "All licensed room slots are currently reserved. " +
                                            "Please wait until the next slot becomes available.";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure to persist slot state goes to stderr and refuses
                                    // the join with the default code; it is not charged as a join
                                    // failure.
                                    Console.Error.WriteLine(
                                        $"Room-slot reservation failed: {ex.Message}");
                                    failureReason =
                                        "The server could not persist its room-slot state. " +
                                        "Please contact the server administrator.";
                                }
                            }
                            else if (failureReason is null
                                && rooms.Count >= acceptedLicense.MaxConcurrentRooms)
                            {
                                // This branch also applies to reopened reservations, which still
                                // need a free live room under the concurrent-room limit.
                                failureReason =
                                    $"The licensed maximum of {acceptedLicense.MaxConcurrentRooms} " +
                                    $"concurrent room(s) is currently in use.";
                            }
                        }

                        if (failureReason is null)
                        {
                            // The new room is registered in every companion dictionary under the
                            // same id while the monitor is still held, so no other handshake can
                            // see it half built.
                            Console.WriteLine($"Creating new room: {connection.RoomId}");
                            LogRoomEvent(connection, "ROOM_CREATED",
                                isAdmittedDemoRoom ? "demo room" : isTrialConnection ? "trial room" : null);
                            roomClients = [];
                            rooms[connection.RoomId] = roomClients;
                            roomMediaStates[connection.RoomId] = new RoomMediaState();
                            roomRemoteControllers[connection.RoomId] = Guid.Empty;
                            // The fresh source is stored per room and kept in
                            // ownedRoomCancellation for the expiration monitor started after the
                            // lock.
                            ownedRoomCancellation = new CancellationTokenSource();
                            roomCancellationTokens[connection.RoomId] = ownedRoomCancellation;
                            expiredRooms.TryRemove(connection.RoomId, out _);
                            // Demo rooms never get a PIN; other rooms store one only when
                            // TryNormalizeRoomPin accepts the supplied value, and otherwise are
                            // open without one.
                            if (!isAdmittedDemoRoom
                                && TryNormalizeRoomPin(connection.RoomPin, out var normalizedPin))
                            {
                                roomPins[connection.RoomId] = normalizedPin;
                            }

                            if (isAdmittedDemoRoom)
                            {
                                demoRooms[connection.RoomId] = true;
                                // Single-use semantics: the left-behind
                                // link cannot spawn a second fresh demo
                                // for this installation after this room.
                                demoRoomRegistry.ConsumeGrant(connection.RoomId);
                            }

                            // Rooms with an expiry record it; ordinary supporter rooms also get a
                            // reopen reservation, reusing the reopened record so its original
                            // times carry over. Without an expiry, any earlier entry for the id is
                            // removed.
                            if (roomExpiresAtUtc.HasValue)
                            {
                                roomExpirations[connection.RoomId] = roomExpiresAtUtc.Value;
                                if (!isAdmittedDemoRoom && !isTrialConnection)
                                {
                                    reservedRoomIds[connection.RoomId] = reopenedReservation
                                        ?? new RoomIdReservation
                                        {
                                            RoomExpiresAtUtc = roomExpiresAtUtc.Value,
                                            SlotReservedUntilUtc =
                                                roomSlotReservedUntilUtc.Value,
                                            SupporterId = connection.SupporterId,
                                            ClientInstallationId =
                                                connection.ClientInstallationId,
                                            OwnerMayReopen = true
                                        };
                                }
                            }
                            else
                            {
                                roomExpirations.TryRemove(connection.RoomId, out _);
                            }

                            connection.IsRoomOwner = true;
                            // An ordinary room must have a supporter owner, or the throw aborts
                            // the handshake once the monitor is released; demo and trial rooms
                            // record no supporter, and only demo rooms keep the owner's remote
                            // address.
                            roomOwnerships[connection.RoomId] = new RoomOwnership
                            {
                                SupporterId = (isAdmittedDemoRoom || isTrialConnection)
                                    ? null
                                    : connection.SupporterId
                                        ?? throw new InvalidOperationException(
                                            "A new room has no supporter owner."),
                                ClientInstallationId = connection.ClientInstallationId,
                                ActiveOwnerClientId = connection.ClientId,
                                IsDemoRoom = isAdmittedDemoRoom,
                                IsTrialRoom = isTrialConnection,
                                OwnerRemoteAddress = isAdmittedDemoRoom
                                    ? GetRemoteAddress(client)?.ToString()
                                    : null
                            };

                            roomClients.Add(connection);
                            Console.WriteLine($"New client {connection.ComputerName}. Room {connection.RoomId} " +
                                $"now has {roomClients.Count} client(s)");
                        }
                    }
                }
            }
            finally
            {
                // Released only when acquired, including when a throw leaves the block early.
                if (roomLockHeld)
                    Monitor.Exit(rooms);
            }

            // The PIN must not leak into any later message building (rosters
            // or pushes).
            connection.RoomPin = null;
            // Normalise the wanted stream language once, here.
            connection.SpokenLanguage = NormalizeSpokenLanguage(connection.SpokenLanguage);
            // The demo token is cleared after use. IsDemoRoom and IsTrialRoom are derived after
            // the lock, with IsTrialRoom true for every admitted connection under a trial license.
            connection.DemoRoomToken = null;
            connection.IsDemoRoom = demoRooms.ContainsKey(connection.RoomId);
            connection.IsTrialRoom = activeDecision.IsTrial && failureReason is null;

            if (failureReason is not null)
            {
                // The default decision is unlocked with no retry time, so failures that are not
                // charged send no lockout delay.
                RoomJoinLockoutDecision lockoutDecision =
                    new RoomJoinLockoutDecision(false, null, string.Empty, null);
                // Anti-abuse: a CONNECT that stops at a *credential* gate (room PIN /
                // demo-room grant) is a join failure, so it is
                // charged against the installation's lockout budget.
                // Capacity / expiry rejections reveal no PIN information and
                // are not abuse, so they are never charged.
                if (pinFailure && securityPolicy is not null)
                {
                    lockoutDecision = roomJoinAttemptLimiter.RecordFailure(
                        connection.ClientInstallationId,
                        GetRemoteAddress(client),
                        securityPolicy);
                    if (lockoutDecision.IsLocked)
                    {
                        // Promote the wire code to the SAME one we use for
                        // the lockout gate, so the client shows a unified
                        // "you are locked" message for both.
                        failureCode = "CLIENT_LOCKED";
                        failureReason = "Too many unsuccessful room join attempts. Please try again later.";
                    }
                }

                FileLogger.LogEvent(connection.RemoteAddress,
                    $"Join refused: {connection.ComputerName}, room {connection.RoomId}: {failureCode}: {failureReason}");
                LogRoomEvent(connection, "JOIN_REJECTED", $"{failureCode}: {failureReason}");

                // A kick ban's retry time takes precedence; otherwise the lockout decision's value
                // is sent, which is null unless a credential failure was charged.
                await SendHandshakeResponseAsync(stream, failureCode, failureReason, activeDecision,
                    roomSlotAvailableAtUtc: nextSlotAvailableAtUtc, clientInfo: connection,
                    retryAfterSeconds: kickBanRetryAfterSec ?? lockoutDecision.RetryAfterSeconds);
                // A failed admission ends as an explicit disconnect.
                connection.ExplicitDisconnectRequested = true;
                return;
            }

            // Only the handshake that created the room or started its demo clock starts expiration
            // monitoring; it is called without await, so the handshake goes straight on.
            if (ownedRoomCancellation is not null && roomExpiresAtUtc.HasValue)
            {
                MonitorRoomExpirationAsync(
                    connection.RoomId,
                    roomExpiresAtUtc.Value,
                    ownedRoomCancellation);
            }

            LogRoomEvent(connection, "JOINED");

            // Ready, roster and owned-room pushes go out in that order before the communication
            // loop; the finally runs only after that loop returns or throws.
            await BroadcastReadyMessageAsync(connection, activeDecision);
            await SendRosterToNewClientAsync(connection, activeDecision);
            await PushOwnedRoomsAsync(connection);
            await ProcessClientCommunicationAsync(connection, stream);
        }
        catch (Exception) when (lifecycleEventLogged)
        {
            // The precise handshake failure was already logged at its source.
        }
        catch (Exception ex)
        {
            // Inner exceptions are appended as type and message: an outer message A with an inner
            // IOException B logs "A -> IOException: B".
            StringBuilder detail = new(ex.Message);
            for (Exception? cause = ex.InnerException; cause is not null;
                 cause = cause.InnerException)
            {
                detail.Append(" -> ").Append(cause.GetType().Name)
                    .Append(": ").Append(cause.Message);
            }
            FileLogger.LogWithoutBlock(client,
                $"Invalid request: action={connection?.Action ?? "<unknown>"}, " +
                $"room={connection?.RoomId ?? "<unknown>"}: {detail}");
        }
        finally
        {
            // Runs on every path, even while connection is still null from an early failure;
            // disposing stream closes the NetworkStream, either directly or through the SslStream
            // wrapped around it.
            CleanupClient(connection);
            stream?.Dispose();
            client?.Close();
        }
    }
}
