/*
 * Records from a capture endpoint, or from a render endpoint in loopback, through NAudio, and
 * keeps 16 kHz mono float samples in a locked buffer. The constructor picks the device and hooks
 * the capture events, and Start fixes the format plan and begins recording. NAudio's data callback
 * converts each buffer and appends it. Callers drain with DrainAvailable and CollectSamples, then
 * finish with StopAndGetSamples and Dispose. A failure reported when recording stops is stored and
 * surfaces as DeviceInvalidatedException on the next DrainAvailable.
 */
using System.Runtime.InteropServices;
using Lorbeza.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Lorbeza.Service;

/// <summary>Аудиоустройство пропало во время записи.</summary>
public sealed class DeviceInvalidatedException : Exception
{
    public DeviceInvalidatedException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// WASAPI capture of a microphone, or of the system sound when loopback, buffered as 16 kHz mono
/// until collected.
/// </summary>
public sealed class WasapiCapture : IDisposable
{
    private readonly object _sync = new();
    private readonly List<float> _pending = new();
    private readonly MMDevice _device;
    private readonly NAudio.CoreAudioApi.WasapiCapture _capture;
    private readonly bool _loopback;
    private CaptureFormatPlan? _plan;
    private Exception? _failure;

    /// <param name="deviceIndex">Index into <see cref="DeviceNames"/>; -1 is the system default.</param>
    public WasapiCapture(bool loopback, int deviceIndex = -1)
    {
        _loopback = loopback;
        using var enumerator = new MMDeviceEnumerator();
        var flow = loopback ? DataFlow.Render : DataFlow.Capture;
        var devices = enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active).ToList();
        if (devices.Count == 0) throw new DeviceInvalidatedException("Аудиоустройство не найдено");
        // An index of -1, or one past the end of the list, falls back to the default endpoint for
        // the console role.
        _device = deviceIndex >= 0 && deviceIndex < devices.Count
            ? devices[deviceIndex]
            : enumerator.GetDefaultAudioEndpoint(flow, Role.Console);
        _capture = loopback ? new WasapiLoopbackCapture(_device) : new NAudio.CoreAudioApi.WasapiCapture(_device);
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += (_, args) =>
        {
            // Only the first exception is kept; a normal stop carries none and leaves _failure
            // null.
            lock (_sync) _failure ??= args.Exception;
        };
    }

    public static IReadOnlyList<string> DeviceNames(bool loopback = false)
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(loopback ? DataFlow.Render : DataFlow.Capture, DeviceState.Active)
            .Select(device => device.FriendlyName)
            .ToList();
    }

    /// <summary>
    /// A microphone that takes 16 kHz mono float is captured in it; otherwise the mix format is
    /// captured and converted here.
    /// </summary>
    public void Start()
    {
        var mix = _capture.WaveFormat;
        var desired = WaveFormat.CreateIeeeFloatWaveFormat(16_000, 1);
        bool accepted;
        using (var client = _device.AudioClient)
        {
            // Loopback never asks for the 16 kHz format; a microphone asks for it in shared mode
            // only.
            accepted = !_loopback && client.IsFormatSupported(AudioClientShareMode.Shared, desired);
        }
        // The plan comes from the mix format and is set before recording starts, because
        // OnDataAvailable drops buffers while _plan is null.
        _plan = CaptureFormatNegotiator.PlanFor(mix.Channels, mix.SampleRate, IsFloat(mix), accepted);
        if (accepted) _capture.WaveFormat = desired;
        _capture.StartRecording();
    }

    /// <summary>Number of 16 kHz samples waiting to be collected.</summary>
    public int DrainAvailable()
    {
        lock (_sync)
        {
            // Failure is checked before the count, so a lost device is reported even while samples
            // are pending.
            if (_failure is not null) throw new DeviceInvalidatedException(_failure.Message);
            return _pending.Count;
        }
    }

    public float[] CollectSamples()
    {
        lock (_sync)
        {
            var samples = _pending.ToArray();
            _pending.Clear();
            return samples;
        }
    }

    public float[] StopAndGetSamples()
    {
        _capture.StopRecording();
        return CollectSamples();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs args)
    {
        var plan = _plan;
        if (plan is null || args.BytesRecorded == 0) return;
        // This is the 16 kHz mono float format when it was accepted, and the mix format otherwise.
        var format = _capture.WaveFormat;
        var bytes = args.Buffer.AsSpan(0, args.BytesRecorded);
        // Anything that is not float is read as 16-bit signed: -16384 becomes -0.5f.
        var samples = IsFloat(format)
            ? MemoryMarshal.Cast<byte, float>(bytes).ToArray()
            : Array.ConvertAll(MemoryMarshal.Cast<byte, short>(bytes).ToArray(), sample => sample / 32768f);
        var mono = plan.NeedsResample ? AudioResampler.ToMono16k(samples, format.Channels, format.SampleRate) : samples;
        // The callback runs on NAudio's capture thread while callers read from theirs, so appends
        // take the same lock as collection.
        lock (_sync) _pending.AddRange(mono);
    }

    private static bool IsFloat(WaveFormat format) =>
        format.Encoding == WaveFormatEncoding.IeeeFloat
        || (format.Encoding == WaveFormatEncoding.Extensible && format.BitsPerSample == 32);

    public void Dispose() => _capture.Dispose();
}
