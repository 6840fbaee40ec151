namespace ValraLor.Transcription;

/// <summary>
/// Converts 16 kHz PCM to the 24 kHz PCM the transcription service requires -
/// with linear interpolation and continuous phase across chunks.
/// </summary>
internal sealed class PcmUpsampler
{
    public const int TargetSampleRate = 24000;

    /// <summary>
    /// 2^32 × 16000 / 24000 = 2863311530, rounded down. Each output sample advances 2/3 of a source
    /// sample, so 2 inputs give 3 outputs.
    /// </summary>
    private const long StepFixed = ((long)16000 << 32) / TargetSampleRate; // = 2/3 in 32.32 fixed point

    private short _previousSample;
    private bool _hasPreviousSample;
    private long _phaseFixed;

    public byte[] Upsample(ReadOnlySpan<byte> pcm16k)
    {
        var sourceSamples = pcm16k.Length / 2;
        if (sourceSamples == 0)
        {
            return Array.Empty<byte>();
        }

        // Upper bound with slack for the carried phase: 320 samples allow (480 + 4) × 2 = 968
        // bytes, later trimmed to the bytes written.
        var output = new byte[((sourceSamples * 3 / 2) + 4) * 2];
        var written = 0;

        // The virtual source is [previous (if any), current chunk...]; interpolation
        // between virtual[k] and virtual[k+1] is valid while k+1 stays within bounds.
        var virtualCount = sourceSamples + (_hasPreviousSample ? 1 : 0);
        while ((_phaseFixed >> 32) < virtualCount - 1)
        {
            var index = (int)(_phaseFixed >> 32);
            var current = GetVirtualSample(pcm16k, index);
            var next = GetVirtualSample(pcm16k, index + 1);
            var fraction = _phaseFixed & 0xFFFFFFFFL;
            // The fraction is below 1, so the result lies between current and next and fits a
            // short.
            var value = (short)(current + (((next - current) * fraction) >> 32));

            output[written++] = (byte)(value & 0xFF);
            output[written++] = (byte)((value >> 8) & 0xFF);
            _phaseFixed += StepFixed;
        }

        // Carry the leftover phase into the next chunk (relative to its start,
        // which is the current chunk's last sample).
        _phaseFixed -= (long)(virtualCount - 1) << 32;
        // An odd trailing byte is ignored. The last sample anchors interpolation at the next
        // chunk's start.
        _previousSample = ReadSample(pcm16k, sourceSamples - 1);
        _hasPreviousSample = true;
        Array.Resize(ref output, written);
        return output;
    }

    private short GetVirtualSample(ReadOnlySpan<byte> pcm, int virtualIndex)
    {
        if (_hasPreviousSample)
        {
            return virtualIndex == 0 ? _previousSample : ReadSample(pcm, virtualIndex - 1);
        }

        return ReadSample(pcm, virtualIndex);
    }

    private static short ReadSample(ReadOnlySpan<byte> pcm, int sampleIndex)
        => (short)(pcm[sampleIndex * 2] | (pcm[sampleIndex * 2 + 1] << 8));
}
