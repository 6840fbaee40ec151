using System.Net.WebSockets;

namespace ValraLor.WebGateway;

/// <summary>
/// Tracks browser viewers per room, with room IDs compared case-insensitively. Every list access is
/// under sync, and sends work on copies taken under it.
/// </summary>
internal sealed class GatewayRoomRegistry
{
    private const int MaxViewersPerRoom = 32;
    private const int MaxViewersTotal = 256;
    /// <summary>
    /// Before each audio send round, the backlog is trimmed from the oldest end down to 40 KiB.
    /// </summary>
    private const int MaxAudioBacklogBytes = 40 * 1024;
    private readonly Dictionary<string, List<GatewayViewerSession>> sessionsByRoom =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object sync = new();
    // Per-send budgets; a send that misses them disconnects the viewer.
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SendLockWaitTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MediaSendTimeout = TimeSpan.FromSeconds(8);

    public bool TryAdd(GatewayViewerSession session, int? roomViewerLimit = null)
    {
        lock (sync)
        {
            // Global backstop; a room without its own limit falls back to the per-room cap.
            if (sessionsByRoom.Values.Sum(list => list.Count) >= MaxViewersTotal)
                return false;
            // A list created here is never left empty, because effectiveLimit is at least 1 and
            // the new session is added.
            if (!sessionsByRoom.TryGetValue(session.RoomId, out var sessions))
            {
                sessions = [];
                sessionsByRoom[session.RoomId] = sessions;
            }
            // A null, zero or negative limit means 32, and larger limits are clamped to it: 50
            // gives 32, 5 gives 5.
            var effectiveLimit = roomViewerLimit is > 0
                ? Math.Min(roomViewerLimit.Value, MaxViewersPerRoom)
                : MaxViewersPerRoom;
            if (sessions.Count >= effectiveLimit)
                return false;
            sessions.Add(session);
            return true;
        }
    }

    public void Remove(GatewayViewerSession session)
    {
        // Stop the audio pump so a dropped socket does not leave a task
        // pinned on WaitToReadAsync for the rest of the process.
        session.AudioOutbox.Writer.TryComplete();
        lock (sync)
        {
            if (!sessionsByRoom.TryGetValue(session.RoomId, out var sessions))
                return;
            // Removing an absent session is harmless, so Remove may run from several failure paths
            // for one viewer.
            sessions.Remove(session);
            // Empty rooms are dropped so lookups and the global count see only rooms that have
            // viewers.
            if (sessions.Count == 0)
                sessionsByRoom.Remove(session.RoomId);
        }
    }

    public int CountInRoom(string roomId)
    {
        lock (sync)
        {
            return sessionsByRoom.TryGetValue(roomId, out var sessions) ? sessions.Count : 0;
        }
    }

    public int CountBroadcastViewers(string roomId)
    {
        lock (sync)
        {
            return sessionsByRoom.TryGetValue(roomId, out var sessions)
                ? sessions.Count(session => session.IsBroadcastViewer)
                : 0;
        }
    }

    public GatewayViewerSession? Find(string roomId, Guid clientId)
    {
        lock (sync)
        {
            return sessionsByRoom.TryGetValue(roomId, out var sessions)
                ? sessions.FirstOrDefault(session => session.ClientId == clientId)
                : null;
        }
    }

    public List<GatewayViewerSession> FindByGrant(string roomId, Guid grantId)
    {
        lock (sync)
        {
            return sessionsByRoom.TryGetValue(roomId, out var sessions)
                ? sessions.Where(session => session.CommunicationGrantId == grantId).ToList()
                : [];
        }
    }

    public List<GatewayViewerSession> SnapshotRoom(string roomId)
    {
        return Snapshot(roomId);
    }

    /// <summary>
    /// A copy taken under the lock, so sends run outside it while Remove changes the list.
    /// </summary>
    private List<GatewayViewerSession> Snapshot(string roomId)
    {
        lock (sync)
        {
            return sessionsByRoom.TryGetValue(roomId, out var sessions)
                ? [.. sessions]
                : [];
        }
    }

