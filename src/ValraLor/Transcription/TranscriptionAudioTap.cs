namespace ValraLor.Transcription;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;

/// <summary>
/// Receives live TRANSCRIPTION_AUDIO frames synchronously from the room's audio fan-out
/// and feeds the transcription pipeline through one worker task per speaker. Each speaker
/// has its own bounded channel of 128 frames; overflow drops the oldest frame, so the
/// room's audio path is never blocked.
/// </summary>
internal sealed class TranscriptionAudioTap {
  private const int SpeakerQueueCapacity = 128;

  private readonly ISpeechSink sink;
  private readonly int voiceActivityThresholdRms;
  private readonly int preRollBytes;
  private readonly int utteranceSilenceBytes;
  private readonly ConcurrentDictionary<SpeakerKey, SpeakerPipeline> speakers = new();

  public TranscriptionAudioTap(
      ISpeechSink sink,
      int voiceActivityThresholdRms,
      int preRollMilliseconds,
      int utteranceSilenceMilliseconds) {
    this.sink = sink;
    this.voiceActivityThresholdRms = voiceActivityThresholdRms;
    this.preRollBytes = MillisecondsToBytes(preRollMilliseconds);
    this.utteranceSilenceBytes = MillisecondsToBytes(utteranceSilenceMilliseconds);
  }

  /// <summary>
  /// Queues one audio frame for its speaker's pipeline.
  /// </summary>
  /// <param name="packet">A TRANSCRIPTION_AUDIO datagram: 1-byte type, then 16 kHz mono
  /// 16-bit signed little-endian PCM.</param>
  public void Ingest(string roomId, Guid senderId, byte[] packet) {
    // A packet needs the type byte plus at least one whole 16-bit sample. Shorter packets are
    // dropped before any pipeline exists, so they never create a speaker.
    if (packet.Length < 3) {
      return;
    }

    var key = new SpeakerKey(roomId, senderId);
    // The first frame from a speaker creates that speaker's pipeline and starts its worker task.
    var pipeline = this.speakers.GetOrAdd(key, addedKey => new SpeakerPipeline(this, addedKey));
    // The pipeline gets its own array without the type byte, so it never reads from the caller's
    // packet buffer.
    var pcm = new byte[packet.Length - 1];
    Buffer.BlockCopy(packet, 1, pcm, 0, pcm.Length);
    pipeline.Enqueue(pcm);
  }

  public void RemoveSpeaker(string roomId, Guid senderId) {
    // The pipeline leaves the map itself once its worker has reported the removal; until then a
    // returning speaker's frames are discarded, and the next ones start a fresh pipeline.
    if (this.speakers.TryGetValue(new SpeakerKey(roomId, senderId), out var pipeline)) {
      pipeline.Complete();
    }
  }

  /// <summary>
  /// Tears down every speaker of a room being cleaned up entirely (see caller).
  /// </summary>
  public void ClearRoom(string roomId) {
    // Enumerating the keys of a ConcurrentDictionary tolerates removals during the loop. Room ids
    // match case-insensitively, like the coordinator's per-room totals.
    foreach (var key in this.speakers.Keys) {
      if (string.Equals(key.RoomId, roomId, StringComparison.OrdinalIgnoreCase) &&
          this.speakers.TryGetValue(key, out var pipeline)) {
        pipeline.Complete();
      }
    }
  }

  private static int MillisecondsToBytes(int milliseconds) {
    // 16 kHz, mono, 16-bit = 32,000 bytes per second.
    var bytes = (int)((long)milliseconds * 32_000 / 1000);
    return bytes + (bytes & 1);  // keep whole 16-bit samples
  }

  private sealed class SpeakerPipeline {
    private readonly TranscriptionAudioTap owner;
    private readonly SpeakerKey key;
    private readonly Channel<byte[]> queue;
    private readonly Queue<byte[]> preRollBuffer = new();
    private int preRollBufferedBytes;
    private bool gateOpen;
    private long quietBytes;          // consecutive below-threshold audio in the current segment
    private long segmentBytes;
    private int peakRmsInWindow;     // peak over the 1 s trace window, verbose only
    private bool voicedInWindow;
    private DateTime lastLevelTraceUtc = DateTime.MinValue;

    public SpeakerPipeline(TranscriptionAudioTap owner, SpeakerKey key) {
      this.owner = owner;
      this.key = key;
      this.queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(SpeakerQueueCapacity) {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.DropOldest,
      });
      // The worker runs until the channel is completed and drained, or until a failure ends it.
      _ = Task.Run(this.RunAsync);
    }

    public void Enqueue(byte[] pcm) {
      // With DropOldest this write only fails after Complete, and the frame is then discarded.
      this.queue.Writer.TryWrite(pcm);
    }

    public void Complete() {
      // Completing lets RunAsync drain the queued frames, close any open segment and then report
      // the removal to the sink.
      this.queue.Writer.TryComplete(null);
    }

