using System.Buffers.Binary;

namespace FsCSDMO;

/// <summary>
/// Values are explicit because they travel in byte 2 of a Media-V2 frame.
/// </summary>
internal enum MediaKind : byte
{
    Video = 1,
    ScreenShare = 3,
    /// <summary>Screen frames from a browser sharer; the same kind as ScreenShare.</summary>
    Screen = ScreenShare,
    Camera = 4,
    ScreenShareCamera = 5,
}

internal readonly struct MediaFrameHeader
{
    public MediaKind Kind { get; init; }
    public Guid SenderId { get; init; }
    public long MediaRevision { get; init; }
    public int PayloadLength { get; init; }
}

/// <summary>
/// Media-V2 frame, integers little-endian: [0] 5, [1] version 1, [2] kind, [3] flags,
/// [4-19] sender id, [20-27] revision, [28-35] sequence, [36-43] timestamp (Unix ms),
/// [44-47] payload length, [48] codec (0), [49..] payload.
/// </summary>
internal static class MediaV2Protocol
{
    private const byte PacketType = 5;
    private const byte Version = 1;
    private const int HeaderLength = 49;

    public static bool TryParseHeader(byte[] data, out MediaFrameHeader header)
    {
        header = default;
        if (data == null || data.Length < HeaderLength || data[0] != PacketType)
            return false;

        int payloadLength = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(44, 4));
        if (payloadLength != data.Length - HeaderLength)
            return false;

        header = new MediaFrameHeader
        {
            Kind = (MediaKind)data[2],
            SenderId = new Guid(data.AsSpan(4, 16)),
            MediaRevision = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(20, 8)),
            PayloadLength = payloadLength,
        };
        return true;
    }

    public static byte[] CreateFrame(MediaKind kind, Guid senderId, long revision, ulong sequence, ReadOnlySpan<byte> payload, int flags = 0)
    {
        byte[] frame = new byte[HeaderLength + payload.Length];
        Span<byte> span = frame;
        span[0] = PacketType;
        span[1] = Version;
        span[2] = (byte)kind;
        span[3] = (byte)flags;
        senderId.TryWriteBytes(span.Slice(4, 16));
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(20, 8), revision);
        BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(28, 8), sequence);
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(36, 8), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(44, 4), payload.Length);
        span[48] = 0;
        payload.CopyTo(span.Slice(HeaderLength));
        return frame;
    }

    /// <summary>
    /// Rewrites the sender id in place; the caller has parsed the header first.
    /// </summary>
    public static void OverwriteSenderId(byte[] data, Guid senderId) =>
        senderId.TryWriteBytes(data.AsSpan(4, 16));
}
