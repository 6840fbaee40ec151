namespace ValraLor.Transcription;

/// <summary>
/// Identifies one speaker within one room. Room ids compare case-insensitively.
/// </summary>
internal readonly record struct SpeakerKey(string RoomId, Guid SenderId)
{
    public bool Equals(SpeakerKey other)
        => SenderId == other.SenderId && string.Equals(RoomId, other.RoomId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hashes RoomId with the same ignore-case comparer as Equals, so equal keys hash alike.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(RoomId), SenderId);
}
