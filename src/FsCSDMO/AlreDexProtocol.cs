namespace FsCSDMO;

/// <summary>
/// Byte 0 of a packet on the audio port.
/// </summary>
internal enum PacketCategory : byte
{
    AUDIO = 3,
}

internal static class AlreDexProtocol
{
    /// <summary>
    /// Action strings; constants so callers can match them in patterns.
    /// </summary>
    public static class Actions
    {
        public const string Kicked = "KICKED";
        public const string Chat = "CHAT";
        public const string ChatTypingStart = "CHAT_TYPING_START";
        public const string ChatTypingStop = "CHAT_TYPING_STOP";
        public const string BroadcastState = "BROADCAST_STATE";
        public const string BroadcastUnavailable = "BROADCAST_UNAVAILABLE";
        public const string BroadcastEnded = "BROADCAST_ENDED";
    }

    /// <summary>
    /// Image types a browser shows inline. PDF is added by the caller, not here.
    /// </summary>
    public static bool IsImageFileName(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp";
}
