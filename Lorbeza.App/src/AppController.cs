/*
 * Runs dictation around one recording session and its transcriber, which are created together from
 * the current config and parsed hotkey and torn down together. InitializeAsync checks the Python,
 * worker and model paths and the hotkey. It then creates the pair, forwards session events to the
 * controller's own events, enumerates microphones, restores the device choice and installs the
 * session. ApplyConfigAsync and SetLanguageAsync refuse to run while recording or processing, and
 * rebuild the pair when recognition settings change. A finished dictation gets the glossary, an
 * optional paste into the window captured at recording start, history and stats, then optional AI
 * polish onto the clipboard. File transcription follows a similar path but returns its text to the
 * caller.
 */
using Lorbeza.Core;
using Lorbeza.Service;

namespace Lorbeza.App;

/// <summary>
/// Связывает сессию диктовки, STT-worker и настройки: распознанный текст вставляется в
/// активное приложение, сохраняется в историю, глоссарий применяется автоматически.
/// </summary>
public sealed class AppController : IAsyncDisposable
{
    /// <summary>
    /// AppendLog trims the oldest entries past this cap, so adding a 201st entry drops the first.
    /// </summary>
    private const int MaxLogEntries = 200;
    /// <summary>
    /// Takes the transcriber, parsed hotkey and config and builds the session; the constructor
    /// falls back to DefaultSessionFactory when none is given.
    /// </summary>
    private readonly Func<Transcriber, HotkeySpec, AppConfig, IRecordingSession> _sessionFactory;
    /// <summary>
    /// Last state seen by the session's StateChanged handler; the stop sound plays only when the
    /// state leaves "recording".
    /// </summary>
    private string _previousState = "";
    /// <summary>
    /// Window handle captured when the state turns to "recording"; the DictationFinished handler
    /// pastes into it, not into whatever window is active later.
    /// </summary>
    private nint _pasteTarget;
    /// <summary>
    /// Replaced as a whole through `with` copies and saved on every change; most handlers read it
    /// at use time, so non-session settings take effect immediately.
    /// </summary>
    private AppConfig _config;
    /// <summary>
    /// Stays null until InitializeAsync parses the hotkey; SetLanguageAsync rebuilds the session
    /// only when it is set.
    /// </summary>
    private HotkeySpec? _hotkey;
    /// <summary>
    /// Created in CreateSession together with _session and disposed after it in
    /// DisposeSessionCoreAsync.
    /// </summary>
    private Transcriber? _transcriber;
    private IRecordingSession? _session;
    private GlossarySyncService? _glossarySync;
    private readonly HistoryStore _history = new HistoryStore();
    private readonly Polisher _polisher = new Polisher();
    private readonly List<LogEntry> _log = new List<LogEntry>();
    private readonly ModesStore _modes = new ModesStore();
    /// <summary>
    /// -1 means automatic device choice; the value outlives session rebuilds and is re-applied by
    /// RestoreDeviceSelection.
    /// </summary>
    private int _deviceIndex = -1;

    /// <summary>
    /// Reads "initializing" whenever no session exists, including after a rebuild that could not
    /// create a new one.
    /// </summary>
    public string State => _session?.State ?? "initializing";

    public bool IsRecording => _session?.IsRecording ?? false;

    public bool IsReady => _session is not null;

    public AppConfig Config => _config;

    public HistoryStore History => _history;

    public ModesStore Modes => _modes;

    public int DeviceIndex => _deviceIndex;

    /// <summary>
    /// Falls back to "nemo" when the catalog cannot detect a type for the configured directory.
    /// </summary>
    public string ActiveModelType => ModelCatalog.DetectModelType(_config.ModelDirectory) ?? "nemo";

    /// <summary>
    /// A new instance is built on every read; CreateSession hands it to the Transcriber, so
    /// language or decode changes reach the worker only through a rebuild.
    /// </summary>
    public WorkerPreferences Preferences => new WorkerPreferences(
        _config.ModelDirectory,
        ActiveModelType,
        _config.Language,
        _config.DecodeMode,
        GlossaryStore.BuildHotwordsFile(ModelDisplayName));

    /// <summary>
    /// The trailing separator is trimmed so DirectoryInfo.Name gives the last folder, for example a
    /// model path ending in "\abc\" yields "abc".
    /// </summary>
    public string ModelDisplayName =>
        new DirectoryInfo(_config.ModelDirectory.TrimEnd(Path.DirectorySeparatorChar)).Name;

