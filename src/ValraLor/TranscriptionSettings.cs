/*
 * Transcription options as built by ServerSettings.LoadTranscriptionSettings. Initializers hold
 * the same defaults that method falls back to, and it checks the ranges only when Enabled is true.
 */
namespace ValraLor;

internal sealed class TranscriptionSettings
{
    public bool Enabled { get; init; }
    public string Backend { get; init; } = "OpenAI";
    public string ApiKey { get; init; } = string.Empty;
    public string BaseUrl { get; init; } = "https://api.openai.com/v1";
    public string TranscriptionModel { get; init; } = "gpt-live-transcribe";
    public string TranslationModel { get; init; } = "gpt-4.1-mini";
    public string ProxyUrl { get; init; } = string.Empty;
    public int VoiceActivityThresholdRms { get; init; } = 250;
    public int PreRollMilliseconds { get; init; } = 500;
    public int UtteranceSilenceMilliseconds { get; init; } = 1500;
}