    public async Task BroadcastAsync(
        string roomId,
        byte[] data,
        WebSocketMessageType messageType,
        bool skipBroadcastViewers = false)
    {
        // A viewer removed after the snapshot still gets a send attempt, which then sees the
        // socket state.
        var sessions = Snapshot(roomId);
        if (skipBroadcastViewers)
            sessions.RemoveAll(session => session.IsBroadcastViewer);
        if (sessions.Count == 0)
            return;
        // Each viewer waits for its own lock and timeout. A stuck viewer can hold this task for up
        // to 18 s (10 s lock wait plus 8 s send) but does not delay sends to the others.
        await Task.WhenAll(sessions.Select(session => SendAsync(session, data, messageType)));
    }

    // Latest-frame media sender for the screen and camera senders. Returns the
    // number of viewers whose socket did not immediately accept the frame
    // instead of queueing a stale frame for OS-level WebSocket backpressure.
    public int BroadcastMedia(
        string roomId,
        byte[] data,
        WebSocketMessageType messageType,
        Guid excludedClientId = default)
    {
        var congested = 0;
        foreach (var session in Snapshot(roomId))
        {
            // The default empty Guid excludes no viewer unless one has an empty ClientId.
            if (session.ClientId == excludedClientId)
                continue;
            if (!TrySendMedia(session, data, messageType))
                congested++;
        }
        return congested;
    }

    private bool TrySendMedia(GatewayViewerSession session, byte[] data, WebSocketMessageType messageType)
    {
        if (session.Socket.State != WebSocketState.Open)
        {
            Disconnect(session);
            return false;
        }
        // If a control message, audio or an earlier frame holds the lock, this frame is dropped
        // rather than queued, and it counts as congested.
        if (!session.SendLock.Wait(0))
            return false;
        // Not awaited; the lock taken here is released in the finally of SendHoldingLockAsync.
        _ = SendHoldingLockAsync(session, data, messageType);
        return true;
    }

    private async Task SendHoldingLockAsync(
        GatewayViewerSession session,
        byte[] data,
        WebSocketMessageType messageType)
    {
        try
        {
            using var timeout = new CancellationTokenSource(MediaSendTimeout);
            await session.Socket.SendAsync(data, messageType, true, timeout.Token);
        }
        catch (Exception ex)
        {
            // Any failure, including the 8 s timeout, drops the viewer.
            Disconnect(session, DescribeSendFailure(ex, "media frame", MediaSendTimeout));
        }
        finally
        {
            session.SendLock.Release();
        }
    }

    // Ordered audio sender: packets are queued and drained by one task under the
    // same lock control messages use, so they keep their order without
    // blocking the caller. Under backlog the oldest packets are dropped
    // cheaply (before the socket) instead of letting stale voice accumulate in
    // the client jitter buffer.
    public void EnqueueAudio(GatewayViewerSession session, byte[] framed)
    {
        if (session.Socket.State != WebSocketState.Open)
        {
            Disconnect(session);
            return;
        }
        // On a DropOldest channel TryWrite fails only after Remove has completed the writer; the
        // packet is then discarded.
        if (!session.AudioOutbox.Writer.TryWrite(framed))
            return;
        // Started once per session; the pump runs until the channel is completed and drained.
        if (session.TryClaimAudioPumpStart())
            _ = AudioPumpAsync(session);
    }

