/*
 * Holds one client's socket, stream and media-routing state, next to the serialized DTO data. With
 * opt-in JSON serialization only members that carry an explicit property attribute are written.
 * The members marked ignored are the live connection objects, and they never go into a payload.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Channels;
using FsCSDMO;
using Newtonsoft.Json;

namespace ValraLor;

[JsonObject(MemberSerialization.OptIn)]
internal sealed class ClientConnection : FSCommunicationDTO
{
    /// <summary>
    /// These are plain int fields because, unlike properties, they can be passed by ref to atomic
    /// helpers such as Interlocked.
    /// </summary>
    [JsonIgnore]
    public int CleanupStarted;
    [JsonIgnore]
    public int MediaSendLoopStarted;
    [JsonIgnore]
    public TcpClient? Client { get; set; }
    [JsonIgnore]
    public bool ExplicitDisconnectRequested { get; set; }
    [JsonIgnore]
    public bool LeavesRoomOpen { get; set; }
    [JsonIgnore]
    public string? LastOwnedRoomsSignature { get; set; }
    [JsonIgnore]
    public string? RemoteAddress { get; set; }
    [JsonIgnore]
    public Stream Stream { get; set; } = Stream.Null;
    /// <summary>
    /// The initial and maximum count of 1 lets only one holder use Stream at a time, and it can be
    /// awaited asynchronously.
    /// </summary>
    [JsonIgnore]
    public SemaphoreSlim StreamLock { get; } = new(1, 1);
    [JsonIgnore]
    public string AudioTokenSecret { get; set; } = string.Empty;
    public bool MicrophoneOn { get; set; } = true;
    public bool SpeakerOn { get; set; } = true;
    /// <summary>
    /// Each media source id gets its own channel of byte buffers waiting to be sent to this client.
    /// </summary>
    [JsonIgnore]
    public ConcurrentDictionary<Guid, Channel<byte[]>> MediaOutboxBySource { get; } = new();
    [JsonIgnore]
    public CancellationTokenSource MediaSendLoopCancellation { get; } = new();
}