    public IReadOnlyList<LogEntry> Log => _log;

    public LicenseManager Licenses { get; } = new LicenseManager();

    public IReadOnlyList<string> Microphones { get; private set; } = Array.Empty<string>();

    public event Action<IReadOnlyList<string>>? MicrophonesEnumerated;
    public event Action<int>? DeviceSelected;
    public event Action<string>? StateChanged;
    public event Action<double, double>? LevelChanged;
    public event Action<string>? TextReady;
    public event Action<string>? Notice;
    public event Action<string>? RawKeyPressed;
    public event Action<string>? LanguageChanged;
    public event Action? LogAppended;
    public event Action? ConfigChanged;

    /// <summary>
    /// Loads the glossary, modes and licenses and starts glossary sync, but creates no session;
    /// InitializeAsync must be called before recording works.
    /// </summary>
    public AppController(AppConfig config,
        Func<Transcriber, HotkeySpec, AppConfig, IRecordingSession>? sessionFactory = null)
    {
        _config = config;
        _sessionFactory = sessionFactory ?? DefaultSessionFactory;
        GlossaryStore.Load();
        _modes.Load();
        Licenses.Load();
        _glossarySync = new GlossarySyncService(
            () => Licenses.Current?.Key,
            new Uri(new Uri(config.LicenseEndpoint), "/api/glossary"));
        // The sync task is discarded, so its exceptions are not observed here.
        _ = _glossarySync.StartAsync();
        SyncSounds();
    }

    /// <summary>Главная: занятость речью и скорость набора по занятому времени записей.</summary>
    public HomeStats Stats()
    {
        // Words and sessions come from the persistent StatsStore, while dictation time is the sum
        // of DurationSeconds over the entries Recent(5000) returns.
        var totals = StatsStore.Load();
        double dictation = _history.Recent(5000).Sum(entry => entry.DurationSeconds);
        return StatsCalculator.Compute(totals.WordsTotal, totals.SessionsTotal, dictation, _config.TypingWpm);
    }

    /// <summary>Режим: переставляет язык/доработку/переписывание и применяет их как настройки.</summary>
    public async Task<bool> ApplyModeAsync(DictationMode mode)
    {
        // Only language, decode mode, polish, paste, recording retention and length limit are
        // copied from the mode; other settings stay as they are.
        ModeEffect effect = mode.Effect;
        AppConfig next = _config with
        {
            Language = AppConfig.NormalizeLanguage(effect.Language),
            DecodeMode = AppConfig.NormalizeDecodeMode(effect.DecodeMode),
            AiPolish = effect.AiPolish,
            Paste = effect.Paste,
            KeepRecordings = effect.KeepRecordings,
            MaxRecordSeconds = effect.MaxRecordSeconds,
        };
        // When ApplyConfigAsync refuses, for example during recording, the previously active mode
        // stays active and false is returned.
        if (!await ApplyConfigAsync(next))
        {
            return false;
        }
        _modes.SetActive(mode.Id);
        AppendLog($"Режим «{mode.Name}» применён");
        return true;
    }

    public async Task SelectModeAsync(string id)
    {
        // An unknown id is ignored without a notice.
        DictationMode? mode = _modes.Modes.FirstOrDefault(item => item.Id == id);
        if (mode is not null)
        {
            await ApplyModeAsync(mode);
        }
    }

    public async Task CycleModeAsync()
    {
        IReadOnlyList<DictationMode> modes = _modes.Modes;
        if (modes.Count == 0)
        {
            return;
        }
        // FindIndex gives -1 when the active id is not in the list, so the formula picks the first
        // mode; with 3 modes and the active one at index 2, (2+1+3)%3 = 0 wraps to the start.
        int index = modes.ToList().FindIndex(item => item.Id == _modes.ActiveId);
        await ApplyModeAsync(modes[(index + 1 + modes.Count) % modes.Count]);
    }

    /// <summary>
    /// Null counts as empty; the maps match when they have the same count and every key in left has
    /// the same value in right, regardless of order.
    /// </summary>
    private static bool SameModeHotkeys(Dictionary<string, string>? left, Dictionary<string, string>? right)
    {
        left ??= new Dictionary<string, string>();
        right ??= new Dictionary<string, string>();
        return left.Count == right.Count && left.All(
            pair => right.TryGetValue(pair.Key, out string? value) && value == pair.Value);
    }