    private async Task RunAsync() {
      try {
        await foreach (var pcm in this.queue.Reader.ReadAllAsync()) {
          await this.ProcessPacketAsync(pcm);
        }

        // A speaker removed mid-speech still gets an end event, so the backend commits the
        // segment.
        if (this.gateOpen) {
          await this.CloseSegmentAsync();
        }

        await this.owner.sink.OnSpeakerRemovedAsync(this.key);
      } catch (Exception error) {
        // A pipeline failure must never affect the room's live audio fan-out. The sink still
        // hears of the removal, so the speaker's state and recognition session are closed.
        try { await this.owner.sink.OnSpeakerRemovedAsync(this.key); } catch { }
        Console.Error.WriteLine($"[TRANSCRIPTION] Speaker pipeline for {this.key.SenderId} in room {this.key.RoomId} " +
            $"stopped: {error.Message}");
      } finally {
        this.owner.speakers.TryRemove(KeyValuePair.Create(this.key, this));
      }
    }

    private async ValueTask ProcessPacketAsync(byte[] pcm) {
      var rms = ComputeRms(pcm);
      var voiced = rms >= this.owner.voiceActivityThresholdRms;
      this.TraceLevel(rms, voiced);

      if (!this.gateOpen) {
        if (!voiced) {
          // Silence before speech is kept as a short pre-roll so quiet speech onsets
          // are not cut off.
          this.preRollBuffer.Enqueue(pcm);
          this.preRollBufferedBytes += pcm.Length;
          // This drops the oldest frames until the total fits, but always keeps at least one.
          // Example: 640-byte frames with a 9,600-byte pre-roll keep 15 frames.
          while (this.preRollBufferedBytes > this.owner.preRollBytes && this.preRollBuffer.Count > 1) {
            this.preRollBufferedBytes -= this.preRollBuffer.Dequeue().Length;
          }

          return;
        }

        this.gateOpen = true;
        this.quietBytes = 0;
        this.segmentBytes = 0;
        TranscriptionLog.Trace(TranscriptionLog.Tag(this.key) + " gate OPEN (speech started)");
        await this.owner.sink.OnSpeechBeginAsync(this.key);
        while (this.preRollBuffer.TryDequeue(out var buffered)) {
          await this.ForwardAsync(buffered);
        }

        this.preRollBufferedBytes = 0;
      }

      // Quiet frames after speech are still forwarded, so trailing silence up to the close
      // threshold is part of the segment.
      await this.ForwardAsync(pcm);

      if (voiced) {
        this.quietBytes = 0;
      } else {
        this.quietBytes += pcm.Length;
        // Example: with 640-byte frames and a 25,600-byte threshold, the gate closes after 40
        // consecutive quiet frames.
        if (this.quietBytes >= this.owner.utteranceSilenceBytes) {
          await this.CloseSegmentAsync();
        }
      }
    }

    private void TraceLevel(int rms, bool voiced) {
      if (!TranscriptionLog.Verbose) {
        return;
      }

      this.peakRmsInWindow = Math.Max(this.peakRmsInWindow, rms);
      this.voicedInWindow |= voiced;
      var now = DateTime.UtcNow;
      // The first call only starts the window and logs nothing.
      if (this.lastLevelTraceUtc == DateTime.MinValue) {
        this.lastLevelTraceUtc = now;
      }

      if (now - this.lastLevelTraceUtc < TimeSpan.FromSeconds(1)) {
        return;
      }

      TranscriptionLog.Trace($"{TranscriptionLog.Tag(this.key)} audio in: peak RMS {this.peakRmsInWindow} " +
          $"(threshold {this.owner.voiceActivityThresholdRms}), {(this.voicedInWindow ? "speech detected" : "below threshold - nothing sent")}");
      this.lastLevelTraceUtc = now;
      this.peakRmsInWindow = 0;
      this.voicedInWindow = false;
    }

    private async ValueTask ForwardAsync(byte[] pcm) {
      this.segmentBytes += pcm.Length;
      await this.owner.sink.OnSpeechAudioAsync(this.key, pcm);
    }

    private async ValueTask CloseSegmentAsync() {
      this.gateOpen = false;
      // The segment size includes pre-roll and trailing silence. Example: 64,000 bytes gives 2.0
      // s.
      var duration = TimeSpan.FromSeconds(this.segmentBytes / 32_000.0);
      TranscriptionLog.Trace($"{TranscriptionLog.Tag(this.key)} gate CLOSED after {duration.TotalSeconds:0.0} s");
      this.segmentBytes = 0;
      this.quietBytes = 0;
      await this.owner.sink.OnSpeechEndAsync(this.key, duration);
    }

    private static int ComputeRms(byte[] pcm) {
      // An odd trailing byte is ignored.
      var sampleCount = pcm.Length / 2;
      if (sampleCount == 0) {
        return 0;
      }

      long sumSquares = 0;
      for (var index = 0; index + 1 < pcm.Length; index += 2) {
        // The low byte comes first, and the cast to short restores the sign.
        var sample = (short)(pcm[index] | (pcm[index + 1] << 8));
        sumSquares += (long)sample * sample;
      }

      // Example: a constant sample of 1,000 gives an RMS of 1,000.
      return (int)Math.Sqrt(sumSquares / (double)sampleCount);
    }
  }
}
