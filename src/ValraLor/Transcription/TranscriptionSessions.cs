namespace ValraLor.Transcription;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The coordinator passes only Subtitle.
/// </summary>
internal enum TranslationPurpose {
  Subtitle = 0,
  Chat = 1,
}

/// <summary>
/// Receives speech-gate events for each speaker.
/// </summary>
internal interface ISpeechSink {
  /// <summary>
  /// The tap calls these sequentially for one speaker: begin, audio, end, and removal last.
  /// </summary>
  ValueTask OnSpeechBeginAsync(SpeakerKey speaker);

  /// <summary>
  /// The audio is 16 kHz mono 16-bit signed little-endian PCM.
  /// </summary>
  ValueTask OnSpeechAudioAsync(SpeakerKey speaker, ReadOnlyMemory<byte> pcm);

  /// <summary>
  /// The duration includes pre-roll and trailing silence.
  /// </summary>
  ValueTask OnSpeechEndAsync(SpeakerKey speaker, TimeSpan audioDuration);

  ValueTask OnSpeakerRemovedAsync(SpeakerKey speaker);
}

/// <summary>
/// Receives recognized text from a recognition session.
/// </summary>
internal interface ITranscriptListener {
  /// <summary>
  /// SpeakerState locks its text buffer, so these may arrive on threads other than the audio
  /// worker.
  /// </summary>
  void OnTranscriptDelta(string textFragment);

  void OnTranscriptCompleted(string transcript);

  void OnSessionFailed(string reason);
}

/// <summary>
/// Abstraction over the local speech model backend: recognition sessions and text translation.
/// </summary>
internal interface ITranscriptionBackend : IAsyncDisposable {
  /// <summary>
  /// Opens a recognition session for one speaker; recognized text is reported to the listener.
  /// </summary>
  Task<ITranscriptionSession> OpenTranscriptionSessionAsync(
      string? languageHint,
      string sessionTag,
      ITranscriptListener listener,
      CancellationToken cancellationToken);

  Task<IReadOnlyDictionary<string, string>> TranslateAsync(
      string text,
      string? sourceLanguage,
      IReadOnlyCollection<string> targetLanguages,
      TranslationPurpose purpose,
      CancellationToken cancellationToken);
}

/// <summary>
/// One speaker's open recognition session.
/// </summary>
internal interface ITranscriptionSession : IAsyncDisposable {
  /// <summary>
  /// When this is false, the next speech begin disposes the session and reopens it.
  /// </summary>
  bool IsAlive { get; }

  ValueTask AppendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken cancellationToken);

  /// <summary>
  /// This is called once at the end of each speech segment that was not dropped.
  /// </summary>
  ValueTask CommitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Supplies chat translation context and delivers translated chat messages.
/// </summary>
internal interface IChatTranslationDispatcher {
  ChatTranslationContext GetChatTranslationContext(string roomId, Guid senderId, Guid privateTargetId);

  Task DeliverChatTranslationAsync(
      string roomId,
      Guid senderId,
      Guid chatMessageId,
      Guid privateTargetId,
      string language,
      string text);
}