    /// <summary>Переносит настройки звуков кнопок в <see cref="AppSounds"/>.</summary>
    private void SyncSounds()
    {
        AppSounds.Enabled = _config.SoundEffects;
        AppSounds.VolumePercent = _config.SoundVolume;
    }

    /// <summary>
    /// The session always starts with device -1 here; the user's device is applied afterwards by
    /// RestoreDeviceSelection in ActivateSessionAsync.
    /// </summary>
    private static IRecordingSession DefaultSessionFactory(
        Transcriber transcriber, HotkeySpec hotkey, AppConfig config) =>
        new DictationSessionDriver(new DictationSession(transcriber, new DictationSession.Options(
            Hotkey: hotkey,
            DeviceIndex: -1,
            MaxRecordSeconds: config.MaxRecordSeconds,
            PasteIntoActiveApp: config.Paste,
            KeepRecordings: config.KeepRecordings,
            RecordingsDirectory: config.KeepRecordings
                ? Path.Combine(AppConfig.DataDirectory, "Recordings")
                : null,
            CancelHotkey: ParseHotkey(config.CancelHotkey),
            ModeHotkey: ParseHotkey(config.ModeHotkey),
            ModeHotkeys: ModeHotkeySpecs(config),
            TapToggle: config.HotkeyTapToggle)));

    /// <summary>
    /// An unparsable value gives null rather than an exception.
    /// </summary>
    private static HotkeySpec? ParseHotkey(string? value) =>
        HotkeySpec.TryParse(value, out HotkeySpec spec) ? spec : null;

    /// <summary>
    /// Entries whose value does not parse are left out without any notice; the rest keep their
    /// keys.
    /// </summary>
    private static IReadOnlyDictionary<string, HotkeySpec> ModeHotkeySpecs(AppConfig config)
    {
        var result = new Dictionary<string, HotkeySpec>();
        foreach (KeyValuePair<string, string> pair in config.ModeHotkeys ?? new Dictionary<string, string>())
        {
            if (HotkeySpec.TryParse(pair.Value, out HotkeySpec spec) && spec is not null)
            {
                result[pair.Key] = spec;
            }
        }
        return result;
    }

    /// <summary>
    /// Поднимает распознавание: проверяет Python, worker и модель, парсит хоткей, запускает
    /// driver и захватывает выбранный микрофон. Любая ошибка попадает в лог и уведомление, не в краш.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Checks run in order and the first failure stops initialization through Fail, which
        // reports the error state and creates no session.
        if (!File.Exists(_config.PythonPath))
        {
            Fail($"Python не найден: {_config.PythonPath}");
            return;
        }
        if (!File.Exists(_config.WorkerPath))
        {
            Fail($"STT-worker не найден: {_config.WorkerPath}");
            return;
        }
        if (!Directory.Exists(_config.ModelDirectory))
        {
            Fail($"Модель не найдена: {_config.ModelDirectory}");
            return;
        }
        if (!HotkeySpec.TryParse(_config.Hotkey, out HotkeySpec? spec) || spec is null)
        {
            Fail($"Хоткей '{_config.Hotkey}' не распознан");
            return;
        }

