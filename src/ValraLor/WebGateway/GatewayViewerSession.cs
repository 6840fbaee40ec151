#nullable enable

using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace ValraLor.WebGateway;

/// <summary>
/// Per-viewer state for one WebSocket. SendLock serializes writes because a WebSocket allows only
/// one send in flight.
/// </summary>
internal sealed class GatewayViewerSession
{
    /// <summary>
    /// 0 until the audio pump is claimed, then 1; it is never reset.
    /// </summary>
    private int audioPumpStarted;
    // Set once the first server-side disconnect of this session has been logged.
    private int disconnectReported;

    public required WebSocket Socket { get; init; }
    public required Guid ClientId { get; init; }
    public required string RoomId { get; init; }
    public required string DisplayName { get; init; }
    public required string RemoteAddress { get; init; }
    public Guid? CommunicationGrantId { get; set; }
    public bool ChatAllowed { get; set; }
    public bool MicrophoneAllowed { get; set; }
    public string SpokenLanguage { get; set; }
    public bool IsRoomOwner { get; set; }
    public bool IsBroadcastViewer { get; init; }
    public bool MicrophoneOn { get; set; }
    public bool SpeakerOn { get; set; } = true;
    // Room lifetime bookkeeping, copied onto the session at sign-in.
    public bool IsDemoRoom { get; set; }
    public bool IsTrialRoom { get; set; }
    public bool WebCreatedRoom { get; set; }
    // Set only by a client's explicit "leave"; distinguishes a deliberate
    // exit from a dropped connection in the log.
    public bool ExplicitLeave { get; set; }
    // Last pixel-stream sequence relayed from this participant (0 = none yet),
    // kept separately for the camera and the screen-share.
    public ulong CameraSequence { get; set; }
    public ulong ScreenSequence { get; set; }
    /// <summary>
    /// Chat allows at most 10 messages and 4 MiB per 10 s window.
    /// </summary>
    public GatewaySendRateLimiter ChatRateLimiter { get; } = new(
        TimeSpan.FromSeconds(10), 10, 4L * 1024 * 1024);
    // Typing indicators get a generous cap for any human typist.
    public GatewaySendRateLimiter ChatTypingRateLimiter { get; } = new(
        TimeSpan.FromSeconds(10), 20, long.MaxValue);
    /// <summary>
    /// Six file starts per minute; long.MaxValue turns off the byte cap.
    /// </summary>
    public GatewaySendRateLimiter FileStartRateLimiter { get; } = new(
        TimeSpan.FromMinutes(1), 6, long.MaxValue);
    /// <summary>
    /// Microphone input allows 100 packets and 256 KiB per second.
    /// </summary>
    public GatewaySendRateLimiter MicrophoneRateLimiter { get; } = new(
        TimeSpan.FromSeconds(1), 100, 256L * 1024);
    public GatewaySendRateLimiter SpokenLanguageRateLimiter { get; } = new(
        TimeSpan.FromMinutes(1), 10, long.MaxValue);
    public GatewayFileUploadState? ActiveFileUpload { get; set; }
    /// <summary>
    /// Shared by control sends, media frames and the audio pump. A media frame that cannot take it
    /// at once is skipped.
    /// </summary>
    public SemaphoreSlim SendLock { get; } = new(1, 1);
    // Outbound audio for this one viewer (server-to-client). Bounded
    // DropOldest so a slow viewer loses its oldest voice instead of growing an
    // unbounded backlog in the jitter buffer; drained by one pump task.
    public Channel<byte[]> AudioOutbox { get; } = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(128)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });
    // Idempotent start gate for the pump: concurrent producers race on the
    // first item and exactly one starts the task.
    public bool TryClaimAudioPumpStart()
    {
        return Interlocked.Exchange(ref audioPumpStarted, 1) == 0;
    }

    // True for exactly one caller per session; gates the single server-side
    // disconnect line.
    public bool TryClaimDisconnectReport()
    {
        return Interlocked.Exchange(ref disconnectReported, 1) == 0;
    }

    public string BrowserDescription { get; init; } = string.Empty;
}

// State of a viewer upload in flight, with a running SHA-256 of the received bytes.
internal sealed class GatewayFileUploadState : IDisposable
{
    public required long TransferId { get; init; }
    public required string FileName { get; init; }
    public required long TotalSize { get; init; }
    public long BytesReceived { get; set; }
    /// <summary>
    /// Owned by this state and released by Dispose.
    /// </summary>
    public IncrementalHash Sha256 { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    public void Dispose()
    {
        Sha256.Dispose();
    }
}

// Sliding-window limiter used per viewer. The byte cap only matters for chat, where
// the server has to re-emit the message to every participant and would otherwise
// let one client amplify traffic across the whole room.
internal sealed class GatewaySendRateLimiter(TimeSpan window, int maxCount, long maxBytes)
{
    private readonly TimeSpan window = window;
    private readonly int maxCount = maxCount;
    private readonly long maxBytes = maxBytes;
    /// <summary>
    /// Starts at default(DateTime), so the first call always opens a fresh window.
    /// </summary>
    private DateTime windowStartUtc;
    private int count;
    private long bytes;

    /// <summary>
    /// The window restarts at the first call after it has elapsed, and the counters reset then. A
    /// refused call consumes nothing. With 10 per 10 s, the 11th call within a window is refused.
    /// </summary>
    public bool TryConsume(long size)
    {
        var now = DateTime.UtcNow;
        if (now - windowStartUtc >= window)
        {
            windowStartUtc = now;
            count = 0;
            bytes = 0;
        }
        if (count + 1 > maxCount || bytes + size > maxBytes)
            return false;
        count++;
        bytes += size;
        return true;
    }
}
