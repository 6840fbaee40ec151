/*
 * Relays traffic from a room's native control channel to the room's web-gateway viewers, and
 * pushes the room's media state message back to room members. ForwardToGatewayAsync picks a path
 * by the payload's first byte: media frames are re-tagged and sent by kind, 255-prefixed frames
 * are wrapped whole, file-transfer frames go to ForwardFileTransferToGatewayAsync, and JSON
 * actions are filtered before being sent. Image transfers are buffered per (room, transfer id)
 * under gatewayImageTransfersSync, with global and per-room count and byte reservations. Each
 * reservation taken at Start is released through ReleaseGatewayImageTransferLocked when its entry
 * is removed.
 */
using System.Security.Cryptography;
using System.Text;
using ValraLor;
using FsCSDMO;
using Newtonsoft.Json;

internal static partial class ScreenShareServer
{
    private static async Task SendVideoCodecStateToRoomAsync(string roomId)
    {
        // The license limit is read before taking the rooms lock. A room with no recorded media
        // state sends nothing.
        int? maxAllowed = licenseManager?.GetDecision().License?.MaxParticipantsPerRoom;
        FSCommunicationDTO? state = null;
        lock (rooms)
        {
            if (roomMediaStates.TryGetValue(roomId, out var mediaState))
            {
                state = BuildMediaStateMessage(roomId, mediaState, maxAllowed);
            }
        }

        if (state == null) return;

        byte[] stateData = Encoding.UTF8.GetBytes(state.JsonSerialize());
        // The prefix is the 4-byte, host-byte-order length of the UTF-8 JSON body. For example, a
        // 120-byte body gets a prefix encoding 120.
        byte[] stateLengthPrefix = BitConverter.GetBytes(stateData.Length);
        await BroadcastToRoomAsync(roomId, Guid.Empty, stateLengthPrefix, stateData);
    }

