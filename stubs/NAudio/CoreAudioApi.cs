// Stand-in for the NAudio.Wasapi members that Lorbeza.Service.WasapiCapture calls; built in place of
// the package when not on Windows. The capture devices are the PCM16 WAV files in the folder named by
// LORBEZA_AUDIO_DEVICES (file name = device name); the render devices, for loopback capture, are those
// in its "loopback" subfolder. A recording streams its file in real time, then silence.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
}

public enum DeviceState
{
    Active = 1,
}

public enum Role
{
    Console,
}

public enum AudioClientShareMode
{
    Shared,
}

public sealed class MMDevice
{
    private readonly Lazy<(WaveFormat Format, byte[] Data)> _file;

    internal MMDevice(string path)
    {
        FilePath = path;
        _file = new Lazy<(WaveFormat, byte[])>(Read);
    }

    internal string FilePath { get; }

    internal WaveFormat Format => _file.Value.Format;

    internal byte[] Data => _file.Value.Data;

    public string FriendlyName => Path.GetFileNameWithoutExtension(FilePath);

    public AudioClient AudioClient => new(this);

    private (WaveFormat, byte[]) Read()
    {
        var bytes = File.ReadAllBytes(FilePath);
        var format = new WaveFormat(16_000, 16, 1);
        byte[] data = [];
        var offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
            var size = Math.Min(BitConverter.ToInt32(bytes, offset + 4), bytes.Length - offset - 8);
            if (id == "fmt ")
            {
                format = new WaveFormat(BitConverter.ToInt32(bytes, offset + 12), BitConverter.ToInt16(bytes, offset + 22), BitConverter.ToInt16(bytes, offset + 10));
            }
            else if (id == "data")
            {
                data = bytes.AsSpan(offset + 8, size).ToArray();
            }
            offset += 8 + size + (size & 1);
        }
        return (format, data);
    }
}

/// <summary>A file device takes only its own format, like a shared-mode device without conversion.</summary>
public sealed class AudioClient : IDisposable
{
    private readonly MMDevice _device;

    internal AudioClient(MMDevice device) => _device = device;

    public bool IsFormatSupported(AudioClientShareMode shareMode, WaveFormat desiredFormat) => desiredFormat.Equals(_device.Format);

    public void Dispose()
    {
    }
}

public sealed class MMDeviceEnumerator : IDisposable
{
    /// <summary>
    /// The state argument is ignored and every file found is listed, whereas NAudio returns only
    /// devices in the given state.
    /// </summary>
    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState state)
    {
        var folder = Environment.GetEnvironmentVariable("LORBEZA_AUDIO_DEVICES");
        if (string.IsNullOrEmpty(folder)) return [];
        if (dataFlow == DataFlow.Render) folder = Path.Combine(folder, "loopback");
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.wav").Order(StringComparer.Ordinal).Select(path => new MMDevice(path)).ToList()
            : [];
    }

    /// <summary>
    /// The role is ignored and the first file in ordinal name order is the default. With no device
    /// this throws InvalidOperationException, where NAudio throws a COMException from the failing
    /// call.
    /// </summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        EnumerateAudioEndPoints(dataFlow, DeviceState.Active).FirstOrDefault()
        ?? throw new InvalidOperationException("Element not found");

    public void Dispose()
    {
    }
}

public class WasapiCapture : IDisposable
{
    private readonly WaveFormat _deviceFormat;
    private readonly byte[] _data;
    private readonly Stopwatch _clock = new();
    private readonly object _sync = new();
    private Timer? _timer;
    private long _sent;

    public WasapiCapture(MMDevice device)
    {
        _deviceFormat = device.Format;
        _data = device.Data;
        WaveFormat = _deviceFormat;
    }

    public WaveFormat WaveFormat { get; set; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (!WaveFormat.Equals(_deviceFormat)) throw new NotSupportedException("Unsupported format");
        _clock.Restart();
        _timer = new Timer(_ => Deliver(), null, 50, 50);
    }

    /// <summary>
    /// RecordingStopped is raised synchronously on the calling thread here, whereas NAudio raises
    /// it after its capture thread ends.
    /// </summary>
    public void StopRecording()
    {
        _timer?.Dispose();
        _timer = null;
        Deliver();
        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }

    private void Deliver()
    {
        lock (_sync)
        {
            var block = _deviceFormat.Channels * _deviceFormat.BitsPerSample / 8;
            var due = (long)(_clock.Elapsed.TotalSeconds * _deviceFormat.SampleRate) * block;
            if (due <= _sent) return;
            var buffer = new byte[due - _sent];
            if (_sent < _data.Length)
            {
                Array.Copy(_data, _sent, buffer, 0, Math.Min(buffer.Length, _data.Length - _sent));
            }
            _sent = due;
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
        }
    }

    public void Dispose() => _timer?.Dispose();
}
