/*
 * Takes a camera frame from a gateway viewer and drops it if it fails the size, permission,
 * activity or rate checks. Otherwise it reads the room's media state under the rooms lock. It then
 * either broadcasts a reactivation message or forwards the frame to the room, sending only after
 * the lock is released.
 */
using System.Text;
using ValraLor.WebGateway;
using FsCSDMO;

static partial class ScreenShareServer
{
    static async Task ProcessCameraPayloadAsync(GatewayViewerSession session, byte[] data)
    {
        // The first byte is not payload, so a one-byte message gives 0 and is dropped.
        int payloadBytes = data.Length - 1;
        if (payloadBytes <= 0 || payloadBytes > 200_000 ||
            (!session.ChatAllowed && !session.MicrophoneAllowed) ||
            !IsGatewayCommunicationActive(session) ||
            !CheckMediaRateLimit(session.ClientId, MediaKind.Camera, MaxCameraFramesPerSecond))
            return;

        long revision = 0;
        Guid screenSharerId = Guid.Empty;
        FSCommunicationDTO restored = null;
        bool allowed;
        lock (rooms)
        {
            roomMediaStates.TryGetValue(session.RoomId, out var mediaState);
            // A missing media state gives null, which is not true, so that room rejects the frame.
            allowed = mediaState?.CameraActive.Contains(session.ClientId) == true;
            if (allowed)
            {
                revision = mediaState.Revision;
                if (mediaState.Mode == RoomMediaMode.ScreenShare)
                    screenSharerId = mediaState.ScreenSharerId;
                TouchMediaActivityLocked(session.RoomId, session.ClientId, MediaKind.Camera);
            }
            else if (mediaState != null)
            {
                // A non-null result is broadcast instead of this frame, and the frame is
                // discarded.
                restored = TryReactivateCameraSenderLocked(session.RoomId, mediaState, session.ClientId,
                    licenseManager?.GetDecision().License?.MaxParticipantsPerRoom);
            }
        }
        if (restored != null)
        {
            var bytes = Encoding.UTF8.GetBytes(restored.JsonSerialize());
            await BroadcastToRoomAsync(session.RoomId, Guid.Empty, BitConverter.GetBytes(bytes.Length), bytes);
            return;
        }
        if (!allowed)
            return;

        var frame = MediaV2Protocol.CreateFrame(MediaKind.Camera, session.ClientId, revision,
            ++session.CameraSequence, data.AsSpan(1));
        await BroadcastMediaFrameToRoomAsync(session.RoomId, session.ClientId, frame, screenSharerId);
    }
}
