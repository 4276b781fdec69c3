using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Shared m:ss presentation for the recording timer.</summary>
public static class ElapsedTimeFormatter
{
    /// <summary>
    /// Negatives clamp to 0 and both casts truncate. Minutes do not wrap at an hour: 125.9 s gives
    /// "2:05" and 3725 s gives "62:05".
    /// </summary>
    public static string Format(double totalSeconds)
    {
        var safe = Math.Max(0, totalSeconds);
        var minutes = (int)(safe / 60);
        var seconds = (int)(safe % 60);
        return $"{minutes}:{seconds:00}";
    }
}

/// <summary>Snapshots the foreground process so the card/history can show where a phrase landed.</summary>
public static class ForegroundApp
{
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    /// <summary>Process name of the focused window (e.g. "WINWORD"), or null if unknown.</summary>
    public static string? Current()
    {
        try
        {
            var window = GetForegroundWindow();
            // GetForegroundWindow returns zero when no window has focus.
            if (window == IntPtr.Zero) return null;
            GetWindowThreadProcessId(window, out var pid);
            // The process can exit or refuse access between the two calls. Any failure yields null
            // rather than reaching the recording pipeline.
            return Process.GetProcessById((int)pid).ProcessName;
        }
        catch (Exception) { return null; }
    }
}

/// <summary>
/// The user's custom glossary of word→word corrections, shared between the recording pipeline (which
/// applies it to every transcript) and the settings window (which edits it). Kept in memory as one
/// singleton so the running app and the settings screen can never disagree about what's loaded.
/// </summary>
public static class GlossaryStore
{
    static readonly object Sync = new();
    static List<GlossaryEntry> _entries = new();
    static GlossaryCorrector? _corrector;

    public static event Action? Changed;

    /// <summary>A snapshot copy — safe to enumerate without holding the lock while it's edited.</summary>
    public static IReadOnlyList<GlossaryEntry> Entries
    {
        // The copy is made under the lock, so callers may enumerate it while another thread runs
        // Save or Load.
        get { lock (Sync) return _entries.ToArray(); }
    }

    /// <summary>
    /// Cached corrector built from the current glossary; rebuilt only after the glossary changes.
    /// </summary>
    public static GlossaryCorrector Corrector
    {
        get
        {
            lock (Sync)
            {
                // Load and Save clear the corrector. It is rebuilt on the next read and then
                // serves every transcript until the glossary changes again.
                return _corrector ??= new(_entries);
            }
        }
    }

    static string GlossaryPath => Path.Combine(AppConfig.DataDirectory, "glossary.json");
    static string VocabPath => Path.Combine(AppConfig.DataDirectory, "vocab.json");

    /// <summary>
    /// Replaces the glossary with what's on disk. On the very first run — when glossary.json doesn't
    /// exist yet — it is seeded from the bundled default, so a fresh install comes with a working
    /// starter list rather than an empty one. A file that exists but can't be read (or the last
    /// entry having been deleted) intentionally does NOT re-seed: the user's call wins.
    /// </summary>
    public static void Load()
    {
        lock (Sync)
        {
            _entries = ReadEntries();
            _corrector = null;
        }
        // Raised after the lock is released, so handlers such as the sync service run without
        // holding Sync.
        Changed?.Invoke();
    }

    /// <summary>
    /// Filters out entries missing either side, persists the rest, and notifies subscribers.
    /// </summary>
    public static void Save(IEnumerable<GlossaryEntry> entries)
    {
        lock (Sync)
        {
            _entries = entries.Where(e => e.IsValid).ToList();
            _corrector = null;
            try
            {
                Directory.CreateDirectory(AppConfig.DataDirectory);
                File.WriteAllText(GlossaryPath, GlossaryJson.Write(_entries));
            }
            catch (IOException) { /* in-memory glossary still applies; next successful save persists it */ }
            catch (UnauthorizedAccessException) { }
        }
        // Fires even when the write failed, because the in-memory list has already changed.
        Changed?.Invoke();
    }

    /// <summary>
    /// Applies the current glossary to a transcript. The `replacements` out-value is the number of
    /// substitutions made.
    /// </summary>
    public static string Apply(string? text, out int replacements)
        => Corrector.Apply(text, out replacements);