    /// <summary>
    /// Forwards a control-channel payload to the room's web-gateway viewers: media frames are
    /// re-tagged for the browser, file-transfer frames go to image mirroring, and allowed JSON
    /// control messages pass through.
    /// </summary>
    private static async Task ForwardToGatewayAsync(string roomId, byte[] data)
    {
        // An empty payload has no first byte to dispatch on, and with no gateway viewers in the
        // room there is nothing to do.
        if (data.Length == 0 || gatewayRegistry.CountInRoom(roomId) == 0)
            return;

        try
        {
            bool webViewersAllowed = GetWebViewersAllowed(roomId);

            // Media frames start with 5 and carry a 49-byte header; strip it and re-tag the
            // payload by kind for the web gateway.
            if (data[0] == 5)
            {
                // A header that fails to parse, a media kind other than the three below, or
                // viewers not being allowed all drop the frame silently. The frame still ends at
                // the return below and never reaches the JSON path.
                if (MediaV2Protocol.TryParseHeader(data, out MediaFrameHeader mediaHeader) && webViewersAllowed)
                {
                    ReadOnlySpan<byte> framePayload = data.AsSpan(49);

                    if (mediaHeader.Kind == MediaKind.Video)
                    {
                        byte[] tagged = new byte[framePayload.Length + 1];
                        tagged[0] = GatewayFrameJpeg;
                        Buffer.BlockCopy(framePayload.ToArray(), 0, tagged, 1, framePayload.Length);
                        gatewayRegistry.BroadcastMedia(roomId, tagged, System.Net.WebSockets.WebSocketMessageType.Binary, mediaHeader.SenderId);
                    }
                    else if (mediaHeader.Kind == MediaKind.Camera)
                    {
                        // Camera frames are tagged 0x06 (a camera tile) and prefixed with the sender's connection GUID.
                        byte[] idText = Encoding.UTF8.GetBytes(mediaHeader.SenderId.ToString());
                        // Layout is tag, 2-byte host-order GUID text length, GUID text, payload.
                        // Guid.ToString() gives 36 characters, so a 1000-byte payload becomes 1 +
                        // 2 + 36 + 1000 = 1039 bytes.
                        byte[] tagged = new byte[3 + idText.Length + framePayload.Length];
                        int offset = 0;
                        tagged[offset++] = GatewayFrameCameraTile;
                        BitConverter.GetBytes((ushort)idText.Length).CopyTo(tagged, offset);
                        offset += 2;
                        idText.CopyTo(tagged, offset);
                        offset += idText.Length;
                        Buffer.BlockCopy(framePayload.ToArray(), 0, tagged, offset, framePayload.Length);
                        gatewayRegistry.BroadcastMedia(roomId, tagged, System.Net.WebSockets.WebSocketMessageType.Binary, mediaHeader.SenderId);
                    }
                    else if (mediaHeader.Kind == MediaKind.ScreenShare)
                    {
                        // Screen-share frames are tagged 0x0C so they are told apart from camera video.
                        byte[] tagged = new byte[framePayload.Length + 1];
                        tagged[0] = GatewayFrameScreenDelta;
                        Buffer.BlockCopy(framePayload.ToArray(), 0, tagged, 1, framePayload.Length);
                        int dropped = gatewayRegistry.BroadcastMedia(roomId, tagged, System.Net.WebSockets.WebSocketMessageType.Binary, mediaHeader.SenderId);
                        // BroadcastMedia counts the viewers whose frame was dropped; once a frame
                        // was dropped for at least one web viewer, request a fresh keyframe.
                        if (dropped > 0)
                        {
                            // Guid.Empty is passed rather than a specific viewer, so the keyframe
                            // request is not tied to any one dropped viewer.
                            await RequestScreenKeyFrameAsync(roomId, Guid.Empty);
                        }
                    }
                }

                return;
            }

            // Frames starting with 255 are passed to web viewers tagged with 0x01.
            if (data[0] == 255)
            {
                if (!webViewersAllowed)
                    return;

                // Unlike media frames, nothing is stripped: the whole frame, including its leading
                // 255 byte, follows the tag.
                byte[] taggedFrame = new byte[data.Length + 1];
                taggedFrame[0] = GatewayFrameJpeg;
                Buffer.BlockCopy(data, 0, taggedFrame, 1, data.Length);
                gatewayRegistry.BroadcastMedia(roomId, taggedFrame, System.Net.WebSockets.WebSocketMessageType.Binary);
                return;
            }

            // File-transfer control frames are handed to the image mirroring for web viewers.
            if (data[0] == 4)
            {
                await ForwardFileTransferToGatewayAsync(roomId, data, webViewersAllowed);
                return;
            }

            // Only forward JSON control messages (start with '{') to the web gateway
            if (data[0] != '{')
                return;

            // A payload that starts with '{' but is not valid JSON throws here and is only logged
            // by the catch below.
            var dto = JsonConvert.DeserializeObject<FSCommunicationDTO>(Encoding.UTF8.GetString(data));
            if (dto == null || !GatewayForwardedActions.Contains(dto.Action))
                return;

            // These actions are forwarded even when web viewers are not allowed to see participants.
            bool mustForward = dto.Action is "ROOM_CLOSED" or "ROOM_EXPIRED"
                              or "PARTICIPANT_AUDIO_STATE"
                              or "RECORDING_STARTED" or "RECORDING_STOPPED"
                              or "TRANSCRIPTION_STARTED" or "TRANSCRIPTION_STOPPED";
            // Other whitelisted actions are dropped when web viewers are not allowed. Lifecycle,
            // audio, recording and transcription notices still go out.
            if (!webViewersAllowed && !mustForward)
                return;

            // CURSOR frames are latest-wins and go out on the media path instead of the ordered queue.
            if (dto.Action == "CURSOR")
            {
                gatewayRegistry.BroadcastMedia(roomId, data, System.Net.WebSockets.WebSocketMessageType.Text);
                return;
            }

            // IsHiddenFromBroadcastViewers decides per action the flag passed as BroadcastAsync's
            // last argument.
            await gatewayRegistry.BroadcastAsync(roomId, data, System.Net.WebSockets.WebSocketMessageType.Text, IsHiddenFromBroadcastViewers(dto.Action));
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the payload is dropped and the caller never
            // sees the failure.
            Console.Error.WriteLine($"Error forwarding to web gateway: {ex.Message}");
        }
    }

