/*
 * Runs one dictation at a time. Hotkey events from the keyboard hook and the record, stop and
 * cancel calls all feed one PressStateMachine under _sync, and Execute carries out the PressAction
 * it returns once the lock is released. Starting opens a WasapiCapture and two timers: one drains
 * samples and reports levels every 100 ms, and an optional one-shot ends the recording at
 * MaxRecordSeconds. Stopping collects every sample, can save them as a WAV, then trims and
 * normalizes them and sends them to the Transcriber. Every event goes through Raise, so listeners
 * run on the constructing thread's SynchronizationContext when there was one.
 */
using System.Diagnostics;
using Lorbeza.Core;

namespace Lorbeza.Service;

/// <summary>Итог одной диктовки.</summary>
public sealed record DictationResult(string Text, double DurationSeconds, string? RecordingPath);

/// <summary>
/// Сессия диктовки: хоткей или кнопка записи → захват микрофона → подготовка звука →
/// распознавание. Кнопка и хоткей ведут одну машину состояний.
/// </summary>
public sealed class DictationSession : IAsyncDisposable
{
    public sealed record Options(
        HotkeySpec Hotkey,
        int DeviceIndex,
        double MaxRecordSeconds,
        bool PasteIntoActiveApp,
        bool KeepRecordings,
        string? RecordingsDirectory,
        HotkeySpec? CancelHotkey,
        HotkeySpec? ModeHotkey,
        IReadOnlyDictionary<string, HotkeySpec> ModeHotkeys,
        bool TapToggle);

    private const int SampleRate = 16_000;
    /// <summary>
    /// A key in this list raises no RawKeyPressed on its own, so listeners see only non-modifier
    /// presses.
    /// </summary>
    private static readonly int[] ModifierKeys = [0x10, 0x11, 0x12, 0x5B, 0x5C, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5];

    /// <summary>
    /// Guards the state machine, the sample buffer, the capture and both timers, which are reached
    /// from the hook thread, timer callbacks and outside callers.
    /// </summary>
    private readonly object _sync = new();
    // Events reach the thread that built the session (the UI thread in the shell).
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly Transcriber _transcriber;
    private readonly Options _options;
    private readonly PressStateMachine _machine = new();
    private readonly LevelMeter _meter = new();
    /// <summary>
    /// Poll appends drained samples here until StopCapture adds the capture's tail and hands them
    /// all back.
    /// </summary>
    private readonly List<float> _samples = new();
    /// <summary>
    /// Restarted on each accepted hotkey press. Its elapsed seconds go to OnToggleUp on release,
    /// together with the TapToggle option.
    /// </summary>
    private readonly Stopwatch _hotkeyPressed = new();
    private KeyboardHook? _hook;
    private WasapiCapture? _capture;
    private Timer? _poll;
    private Timer? _limit;
    private int _deviceIndex;
    private bool _hotkeyHeld;

