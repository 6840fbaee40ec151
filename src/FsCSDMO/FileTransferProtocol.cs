/*
 * Builds and checks the binary packets of a file transfer. Every Create method goes through
 * CreatePacket, which sizes the array and fills the shared 10-byte header; the method then writes
 * its own body after that header. Parsing checks the same header through TryGetCommand and
 * TryGetTransferId. Only Start has a body parser here, so a caller reads Chunk and End bodies from
 * byte 10 onward. Strings are written by WriteString and read by TryReadString as length-prefixed
 * UTF-8, and both advance a span passed by ref.
 */
using System.Buffers.Binary;
using System.Text;

namespace FsCSDMO;

/// <summary>
/// Values are explicit because they travel in byte 1 of a file-transfer packet.
/// </summary>
internal enum FileTransferCommand : byte
{
    Start = 1,
    Chunk = 2,
    End = 3,
    Cancel = 4,
}

internal sealed class FileTransferStart
{
    public long TransferId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string SenderName { get; init; } = string.Empty;
    public long TotalSize { get; init; }
}

/// <summary>
/// File-transfer packet, integers little-endian: [0] 4, [1] command, [2-9] transfer id, then
/// Start: total size (int64), u16 length + UTF-8 sender name, u16 length + UTF-8 file name;
/// Chunk: the data; End: the 32-byte SHA-256 of the file; Cancel: nothing.
/// </summary>
internal static class FileTransferProtocol
{
    private const byte PacketType = 4;
    /// <summary>
    /// The header is 1 type byte, 1 command byte and an 8-byte transfer id.
    /// </summary>
    private const int HeaderLength = 10;

    public static bool TryGetCommand(byte[] data, out FileTransferCommand command)
    {
        command = default;
        if (data == null || data.Length < HeaderLength || data[0] != PacketType)
            return false;
        // The cast is stored before the check, so an unknown command byte such as 7 leaves command
        // set to 7 while the method returns false.
        command = (FileTransferCommand)data[1];
        return Enum.IsDefined(command);
    }

    /// <summary>
    /// This does not look at the command byte, so it yields an id even for a packet whose command
    /// TryGetCommand rejects.
    /// </summary>
    public static bool TryGetTransferId(byte[] data, out long transferId)
    {
        transferId = 0;
        if (data == null || data.Length < HeaderLength || data[0] != PacketType)
            return false;
        transferId = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(2, 8));
        return true;
    }

    public static bool TryParseStart(byte[] data, out FileTransferStart? start)
    {
        start = null;
        if (!TryGetCommand(data, out FileTransferCommand command) || command != FileTransferCommand.Start
            || !TryGetTransferId(data, out long transferId))
            return false;

        ReadOnlySpan<byte> rest = data.AsSpan(HeaderLength);
        // Fewer than 8 bytes after the header cannot hold the total size.
        if (rest.Length < 8)
            return false;
        long totalSize = BinaryPrimitives.ReadInt64LittleEndian(rest);
        rest = rest.Slice(8);
        // Short-circuiting reads the sender before the file name, matching the order CreateStart
        // writes them. rest.Length != 0 rejects trailing bytes, so the packet must be exactly as
        // long as CreateStart makes it.
        if (!TryReadString(ref rest, out string senderName) || !TryReadString(ref rest, out string fileName) || rest.Length != 0)
            return false;

        start = new FileTransferStart
        {
            TransferId = transferId,
            FileName = fileName,
            SenderName = senderName,
            TotalSize = totalSize,
        };
        return true;
    }

    public static byte[] CreateStart(long transferId, string senderName, string fileName, long totalSize)
    {
        byte[] sender = Encoding.UTF8.GetBytes(senderName);
        byte[] name = Encoding.UTF8.GetBytes(fileName);
        // For sender "ab" and file "x.txt", the body is 8 + 2 + 2 + 2 + 5 = 19 bytes, giving a
        // 29-byte packet. The lengths are UTF-8 byte counts, not character counts.
        byte[] packet = CreatePacket(FileTransferCommand.Start, transferId, 8 + 2 + sender.Length + 2 + name.Length);
        Span<byte> span = packet.AsSpan(HeaderLength);
        BinaryPrimitives.WriteInt64LittleEndian(span, totalSize);
        span = span.Slice(8);
        WriteString(ref span, sender);
        WriteString(ref span, name);
        return packet;
    }

    public static byte[] CreateChunk(long transferId, ReadOnlySpan<byte> chunk)
    {
        // The chunk has no length prefix, so its size is simply the packet length minus 10.
        byte[] packet = CreatePacket(FileTransferCommand.Chunk, transferId, chunk.Length);
        chunk.CopyTo(packet.AsSpan(HeaderLength));
        return packet;
    }

    public static byte[] CreateEnd(long transferId, byte[] sha256)
    {
        // The body length follows the array passed in, so a 32-byte hash gives a 42-byte packet.
        byte[] packet = CreatePacket(FileTransferCommand.End, transferId, sha256.Length);
        sha256.CopyTo(packet, HeaderLength);
        return packet;
    }

    /// <summary>
    /// A header-only packet of exactly 10 bytes, which is the minimum TryGetCommand accepts.
    /// </summary>
    public static byte[] CreateCancel(long transferId) =>
        CreatePacket(FileTransferCommand.Cancel, transferId, 0);

    private static byte[] CreatePacket(FileTransferCommand command, long transferId, int bodyLength)
    {
        // A new array is zero-filled, and each caller fills the body starting at HeaderLength.
        byte[] packet = new byte[HeaderLength + bodyLength];
        packet[0] = PacketType;
        packet[1] = (byte)command;
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(2, 8), transferId);
        return packet;
    }

    /// <summary>
    /// Example: bytes 03 00 'a' 'b' 'c' give length 3, value "abc", and a span advanced by 5. On
    /// failure the span is left unchanged. Invalid UTF-8 is decoded with replacement characters
    /// rather than throwing.
    /// </summary>
    private static bool TryReadString(ref ReadOnlySpan<byte> span, out string value)
    {
        value = string.Empty;
        if (span.Length < 2)
            return false;
        int length = BinaryPrimitives.ReadUInt16LittleEndian(span);
        if (span.Length < 2 + length)
            return false;
        value = Encoding.UTF8.GetString(span.Slice(2, length));
        span = span.Slice(2 + length);
        return true;
    }

    private static void WriteString(ref Span<byte> span, byte[] bytes)
    {
        // This relies on the caller having sized the span for 2 + bytes.Length, which CreateStart
        // does when it builds the packet.
        BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)bytes.Length);
        bytes.CopyTo(span.Slice(2));
        span = span.Slice(2 + bytes.Length);
    }
}
