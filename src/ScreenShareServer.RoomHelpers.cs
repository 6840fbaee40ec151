/*
 * Keeps the room bookkeeping for the screen-sharing server: the owned-room list for supporters who
 * can hold several rooms, a periodic sweep that closes abandoned owned rooms, checks for names,
 * room IDs, PINs and the license, the allowed actions, room event logging, and matching supporter
 * keys against license hashes. Methods ending in Locked read the shared room dictionaries and are
 * called while the rooms lock is held. PushOwnedRoomsAsync builds the list and a signature under
 * that lock and sends only after releasing it. The sweep follows the same order: it removes rooms
 * under the lock, then notifies clients and pushes updated lists.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FsRdpLicensing;
using ValraLor;
using ValraLor.WebGateway;
using FsCSDMO;

internal static partial class ScreenShareServer
{
    /// <summary>
    /// Returns each room in roomOwnerships that belongs to this client's supporter ID and
    /// installation and still has an entry in rooms, sorted by room ID without regard to case.
    /// Ownership records whose room no longer exists are left out. The caller must hold the rooms
    /// lock, as PushOwnedRoomsAsync does.
    /// </summary>
    private static List<OwnedRoomInfo> BuildOwnedRoomsLocked(ClientConnection client)
    {
        return roomOwnerships
            .Where(entry => IsOwnedBy(entry.Value, client.SupporterId, client.ClientInstallationId)
                         && rooms.ContainsKey(entry.Key))
            .Select(entry => new OwnedRoomInfo
            {
                RoomId = entry.Key,
                ParticipantCount = CountRoomAudienceLocked(entry.Key),
                OwnerPresent = entry.Value.ActiveOwnerClientId != Guid.Empty,
                Participants = BuildOwnedRoomParticipantsLocked(entry.Key),
                RoomPin = roomPins.TryGetValue(entry.Key, out var roomPin) ? roomPin : null,
                WebViewersAllowed = webGatewayEnabled && GetWebViewersAllowed(entry.Key)
            })
            .OrderBy(room => room.RoomId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Desktop peers come first, then web gateway viewers. The result is an empty list when the
    /// room is missing and the gateway is off.
    /// </summary>
    private static List<OwnedRoomParticipant> BuildOwnedRoomParticipantsLocked(string roomId)
    {
        var participants = new List<OwnedRoomParticipant>();
        if (rooms.TryGetValue(roomId, out var desktopPeers))
        {
            foreach (var peer in desktopPeers)
                participants.Add(CreateOwnedRoomParticipant(roomId, peer.ClientId, peer.ParticipantName, false));
        }

        if (webGatewayEnabled)
        {
            foreach (var viewer in gatewayRegistry.SnapshotRoom(roomId))
            {
                // Broadcast viewers never appear in the owner's participant list; only interactive
                // web viewers are added.
                if (viewer.IsBroadcastViewer) continue;
                participants.Add(CreateOwnedRoomParticipant(roomId, viewer.ClientId, viewer.DisplayName, true));
            }
        }
        return participants;
    }

    private static OwnedRoomParticipant CreateOwnedRoomParticipant(string roomId, Guid clientId, string displayName, bool isWebViewer)
    {
        // Mute state is kept per room and client pair, so one client ID has separate flags in each
        // room.
        var (microphoneMuted, speakerMuted) = roomAudioModeration.GetState(roomId, clientId);
        return new OwnedRoomParticipant
        {
            ClientId = clientId,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "Participant" : displayName.Trim(),
            IsWebViewer = isWebViewer,
            MicrophoneMutedByOwner = microphoneMuted,
            SpeakerMutedByOwner = speakerMuted
        };
    }

    /// <summary>
    /// Packs every field the client is shown into one string, so PushOwnedRoomsAsync can tell
    /// whether anything visible changed. For example, room A1 with no participants, no owner, no
    /// PIN and web viewers off gives "A1:0:False::False:", because a null PIN interpolates as
    /// empty. Client IDs use the N format: 32 hex digits with no hyphens.
    /// </summary>
    private static string OwnedRoomsSignature(List<OwnedRoomInfo> ownedRooms)
    {
        return string.Join(
            ";",
            ownedRooms.Select(room =>
                $"{room.RoomId}:{room.ParticipantCount}:{room.OwnerPresent}:{room.RoomPin}:{room.WebViewersAllowed}:" +
                string.Join(",", room.Participants.Select(participant =>
                    $"{participant.ClientId:N}/{participant.DisplayName}/{participant.MicrophoneMutedByOwner}/{participant.SpeakerMutedByOwner}"))));
    }

    /// <summary>
    /// Resolves which room an owned-room moderation action targets. Own-room actions leave
    /// TargetRoomId empty; otherwise a supporter may act on a different owned room but never on a
    /// held (or anyone else's) room.
    /// </summary>
    private static bool TryResolveModerationRoom(ClientConnection sender, FSCommunicationDTO dto, out string roomId)
    {
        // Defaults to the sender's current room, so roomId is set even when the method returns
        // false.
        roomId = sender.RoomId;
        if (string.IsNullOrWhiteSpace(dto.TargetRoomId)
            || string.Equals(dto.TargetRoomId, sender.RoomId, StringComparison.OrdinalIgnoreCase))
        {
            // An empty or same-room target is allowed only if the sender owns its current room.
            return sender.IsRoomOwner;
        }

        // Acting on another room requires multi-room capability and a well-formed room ID. A
        // malformed target fails before the lock is taken.
        if (!CanHoldSeveralRooms(sender) || !TryNormalizeRoomId(dto.TargetRoomId, out var targetRoomId))
            return false;

        lock (rooms)
        {
            // All three checks run under one lock, so the ownership record and the room's
            // existence are read together. The room must still exist and belong to the sender's
            // supporter ID and installation.
            if (!roomOwnerships.TryGetValue(targetRoomId, out var ownership)
                || !rooms.ContainsKey(targetRoomId)
                || !IsOwnedBy(ownership, sender.SupporterId, sender.ClientInstallationId))
            {
                return false;
            }
        }

        roomId = targetRoomId;
        return true;
    }

    /// <summary>
    /// Pushes the current owned-room list to one multi-room supporter.
    /// No-ops when nothing changed unless forced, so periodic sweeps stay cheap.
    /// </summary>
    private static async Task PushOwnedRoomsAsync(ClientConnection client, string? message = null, bool force = false)
    {
        // Clients that cannot hold several rooms never receive OWNED_ROOMS.
        if (!CanHoldSeveralRooms(client)) return;

        List<OwnedRoomInfo> ownedRooms;
        lock (rooms)
        {
            ownedRooms = BuildOwnedRoomsLocked(client);
            // The signature is compared and stored inside the same lock, so two overlapping pushes
            // with identical content send only once.
            var signature = OwnedRoomsSignature(ownedRooms);
            if (!force && signature == client.LastOwnedRoomsSignature)
                return;

            // The signature is stored before sending, so later comparisons treat this content as
            // pushed whatever the send's result.
            client.LastOwnedRoomsSignature = signature;
        }

        var response = new FSCommunicationDTO
        {
            Action = "OWNED_ROOMS",
            RoomId = client.RoomId,
            OwnedRooms = ownedRooms,
            ChatMessage = message ?? string.Empty
        };
        var payload = Encoding.UTF8.GetBytes(response.JsonSerialize());
        // Each frame is a 4-byte length prefix in host byte order from BitConverter, followed by
        // the UTF-8 JSON.
        await TrySendPacketAsync(client.Stream, client.StreamLock, BitConverter.GetBytes(payload.Length), payload);
    }

    /// <summary>
    /// Expires abandoned owned rooms. A room left open by its owner is closed once the owner has
    /// not been seen for OwnedRoomOwnerAbsentTimeout, or once it has been empty for OwnedRoomIdleTimeout.
    /// </summary>
    private static async Task RunOwnedRoomSweepAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay comes before each sweep, so the first sweep runs one interval after start.
            // A cancellation during the delay throws out of the loop, because the try block covers
            // only the sweep.
            await Task.Delay(OwnedRoomSweepInterval, stoppingToken);
            try
            {
                await SweepOwnedRoomsAsync();
            }
            catch (Exception ex)
            {
                // An error in one sweep is logged and the next interval still runs.
                Console.Error.WriteLine($"[ROOMS] Sweep error: {ex.Message}");
            }
        }
    }

    private static async Task SweepOwnedRoomsAsync()
    {
        // Closures are collected under the lock and carried out after it is released, so notifying
        // and disconnecting clients never happens while the rooms lock is held.
        var closures = new List<(string RoomId, List<ClientConnection> Clients, string Reason)>();
        List<ClientConnection> supporters;

        lock (rooms)
        {
            var now = DateTimeOffset.UtcNow;
            supporters = rooms.Values.SelectMany(roomClients => roomClients).Where(CanHoldSeveralRooms).ToList();
            foreach (var client in supporters)
            {
                var ownerKey = OwnerKey(client.SupporterId, client.ClientInstallationId);
                // Only owners already being tracked are refreshed. A multi-room supporter
                // connected in any room keeps its absence clock at zero.
                if (ownerLastSeenUtc.ContainsKey(ownerKey))
                    ownerLastSeenUtc[ownerKey] = now;
            }

            // Collects the owners that still have at least one room left open. Entries for all
            // other owners are pruned at the end of the sweep.
            var ownersWithOpenRooms = new HashSet<string>(StringComparer.Ordinal);

            foreach (var (roomId, ownership) in roomOwnerships.ToList())
            {
                // Iterates over a copy, so the loop is unaffected if closing a room changes the
                // dictionary. Only rooms left open whose room entry still exists are examined.
                if (!IsLeftOpenLocked(ownership) || !rooms.ContainsKey(roomId)) continue;

                var ownerKey = OwnerKey(ownership.SupporterId, ownership.ClientInstallationId);
                ownersWithOpenRooms.Add(ownerKey);
                // The first time an owner's left-open room is seen, its absence clock starts at
                // this sweep, not at the moment the owner left.
                if (!ownerLastSeenUtc.TryGetValue(ownerKey, out var ownerLastSeen))
                    ownerLastSeenUtc[ownerKey] = ownerLastSeen = now;

                // EmptySinceUtc is cleared whenever anyone is present and set only on the first
                // empty sweep, so the idle time covers one unbroken empty stretch. For example, a
                // room empty at t0 and t1, occupied at t2 and empty at t3 has emptySince equal to
                // t3.
                if (CountRoomAudienceLocked(roomId) > 0)
                    ownership.EmptySinceUtc = null;
                else
                    ownership.EmptySinceUtc ??= now;

                // The owner-absence check runs first and wins. The continue keeps one room from
                // being closed twice in the same sweep.
                if (now - ownerLastSeen >= OwnedRoomOwnerAbsentTimeout)
                {
                    closures.Add((roomId, RemoveRoomStateLocked(roomId, "owner did not come back"), "The supporter did not come back to the room."));
                    continue;
                }

                if (ownership.EmptySinceUtc is { } emptySince && now - emptySince >= OwnedRoomIdleTimeout)
                    closures.Add((roomId, RemoveRoomStateLocked(roomId, "empty and without its owner"), "The room was closed because nobody was in it."));
            }

            // Drops last-seen entries for owners with no open room left, so the map grows only
            // with owners who have a left-open room.
            foreach (var key in ownerLastSeenUtc.Keys.Where(key => !ownersWithOpenRooms.Contains(key)).ToList())
                ownerLastSeenUtc.Remove(key);
        }

        foreach (var (roomId, clients, reason) in closures)
        {
            Console.WriteLine($"Room {roomId} closed: {reason}");
            // Clients of each closed room get a room-closed message with reason OwnerLeft and are
            // then disconnected.
            await NotifyAndDisconnectRoomClientsAsync(roomId, clients, RoomClosedMessage(roomId, "OwnerLeft", reason));
        }

        // Every multi-room supporter gets a push, but unforced pushes with an unchanged signature
        // send nothing.
        foreach (var client in supporters)
            await PushOwnedRoomsAsync(client);
    }

    /// <summary>
    /// Trims the value, then rejects it if empty, longer than MAX_DISPLAY_NAME_LENGTH in UTF-16
    /// characters, or containing any control character such as a tab or newline. displayName keeps
    /// the trimmed text even when the result is false.
    /// </summary>
    private static bool TryNormalizeDisplayName(string? value, out string displayName)
    {
        displayName = value?.Trim() ?? string.Empty;
        var length = displayName.Length;
        if (length == 0
            || length > MAX_DISPLAY_NAME_LENGTH
            || displayName.Any(char.IsControl))
        {
            return false;
        }

        return true;
    }

    private static string GetDisplayName(FSCommunicationDTO clientInfo)
    {
        // Falls back to the reported computer name, which is not checked here.
        return TryNormalizeDisplayName(clientInfo.DisplayName, out var displayName)
            ? displayName
            : clientInfo.ComputerName;
    }

    private static string GetLatestClientVersion()
    {
        // Throws when the assembly has no version, while GetServerVersion returns "unknown" in the
        // same case.
        return typeof(ScreenShareServer).Assembly.GetName().Version?.ToString()
            ?? throw new InvalidOperationException("The server assembly has no version.");
    }

    private static string GetServerVersion()
    {
        return typeof(ScreenShareServer).Assembly.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Adds up the UTF-8 byte sizes of all three formats. For example, text "héllo" is 6 bytes and
    /// html "&lt;b&gt;x&lt;/b&gt;" is 8 bytes, so with no RTF the total is 14.
    /// </summary>
    private static long GetRemoteClipboardPayloadSize(string? text, string? rtf, string? html)
    {
        long totalBytes = 0;
        if (!string.IsNullOrEmpty(text)) totalBytes += Encoding.UTF8.GetByteCount(text);
        if (!string.IsNullOrEmpty(rtf)) totalBytes += Encoding.UTF8.GetByteCount(rtf);
        if (!string.IsNullOrEmpty(html)) totalBytes += Encoding.UTF8.GetByteCount(html);
        return totalBytes;
    }

    private static Guid GetRemoteController(string roomId)
    {
        // Guid.Empty stands for "no controller" in this room.
        return roomRemoteControllers.TryGetValue(roomId, out var controllerId)
            ? controllerId
            : Guid.Empty;
    }

    private static bool GetWebViewersAllowed(string roomId)
    {
        // A missing entry reads as false. The broadcast, auto-allow, recording and transcription
        // getters follow the same rule.
        return roomWebViewersAllowed.TryGetValue(roomId, out var allowed) && allowed;
    }

    private static void SetWebViewersAllowed(string roomId, bool allowed)
    {
        roomWebViewersAllowed[roomId] = allowed;
    }

    private static bool GetBroadcastActive(string roomId)
    {
        return roomBroadcastActive.TryGetValue(roomId, out var active) && active;
    }

    private static bool IsRoomIdAllowedByLicense(string roomId, out string? errorMessage)
    {
        errorMessage = null;
        var isDemoRoom = string.Equals(roomId, "123456789", StringComparison.Ordinal);
        var decision = licenseManager.GetDecision();

        // Trial servers accept only the demo room and licensed servers refuse it. The two checks
        // cannot both apply, so every other room passes only on a licensed server.
        if (decision.IsTrial && !isDemoRoom)
        {
            errorMessage = "This server is running in trial mode. The only room available is 123456789.";
            return false;
        }

        if (!decision.IsTrial && isDemoRoom)
        {
            errorMessage = "Room 123456789 is reserved for unlicensed trial servers and cannot be used here.";
            return false;
        }

        return true;
    }

    private static bool GetAutoAllowCommunication(string roomId)
    {
        return roomAutoAllowCommunication.TryGetValue(roomId, out var active) && active;
    }

    private static bool GetRecordingActive(string roomId)
    {
        return roomRecordingActive.TryGetValue(roomId, out var active) && active;
    }

    private static bool GetTranscriptionActive(string roomId)
    {
        return roomTranscriptionActive.TryGetValue(roomId, out var active) && active;
    }

    /// <summary>
    /// Decides whether a chat broadcast gets a translation slot. The private TranslateChat flag is
    /// consumed here, whatever happens next: it is a per-message request and never reaches the recipients.
    /// </summary>
    private static bool StampChatTranslation(string roomId, Guid senderId, FSCommunicationDTO chat)
    {
        // The flag is read before being cleared. It is cleared on every path, and the message ID
        // and language are reset too, so an incoming chat can never carry its own values for them.
        var requested = chat.TranslateChat;
        chat.TranslateChat = false;
        chat.ChatMessageId = Guid.Empty;
        chat.ChatTranslationLanguage = null;
        // Translation needs all three: a request, a configured translator, and the translator's
        // agreement for this sender, target and text.
        if (!requested
            || chatTranslator == null
            || !chatTranslator.ShouldTranslate(roomId, senderId, chat.TargetClientId, chat.ChatMessage))
        {
            return false;
        }

        // A fresh ChatMessageId marks the broadcast that gets a translation slot.
        chat.ChatMessageId = Guid.NewGuid();
        return true;
    }

    private static string? NormalizeSpokenLanguage(string? value)
    {
        // Accepts exactly two ASCII letters after trimming and lowercasing, so " EN " becomes
        // "en", while "eng" or "e1" give null.
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized.Length == 2 && normalized.All(character => character >= 'a' && character <= 'z')
            ? normalized
            : null;
    }

    private static bool IsRemoteControlInputAction(string action)
    {
        // Comparisons are ordinal, so action names must match case exactly.
        return action == "RC_MOUSEMOVE"
               || action == "RC_MOUSEDOWN"
               || action == "RC_MOUSEUP"
               || action == "RC_MOUSEWHEEL"
               || action == "RC_KEYDOWN"
               || action == "RC_KEYUP"
               || action == "RC_COPY_REQUEST"
               || action == "RC_PASTE_TEXT"
               || action == "RC_PASTE_FORMATTED";
    }

    private static bool IsAllowedInRoomClientAction(string action)
    {
        // Lists the actions a client may send while in a room, including every remote-control
        // input action.
        return action == "BYEBYE"
               || action == "STOPVIEWING"
               || action == "CURSOR"
               || action == "CLICK"
               || action == "CHAT"
               || action == "CHAT_TYPING_START"
               || action == "CHAT_TYPING_STOP"
               || action == "WEB_VIEWERS_ALLOW"
               || action == "WEB_VIEWERS_REVOKE"
               || action == "WEB_COMMUNICATION_ALLOW"
               || action == "WEB_COMMUNICATION_REVOKE"
               || action == "AUTO_ALLOW_COMMUNICATION_ALLOW"
               || action == "AUTO_ALLOW_COMMUNICATION_REVOKE"
               || action == "RECORDING_STARTED"
               || action == "RECORDING_STOPPED"
               || action == "TRANSCRIPTION_STARTED"
               || action == "TRANSCRIPTION_STOPPED"
               || action == "REMOTECONTROL_ALLOW"
               || action == "REMOTECONTROL_REVOKE"
               || action == "RC_COPY_RESPONSE"
               || action == "UPDATE_DISPLAY_NAME"
               || action == "UPDATE_SPOKEN_LANGUAGE"
               || action == "SELF_AUDIO_STATE"
               || action == "MEDIA_STATE_RESYNC"
               || action == "MUTE_PARTICIPANT_MICROPHONE"
               || action == "UNMUTE_SELF_MICROPHONE"
               || action == "MUTE_PARTICIPANT_SPEAKER"
               || action == "UNMUTE_SELF_SPEAKER"
               || action == "SCREEN_SHARE_REQUEST"
               || action == "SCREEN_SHARE_STOP"
               || action == "SCREEN_KEYFRAME_REQUEST"
               || action == "CAMERA_INTENT_SET"
               || action == "KICK_PARTICIPANT"
               || action == "OWNED_ROOM_OPEN"
               || action == "OWNED_ROOM_CLOSE"
               || action == "ROOM_PIN_SET"
               || IsRemoteControlInputAction(action);
    }

    private static void LogRoomEvent(ClientConnection client, string action, string? details = null)
    {
        // The platform is cut to 32 characters, and a blank one is logged as Desktop.
        var platform = string.IsNullOrWhiteSpace(client.ClientPlatform)
            ? "Desktop"
            : client.ClientPlatform.Length <= 32 ? client.ClientPlatform : client.ClientPlatform[..32];
        // The owner role wins over the supporter role.
        var role = client.IsRoomOwner ? "owner" : client.IsSupporter ? "supporter" : "guest";
        RoomEventLogger.Log(client.RoomId, client.DisplayName, client.RemoteAddress,
            action, JoinRoomLogDetails($"{platform}, {role}", details));
    }

    private static void LogRoomEvent(GatewayViewerSession session, string action, string? details = null)
    {
        var role = session.IsRoomOwner ? "owner" : session.IsBroadcastViewer ? "broadcast viewer" : "viewer";
        // An empty browser description leaves "Web" after TrimEnd, which gives details such as
        // "Web, viewer".
        RoomEventLogger.Log(session.RoomId, session.DisplayName, session.RemoteAddress,
            action, JoinRoomLogDetails($"Web {session.BrowserDescription}".TrimEnd() + $", {role}", details));
    }

    private static void LogRoomEvent(string roomId, Guid clientId, string action, string? details = null)
    {
        // Tries a connected desktop client first, then a gateway viewer. If neither is found, it
        // logs the raw client ID with no address.
        if (TryGetActiveRoomClient(roomId, clientId, out var desktop) && desktop != null)
        {
            LogRoomEvent(desktop, action, details);
            return;
        }

        var viewer = gatewayRegistry.Find(roomId, clientId);
        if (viewer != null)
            LogRoomEvent(viewer, action, details);
        else
            RoomEventLogger.Log(roomId, clientId.ToString(), null, action, details);
    }

    private static string JoinRoomLogDetails(string first, string? second)
    {
        return string.IsNullOrWhiteSpace(second) ? first : first + ", " + second;
    }

    private static bool TryGetActiveRoomClient(string roomId, Guid clientId, out ClientConnection? client)
    {
        lock (rooms)
        {
            client = rooms.TryGetValue(roomId, out var roomClients)
                ? roomClients.FirstOrDefault(item => item.ClientId == clientId && item.Client != null && item.Client.Connected)
                : null;
            return client != null;
        }
    }

    private static bool TryNormalizeRoomId(string? value, out string normalized)
    {
        normalized = value?.Trim() ?? string.Empty;
        var length = normalized.Length;
        // Requires 1 to 32 ASCII letters or digits after trimming, with case kept. " Room7 "
        // becomes "Room7", while "room-7" is rejected.
        return length > 0
               && length <= 32
               && normalized.All(char.IsAsciiLetterOrDigit);
    }

    private static bool TryNormalizeRoomPin(string? value, out string normalized)
    {
        normalized = value?.Trim() ?? string.Empty;
        var length = normalized.Length;
        // Requires 1 to MAX_ROOM_PIN_LENGTH ASCII digits after trimming.
        return length > 0
               && length <= MAX_ROOM_PIN_LENGTH
               && normalized.All(char.IsAsciiDigit);
    }

    private static bool RoomPinMatches(string expected, string? provided)
    {
        // A null or empty provided PIN never matches, whatever the expected value is.
        if (string.IsNullOrEmpty(provided))
            return false;

        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        var providedBytes = Encoding.UTF8.GetBytes(provided);
        // FixedTimeEquals returns false for different lengths. When lengths are equal, it compares
        // every byte instead of stopping at the first difference.
        return CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes);
    }

    private static IPAddress? GetRemoteAddress(TcpClient client)
    {
        if (client.Client.RemoteEndPoint is not IPEndPoint endpoint) return null;
        // IPv4-mapped IPv6 addresses are turned into plain IPv4, so dual-stack sockets report one
        // form. The result is null when the endpoint is not an IP endpoint.
        return endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address;
    }

    /// <param name="outcome">
    /// Why a recognized supporter was rejected; stays Unrestricted when the key itself was not recognized.
    /// </param>
    private static bool TryResolveActiveSupporter(
        LicensePayload license,
        string? suppliedKey,
        string? remoteAddress,
        out string supporterId,
        out SupporterRestrictionOutcome outcome)
    {
        // A caller seeing Unrestricted together with false knows the key itself was not
        // recognized.
        outcome = SupporterRestrictionOutcome.Unrestricted;
        if (!TryResolveSupporter(license, suppliedKey, out supporterId))
        {
            // The supplied key is deliberately not logged; the endpoint is the available detail.
            if (!string.IsNullOrWhiteSpace(suppliedKey))
                FileLogger.LogEvent(remoteAddress, "Supporter key rejected: not part of the license");
            return false;
        }

        outcome = supporterRestrictions.Evaluate(supporterId, DateTimeOffset.UtcNow);
        // Only the Active state passes. Any other state is logged and returned to the caller
        // through outcome.
        if (outcome.Restriction == SupporterRestriction.Active)
            return true;

        // The known identifier, plus the note when there is one. Nothing from the supplied key itself.
        FileLogger.LogEvent(remoteAddress,
            $"Supporter {supporterId} rejected: {outcome.WireState}" +
            (string.IsNullOrEmpty(outcome.Note) ? "" : $" ({outcome.Note})"));
        return false;
    }

    private static bool TryResolveSupporter(LicensePayload license, string? suppliedKey, out string supporterId)
    {
        supporterId = string.Empty;
        // The key must parse as a non-empty GUID in any format Guid.TryParse accepts. It is then
        // hashed in lowercase D form, so braced, uppercase and plain spellings of one GUID give
        // the same hash.
        if (string.IsNullOrWhiteSpace(suppliedKey)
            || !Guid.TryParse(suppliedKey.Trim(), out var parsedKey)
            || parsedKey == Guid.Empty)
        {
            return false;
        }

        var suppliedHash = SHA256.HashData(Encoding.UTF8.GetBytes(parsedKey.ToString("D")));
        try
        {
            foreach (var claim in license.SupporterLicenses)
            {
                byte[] expectedHash;
                try
                {
                    // Claims whose KeyHash is not valid hex are skipped instead of failing the
                    // whole lookup.
                    expectedHash = Convert.FromHexString(claim.KeyHash);
                }
                catch (FormatException)
                {
                    continue;
                }
                // The first matching claim supplies the supporter ID.
                if (CryptographicOperations.FixedTimeEquals(suppliedHash, expectedHash))
                {
                    supporterId = claim.SupporterId;
                    return true;
                }
            }

            return false;
        }
        finally
        {
            // The computed hash is zeroed on every exit path, including early returns and
            // exceptions.
            CryptographicOperations.ZeroMemory(suppliedHash);
        }
    }
}
