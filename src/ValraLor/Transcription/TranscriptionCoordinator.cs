/*
 * Turns speech-gate events into recognition sessions and room subtitles. A speaker's SpeakerState
 * is created when speech begins, and audio is forwarded only while that state exists and the
 * segment is not dropped. The end of speech commits the segment. Recognized text arrives on
 * listener callbacks and is cut into sentences under a lock. Each finished sentence is delivered
 * in the speaker's language and then translated, on a per-speaker chain that keeps order.
 * Transcribed bytes are summed per room and logged when the room closes, and failures are logged
 * at most once per 30 seconds.
 */
namespace ValraLor.Transcription;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Per-room transcription context (speaker's ASR language, the room languages to translate into).
/// </summary>
internal sealed record TranscriptRoomContext(
    string SpeakerLanguage,
    IReadOnlyCollection<string> RoomLanguages);

/// <summary>
/// Supplies room context and delivers transcripts to the room's participants.
/// </summary>
internal interface ITranscriptDispatcher {
  /// <summary>
  /// The coordinator treats a null result as no context: no session is opened, and any queued
  /// delivery for the speaker is skipped.
  /// </summary>
  TranscriptRoomContext? GetRoomContext(string roomId, Guid speakerId);

  /// <summary>
  /// Called with final false for the unfinished tail of a sentence, and with final true for the
  /// settled sentence and each translation of it. All of these share one segmentId.
  /// </summary>
  Task DeliverTranscriptAsync(
      string roomId,
      Guid speakerId,
      string language,
      string text,
      long segmentId,
      bool final);
}

/// <summary>
/// Coordinates speech-gate events with the transcription backend. Per speaker it keeps one
/// recognition session, splits recognized text into sentences, delivers each sentence in the
/// speaker's language and translates it into the room's other languages.
/// </summary>
internal sealed class TranscriptionCoordinator : ISpeechSink {
  /// <summary>
  /// A speaker's unfinished tail is sent at most once per 200 ms, however often text deltas arrive.
  /// </summary>
  private static readonly TimeSpan NonFinalMinimumInterval = TimeSpan.FromMilliseconds(200);
  /// <summary>
  /// Shared by every speaker of this coordinator, so a burst of failures across many speakers still
  /// yields one log line per 30 s.
  /// </summary>
  private static readonly TimeSpan FailureLogMinimumInterval = TimeSpan.FromSeconds(30);

  private readonly ITranscriptionBackend backend;
  private readonly ITranscriptDispatcher dispatcher;
  /// <summary>
  /// Written from many speaker tasks, so it is only read and swapped through Interlocked. Its
  /// starting value of 0 lets the first failure always log.
  /// </summary>
  private long lastFailureLogTicks;
  /// <summary>
  /// An entry is added when speech begins and removed only by OnSpeakerRemovedAsync.
  /// </summary>
  private readonly ConcurrentDictionary<SpeakerKey, SpeakerState> speakers = new();
  private readonly ConcurrentDictionary<string, long> transcribedBytesByRoom =
      new(StringComparer.OrdinalIgnoreCase);

  public TranscriptionCoordinator(ITranscriptionBackend backend, ITranscriptDispatcher dispatcher) {
    this.backend = backend;
    this.dispatcher = dispatcher;
  }

  /// <summary>
  /// The session must be ensured before BeginSegment, because BeginSegment marks the segment
  /// dropped when no session exists.
  /// </summary>
  public async ValueTask OnSpeechBeginAsync(SpeakerKey speaker) {
    var state = this.speakers.GetOrAdd(speaker, key => new SpeakerState(this, key));
    await state.EnsureSessionAsync();
    state.BeginSegment();
  }

  /// <summary>
  /// Audio for a speaker with no state is ignored. Bytes are counted before SendAudioAsync checks
  /// the session, so audio from a dropped segment is counted too.
  /// </summary>
  public async ValueTask OnSpeechAudioAsync(SpeakerKey speaker, ReadOnlyMemory<byte> pcm) {
    if (!this.speakers.TryGetValue(speaker, out var state)) {
      return;
    }

    // For example, a 640-byte frame adds 20 ms of speech to the room total.
    this.transcribedBytesByRoom.AddOrUpdate(speaker.RoomId, pcm.Length, (_, total) => total + pcm.Length);
    await state.SendAudioAsync(pcm);
  }

  public async ValueTask OnSpeechEndAsync(SpeakerKey speaker, TimeSpan audioDuration) {
    if (this.speakers.TryGetValue(speaker, out var state)) {
      await state.EndSegmentAsync();
    }
  }

  /// <summary>
  /// TryRemove lets only one caller obtain the state, so the session is disposed once.
  /// </summary>
  public async ValueTask OnSpeakerRemovedAsync(SpeakerKey speaker) {
    if (this.speakers.TryRemove(speaker, out var state)) {
      await state.CloseAsync();
    }
  }

  /// <summary>
  /// A room with no counted audio logs nothing. For example, 1,920,000 bytes gives 60 s and is
  /// printed as "1.0 minute(s)".
  /// </summary>
  public void OnRoomClosed(string roomId) {
    if (this.transcribedBytesByRoom.TryRemove(roomId, out var bytes) && bytes > 0) {
      // 16 kHz, mono, 16-bit = 32,000 bytes per second.
      var minutes = bytes / 32_000.0 / 60.0;
      Console.WriteLine($"[TRANSCRIPTION] Room {roomId} closed: {minutes:0.0} minute(s) of speech transcribed.");
    }
  }

  private void LogFailureThrottled(string message) {
    var now = DateTime.UtcNow.Ticks;
    var last = Interlocked.Read(ref this.lastFailureLogTicks);
    if (now - last < FailureLogMinimumInterval.Ticks) {
      return;
    }

    // When two threads pass the interval check with the same last value, only the one whose swap
    // succeeds prints.
    if (Interlocked.CompareExchange(ref this.lastFailureLogTicks, now, last) == last) {
      Console.WriteLine("[TRANSCRIPTION] " + message);
    }
  }

  /// <summary>
  /// Appends new text to the in-progress sentence and emits every completed sentence
  /// (terminated by . ! ?) as its own delivery immediately.
  /// </summary>
  private sealed class SpeakerState : ITranscriptListener {
    private readonly TranscriptionCoordinator owner;
    private readonly SpeakerKey key;
    /// <summary>
    /// Null when there was no room context or opening failed; it is replaced when the language
    /// changes or the session dies.
    /// </summary>
    private ITranscriptionSession? session;
    private string? sessionLanguage;
    /// <summary>
    /// Next sentence id. It is only advanced under segmentLock, so ids stay unique and increasing
    /// per speaker.
    /// </summary>
    private long sentenceId;
    /// <summary>
    /// Set when a segment starts without a session, when an append fails, or when the session
    /// fails; only BeginSegment clears it.
    /// </summary>
    private bool segmentDropped;
    // Covers only the local buffer mutation; never held across an await.
    private readonly object segmentLock = new();
    private string segmentText = string.Empty;
    /// <summary>
    /// Guards only the swap of deliveryChain; the deliveries themselves run outside it.
    /// </summary>
    private readonly object deliveryLock = new();
    private Task deliveryChain = Task.CompletedTask;
    private DateTime lastNonFinalSentUtc = DateTime.MinValue;

    public SpeakerState(TranscriptionCoordinator owner, SpeakerKey key) {
      this.owner = owner;
      this.key = key;
    }

    /// <summary>
    /// A live session is kept when there is no context or the language is unchanged, compared
    /// ignoring case. Otherwise the old session is disposed before a new one opens, so a speaker
    /// never holds two.
    /// </summary>
    public async ValueTask EnsureSessionAsync() {
      var context = this.owner.dispatcher.GetRoomContext(this.key.RoomId, this.key.SenderId);
      var current = this.session;
      if (current is not null && current.IsAlive) {
        if (context is null ||
            string.Equals(this.sessionLanguage, context.SpeakerLanguage, StringComparison.OrdinalIgnoreCase)) {
          return;
        }

        TranscriptionLog.Trace(TranscriptionLog.Tag(this.key) + " spoken language changed to " +
            (context.SpeakerLanguage ?? "auto") + ", reopening");
        await current.DisposeAsync();
        this.session = null;
      } else if (this.session is not null) {
        TranscriptionLog.Trace(TranscriptionLog.Tag(this.key) + " previous session is dead, reopening");
        await this.session.DisposeAsync();
        this.session = null;
      }

      if (context is null) {
        return;
      }

      // Opening gets 20 s. A failure leaves session null, so the segment is dropped, and the next
      // speech begin tries again.
      try {
        using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        this.session = await this.owner.backend.OpenTranscriptionSessionAsync(
            context.SpeakerLanguage, TranscriptionLog.Tag(this.key), this, connectCts.Token);
        this.sessionLanguage = context.SpeakerLanguage;
      } catch (Exception exception) {
        TranscriptionLog.Lifecycle(TranscriptionLog.Tag(this.key) + " could not open a recognition session: " +
            exception.Message);
        this.owner.LogFailureThrottled("Could not open a recognition session (" + exception.Message +
            "); subtitles stay off until it recovers.");
      }
    }

    /// <summary>
    /// Any unfinished text still pending from earlier is discarded here.
    /// </summary>
    public void BeginSegment() {
      lock (this.segmentLock) {
        this.segmentText = string.Empty;
        this.segmentDropped = this.session is null;
      }
    }

    public async ValueTask SendAudioAsync(ReadOnlyMemory<byte> pcm) {
      // The field is read once, so the null check and the append use the same session.
      var current = this.session;
      if (current is null || this.segmentDropped) {
        return;
      }

      try {
        await current.AppendAudioAsync(pcm, CancellationToken.None);
      } catch (Exception exception) {
        // The rest of the segment is skipped, and EndSegmentAsync then does not commit it.
        this.segmentDropped = true;
        this.owner.LogFailureThrottled("Recognition session lost mid-segment (" + exception.Message + ").");
      }
    }

    public async ValueTask EndSegmentAsync() {
      var current = this.session;
      if (current is null || this.segmentDropped) {
        return;
      }

      // A failed commit is only logged; the segment's text is not retried.
      try {
        await current.CommitAsync(CancellationToken.None);
      } catch (Exception exception) {
        this.owner.LogFailureThrottled("Could not commit a speech segment (" + exception.Message + ").");
      }
    }

    public async ValueTask CloseAsync() {
      if (this.session is not null) {
        await this.session.DisposeAsync();
        this.session = null;
      }
    }

    /// <summary>
    /// For example, if the splitter returns one sentence while sentenceId is 4, that sentence goes
    /// out as #4 and the remaining tail is sent non-final as #5.
    /// </summary>
    void ITranscriptListener.OnTranscriptDelta(string textFragment) {
      string tail;
      long tailId;
      var completed = new List<(string Text, long Id)>();
      bool nonFinalDue;
      // Buffer and id updates happen under the lock; deliveries are queued only after it is
      // released.
      lock (this.segmentLock) {
        this.segmentText = SentenceSplitter.Append(this.segmentText, textFragment);
        // Sentence boundary(s) in this fragment: take any completed sentence as its own
        // delivery now, and keep only the unfinished remainder.
        foreach (var sentence in SentenceSplitter.TakeCompletedSentences(ref this.segmentText)) {
          completed.Add((sentence, this.sentenceId++));
        }

        // A very long run without a terminator is delivered as a sentence of its own.
        if (this.segmentText.Length >= SentenceSplitter.MaximumPendingLength) {
          completed.Add((this.segmentText.Trim(), this.sentenceId++));
          this.segmentText = string.Empty;
        }

        tail = this.segmentText;
        // This is the id the sentence will get once it completes, so the later final delivery
        // replaces the partial one under the same id.
        tailId = this.sentenceId;
        var now = DateTime.UtcNow;
        nonFinalDue = tail.Length > 0 && now - this.lastNonFinalSentUtc >= NonFinalMinimumInterval;
        if (nonFinalDue) {
          this.lastNonFinalSentUtc = now;
        }
      }

      foreach (var (text, id) in completed) {
        TranscriptionLog.Trace($"{TranscriptionLog.Tag(this.key)} sentence #{id} settled ({text.Length} chars), translating");
        this.EnqueueDelivery(() => this.DeliverCompletedAsync(text, id));
      }

      if (tail.Length > 0 && nonFinalDue) {
        this.EnqueueDelivery(
            () => this.DeliverSourceLanguageAsync(tail, tailId, final: false));
      }
    }

    /// <summary>
    /// Flushes the remaining tail as a final sentence. An id is used up even when the tail is
    /// empty.
    /// </summary>
    void ITranscriptListener.OnTranscriptCompleted(string transcript) {
      string tail;
      long id;
      lock (this.segmentLock) {
        tail = this.segmentText.Trim();
        this.segmentText = string.Empty;
        id = this.sentenceId++;
      }

      if (tail.Length > 0) {
        this.EnqueueDelivery(() => this.DeliverCompletedAsync(tail, id));
      }
    }

    // Deliveries run one after another so subtitles reach the room in order.
    private void EnqueueDelivery(Func<Task> delivery) {
      // ContinueWith with an async lambda yields a nested task; Unwrap makes the next delivery
      // wait for this one to finish, not just to start. Exceptions are caught so one failure does
      // not stop later deliveries.
      lock (this.deliveryLock) {
        this.deliveryChain = this.deliveryChain.ContinueWith(async _ => {
          try {
            await delivery();
          } catch (Exception exception) {
            this.owner.LogFailureThrottled($"Transcript delivery failed ({exception.Message}).");
          }
        }, TaskScheduler.Default).Unwrap();
      }
    }

    /// <summary>
    /// The session is not replaced here; the next speech begin reopens it once IsAlive reports
    /// false.
    /// </summary>
    void ITranscriptListener.OnSessionFailed(string reason) {
      this.segmentDropped = true;
      this.owner.LogFailureThrottled($"Recognition session for room {this.key.RoomId} failed: {reason}. " +
          "Subtitles stay off until it recovers; the room is not notified.");
    }

    private async Task DeliverSourceLanguageAsync(string text, long id, bool final) {
      try {
        // The context is read again at delivery time, so a speaker who has left the room is
        // skipped. A null speaker language is sent as an empty string.
        var context = this.owner.dispatcher.GetRoomContext(this.key.RoomId, this.key.SenderId);
        if (context is null) {
          return;
        }

        await this.owner.dispatcher.DeliverTranscriptAsync(
            this.key.RoomId, this.key.SenderId, context.SpeakerLanguage ?? "", text, id, final);
      } catch (Exception exception) {
        this.owner.LogFailureThrottled($"Transcript delivery failed ({exception.Message}).");
      }
    }

    private async Task DeliverCompletedAsync(string transcript, long id) {
      // The source text goes out first, so a translation failure still leaves the subtitle
      // delivered.
      await this.DeliverSourceLanguageAsync(transcript, id, final: true);
      try {
        var context = this.owner.dispatcher.GetRoomContext(this.key.RoomId, this.key.SenderId);
        if (context is null) {
          return;
        }

        // For example, room languages en, de and fr with speaker language en give the targets de
        // and fr.
        var targets = context.RoomLanguages
            .Where(language => !string.Equals(
                language,
                context.SpeakerLanguage,
                StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (targets.Count == 0) {
          return;
        }

        using var translateCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // All targets are translated in one call with a 20 s limit; a language missing from the
        // result is not delivered.
        var translations = await this.owner.backend.TranslateAsync(
            transcript, context.SpeakerLanguage, targets, TranslationPurpose.Subtitle,
            translateCts.Token);
        foreach (var language in targets) {
          if (translations.TryGetValue(language, out var translated)) {
            await this.owner.dispatcher.DeliverTranscriptAsync(
                this.key.RoomId, this.key.SenderId, language, translated, id, final: true);
          }
        }
      } catch (Exception exception) {
        this.owner.LogFailureThrottled(
            $"Translation failed ({exception.Message}); the source-language subtitle was still delivered.");
      }
    }
  }
}
