/*
 * Runs one live-caption session. Audio from a capture device or a WAV file is cut into chunks of
 * SampleRate * ChunkSeconds samples (96000) and queued on a blocking collection. A background pump
 * transcribes each chunk, applies the glossary, optionally translates and speaks it, and publishes
 * a caption. For live audio, a 500 ms timer moves captured samples into a pending buffer guarded
 * by _sync. StopAsync flushes what is left, closes the queue and waits for the pump before
 * releasing the recognizer, and events fire on whichever thread produces them.
 */
using System.Collections.Concurrent;
using System.IO;
using Lorbeza.Core;
using Lorbeza.Service;

namespace Lorbeza.App;

public sealed class MeetingSession : IAsyncDisposable {
    /// <summary>
    /// With SampleRate this gives 96000 samples per full chunk.
    /// </summary>
    const int ChunkSeconds = 6;
    const int SampleRate = 16000;
    /// <summary>
    /// The pump skips any chunk whose root-mean-square level is below this, without transcribing
    /// it.
    /// </summary>
    const float SilenceRms = 0.0006f;

    /// <summary>
    /// Guards _pending and _captions, which the timer callback, the pump and StopAsync reach from
    /// different threads.
    /// </summary>
    readonly object _sync = new();
    /// <summary>
    /// Captured samples not yet cut into a full chunk; FlushPending consumes it from the front.
    /// </summary>
    readonly List<float> _pending = [];
    readonly TranslateEngine _translator = new();
    readonly List<MeetingCaption> _captions = [];

    WasapiCapture? _capture;
    Transcriber? _transcriber;
    /// <summary>
    /// The file reader or DrainCapture produces into this queue and PumpAsync consumes from it;
    /// CompleteAdding is what ends the pump's loop.
    /// </summary>
    BlockingCollection<float[]>? _chunks;
    Task? _pump;
    System.Threading.Timer? _drainTimer;
    CancellationTokenSource? _cts;
    MeetingSpeech? _speech;

    public bool IsRunning { get; private set; }
    public MeetingSourceKind Source { get; private set; }
    public IReadOnlyList<MeetingCaption> Captions => _captions;

    public event Action<MeetingCaption>? CaptionAdded;
    public event Action<string>? StatusChanged;
    public event Action<double>? LevelChanged;