    /// <summary>
    /// Reassembles image file transfers from the control channel and, once complete and
    /// verified by SHA-256, mirrors them to the room's web viewers.
    /// </summary>
    private static async Task ForwardFileTransferToGatewayAsync(string roomId, byte[] data, bool webViewersAllowed)
    {
        // Image mirroring is skipped entirely when web viewers are not allowed, so no transfer
        // state is ever created for such rooms.
        if (!webViewersAllowed || !FileTransferProtocol.TryGetCommand(data, out FileTransferCommand command))
            return;

        switch (command)
        {
            case FileTransferCommand.Start:
                // Expired transfers are swept before the quota check, so stale reservations do not
                // count against a new transfer.
                SweepExpiredGatewayImageTransfers();

                if (!FileTransferProtocol.TryParseStart(data, out FileTransferStart? start) || start == null)
                    return;

                // Accepted sizes run from 1 to MaxForwardedImageBytes inclusive; zero or negative
                // sizes are rejected along with non-viewable file names.
                if (!IsWebViewerViewableFileName(start.FileName)
                    || start.TotalSize <= 0
                    || start.TotalSize > MaxForwardedImageBytes)
                {
                    Console.WriteLine($"[WEBIMG] Room {roomId}: transfer {start.TransferId:X16} ({start.FileName}, {start.TotalSize} bytes) " +
                                      "not mirrored to web viewers (type not viewable in a browser, or too large)");
                    return;
                }

                GatewayImageTransferState? state = null;
                lock (gatewayImageTransfersSync)
                {
                    var key = (roomId, start.TransferId);
                    // A Start that reuses an active transfer id discards the earlier buffer and
                    // frees its reservation before the quotas are checked. The new transfer is
                    // then not blocked by its own predecessor.
                    if (gatewayImageTransfers.Remove(key, out var replaced))
                        ReleaseGatewayImageTransferLocked(roomId, replaced);

                    gatewayImageTransferCountsByRoom.TryGetValue(roomId, out int roomTransfers);
                    gatewayImageBytesByRoom.TryGetValue(roomId, out long roomBytes);
                    // Four limits must all hold: total transfers, transfers in this room, total
                    // reserved bytes, and bytes reserved for this room. Exceeding any one silently
                    // skips mirroring, and no expiry is scheduled.
                    if (gatewayImageTransfersReserved >= MaxGatewayImageTransfersTotal
                        || roomTransfers >= MaxGatewayImageTransfersPerRoom
                        || gatewayImageBytesReserved + start.TotalSize > MaxGatewayImageBytesTotal
                        || roomBytes + start.TotalSize > MaxGatewayImageBytesPerRoom)
                        return;

                    state = new GatewayImageTransferState
                    {
                        SenderName = start.SenderName,
                        FileName = start.FileName,
                        TotalSize = start.TotalSize,
                        Buffer = new MemoryStream(checked((int)start.TotalSize)),
                        StartedAtUtc = DateTime.UtcNow,
                        LastActivityUtc = DateTime.UtcNow
                    };
                    gatewayImageTransfers[key] = state;
                    // These counters are the reservations that ReleaseGatewayImageTransferLocked
                    // gives back when the entry is removed.
                    gatewayImageBytesReserved += start.TotalSize;
                    gatewayImageTransfersReserved++;
                    gatewayImageBytesByRoom[roomId] = roomBytes + start.TotalSize;
                    gatewayImageTransferCountsByRoom[roomId] = roomTransfers + 1;
                }
                // This call is not awaited, so Start returns without waiting for it. It receives
                // the state object created just above.
                ExpireGatewayImageTransferAsync(roomId, start.TransferId, state);

                return;

            case FileTransferCommand.Chunk:
                if (!FileTransferProtocol.TryGetTransferId(data, out long chunkTransferId))
                    return;

                // Chunk data is everything after the first 10 bytes of the frame.
                byte[] chunk = data[10..];
                lock (gatewayImageTransfersSync)
                {
                    // Chunks for unknown ids are ignored. This covers transfers that were
                    // rejected, cancelled, already completed or never started.
                    if (!gatewayImageTransfers.TryGetValue((roomId, chunkTransferId), out var chunkState))
                        return;

                    // A chunk that would overrun the declared size abandons the whole transfer.
                    // For example, with TotalSize 1000 and 900 bytes buffered, a 200-byte chunk
                    // gives 1100 > 1000, so the entry is removed and released.
                    if (chunkState.Buffer.Length + chunk.Length > chunkState.TotalSize)
                    {
                        gatewayImageTransfers.Remove((roomId, chunkTransferId));
                        ReleaseGatewayImageTransferLocked(roomId, chunkState);
                        return;
                    }

                    chunkState.Buffer.Write(chunk, 0, chunk.Length);
                    chunkState.LastActivityUtc = DateTime.UtcNow;
                }

                return;

            case FileTransferCommand.End:
                if (!FileTransferProtocol.TryGetTransferId(data, out long endTransferId))
                    return;

                GatewayImageTransferState image;
                lock (gatewayImageTransfersSync)
                {
                    // Removing the entry under the lock ensures only one End handles a transfer.
                    // Hashing and broadcasting then run outside the lock.
                    if (!gatewayImageTransfers.Remove((roomId, endTransferId), out var completed))
                        return;
                    image = completed;
                }

                try
                {
                    // A valid End frame is exactly 42 bytes: the 10-byte header plus a 32-byte
                    // SHA-256 digest. A short buffer means chunks were missing.
                    if (data.Length != 42
                        || image.Buffer.Length != image.TotalSize)
                    {
                        FileLogger.LogEvent(
                            null,
                            $"[WEBIMG] Room {roomId}: transfer {endTransferId:X16} ({image.FileName}) dropped - " +
                            $"incomplete ({image.Buffer.Length}/{image.TotalSize} bytes)");
                        return;
                    }

                    int length = checked((int)image.Buffer.Length);
                    // GetBuffer returns the underlying array, which may be longer than the written
                    // data, so the hash covers only the first length bytes.
                    byte[] content = image.Buffer.GetBuffer();
                    byte[] expectedHash = data[10..];
                    // FixedTimeEquals also returns false when the two spans differ in length.
                    if (!CryptographicOperations.FixedTimeEquals(
                            SHA256.HashData(content.AsSpan(0, length)), expectedHash))
                    {
                        FileLogger.LogEvent(
                            null,
                            $"[WEBIMG] Room {roomId}: transfer {endTransferId:X16} ({image.FileName}) dropped - SHA-256 mismatch");
                        return;
                    }

                    byte[] sender = Encoding.UTF8.GetBytes(image.SenderName);
                    byte[] fileName = Encoding.UTF8.GetBytes(image.FileName);
                    // Both names must fit the 2-byte length prefixes written below.
                    if (sender.Length > ushort.MaxValue || fileName.Length > ushort.MaxValue)
                        return;

                    // 0x03 = complete image mirrored to the gateway peers.
                    byte[] mirrored = new byte[3 + sender.Length + 2 + fileName.Length + length];
                    int offset = 0;
                    mirrored[offset++] = GatewayFrameImage;
                    BitConverter.GetBytes((ushort)sender.Length).CopyTo(mirrored, offset);
                    offset += 2;
                    sender.CopyTo(mirrored, offset);
                    offset += sender.Length;
                    BitConverter.GetBytes((ushort)fileName.Length).CopyTo(mirrored, offset);
                    offset += 2;
                    fileName.CopyTo(mirrored, offset);
                    offset += fileName.Length;
                    Buffer.BlockCopy(content, 0, mirrored, offset, length);

                    Console.WriteLine(
                        $"[WEBIMG] Room {roomId}: transfer {endTransferId:X16} ({image.FileName}, {length} bytes) " +
                        $"mirrored to {gatewayRegistry.CountInRoom(roomId)} web viewer(s)");

                    // The true flag is the same last argument ForwardToGatewayAsync sets from
                    // IsHiddenFromBroadcastViewers.
                    await gatewayRegistry.BroadcastAsync(roomId, mirrored,
                        System.Net.WebSockets.WebSocketMessageType.Binary, true);
                }
                finally
                {
                    // The reservation is released on every exit after removal, whether the
                    // transfer succeeded, failed validation or threw.
                    lock (gatewayImageTransfersSync)
                        ReleaseGatewayImageTransferLocked(roomId, image);
                }

                return;

            case FileTransferCommand.Cancel:
                if (FileTransferProtocol.TryGetTransferId(data, out long cancelTransferId))
                {
                    lock (gatewayImageTransfersSync)
                    {
                        // Cancelling an unknown or already finished id does nothing.
                        if (gatewayImageTransfers.Remove((roomId, cancelTransferId), out var canceled))
                            ReleaseGatewayImageTransferLocked(roomId, canceled);
                    }
                }
                return;

            default:
                // Unrecognized commands are ignored without logging.
                return;
        }
    }
}
