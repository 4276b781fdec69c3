// Stand-in for the NAudio.Wave members that Lorbeza.Service.WasapiCapture calls (see CoreAudioApi.cs).
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public enum WaveFormatEncoding
{
    Pcm = 1,
    IeeeFloat = 3,
    Extensible = 0xFFFE,
}

public class WaveFormat
{
    /// <summary>
    /// No argument is checked here, unlike NAudio, which throws for a channel count below 1.
    /// </summary>
    public WaveFormat(int rate, int bits, int channels)
        : this(WaveFormatEncoding.Pcm, rate, bits, channels)
    {
    }

    private WaveFormat(WaveFormatEncoding encoding, int rate, int bits, int channels)
    {
        Encoding = encoding;
        SampleRate = rate;
        BitsPerSample = bits;
        Channels = channels;
    }

    public WaveFormatEncoding Encoding { get; }
    public int SampleRate { get; }
    public int BitsPerSample { get; }
    public int Channels { get; }

    public static WaveFormat CreateIeeeFloatWaveFormat(int sampleRate, int channels) =>
        new(WaveFormatEncoding.IeeeFloat, sampleRate, 32, channels);

    public override bool Equals(object? obj) =>
        obj is WaveFormat other && (Encoding, SampleRate, BitsPerSample, Channels) == (other.Encoding, other.SampleRate, other.BitsPerSample, other.Channels);

    public override int GetHashCode() => HashCode.Combine(Encoding, SampleRate, BitsPerSample, Channels);
}

public class WaveInEventArgs : EventArgs
{
    public WaveInEventArgs(byte[] buffer, int bytes)
    {
        Buffer = buffer;
        BytesRecorded = bytes;
    }

    public byte[] Buffer { get; }
    public int BytesRecorded { get; }
}

public class StoppedEventArgs : EventArgs
{
    public StoppedEventArgs(Exception? exception = null) => Exception = exception;

    public Exception? Exception { get; }
}

public class WasapiLoopbackCapture : WasapiCapture
{
    public WasapiLoopbackCapture(MMDevice device)
        : base(device)
    {
    }
}