    /// <summary>
    /// A second call while running returns at once, and captions from a previous session are
    /// cleared. The pump starts before any audio is queued and blocks on the empty collection until
    /// chunks arrive.
    /// </summary>
    public async Task StartAsync(MeetingOptions options, AppConfig config) {
        if (IsRunning) return;

        IsRunning = true;
        Source = options.Source;
        _captions.Clear();
        _cts = new CancellationTokenSource();

        if (options.TranslateEnabled && options.SpeakTranslated) {
            _speech = new MeetingSpeech(new SapiMeetingSpeechBackend());
        }

        RaiseStatus("Подключаю распознавание…");
        // Model type falls back to nemo when detection returns null. The hotwords file is keyed by
        // the model folder's name, with any trailing separator trimmed before that name is taken.
        var preferences = new WorkerPreferences(
            config.ModelDirectory,
            ModelCatalog.DetectModelType(config.ModelDirectory) ?? "nemo",
            options.Language,
            config.DecodeMode,
            GlossaryStore.BuildHotwordsFile(new DirectoryInfo(config.ModelDirectory.TrimEnd(Path.DirectorySeparatorChar)).Name));
        _transcriber = new Transcriber(config.PythonPath, config.WorkerPath, preferences);
        _chunks = new BlockingCollection<float[]>();
        _pump = Task.Run(() => PumpAsync(options, _cts.Token));

        // By the time this check can throw FileNotFoundException, the transcriber and pump already
        // exist.
        if (options.Source == MeetingSourceKind.SimulationFile) {
            if (string.IsNullOrWhiteSpace(options.SimulationPath) || !File.Exists(options.SimulationPath)) {
                throw new FileNotFoundException("Файл демо не найден", options.SimulationPath);
            }

            RaiseStatus("Симуляция звонка: читаю файл…");
            var wavSamples = await WavReader.ReadAsync(options.SimulationPath);
            var queued = 0;
            // Chunks start every 96000 samples, and one is cut only if more than 16000 samples
            // remain from its start. A 224000-sample file gives chunks of 96000, 96000 and 32000.
            // A 204800-sample file gives two chunks and drops its last 12800 samples.
            for (var start = 0; start + SampleRate < wavSamples.Length; start += SampleRate * ChunkSeconds) {
                var length = Math.Min(SampleRate * ChunkSeconds, wavSamples.Length - start);
                _chunks.Add(wavSamples.Skip(start).Take(length).ToArray());
                queued++;
            }
            RaiseStatus($"Симуляция: {queued} сегментов — распознаю…");
            // Completing the queue at once lets the pump finish after the last file chunk instead
            // of waiting for more.
            _chunks.CompleteAdding();
        } else {
            _capture = new WasapiCapture(options.Source == MeetingSourceKind.SystemAudioLoopback);
            _capture.Start();
            RaiseStatus(options.Source == MeetingSourceKind.SystemAudioLoopback
                ? "Слушаю системный звук (собеседники)…"
                : "Слушаю микрофон…");
            // Live audio is polled every 500 ms, first after 500 ms, on a thread-pool timer
            // thread.
            _drainTimer = new System.Threading.Timer(DrainCapture, null, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
        }
    }

    /// <summary>
    /// Timer callback that reports the chunk's level, appends it to _pending and forwards full
    /// chunks. Exceptions become status messages and never reach the timer. A lost device starts a
    /// stop whose task is not awaited.
    /// </summary>
    void DrainCapture(object? state) {
        try {
            if ((_capture?.DrainAvailable() ?? 0) == 0) return;

            var chunk = _capture!.CollectSamples();
            if (chunk.Length == 0) return;
            LevelChanged?.Invoke(Rms(chunk));
            lock (_sync) _pending.AddRange(chunk);
            FlushPending(false);
        } catch (DeviceInvalidatedException) {
            RaiseStatus("Аудиоустройство отключено — остановка");
            _ = StopAsync();
        } catch (Exception exception) {
            RaiseStatus("Ошибка захвата: " + exception.Message);
        }
    }

    /// <summary>
    /// Moves each complete 96000-sample block from the front of _pending to the queue. With force,
    /// a remainder of at least 16000 samples goes as a shorter final chunk; anything smaller stays
    /// in _pending. Example: 250000 pending samples yield two full chunks and leave 58000, which
    /// force also sends. Slices are gathered under the lock but added outside it, and are dropped
    /// once the queue no longer accepts additions.
    /// </summary>
    void FlushPending(bool force) {
        var ready = new List<float[]>();
        lock (_sync) {
            while (_pending.Count >= SampleRate * ChunkSeconds) {
                ready.Add([.._pending.GetRange(0, SampleRate * ChunkSeconds)]);
                _pending.RemoveRange(0, SampleRate * ChunkSeconds);
            }
            if (force && _pending.Count >= SampleRate && _chunks is { IsAddingCompleted: false }) {
                ready.Add([.._pending]);
                _pending.Clear();
            }
        }
        foreach (var slice in ready) {
            if (_chunks is { IsAddingCompleted: false }) {
                _chunks.Add(slice);
            }
        }
    }

    /// <summary>
    /// Sole consumer of the queue. An STT failure or empty text skips only that chunk. The loop
    /// ends when the queue is completed and drained, or when the token is cancelled.
    /// </summary>
    async Task PumpAsync(MeetingOptions options, CancellationToken cancellationToken) {
        var chunks = _chunks!;
        try {
            foreach (var samples in chunks.GetConsumingEnumerable(cancellationToken)) {
                if (cancellationToken.IsCancellationRequested) break;
                if (Rms(samples) < SilenceRms) continue;

                string original;
                try {
                    original = (await _transcriber!.TranscribeAsync(samples, cancellationToken)).Trim();
                } catch (Exception exception) {
                    RaiseStatus("STT: " + exception.Message);
                    continue;
                }

                // Glossary replacements run on the trimmed transcript; if nothing is left, no
                // caption is produced.
                original = GlossaryStore.Apply(original, out var replacements);
                if (original.Length == 0) continue;

                string? translated = null;
                long translateMs = 0;
                // A null translation result still yields a caption, with null translated text and
                // zero milliseconds.
                if (options.TranslateEnabled && _transcriber is not null) {
                    RaiseStatus("Перевод сегмента…");
                    var translateResult = await _translator.TranslateAsync(
                        original, options.TranslateFrom, options.TranslateTo,
                        options.TranslationEndpoint, options.TranslationModel, cancellationToken);
                    if (translateResult is not null) {
                        (translated, translateMs) = translateResult.Value;
                        if (!string.IsNullOrWhiteSpace(translated)) {
                            _speech?.Speak(translated, options.TranslateTo);
                        }
                    }
                }

                RaiseStatus($"Сегмент: оригинал {original.Length} символов, перевод {translated?.Length ?? 0}, озвучка {options.SpeakTranslated}");
                var caption = new MeetingCaption(options.Side, DateTime.Now, original, translated, translateMs);
                // The caption is stored before the event fires, so a handler already finds it in
                // Captions.
                lock (_sync) _captions.Add(caption);
                CaptionAdded?.Invoke(caption);
                // IsCompleted is true only once adding is complete and the queue is empty, so the
                // finished message follows the last simulated chunk.
                RaiseStatus(Source == MeetingSourceKind.SimulationFile && chunks.IsCompleted
                        ? "Симуляция завершена"
                        : "Слушаю…");
            }
        } catch (OperationCanceledException) {
        } catch (InvalidOperationException) {
        } finally {
            // Runs for file simulations however the loop ends, cancellation included.
            if (Source == MeetingSourceKind.SimulationFile) {
                RaiseStatus("Симуляция завершена — готово");
            }
        }
    }

    /// <summary>
    /// A second call returns at once. The timer is disposed first so no new drains are scheduled.
    /// The forced flush must come before CompleteAdding, or the final samples could not be queued.
    /// The pump then gets up to 30 s to finish before cancellation and recognizer disposal.
    /// </summary>
    public async Task StopAsync() {
        if (!IsRunning) return;
        IsRunning = false;

        _speech?.Stop();
        _speech?.Dispose();
        _speech = null;
        // A file simulation stops at once; a live capture first lets the pump transcribe the final flush.
        if (Source == MeetingSourceKind.SimulationFile) _cts?.Cancel();
        _drainTimer?.Dispose();
        _drainTimer = null;
        try { _capture?.StopAndGetSamples(); } catch (Exception) { }
        FlushPending(true);
        _chunks?.CompleteAdding();
        if (_pump is not null) {
            // A timeout is swallowed and teardown continues; the cancel that follows reaches a
            // pump still awaiting work.
            try { await _pump.WaitAsync(TimeSpan.FromSeconds(30)); } catch (TimeoutException) { }
        }
        _cts?.Cancel();
        _capture?.Dispose();
        _capture = null;
        if (_transcriber is not null) {
            // Errors from disposing the recognizer are ignored so teardown still reaches the final
            // status.
            try { await _transcriber.DisposeAsync(); } catch { }
            _transcriber = null;
        }
        RaiseStatus("Остановлено");
    }

    /// <summary>
    /// Root mean square, summed in double; zero for an empty array. For example, [0.001, -0.001]
    /// gives 0.001, above the silence threshold.
    /// </summary>
    static float Rms(float[] samples) {
        if (samples.Length == 0) return 0;
        double sum = 0;
        foreach (var sample in samples) sum += sample * sample;
        return (float)Math.Sqrt(sum / samples.Length);
    }

    void RaiseStatus(string status) => StatusChanged?.Invoke(status);

    /// <summary>
    /// Disposal is StopAsync alone, so it does nothing for a session that never started or already
    /// stopped.
    /// </summary>
    public async ValueTask DisposeAsync() {
        await StopAsync();
    }
}
