namespace ValraLor.Transcription;

using System;

/// <summary>
/// Console logging for transcription: lifecycle messages always, trace messages only when verbose.
/// </summary>
internal static class TranscriptionLog {
  /// <summary>
  /// Enables the per-speaker trace output.
  /// </summary>
  public static bool Verbose { get; set; }

  /// <summary>
  /// Writes a message that is always logged.
  /// </summary>
  public static void Lifecycle(string message) {
    Console.WriteLine("[TRANSCRIPTION] " + message);
  }

  /// <summary>
  /// Writes a message only when verbose logging is enabled.
  /// </summary>
  public static void Trace(string message) {
    if (Verbose) {
      Console.WriteLine("[TRANSCRIPTION] " + message);
    }
  }

  /// <summary>
  /// Short speaker tag: the room id and the first eight characters of the sender id.
  /// </summary>
  public static string Tag(SpeakerKey key) {
    // Guid.ToString() yields 36 characters, so the slice is always in range.
    return key.RoomId + "/" + key.SenderId.ToString()[..8];
  }
}