    public DictationSession(Transcriber transcriber, Options options)
    {
        _transcriber = transcriber;
        _options = options;
        _deviceIndex = options.DeviceIndex;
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

    /// <summary>"initializing" until Install, then idle, recording, processing, error or device_lost.</summary>
    public string State { get; private set; } = "initializing";

    public bool IsRecording => _machine.IsRecording;

    public IReadOnlyList<string> EnumerateMicrophones()
    {
        var names = WasapiCapture.DeviceNames();
        Raise(() => MicrophonesEnumerated?.Invoke(names));
        return names;
    }

    public void SetDevice(int index)
    {
        _deviceIndex = index;
        Raise(() => DeviceSelected?.Invoke(index));
    }

    /// <summary>Ставит глобальный хоткей; без него сессия работает от кнопки записи.</summary>
    public void Install()
    {
        try
        {
            // The ??= keeps a second Install from starting another hook thread.
            _hook ??= KeyboardHook.Install(HandleKey);
        }
        catch (Exception error)
        {
            Raise(() => Notice?.Invoke($"Глобальный хоткей недоступен ({error.Message}) — используйте кнопку записи"));
        }
        // The controller announces the state once the session is installed.
        State = "idle";
    }

    public void StartRecording()
    {
        PressAction action;
        lock (_sync)
        {
            if (_machine.IsRecording) return;
            // Down and up are fed to the machine in one locked step, so no hotkey event can reach
            // it between them.
            action = _machine.OnToggleDown();
            // The button records until it is pressed again, as a toggle.
            _machine.OnToggleUp(double.MaxValue, holdEnabled: false);
        }
        Execute(action);
    }

    public void StopRecording()
    {
        PressAction action;
        lock (_sync)
        {
            // In toggle state a second down ends the recording; in any other state a release with
            // an unbounded hold time is sent.
            action = _machine.State == PressState.RecordingToggle
                ? _machine.OnToggleDown()
                : _machine.OnToggleUp(double.MaxValue);
        }
        Execute(action);
    }

    public void CancelRecording()
    {
        PressAction action;
        lock (_sync) action = _machine.OnEscape();
        Execute(action);
    }

    /// <summary>
    /// Every key the hook sees. Returns true when the key is one of the session's hotkeys and
    /// should not reach other applications.
    /// </summary>
    internal bool HandleKey(int virtualKey, HotkeyModifiers modifiers, bool down)
    {
        var pressed = new HotkeySpec(virtualKey, modifiers);
        if (down && !ModifierKeys.Contains(virtualKey)) Raise(() => RawKeyPressed?.Invoke(pressed.ToString()));
        // Mode hotkeys are checked first and are taken on press only. Their releases fall through
        // to the matching below and are passed on unless they match another hotkey.
        if (down && pressed == _options.ModeHotkey)
        {
            Raise(() => ChangeModeRequested?.Invoke());
            return true;
        }
        // FirstOrDefault over the dictionary returns a default pair with a null Key when nothing
        // matches, so the pattern fails and no mode is requested.
        if (down && _options.ModeHotkeys.FirstOrDefault(pair => pair.Value == pressed).Key is { } modeId)
        {
            Raise(() => ModeRequested?.Invoke(modeId));
            return true;
        }

        PressAction action;
        lock (_sync)
        {
            // A press must match the hotkey's modifiers exactly, but a release of its key counts
            // with any modifiers. With a hotkey of Control plus Space, releasing Space after Ctrl
            // still reaches OnToggleUp.
            if (virtualKey == _options.Hotkey.VirtualKey && (!down || pressed == _options.Hotkey))
            {
                if (down == _hotkeyHeld) return true; // auto-repeat, or a release without a press
                _hotkeyHeld = down;
                if (down)
                {
                    _hotkeyPressed.Restart();
                    action = _machine.OnToggleDown();
                }
                else
                {
                    action = _machine.OnToggleUp(_hotkeyPressed.Elapsed.TotalSeconds, _options.TapToggle);
                }
            }
            else if (down && pressed == _options.CancelHotkey)
            {
                action = _machine.OnEscape();
                // The cancel key is kept from other applications only when the machine had
                // something to cancel.
                if (action == PressAction.None) return false;
            }
            else
            {
                return false;
            }
        }
        // Runs after the lock is released, so starting or stopping the device never holds _sync.
        Execute(action);
        return true;
    }

    private void Execute(PressAction action)
    {
        switch (action)
        {
            case PressAction.StartRecording:
                BeginCapture();
                break;
            case PressAction.StopAndTranscribe:
                // FinishAsync is started without awaiting; it reports saving and recognition
                // errors through Notice.
                _ = FinishAsync();
                break;
            case PressAction.Cancel:
                StopCapture();
                SetState("idle");
                break;
        }
    }

    private void BeginCapture()
    {
        try
        {
            // The device is opened and started outside the lock, so a slow or failing start does
            // not hold _sync.
            var capture = new WasapiCapture(false, _deviceIndex);
            capture.Start();
            lock (_sync)
            {
                _samples.Clear();
                _meter.Reset();
                _capture = capture;
                // The poll timer fires every 100 ms. The limit timer fires once, and a
                // MaxRecordSeconds of 0 or less sets no limit.
                _poll = new Timer(_ => Poll(), null, 100, 100);
                if (_options.MaxRecordSeconds > 0)
                {
                    _limit = new Timer(_ => OnLimit(), null, TimeSpan.FromSeconds(_options.MaxRecordSeconds), Timeout.InfiniteTimeSpan);
                }
            }
            SetState("recording");
        }
        catch (Exception error)
        {
            // Resetting lets the next press start afresh, so the machine is not left in a
            // recording state with no capture.
            lock (_sync) _machine.Reset();
            Raise(() => Notice?.Invoke("Микрофон недоступен: " + error.Message));
            // DeviceInvalidatedException, which the capture constructor throws when no device is
            // active, gives device_lost; any other failure gives error.
            SetState(error is DeviceInvalidatedException ? "device_lost" : "error");
        }
    }

    private void OnLimit()
    {
        PressAction action;
        lock (_sync) action = _machine.OnTimeout();
        Execute(action);
    }

    private void Poll()
    {
        float[] chunk;
        try
        {
            lock (_sync)
            {
                // DrainAvailable throws once the capture has stored a failure. With nothing
                // pending, the tick ends without a level event.
                if (_capture is null || _capture.DrainAvailable() == 0) return;
                chunk = _capture.CollectSamples();
                _samples.AddRange(chunk);
                _meter.Feed(chunk, 1);
            }
        }
        catch (DeviceInvalidatedException error)
        {
            lock (_sync) _machine.Reset();
            StopCapture();
            Raise(() => Notice?.Invoke("Микрофон отключён: " + error.Message));
            SetState("device_lost");
            return;
        }
        var (rms, peak) = (_meter.RmsLinear, _meter.PeakLinear);
        Raise(() => LevelChanged?.Invoke(rms, peak));
    }

    /// <summary>Stops the capture and returns everything recorded.</summary>
    private float[] StopCapture()
    {
        WasapiCapture? capture;
        lock (_sync)
        {
            // Capture and timers are detached under the lock, so a Poll tick already queued finds
            // _capture null and returns.
            capture = _capture;
            _capture = null;
            _poll?.Dispose();
            _limit?.Dispose();
            _poll = _limit = null;
        }
        // A repeated call, or one with no capture, returns an empty array and leaves _samples as
        // they are.
        if (capture is null) return [];
        float[] tail;
        // A failure while stopping loses only the tail; samples Poll already drained are still
        // returned.
        try { tail = capture.StopAndGetSamples(); }
        catch (Exception) { tail = []; }
        capture.Dispose();
        lock (_sync)
        {
            _samples.AddRange(tail);
            var audio = _samples.ToArray();
            _samples.Clear();
            return audio;
        }
    }

    private async Task FinishAsync()
    {
        var audio = StopCapture();
        SetState("processing");
        try
        {
            string? recordingPath = null;
            if (_options.KeepRecordings && _options.RecordingsDirectory is not null)
            {
                Directory.CreateDirectory(_options.RecordingsDirectory);
                // The name uses local time down to milliseconds, so recordings started a second
                // apart get separate files.
                recordingPath = Path.Combine(_options.RecordingsDirectory, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.wav");
                await WavWriter.WriteAsync(audio, SampleRate, recordingPath);
            }
            // Only the audio sent to recognition is trimmed and normalized; the saved WAV and the
            // reported duration use the raw samples.
            var text = (await _transcriber.TranscribeAsync(AudioProcessing.Normalize(AudioProcessing.TrimSilence(audio)))).Trim();
            // Noise such as "(music)" is no dictation: nothing goes to the clipboard for it.
            if (TextProcessing.IsHallucination(text)) text = string.Empty;
            // Duration is the untrimmed sample count over 16 kHz: 48,000 samples give 3.0 s.
            // DictationFinished fires even for empty text, and TextReady fires only for non-empty
            // text.
            Raise(() => DictationFinished?.Invoke(new DictationResult(text, audio.Length / (double)SampleRate, recordingPath)));
            if (text.Length > 0) Raise(() => TextReady?.Invoke(text));
            // A new recording may have started while this one was being recognised.
            if (!IsRecording) SetState("idle");
        }
        catch (Exception error)
        {
            Raise(() => Notice?.Invoke("Ошибка распознавания: " + error.Message));
            if (!IsRecording) SetState("error");
        }
    }

    private void Raise(Action raise)
    {
        // Without a context the handler runs at once on the calling thread, which may be the hook
        // or a timer thread. With a context it is posted and runs later.
        if (_context is null) raise();
        else _context.Post(_ => raise(), null);
    }

    private void SetState(string state)
    {
        // State changes at once; listeners hear of it only when the posted event runs.
        State = state;
        Raise(() => StateChanged?.Invoke(state));
    }

    public ValueTask DisposeAsync()
    {
        // Disposing asks the hook thread to quit. A recording in progress is stopped, and its
        // samples are dropped without transcription.
        _hook?.Dispose();
        _hook = null;
        lock (_sync) _machine.Reset();
        StopCapture();
        return ValueTask.CompletedTask;
    }
}