    private async Task AudioPumpAsync(GatewayViewerSession session)
    {
        var reader = session.AudioOutbox.Reader;
        var pending = new List<byte[]>();
        try
        {
            // Returns false only after the writer is completed and the queue is empty, which ends
            // the pump.
            while (await reader.WaitToReadAsync())
            {
                // Bail before taking the lock if the viewer's WebSocket is
                // already gone, so the pump does not keep draining the queue
                // into a closed socket.
                if (session.Socket.State != WebSocketState.Open)
                {
                    Disconnect(session);
                    return;
                }
                if (!await session.SendLock.WaitAsync(SendLockWaitTimeout))
                {
                    Disconnect(session, $"audio send still blocked after {SendLockWaitTimeout.TotalSeconds:0}s");
                    return;
                }
                try
                {
                    pending.Clear();
                    int backlog = 0;
                    while (reader.TryRead(out var packet))
                    {
                        pending.Add(packet);
                        backlog += packet.Length;
                    }
                    // Keeps the newest packet whatever its size. Ten 5 KiB packets total 50 KiB:
                    // two are skipped and the remaining 40 KiB are sent.
                    var skip = 0;
                    while (backlog > MaxAudioBacklogBytes && skip < pending.Count - 1)
                        backlog -= pending[skip++].Length;
                    for (var i = skip; i < pending.Count; i++)
                    {
                        // The 8 s budget applies to each packet, not to the batch.
                        using var timeout = new CancellationTokenSource(MediaSendTimeout);
                        await session.Socket.SendAsync(
                            pending[i], WebSocketMessageType.Binary, true, timeout.Token);
                    }
                }
                catch (Exception ex)
                {
                    Disconnect(session, DescribeSendFailure(ex, "audio packet", MediaSendTimeout));
                    return;
                }
                finally
                {
                    session.SendLock.Release();
                }
            }
        }
        catch (Exception ex)
        {
            // Any other failure also drops the viewer, so no exception escapes this task that
            // nothing awaits.
            Disconnect(session, "audio pump failed: " + ex.Message);
        }
    }

    public async Task<bool> SendAsync(
        GatewayViewerSession session,
        byte[] data,
        WebSocketMessageType messageType)
    {
        if (session.Socket.State != WebSocketState.Open)
        {
            Disconnect(session);
            return false;
        }
        // Ensures a timed-out or failed wait never releases a lock it did not take.
        var lockTaken = false;
        try
        {
            if (!await session.SendLock.WaitAsync(SendLockWaitTimeout))
            {
                Disconnect(session, $"send queue still blocked after {SendLockWaitTimeout.TotalSeconds:0}s");
                return false;
            }
            lockTaken = true;
            using var timeout = new CancellationTokenSource(SendTimeout);
            await session.Socket.SendAsync(data, messageType, true, timeout.Token);
            return true;
        }
        catch (Exception ex)
        {
            Disconnect(session, DescribeSendFailure(ex, "control message", SendTimeout));
            return false;
        }
        finally
        {
            if (lockTaken)
                session.SendLock.Release();
        }
    }

    // Removes the viewer from the room registry even when reached from a
    // failed send rather than from the WebSocket reader, logs the first
    // server-side reason and aborts the socket.
    internal void Disconnect(GatewayViewerSession session, string? reason = null)
    {
        // Removed first so that later snapshots stop including this session. Remove is idempotent,
        // so repeated Disconnect calls are harmless.
        Remove(session);
        // One line per viewer at most: later failures on the same socket are
        // just follow-on noise once the first one disconnected it.
        if (reason is not null && session.TryClaimDisconnectReport())
        {
            FileLogger.LogEvent(
                session.RemoteAddress,
                $"Web gateway session dropped by server: {session.DisplayName}, " +
                $"room {session.RoomId} - {reason}");
        }
        try
        {
            // Abort skips the close handshake, so a stuck peer cannot hold the server.
            session.Socket.Abort();
        }
        catch
        {
            // Already gone.
        }
    }

    private static string DescribeSendFailure(Exception ex, string what, TimeSpan budget)
    {
        // Cancellation here comes from the send timeout tokens, so it is reported as an exceeded
        // time budget.
        return ex is OperationCanceledException
            ? $"{what} not sent within {budget.TotalSeconds:0}s"
            : $"{what} failed ({ex.GetType().Name}: {ex.Message})";
    }
}
