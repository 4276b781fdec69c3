/*
 * Wraps a DictationSession so the UI subscribes to this driver's own events: each constructor
 * lambda re-raises an inner event with the same arguments, while the properties and commands call
 * straight through to it. Also defines one history row, whose word count and m:ss duration are
 * derived from its fields.
 */
using Lorbeza.Core;
using Lorbeza.Service;

namespace Lorbeza.App;

/// <summary>UI host for the shared DictationSession.</summary>
public sealed class DictationSessionDriver : IRecordingSession, IAsyncDisposable
{
    readonly DictationSession _inner;

    public DictationSessionDriver(DictationSession inner)
    {
        _inner = inner;
        // Each lambda reads the outer event when it fires, so handlers the UI attaches after
        // construction still get inner events; with no handler, ?. skips the call.
        _inner.MicrophonesEnumerated += names => MicrophonesEnumerated?.Invoke(names);
        _inner.DeviceSelected += index => DeviceSelected?.Invoke(index);
        _inner.StateChanged += state => StateChanged?.Invoke(state);
        _inner.LevelChanged += (rms, peak) => LevelChanged?.Invoke(rms, peak);
        _inner.TextReady += text => TextReady?.Invoke(text);
        _inner.Notice += message => Notice?.Invoke(message);
        _inner.DictationFinished += result => DictationFinished?.Invoke(result);
        _inner.ChangeModeRequested += () => ChangeModeRequested?.Invoke();
        _inner.ModeRequested += id => ModeRequested?.Invoke(id);
        _inner.RawKeyPressed += spec => RawKeyPressed?.Invoke(spec);
    }

    public event Action<IReadOnlyList<string>>? MicrophonesEnumerated;
    public event Action<int>? DeviceSelected;
    public event Action<string>? StateChanged;
    public event Action<double, double>? LevelChanged;
    public event Action<string>? TextReady;
    public event Action<string>? Notice;
    public event Action<DictationResult>? DictationFinished;
    public event Action? ChangeModeRequested;
    public event Action<string>? ModeRequested;
    public event Action<string>? RawKeyPressed;

    public string State => _inner.State;
    public bool IsRecording => _inner.IsRecording;

    public IReadOnlyList<string> EnumerateMicrophones() => _inner.EnumerateMicrophones();
    public void SetDevice(int index) => _inner.SetDevice(index);
    public void Install() => _inner.Install();
    public void StartRecording() => _inner.StartRecording();
    public void StopRecording() => _inner.StopRecording();
    public void CancelRecording() => _inner.CancelRecording();

    /// <summary>
    /// Disposing the driver disposes the wrapped session passed to the constructor.
    /// </summary>
    public async ValueTask DisposeAsync() => await _inner.DisposeAsync();
}

public sealed record HistoryEntry(
    DateTime Time, string Text, double DurationSeconds, string Model, string RecordingPath,
    string? SourceApp = null)
{
    /// <summary>
    /// A null separator array splits on any whitespace, so "hello  world\n" counts 2; blank or null
    /// text returns 0 without splitting.
    /// </summary>
    public int Words => string.IsNullOrWhiteSpace(Text) ? 0
        : Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;

    public string DurationText
    {
        get
        {
            // Negative durations clamp to zero. The m:ss format drops hours, so 3725 seconds shows
            // as 2:05.
            var t = TimeSpan.FromSeconds(Math.Max(0, DurationSeconds));
            return t.ToString(@"m\:ss");
        }
    }
}
