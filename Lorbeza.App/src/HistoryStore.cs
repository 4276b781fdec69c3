/*
 * Keeps dictation history as one JSON object per line in history.jsonl under the app data
 * directory. Append adds a line at the end, so the file runs oldest to newest. Recent reads all
 * lines back, skips blank or unparsable ones and returns them newest first. Delete rebuilds the
 * whole file from Recent's list minus one entry, and Clear removes the file. File access in
 * Append, Recent, Delete and Clear holds the instance's _sync lock, and caught I/O errors are
 * dropped silently, while ExportText only formats the entries it is given.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Lorbeza.App;

/// <summary>JSONL-история.</summary>
public sealed class HistoryStore
{
    private readonly object _sync = new();
    private static string HistoryPath => Path.Combine(AppConfig.DataDirectory, "history.jsonl");
    public void Append(HistoryEntry entry)
    {
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(AppConfig.DataDirectory);
                // Serialize emits unindented JSON, so each entry stays on one line, which Recent's
                // line-by-line read relies on.
                File.AppendAllText(HistoryPath, Serialize(entry) + Environment.NewLine, Encoding.UTF8);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public IReadOnlyList<HistoryEntry> Recent(int count)
    {
        lock (_sync)
        {
            var entries = new List<HistoryEntry>();
            try
            {
                if (!File.Exists(HistoryPath))
                {
                    return entries;
                }

                foreach (string line in File.ReadLines(HistoryPath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    try
                    {
                        using JsonDocument doc = JsonDocument.Parse(line);
                        JsonElement root = doc.RootElement;
                        // Absent or unparsable fields fall back: the time to DateTime.MinValue,
                        // the duration to 0, text and model to an empty string, and recording and
                        // source_app to null.
                        entries.Add(new HistoryEntry(root.TryGetProperty("ts", out JsonElement ts) && DateTime.TryParse(ts.GetString(), out DateTime time) ? time : DateTime.MinValue, root.TryGetProperty("text", out JsonElement text) ? text.GetString() ?? string.Empty : string.Empty, root.TryGetProperty("duration", out JsonElement duration) && duration.TryGetDouble(out double seconds) ? seconds : 0, root.TryGetProperty("model", out JsonElement model) ? model.GetString() ?? string.Empty : string.Empty, root.TryGetProperty("recording", out JsonElement recording) ? recording.GetString() : null, root.TryGetProperty("source_app", out JsonElement app) ? app.GetString() : null));
                    }
                    catch (JsonException)
                    {
                    }
                }
            }
            catch (IOException)
            {
            }

            entries.Reverse();
            // The file is oldest first, so reversing and then taking count yields the newest
            // entries; with five lines and count 2, lines five and four come back in that order.
            return entries.Take(count).ToArray();
        }
    }

    public void Delete(HistoryEntry entry)
    {
        lock (_sync)
        {
            List<HistoryEntry> entries = Recent(int.MaxValue).ToList();
            // Re-entering _sync through Recent is allowed because C# locks are reentrant; since
            // the list is newest first, a duplicate entry loses its newest copy.
            int index = entries.FindIndex(candidate => candidate == entry);
            if (index < 0)
            {
                return;
            }

            entries.RemoveAt(index);
            try
            {
                Directory.CreateDirectory(AppConfig.DataDirectory);
                // Reversing restores oldest-first order, so later appends still land at the end of
                // the file.
                File.WriteAllText(HistoryPath, string.Join(Environment.NewLine, entries.Reverse<HistoryEntry>().Select(Serialize)) + Environment.NewLine, Encoding.UTF8);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public string ExportText(IEnumerable<HistoryEntry> entries, string format)
    {
        var builder = new StringBuilder();
        // Any format other than md yields one plain line per entry.
        if (format == "md")
        {
            builder.AppendLine("# История диктовки Lorbeza");
            builder.AppendLine();
            foreach (HistoryEntry entry in entries)
            {
                builder.AppendLine($"## {entry.Time:yyyy-MM-dd HH:mm} · {entry.Words} слов");
                builder.AppendLine();
                builder.AppendLine(entry.Text);
                builder.AppendLine();
            }
        }
        else
        {
            foreach (HistoryEntry entry in entries)
            {
                builder.AppendLine($"[{entry.Time:yyyy-MM-dd HH:mm}] {entry.Text}");
            }
        }

        return builder.ToString();
    }

    public void Clear()
    {
        lock (_sync)
        {
            try
            {
                if (File.Exists(HistoryPath))
                {
                    File.Delete(HistoryPath);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Times are written to whole seconds, so fractional seconds are lost when the entry is read
    /// back.
    /// </summary>
    private static string Serialize(HistoryEntry entry) => JsonSerializer.Serialize(new
    {
        ts = entry.Time.ToString("yyyy-MM-dd HH:mm:ss"),
        text = entry.Text,
        duration = entry.DurationSeconds,
        model = entry.Model,
        recording = entry.RecordingPath,
        source_app = entry.SourceApp
    });
}