        // _hotkey is set before the session is created, so an exception during activation can
        // leave a created session in place while Fail reports the error.
        try
        {
            _hotkey = spec;
            CreateSession();
            await ActivateSessionAsync();
        }
        catch (Exception e)
        {
            Fail(e.Message);
        }
    }

    /// <summary>
    /// Применяет настройки. Если изменились параметры распознавания — driver пересоздаётся
    /// (с освобождением старого); иначе обновляется только конфиг. Запрещено во время записи.
    /// </summary>
    public async Task<bool> ApplyConfigAsync(AppConfig next)
    {
        // Changes are refused while recording or while the session is processing, with a notice
        // and false.
        if ((_session is not null && _session.IsRecording) || State == "processing")
        {
            Raise(Notice, "Нельзя сменить настройки во время записи или распознавания");
            return false;
        }

        // Only these fields force a rebuild; AiPolish, sound settings, OllamaUrl and similar ones
        // are read from _config when used and need no new worker.
        bool sessionAffected =
            next.Hotkey != _config.Hotkey ||
            next.HotkeyTapToggle != _config.HotkeyTapToggle ||
            next.CancelHotkey != _config.CancelHotkey ||
            next.ModeHotkey != _config.ModeHotkey ||
            !SameModeHotkeys(next.ModeHotkeys, _config.ModeHotkeys) ||
            next.ModelDirectory != _config.ModelDirectory ||
            next.Language != _config.Language ||
            next.DecodeMode != _config.DecodeMode ||
            next.Paste != _config.Paste ||
            next.KeepRecordings != _config.KeepRecordings ||
            next.MaxRecordSeconds != _config.MaxRecordSeconds;

        _config = next;
        // The config is saved before any rebuild, so the new settings persist even if the session
        // cannot be recreated.
        _config.Save();
        SyncSounds();

        if (sessionAffected)
        {
            // The old pair is disposed first; a new one is created only when the license allows
            // core use and the hotkey parses, otherwise the controller stays without a session and
            // IsReady is false.
            await DisposeSessionCoreAsync();
            if (LicenseGate.AllowsCore(Licenses.Current) &&
                HotkeySpec.TryParse(_config.Hotkey, out HotkeySpec? spec) && spec is not null)
            {
                _hotkey = spec;
                CreateSession();
                // There is no catch here, so an exception from creation or activation reaches the
                // caller after the config has already been saved.
                await ActivateSessionAsync();
            }
            AppendLog("Настройки применены — worker пересоздан");
        }
        else
        {
            AppendLog("Настройки сохранены");
        }
        // Raised after both the rebuild and the save-only branches.
        ConfigChanged?.Invoke();
        return true;
    }

    /// <summary>Переключает язык распознавания: сессия и worker пересоздаются с новым языком.</summary>
    public async Task<bool> SetLanguageAsync(string language)
    {
        // The input is normalized first, so different spellings of the current language return
        // true without touching the session.
        string normalized = AppConfig.NormalizeLanguage(language);
        if ((_session is not null && _session.IsRecording) || State == "processing")
        {
            Raise(Notice, "Нельзя сменить язык во время записи или распознавания");
            return false;
        }
        if (normalized == _config.Language)
        {
            return true;
        }

        // The pair is disposed before the config changes; CreateSession then reads Preferences,
        // which picks up the new language.
        await DisposeSessionCoreAsync();
        AppendLog($"Язык переключён на «{normalized}» — worker будет перезапущен со следующим запросом");
        _config = _config with { Language = normalized };
        _config.Save();
        if (_hotkey is not null && LicenseGate.AllowsCore(Licenses.Current))
        {
            CreateSession();
            await ActivateSessionAsync();
        }
        Raise(LanguageChanged, normalized);
        return true;
    }

    /// <summary>Модели из папки текущей модели; текущая добавляется, даже если её там нет.</summary>
    public IReadOnlyList<ModelInfo> AvailableModels()
    {
        // Models are looked up beside the current model; a path with no parent, such as a drive
        // root, falls back to the Models folder in the data directory.
        string? parentDirectory = Directory.GetParent(
            _config.ModelDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName
            ?? Path.Combine(AppConfig.DataDirectory, "Models");
        // The path match below ignores case; when the configured model is not found it is inserted
        // first in the list.
        var models = ModelCatalog.Scan(parentDirectory).ToList();
        // Текущая модель показывается даже вне списка: путь задан пользователем через настройки.
        if (models.All(model => !string.Equals(model.Directory, _config.ModelDirectory, StringComparison.OrdinalIgnoreCase)))
        {
            models.Insert(0, new ModelInfo(ModelDisplayName, _config.ModelDirectory, ActiveModelType));
        }
        return models;
    }

    /// <summary>Перезапускает STT-worker.</summary>
    public async Task RestartWorkerAsync()
    {
        // Does nothing when no worker exists yet or after a failed rebuild.
        if (_transcriber is null)
        {
            return;
        }
        AppendLog("Перезапуск STT-worker…");
        await _transcriber.RestartAsync();
        AppendLog("STT-worker перезапущен");
    }

    /// <summary>
    /// Самотест: секунда слабого тона проходит весь путь worker'а. Проверяется путь,
    /// а не качество; ошибка из worker бросается как исключение.
    /// </summary>
    public async Task<string> SelfTestAsync()
    {
        if (_transcriber is null)
        {
            throw new InvalidOperationException("worker не инициализирован");
        }
        // 16000 samples is one second at 16 kHz, the same rate TranscribeFileAsync uses to turn
        // sample counts into seconds.
        var silence = new float[16000];
        for (int index = 0; index < silence.Length; index++)
        {
            // Не чистый ноль — слабый синус.
            silence[index] = 0.05f * MathF.Sin(index * 0.3f);
        }
        // The result skips the glossary, history and stats; it is only logged and returned.
        string text = await _transcriber.TranscribeAsync(silence);
        AppendLog($"Самопроверка worker: «{text}»");
        return text;
    }

    /// <summary>Распознаёт готовый файл (drag&drop / «Файл»): WAV напрямую, остальные — через ffmpeg.</summary>
    public async Task<string> TranscribeFileAsync(string path)
    {
        if (_transcriber is null)
        {
            throw new InvalidOperationException("worker не инициализирован");
        }
        string originalPath = path;
        // Any extension other than .wav goes through ffmpeg; a null result from the conversion
        // becomes a TranscriptionException.
        if (!string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase))
        {
            path = await ConvertToWavAsync(path)
                ?? throw new TranscriptionException("Формат не поддержан без ffmpeg (нужен .wav PCM16)");
        }
        float[] samples;
        string text;
        try
        {
            samples = await WavReader.ReadAsync(path);
            // Ограничения длины применяются и к файлам.
            if (samples.Length < 16000) // меньше секунды — распознавать нечего
            {
                throw new TranscriptionException("Файл слишком короткий");
            }
            // 16000 × 60 × 30 = 28,800,000 samples is the upper bound.
            if (samples.Length > 16000.0 * 60 * 30) // больше 30 минут — не для локального worker
            {
                throw new TranscriptionException("Лимит 30 минут — файл слишком длинный");
            }
            // Integer division rounds the seconds down, so 24000 samples show as 1 s.
            AppendLog($"Распознаю файл: {Path.GetFileName(originalPath)} ({samples.Length / 16000} с)");

            text = await _transcriber.TranscribeAsync(samples);
        }
        finally
        {
            // Only the temporary file made by the conversion is deleted, never the user's file,
            // whether or not recognition succeeded.
            if (!string.Equals(path, originalPath, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(path); } catch (IOException) { }
            }
        }
        // The glossary runs after the temporary file is deleted, so a glossary failure leaves no
        // file behind.
        text = GlossaryStore.Apply(text, out int replaced);
        if (replaced > 0)
        {
            AppendLog($"Глоссарий: {replaced} замен");
        }
        // A blank result returns an empty string and skips history, stats and polish.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        // Here the duration is fractional, so 24000 samples record 1.5 seconds.
        _history.Append(new HistoryEntry(DateTime.Now, text, samples.Length / 16000d, ModelDisplayName, null, ForegroundApp.Current()));
        // A throwaway entry with the same text is built only to count its words; stats gain one
        // session.
        StatsStore.Add(new HistoryEntry(DateTime.Now, text, 0, "", null, null).Words, 1);
        // Unlike live dictation, the polished text is returned to the caller instead of going to
        // the clipboard.
        return await MaybePolishAsync(text);
    }

    /// <summary>Конвертация любого поддержанного формата в 16 кГц/моно WAV; null, если ffmpeg не установлен или не справился.</summary>
    private static async Task<string?> ConvertToWavAsync(string sourcePath)
    {
        // ffmpeg.exe is tried first, then plain ffmpeg, on each directory in PATH.
        string? ffmpeg = FindOnPath("ffmpeg.exe") ?? FindOnPath("ffmpeg");
        if (ffmpeg is null)
        {
            return null;
        }
        // A GUID in the name keeps parallel conversions from sharing one temporary file.
        string temp = Path.Combine(Path.GetTempPath(), $"lorbeza-file-{Guid.NewGuid():N}.wav");
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = ffmpeg,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // -y lets ffmpeg overwrite the temporary file, and -ac 1 with -ar 16000 gives mono at 16
        // kHz, matching what the file transcription expects.
        startInfo.ArgumentList.Add("-y");
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add(sourcePath);
        startInfo.ArgumentList.Add("-ac");
        startInfo.ArgumentList.Add("1");
        startInfo.ArgumentList.Add("-ar");
        startInfo.ArgumentList.Add("16000");
        startInfo.ArgumentList.Add(temp);
        // A null from Process.Start becomes an exception rather than a null result, so it does not
        // surface as the missing-ffmpeg message.
        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new TranscriptionException("ffmpeg не запустился");
        // Standard error is drained while waiting, so ffmpeg cannot block on a full pipe; the text
        // itself is discarded.
        Task<string> errors = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        await errors;
        // Success needs both a zero exit code and the output file; a failed run's partial file is
        // deleted.
        if (process.ExitCode == 0 && File.Exists(temp)) return temp;
        // Only IOException is ignored while deleting the failed output.
        try { File.Delete(temp); } catch (IOException) { }
        return null;
    }

    /// <summary>
    /// PATH is split on the platform separator with empty entries skipped and each entry trimmed;
    /// an entry that makes Path.Combine throw ArgumentException is skipped, and the first existing
    /// file wins.
    /// </summary>
    private static string? FindOnPath(string name)
    {
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (string dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                string candidate = Path.Combine(dir.Trim(), name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    /// <summary>
    /// Without a session the call does nothing; otherwise an empty Notice clears any previous
    /// message before recording starts.
    /// </summary>
    public void StartRecording()
    {
        if (_session is null)
        {
            return;
        }
        Raise(Notice, "");
        _session.StartRecording();
    }

    public void StopRecording() => _session?.StopRecording();

    public void CancelRecording() => _session?.CancelRecording();

    /// <summary>
    /// The index is stored even when no session exists, so the next rebuild applies it through
    /// RestoreDeviceSelection.
    /// </summary>
    public void SetDevice(int index)
    {
        _deviceIndex = index;
        _session?.SetDevice(index);
    }

    public async Task RefreshMicrophonesAsync()
    {
        if (_session is null)
        {
            return;
        }
        // Enumeration runs on the thread pool, and the result goes through the same range check as
        // after a rebuild.
        IReadOnlyList<string> microphones = await Task.Run(() => _session!.EnumerateMicrophones());
        Microphones = microphones;
        RestoreDeviceSelection(microphones.Count);
    }

    /// <summary>
    /// Glossary sync stops before the session and worker are disposed; clearing the field makes a
    /// second call skip it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_glossarySync is not null)
        {
            await _glossarySync.DisposeAsync();
            _glossarySync = null;
        }
        await DisposeSessionCoreAsync();
    }

    /// <summary>
    /// Requires CreateSession to have run; the order is enumerate, restore the device, Install,
    /// then announce the current state.
    /// </summary>
    private async Task ActivateSessionAsync()
    {
        IReadOnlyList<string> microphones = await Task.Run(() => _session!.EnumerateMicrophones());
        Microphones = microphones;
        AppendLog($"Микрофонов найдено: {microphones.Count}");
        // Having no microphones only raises a notice; the session is still installed.
        if (microphones.Count == 0)
        {
            Raise(Notice, "Активные микрофоны не найдены");
        }

        RestoreDeviceSelection(microphones.Count);
        _session!.Install();
        Raise(StateChanged, State);
    }

    /// <summary>
    /// Overwrites both fields without disposing earlier ones, so callers that rebuild run
    /// DisposeSessionCoreAsync first.
    /// </summary>
    private void CreateSession()
    {
        _transcriber = new Transcriber(_config.PythonPath, _config.WorkerPath, Preferences);
        _session = _sessionFactory(_transcriber, _hotkey!, _config);
        _session.MicrophonesEnumerated += names => MicrophonesEnumerated?.Invoke(names);
        // On "recording" the start sound plays and the paste target is captured; the stop sound
        // plays only on a change from "recording" to "processing" or "idle".
        _session.StateChanged += state =>
        {
            if (state == "recording")
            {
                AppSounds.Play(UiSound.RecordStart);
                // Цель вставки — окно, активное на момент старта записи.
                _pasteTarget = ClipboardPaste.CaptureForegroundWindow();
            }
            if ((state == "processing" || state == "idle") && _previousState == "recording")
            {
                AppSounds.Play(UiSound.RecordStop);
            }
            _previousState = state;
            AppendLog($"Состояние: {state}");
            StateChanged?.Invoke(state);
        };
        _session.LevelChanged += (rms, peak) => LevelChanged?.Invoke(rms, peak);
        _session.TextReady += text =>
        {
            AppendLog("Текст распознан и вставлен");
            TextReady?.Invoke(text);
        };
        _session.Notice += message =>
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                AppendLog(message);
            }
            Notice?.Invoke(message);
        };
        _session.ChangeModeRequested += () => CycleModeAsync();
        _session.RawKeyPressed += spec => RawKeyPressed?.Invoke(spec);
        _session.ModeRequested += id => SelectModeAsync(id);
        // The async handler catches every exception and logs it, so post-processing errors never
        // reach the session.
        _session.DictationFinished += async result =>
        {
            try
            {
                // 1) глоссарий применяется всегда;
                // 2) вставка — только при включённом Paste;
                // 3) ИИ-полировка — в фоне после вставки, результат только в буфер обмена.
                string snapshot = GlossaryStore.Apply(result.Text, out int replaced);
                if (replaced > 0)
                {
                    AppendLog($"Глоссарий: {replaced} замен");
                }
                // Paste is skipped for blank text, but history and stats below are still written,
                // unlike the file path.
                if (_config.Paste && !string.IsNullOrWhiteSpace(snapshot))
                {
                    ClipboardPaste.PasteInto(_pasteTarget, snapshot);
                }

                _history.Append(new HistoryEntry(DateTime.Now, snapshot,
                    result.DurationSeconds, ModelDisplayName, result.RecordingPath, ForegroundApp.Current()));
                StatsStore.Add(new HistoryEntry(DateTime.Now, snapshot, 0, "", null, null).Words, 1);

                if (_config.AiPolish && !string.IsNullOrWhiteSpace(snapshot))
                {
                    // Polishing runs after the paste so a slow model cannot delay the inserted
                    // text; its failures are ignored. It continues on the handler's thread, so
                    // the log is appended there.
                    try
                    {
                        string polished = await _polisher.TryPolishAsync(snapshot, _config.OllamaUrl);
                        if (!string.IsNullOrWhiteSpace(polished) &&
                            !string.Equals(polished, snapshot, StringComparison.Ordinal))
                        {
                            AppendLog("Lorbeza Text: применена полировка (в буфере обмена)");
                            try { ClipboardPaste.SetText(polished); } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                AppendLog($"Ошибка постобработки: {e.Message}");
            }
        };
    }

    /// <summary>
    /// Доработка ИИ — только при включённой <see cref="AppConfig.AiPolish"/>; пустой или
    /// неизменный результат оставляет исходный текст.
    /// </summary>
    private async Task<string> MaybePolishAsync(string text)
    {
        // Unlike the dictation handler, exceptions from TryPolishAsync are not caught here and
        // reach TranscribeFileAsync's caller.
        if (!_config.AiPolish)
        {
            return text;
        }
        string polished = await _polisher.TryPolishAsync(text, _config.OllamaUrl);
        if (!string.IsNullOrWhiteSpace(polished) && !string.Equals(polished, text, StringComparison.Ordinal))
        {
            AppendLog("Lorbeza Text: применена полировка");
            return polished;
        }
        return text;
    }

    private void RestoreDeviceSelection(int deviceCount)
    {
        // После пересоздания worker пользовательский выбор устройства возвращается,
        // если устройство всё ещё в списке; иначе остаётся авто-выбор.
        int restored = _deviceIndex >= 0 && _deviceIndex < deviceCount ? _deviceIndex : -1;
        SetDevice(restored);
        DeviceSelected?.Invoke(restored);
    }

    /// <summary>
    /// Reports one message three ways: log, Notice, and an "error" state sent directly, not through
    /// the session.
    /// </summary>
    private void Fail(string message)
    {
        AppendLog(message);
        Raise(Notice, message);
        Raise(StateChanged, "error");
    }

    /// <summary>
    /// Each call raises LogAppended once, after trimming to MaxLogEntries.
    /// </summary>
    private void AppendLog(string text)
    {
        _log.Add(new LogEntry(DateTime.Now, text));
        if (_log.Count > MaxLogEntries)
        {
            _log.RemoveRange(0, _log.Count - MaxLogEntries);
        }
        LogAppended?.Invoke();
    }

    private static void Raise<T>(Action<T>? handler, T value) => handler?.Invoke(value);

    /// <summary>
    /// _session is cleared before awaiting, so State reads "initializing" during disposal; disposal
    /// errors are swallowed and the transcriber is disposed after the session.
    /// </summary>
    private async Task DisposeSessionCoreAsync()
    {
        IRecordingSession? session = _session;
        _session = null;
        if (session is not null)
        {
            try { await session.DisposeAsync(); } catch { /* освобождение не должно ронять приложение */ }
        }
        if (_transcriber is not null)
        {
            try { await _transcriber.DisposeAsync(); } catch { }
            _transcriber = null;
        }
    }
}
