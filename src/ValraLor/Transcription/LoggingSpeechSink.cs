/*
 * Implements the speech sink by ignoring speech start, audio chunks and speaker removal, and
 * printing one console line for each utterance that ends.
 */
namespace ValraLor.Transcription;

/// <summary>
/// Sink that writes the end of each detected utterance to the console.
/// </summary>
internal sealed class LoggingSpeechSink : ISpeechSink
{
    public ValueTask OnSpeechBeginAsync(SpeakerKey speaker)
        => ValueTask.CompletedTask;

    public ValueTask OnSpeechAudioAsync(SpeakerKey speaker, ReadOnlyMemory<byte> pcm)
        => ValueTask.CompletedTask;

    public ValueTask OnSpeechEndAsync(SpeakerKey speaker, TimeSpan audioDuration)
    {
        // The duration is printed in seconds with one decimal, so 2.46 s shows as "2.5".
        Console.WriteLine($"[TRANSCRIPTION] Speech detected: room {speaker.RoomId}, " +
            $"sender {speaker.SenderId}, {audioDuration.TotalSeconds:0.0} s");
        return ValueTask.CompletedTask;
    }

    public ValueTask OnSpeakerRemovedAsync(SpeakerKey speaker)
        => ValueTask.CompletedTask;
}
