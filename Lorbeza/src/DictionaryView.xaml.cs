/*
 * Lists the glossary as "From → To" rows with a delete button on each row. The list can be
 * narrowed by a case-insensitive substring filter. Entries can be added, deleted, imported or
 * exported as JSON. Entries are keyed by From, ignoring case: adding or importing an entry with a
 * From already present replaces the old one, and saved lists are sorted by From ignoring case. The
 * filter only hides rows; export and the count always use the whole snapshot.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;
using System.Text.Json;
using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Страница «Словарь»: пользовательский glossary. «Из» → «В», поиск, импорт/экспорт JSON.</summary>
public partial class DictionaryView : UserControl
{
    /// <summary>
    /// Snapshot of the store taken in Refresh; Add, Delete, Import and Export all start from it,
    /// not from the filtered rows.
    /// </summary>
    private List<GlossaryEntry> _entries = [];

    public DictionaryView()
    {
        InitializeComponent();
    }

    public void Bind(AppController controller)
    {
        // The list is rebuilt only from GlossaryStore.Entries. Add, Delete and Import write
        // through Save and never edit _entries directly.
        // Cloud sync changes the glossary on a pool thread, so the list is refreshed on the UI thread.
        GlossaryStore.Changed += () => Dispatcher.BeginInvoke(Refresh);
        // Initial fill, so the list shows entries before any change event.
        Refresh();
    }

    public void Refresh()
    {
        // ToList makes a new list, so rows are built from a fixed snapshot.
        _entries = GlossaryStore.Entries.ToList();
        Rebuild();
        // The count is the total number of entries, not the number left after filtering.
        CountText.Text = $"{_entries.Count} записей · применяется к распознанному тексту и hotwords worker'а";
    }

    private void Rebuild()
    {
        // The filter is trimmed; if it is empty, every entry is shown. Otherwise a row stays if
        // either side contains it ignoring case, e.g. "api" matches From "Web API".
        var filter = FilterBox.Text.Trim();
        EntriesList.Items.Clear();
        foreach (var entry in _entries)
        {
            if (filter.Length > 0 &&
                entry.From.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
                entry.To.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            // The entry is kept in both Tags so Delete_Click knows which one to remove.
            var item = new ListBoxItem { Style = (Style)FindResource("DictionaryItemStyle"), Tag = entry };
            var deleteButton = new Button
            {
                Style = (Style)FindResource("GhostButton"),
                Content = "Удалить",
                Tag = entry,
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 11.5,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            deleteButton.Click += Delete_Click;

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var textBlock = new TextBlock
            {
                Text = $"{entry.From}  →  {entry.To}",
                Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            row.Children.Add(textBlock);
            row.Children.Add(deleteButton);
            // The button sits in the Auto column on the right; the text takes the remaining width.
            Grid.SetColumn(deleteButton, 1);
            item.Content = row;
            EntriesList.Items.Add(item);
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var from = FromBox.Text.Trim();
        var to = ToBox.Text.Trim();
        // Both sides must be non-empty after trimming; otherwise nothing is saved and the boxes
        // keep their text.
        if (from.Length == 0 || to.Length == 0) return;
        // An existing entry with the same From ignoring case is replaced: adding "Api" → "API"
        // drops an earlier "api" → "A.P.I.".
        var updated = _entries.Where(entry => !entry.From.Equals(from, StringComparison.OrdinalIgnoreCase)).ToList();
        updated.Add(new GlossaryEntry(from, to));
        GlossaryStore.Save(updated.OrderBy(entry => entry.From, StringComparer.OrdinalIgnoreCase));
        // The boxes are cleared only after Save returns.
        FromBox.Clear();
        ToBox.Clear();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Saves every entry for which != against the tagged entry is true.
        if (sender is Button { Tag: GlossaryEntry entry })
            GlossaryStore.Save(_entries.Where(item => item != entry));
    }

    /// <summary>
    /// Each keystroke filters the current snapshot again without reading the store.
    /// </summary>
    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => Rebuild();

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Экспорт словаря",
            FileName = "glossary.json",
            Filter = "JSON|*.json",
        };
        if (dialog.ShowDialog() != true) return;
        // Writes the whole snapshot as indented JSON.
        File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Импорт словаря", Filter = "JSON|*.json" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The JSON literal null deserializes to null, which leaves the glossary unchanged.
            var imported = JsonSerializer.Deserialize<List<GlossaryEntry>>(File.ReadAllText(dialog.FileName));
            if (imported is null) return;
            // Existing entries come before imported ones. Invalid entries are dropped, and Last
            // keeps the later entry per From ignoring case. So imported "Api" → "A.P.I." replaces
            // existing "api" → "API", and within the file the last duplicate wins.
            GlossaryStore.Save(_entries.Concat(imported).Where(entry => entry.IsValid)
                .GroupBy(entry => entry.From, StringComparer.OrdinalIgnoreCase).Select(group => group.Last())
                .OrderBy(entry => entry.From, StringComparer.OrdinalIgnoreCase).ToList());
        }
        catch (Exception ex)
        {
            // The message replaces the count line until the next Refresh.
            CountText.Text = "Ошибка импорта: " + ex.Message;
        }
    }
}
