/*
 * Holds the dictation modes, built-in presets plus user-defined ones, and which one is active,
 * saving both as JSON files in the data directory. Load rebuilds the list from the presets and
 * modes.json, then reads the active id from a second file. SetActive, Upsert and Delete change
 * memory first, then save and raise Changed. Save errors are swallowed, so the in-memory state can
 * run ahead of disk.
 */
using System.IO;
using System.Text.Json;
using Lorbeza.Core;

namespace Lorbeza.App;

/// UI-side owner of modes: loads presets + custom modes from disk, tracks the active one, persists changes.
/// Deliberately a concrete service (no interface): in a single-process UI host there is no second implementation,
/// and other components share it by reference.
public sealed class ModesStore
{
    private List<DictationMode> _modes = [];
    private string _activeId = DictationMode.DefaultId;
    /// <summary>
    /// True while modes.json exists but has not been read successfully; SaveCustom checks it before
    /// overwriting that file.
    /// </summary>
    private bool _customUnread;

    private static string ModesPath => Path.Combine(AppConfig.DataDirectory, "modes.json");
    private static string ActivePath => Path.Combine(AppConfig.DataDirectory, "active_mode.json");
    private static string UnreadPath => Path.Combine(AppConfig.DataDirectory, "modes-unreadable.json");

    public IReadOnlyList<DictationMode> Modes => _modes;
    public string ActiveId => _activeId;

    /// Fired after any change (reload, switch, upsert, delete) so dependents resync.
    public event Action? Changed;

    public void Load()
    {
        // Starts from a fresh list of presets so a reload drops custom modes from an earlier load.
        _modes = [.. DictationMode.Presets];
        try
        {
            // Set before reading, so if deserializing throws, the flag stays true and the file is
            // copied aside on the next save.
            _customUnread = File.Exists(ModesPath);
            if (_customUnread)
            {
                var custom = JsonSerializer.Deserialize<List<DictationMode>>(File.ReadAllText(ModesPath));
                if (custom is not null)
                {
                    // Entries flagged Builtin in the file are dropped; presets come only from
                    // code.
                    _modes = [.. _modes, .. custom.Where(mode => !mode.Builtin)];
                }
                _customUnread = false;
            }
            // A malformed modes file jumps to the catch before this point, leaving the active id
            // at its previous value.
            if (File.Exists(ActivePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(ActivePath));
                if (doc.RootElement.TryGetProperty("id", out var id))
                {
                    _activeId = id.GetString() ?? _activeId;
                }
            }
        }
        catch (IOException) { }
        catch (JsonException) { }

        // An id that matches no mode, such as one for a deleted custom mode, falls back to the
        // default.
        if (_modes.All(mode => mode.Id != _activeId))
        {
            _activeId = DictationMode.DefaultId;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Presets[0] covers the case where even the default id is missing from the list.
    /// </summary>
    public DictationMode Active => _modes.FirstOrDefault(mode => mode.Id == _activeId) ?? DictationMode.Presets[0];

    public void SetActive(string id)
    {
        // Unknown ids are ignored without saving or raising Changed.
        if (_modes.All(mode => mode.Id != id)) { return; }
        _activeId = id;
        SaveActive();
        Changed?.Invoke();
    }

    public DictationMode Upsert(DictationMode mode)
    {
        // Matches by Id, so an edited mode replaces its old entry in place and keeps its position.
        var existing = _modes.FindIndex(existing => existing.Id == mode.Id);
        if (existing >= 0)
        {
            _modes[existing] = mode;
        }
        else
        {
            _modes.Add(mode);
        }
        SaveCustom();
        Changed?.Invoke();
        return mode;
    }

    public bool Delete(string id)
    {
        var mode = _modes.FirstOrDefault(existing => existing.Id == id);
        // Built-in presets and unknown ids return false and leave everything unchanged.
        if (mode is null || mode.Builtin) { return false; }
        _modes.Remove(mode);
        if (_activeId == id) { _activeId = DictationMode.DefaultId; }
        SaveCustom();
        SaveActive();
        Changed?.Invoke();
        return true;
    }

    private void SaveCustom()
    {
        try
        {
            Directory.CreateDirectory(AppConfig.DataDirectory);
            // A modes file that could not be read is kept aside, not overwritten, so its modes
            // are not lost.
            if (_customUnread) { File.Copy(ModesPath, UnreadPath, true); _customUnread = false; }
            var custom = _modes.Where(mode => !mode.Builtin).ToList();
            File.WriteAllText(ModesPath, JsonSerializer.Serialize(custom, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void SaveActive()
    {
        try
        {
            Directory.CreateDirectory(AppConfig.DataDirectory);
            File.WriteAllText(ActivePath, JsonSerializer.Serialize(new { id = _activeId }));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