    /// <summary>
    /// Writes the combined hotword list (the glossary's hotwords + the leftover legacy vocab.json)
    /// to a temp file. Returns null when there's nothing to bias toward or the file can't be written.
    /// </summary>
    public static string? BuildHotwordsFile(string modelName)
    {
        try
        {
            var hotwords = Corrector.Hotwords.ToList();
            hotwords.AddRange(ReadLegacyVocab());
            if (hotwords.Count == 0) return null;
            // string.GetHashCode is randomized per process in .NET, so this name is stable only
            // within one run.
            var file = Path.Combine(Path.GetTempPath(), $"lorbeza-hotwords-{modelName.GetHashCode():x8}.txt");
            // Duplicates are removed ignoring case and the first spelling wins, so glossary
            // hotwords take precedence over legacy words. The empty check runs before this.
            File.WriteAllLines(file, hotwords.Distinct(StringComparer.OrdinalIgnoreCase));
            return file;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Any read or write failure, including a legacy file that can't be accessed, ends with no
        // hotwords file rather than an error.
        return null;
    }

    /// <summary>
    /// Loads the glossary from disk. When glossary.json doesn't exist yet, it is seeded from the
    /// bundled default so the user has a working starter set rather than an empty list.
    /// </summary>
    static List<GlossaryEntry> ReadEntries()
    {
        try
        {
            if (File.Exists(GlossaryPath))
            {
                // An existing file is authoritative even if every entry in it is invalid. The
                // bundled default is consulted only when the file is absent.
                return GlossaryJson.Parse(File.ReadAllText(GlossaryPath)).Where(e => e.IsValid).ToList();
            }
            var bundled = Path.Combine(AppContext.BaseDirectory, "Resources", "glossary.json");
            if (File.Exists(bundled))
            {
                var defaults = GlossaryJson.Parse(File.ReadAllText(bundled)).Where(e => e.IsValid).ToList();
                if (defaults.Count > 0)
                {
                    try
                    {
                        Directory.CreateDirectory(AppConfig.DataDirectory);
                        // If this write fails, the defaults are still returned and the next run
                        // seeds again, because glossary.json still doesn't exist.
                        File.WriteAllText(GlossaryPath, GlossaryJson.Write(defaults));
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                return defaults;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return new();
    }

    /// <summary>
    /// The pre-glossary vocab.json format was a flat JSON array of bare words with no replacement
    /// pairs. It's still read here on every BuildHotwordsFile call so a word the user never migrated
    /// to the glossary still biases the engine — it just can't be corrected after the fact (there's
    /// no original→target pair for it).
    /// </summary>
    static IEnumerable<string> ReadLegacyVocab()
    {
        if (!File.Exists(VocabPath)) return Array.Empty<string>();
        string json;
        try { json = File.ReadAllText(VocabPath); }
        catch (IOException) { return Array.Empty<string>(); }
        var result = new List<string>();
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // A non-array root, non-string elements and blank strings are ignored. Kept words are
            // trimmed.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return result;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var w = el.ValueKind == System.Text.Json.JsonValueKind.String ? el.GetString() : null;
                if (!string.IsNullOrWhiteSpace(w)) result.Add(w.Trim());
            }
        }
        catch (System.Text.Json.JsonException) { /* malformed legacy file — just skip the extras */ }
        return result;
    }
}

/// <summary>
/// Keeps the glossary in step with a versioned cloud copy. Local edits set a persisted dirty flag.
/// A sync pushes them only while the server still holds the version they were based on; otherwise
/// it reports Conflict and changes neither side.
/// </summary>
public sealed class GlossarySyncService : IAsyncDisposable
{
    sealed class SyncPayload
    {
        public int Version { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public List<SyncEntry> Entries { get; set; } = new();
    }

    sealed class SyncEntry
    {
        public string From { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;
    }

    readonly Func<string?> _credential;
    readonly Uri _endpoint;
    readonly HttpClient _http;
    readonly bool _ownsHttp;
    readonly CancellationTokenSource _lifetime = new();
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly Action<IEnumerable<GlossaryEntry>>? _remoteWriter;

    readonly string _stateDirectory;
    string StatePath => Path.Combine(_stateDirectory, "glossary-sync.json");
    string BackupPath => Path.Combine(_stateDirectory, "glossary-before-sync.json");
    string GlossaryPath => Path.Combine(_stateDirectory, "glossary.json");

    public GlossarySyncState State { get; private set; }
    public string? LastError { get; private set; }
    public int Version => _version;
    public bool Dirty => _dirty;
    public string StateFilePath => StatePath;

    int _version;
    bool _dirty;
    int _edits;
    int _applyingRemoteThread;

    public GlossarySyncService(
        Func<string?> credential,
        Uri endpoint,
        HttpClient? http = null,
        string? stateDirectory = null,
        Action<IEnumerable<GlossaryEntry>>? remoteWriter = null)
    {
        _credential = credential;
        _endpoint = endpoint;
        _http = http ?? new HttpClient();
        // Only a client created here is disposed in DisposeAsync. A passed-in client stays with
        // the caller.
        _ownsHttp = http == null;
        _stateDirectory = stateDirectory ?? AppConfig.DataDirectory;
        _remoteWriter = remoteWriter;
        // Version and dirty flag are restored before subscribing, so an edit left unpushed in an
        // earlier run is still pushed.
        LoadState();
        // The static Changed event keeps this instance reachable until DisposeAsync unsubscribes.
        GlossaryStore.Changed += LocalChanged;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The first sync is awaited so the caller sees an initial State. Later ticks run on the
        // service lifetime, not this token.
        await SyncOnceAsync(cancellationToken).ConfigureAwait(false);
        _ = Task.Run(async () =>
        {
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
                while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false))
                    await SyncOnceAsync(_lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        });
    }

    public async Task SyncOnceAsync(CancellationToken cancellationToken = default)
    {
        // Awaited outside the try: a cancelled wait throws before acquiring, so finally never
        // releases a slot it didn't take. The gate runs timer, post-edit and direct syncs one at a
        // time.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var key = _credential();
            // Without a credential nothing is sent, and the dirty flag is kept for a later sync.
            if (string.IsNullOrWhiteSpace(key))
            {
                State = GlossarySyncState.Offline;
                return;
            }
            var remote = await RequestAsync(HttpMethod.Get, key, null, cancellationToken).ConfigureAwait(false);
            if (remote == null)
            {
                State = GlossarySyncState.Offline;
                return;
            }
            if (!_dirty)
            {
                // A clean local copy adopts any differing server version, older or newer.
                if (remote.Version != _version) ApplyRemote(remote);
                State = GlossarySyncState.Ready;
                LastError = null;
                return;
            }
            if (remote.Version != _version)
            {
                // Don't clear _dirty here: the user's edits were never accepted by the server,
                // so throwing them away would silently lose data.
                State = GlossarySyncState.Conflict;
                LastError = "Облачная версия изменилась на другом устройстве. Локальные пары сохранены; конфликт не перезаписан.";
                return;
            }
            var edits = _edits;
            var accepted = await RequestAsync(HttpMethod.Put, key, remote.Version, cancellationToken).ConfigureAwait(false);
            if (accepted == null)
            {
                State = GlossarySyncState.Offline;
                return;
            }
            // RequestAsync stamps a 409 reply with the base version, so equality here means the
            // push was refused. For example, with base 7, a 409 carrying 9 reads as 7 and gives
            // Conflict, while a success returning 8 is stored and clears the flag.
            if (accepted.Version == remote.Version)
            {
                State = GlossarySyncState.Conflict;
                LastError = "Облачная версия изменилась на другом устройстве. Локальные пары сохранены; конфликт не перезаписан.";
                return;
            }
            _version = accepted.Version;
            // An edit made while the push was under way stays dirty for the next sync.
            _dirty = edits != _edits;
            SaveState();
            State = GlossarySyncState.Ready;
            LastError = null;
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Any other failure reports Offline with its message. Cancellation above leaves State
            // and LastError as they were.
            State = GlossarySyncState.Offline;
            LastError = error.Message;
        }
        finally
        {
            _gate.Release();
        }
    }

    async Task<SyncPayload?> RequestAsync(HttpMethod method, string key, int? baseVersion, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, _endpoint);
        request.Headers.Authorization = new("Bearer", key);
        if (baseVersion.HasValue)
        {
            // Built from the store's snapshot at send time, so edits made after the GET are
            // included.
            var body = System.Text.Json.JsonSerializer.Serialize(new
            {
                base_version = baseVersion.Value,
                entries = GlossaryStore.Entries.Select(entry => new { from = entry.From, to = entry.To })
            });
            request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        }
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var remote = ParsePayload(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // For a GET there is no base version, so the server's version stands.
            if (remote != null) remote.Version = baseVersion ?? remote.Version;
            return remote;
        }
        // Any other non-success status maps to null, which the caller reports as Offline.
        if (!response.IsSuccessStatusCode) return null;
        return ParsePayload(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    static SyncPayload? ParsePayload(string json)
    {
        try
        {
            // Malformed JSON or a value of the wrong kind yields null instead of throwing. A null
            // from or to becomes an empty string.
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            return new SyncPayload
            {
                Version = root.GetProperty("version").GetInt32(),
                UpdatedAt = root.TryGetProperty("updated_at", out var updated) && updated.ValueKind != System.Text.Json.JsonValueKind.Null ? updated.GetDateTime() : null,
                Entries = root.GetProperty("entries").EnumerateArray().Select(item => new SyncEntry
                {
                    From = item.GetProperty("from").GetString() ?? string.Empty,
                    To = item.GetProperty("to").GetString() ?? string.Empty
                }).ToList()
            };
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    void ApplyRemote(SyncPayload remote)
    {
        // GlossaryStore.Save raises Changed synchronously on this thread. LocalChanged ignores it
        // there, so adopting the server copy isn't marked dirty and pushed back; an edit made on
        // another thread meanwhile still counts.
        _applyingRemoteThread = Environment.CurrentManagedThreadId;
        var edits = _edits;
        try
        {
            Directory.CreateDirectory(_stateDirectory);
            // Taken only once, so the backup keeps the glossary as it was before the first remote
            // overwrite.
            if (File.Exists(GlossaryPath) && !File.Exists(BackupPath)) File.Copy(GlossaryPath, BackupPath);
            if (_remoteWriter != null)
                _remoteWriter(remote.Entries.Select(entry => new GlossaryEntry(entry.From, entry.To)));
            else
                GlossaryStore.Save(remote.Entries.Select(entry => new GlossaryEntry(entry.From, entry.To)));
            // Version and flag change only after the write returned. If it throws, the next sync
            // tries again.
            _version = remote.Version;
            _dirty = edits != _edits;
            SaveState();
        }
        finally { _applyingRemoteThread = 0; }
    }

    void LocalChanged()
    {
        if (_applyingRemoteThread == Environment.CurrentManagedThreadId) return;
        // The flag is persisted before any network call, so an edit made offline survives a
        // restart.
        Interlocked.Increment(ref _edits);
        _dirty = true;
        SaveState();
        _ = Task.Run(async () =>
        {
            // Each edit schedules its own delayed sync. The gate runs them in turn, and later ones
            // push only if the flag is still set.
            await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token);
            await SyncOnceAsync(_lifetime.Token);
        });
    }

    void LoadState()
    {
        try
        {
            // With no state file the service starts at version 0 and clean, so the first sync
            // adopts any other server version.
            if (!File.Exists(StatePath)) return;
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(StatePath));
            _version = document.RootElement.GetProperty("version").GetInt32();
            _dirty = document.RootElement.GetProperty("dirty").GetBoolean();
        }
        catch (IOException) { }
        catch (System.Text.Json.JsonException error)
        {
            // Fields read before the error keep their values.
            LastError = error.Message;
        }
    }

    void SaveState()
    {
        try
        {
            // Write failures are ignored; the in-memory version and flag still drive this run.
            Directory.CreateDirectory(_stateDirectory);
            File.WriteAllText(StatePath, System.Text.Json.JsonSerializer.Serialize(new { version = _version, dirty = _dirty }));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribed first so later edits schedule no work. Cancelling the lifetime then ends
        // the timer loop and pending delays.
        GlossaryStore.Changed -= LocalChanged;
        _lifetime.Cancel();
        _lifetime.Dispose();
        _gate.Dispose();
        if (_ownsHttp) _http.Dispose();
        await Task.CompletedTask;
    }
}
