/*
 * Holds the gateway join request shape and a periodic tick that removes stalled media senders from
 * each room's media state. Under the rooms lock, the tick compares every active camera and screen
 * sharer against the timestamps in the room's RoomMediaActivityTracker. Senders past
 * MediaFrameTimeout are dropped, the room revision is bumped and a media-state message is built.
 * Awaited work, first screen-share-ended notices and then room broadcasts, runs after the lock is
 * released, because C# does not allow await inside a lock statement.
 */
using System.Text;
using FsCSDMO;
using ValraLor;

/// <summary>Join request from the web gateway.</summary>
internal sealed class GatewayJoinRequest
{
    public string? RoomId { get; set; }
    public string? DisplayName { get; set; }
    public string? Password { get; set; }
    public Guid CommunicationGrantId { get; set; }
    public string? CommunicationGrantToken { get; set; }
    public string? SpokenLanguage { get; set; }
    public string? AcceptedTermsUrl { get; set; }
    public int TouchPoints { get; set; }
    public bool Broadcast { get; set; }
}

internal static partial class ScreenShareServer
{
    internal enum RoomMediaMode
    {
        Cameras,
        ScreenShare
    }

    private static async Task BroadcastRoomMediaStateTickAsync()
    {
        List<(string RoomId, FSCommunicationDTO Message)> notifications = new();
        List<(string RoomId, Guid ParticipantId)> timedOutScreenShares = new();
        // Read once per tick and passed into every media-state message built below. It is null
        // when there is no license manager or the decision has no license.
        int? maxParticipants = licenseManager?.GetDecision().License?.MaxParticipantsPerRoom;

        // Evict participants whose media frames have stopped arriving, so a
        // stalled camera or screen-share pipeline does not keep the participant
        // in CameraActive / ScreenSharerId forever.
        {
            DateTime nowUtc = DateTime.UtcNow;
            lock (rooms)
            {
                // The loop runs over an array copy of the room entries, not over the dictionary
                // itself.
                foreach (var (roomId, room) in roomMediaStates.ToArray())
                {
                    if (!mediaActivityTrackers.TryGetValue(roomId, out RoomMediaActivityTracker? tracker))
                    {
                        // Trackers are created lazily, one per room id.
                        tracker = new RoomMediaActivityTracker();
                        mediaActivityTrackers[roomId] = tracker;
                    }

                    // A participant's camera and screen share are separate keys, so each can time
                    // out on its own.
                    var activeSenders = new HashSet<(Guid ParticipantId, bool IsScreenShare)>(
                        room.CameraActive.Select(camId => (camId, false)));
                    if (room.Mode == RoomMediaMode.ScreenShare && room.ScreenSharerId != Guid.Empty)
                    {
                        activeSenders.Add((room.ScreenSharerId, true));
                    }

                    if (tracker.Revision != room.Revision)
                    {
                        // A media-state transition restarts the timers of all
                        // active senders, so the startup latency of a new sender
                        // is not mistaken for a frozen pipeline.
                        tracker.Revision = room.Revision;
                        foreach (var key in tracker.LastFrameUtc.Keys.Where(key => !activeSenders.Contains(key)).ToList())
                        {
                            tracker.LastFrameUtc.Remove(key);
                        }
                        foreach (var sender in activeSenders)
                        {
                            tracker.LastFrameUtc[sender] = nowUtc;
                        }
                        // No timeout is judged in a tick that sees a new revision. For example,
                        // after this method bumps a room to revision 6, the next tick only resets
                        // the remaining senders' timers to now.
                        continue;
                    }

                    List<(Guid ParticipantId, bool IsScreenShare)> timedOutEntries = new();
                    foreach (var sender in activeSenders)
                    {
                        if (!tracker.LastFrameUtc.TryGetValue(sender, out DateTime lastFrameUtc))
                        {
                            // A sender seen for the first time starts its timer now instead of
                            // timing out at once.
                            tracker.LastFrameUtc[sender] = nowUtc;
                            continue;
                        }

                        // The comparison is strict, so a gap exactly equal to MediaFrameTimeout
                        // does not count as timed out.
                        if (nowUtc - lastFrameUtc > MediaFrameTimeout)
                        {
                            timedOutEntries.Add(sender);
                        }
                    }

                    if (timedOutEntries.Count == 0)
                        continue;

                    bool changed = false;
                    foreach ((Guid participantId, bool isScreenShare) in timedOutEntries)
                    {
                        if (isScreenShare)
                        {
                            // Screen share: clear ScreenSharerId, revert to Cameras.
                            room.Mode = RoomMediaMode.Cameras;
                            room.ScreenSharerId = Guid.Empty;
                            roomRemoteControllers[roomId] = Guid.Empty; // revoke remote control
                            tracker.LastFrameUtc.Remove((participantId, true));
                            timedOutScreenShares.Add((roomId, participantId));
                            changed = true;
                            FileLogger.LogEvent(null,
                                $"[MEDIA] Room {roomId}: screen sharer {participantId} timed out " +
                                $"(no frames for {MediaFrameTimeout.TotalSeconds:F0}s) - share ended");
                        }
                        else if (room.CameraActive.Remove(participantId))
                        {
                            // The camera is removed server-side and the new state
                            // is broadcast to every room member.
                            tracker.LastFrameUtc.Remove((participantId, false));
                            // Reached only when Remove found the participant in CameraActive, so a
                            // camera already gone does not set changed.
                            changed = true;
                            Console.WriteLine(
                                $"[MEDIA] Room {roomId}: camera participant {participantId} timed out " +
                                $"(no frames for {MediaFrameTimeout.TotalSeconds:F0}s) - tile removed");
                        }
                    }

                    if (changed)
                    {
                        // Bumping the revision sends this room through the reset branch above on
                        // the next tick.
                        room.Revision++;
                        notifications.Add(
                            (roomId, BuildMediaStateMessage(roomId, room, maxParticipants)));
                    }
                }
            }

            // Screen-share-ended notices go out before any media-state broadcast of this tick.
            foreach ((string roomId, Guid participantId) in timedOutScreenShares)
            {
                LogRoomEvent(roomId, participantId, "SCREEN_SHARE_ENDED",
                             "no picture for 15 s");
                await NotifyScreenShareEndedAsync(
                    roomId, participantId, ScreenShareEndedFrameTimeoutReason).ConfigureAwait(false);
            }
        }

        foreach ((string roomId, FSCommunicationDTO message) in notifications)
        {
            byte[] messageJson = Encoding.UTF8.GetBytes(message.JsonSerialize());
            // Each message is framed as a four-byte length from BitConverter, in the machine's
            // byte order, followed by the UTF-8 JSON; a 120-byte message gets a prefix encoding
            // 120.
            await BroadcastToRoomAsync(roomId, Guid.Empty,
                BitConverter.GetBytes(messageJson.Length), messageJson).ConfigureAwait(false);
        }
    }
}
