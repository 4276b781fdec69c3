/*
 * Edits the application's configuration in a settings panel: Bind stores the controller and calls
 * Reload, which copies the current config into the controls and into pending hotkey fields. Hotkey
 * boxes are read-only, and focusing one starts a capture. A combination then arrives either from
 * WPF key events or from the controller's RawKeyPressed event, which is subscribed only while a
 * box has focus. Captured specs stay in the pending fields until Save_Click checks every non-blank
 * spec, rejects duplicates and hands a `with` copy of the config to ApplyConfigAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Lorbeza.Core;

namespace Lorbeza.App;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Null until Bind; each handler that needs it returns early while it is null.
    /// </summary>
    private AppController? _controller;
    /// <summary>
    /// Null means no pending value; PendingFor then shows a default and Save keeps the stored
    /// config value.
    /// </summary>
    private string? _pendingHotkey;
    /// <summary>
    /// The box currently capturing; OnRawKey writes only to it, and LostFocus clears it only when
    /// that same box loses focus.
    /// </summary>
    private TextBox? _capturing;
    private string? _pendingCancelHotkey;
    private string? _pendingModeHotkey;
    /// <summary>
    /// Per-style hotkeys keyed by style id, which is each row box's Tag. Reload copies the config's
    /// map into a new dictionary, so edits here leave the config untouched until Save.
    /// </summary>
    private Dictionary<string, string> _pendingModeHotkeys = new();

    public SettingsView()
    {
        InitializeComponent();
    }

    public void Bind(AppController controller)
    {
        _controller = controller;
        Reload();
    }

    /// <summary>Reflect the current configuration in the controls.</summary>
    public void Reload()
    {
        if (_controller is null) return;
        var config = _controller.Config;
        ModelCombo.Items.Clear();
        var models = _controller.AvailableModels();
        foreach (var model in models) ModelCombo.Items.Add(model);
        // Matches the configured directory ignoring case. With no match the first model is
        // selected; with no models SelectedItem is null and UpdateModelHint leaves the old hint
        // text.
        var current = models.FirstOrDefault(model =>
            string.Equals(model.Directory, config.ModelDirectory, StringComparison.OrdinalIgnoreCase));
        ModelCombo.SelectedItem = current ?? models.FirstOrDefault();
        UpdateModelHint();
        SyncDecode(config.DecodeMode);
        _pendingHotkey = config.Hotkey;
        _pendingCancelHotkey = config.CancelHotkey;
        _pendingModeHotkey = config.ModeHotkey;
        // A null ModeHotkeys in the config becomes an empty map.
        _pendingModeHotkeys = new Dictionary<string, string>(config.ModeHotkeys ?? new Dictionary<string, string>());
        HotkeyBox.Text = config.Hotkey;
        CancelHotkeyBox.Text = config.CancelHotkey;
        ModeHotkeyBox.Text = config.ModeHotkey;
        // Rows must be built after the pending map is filled, because each box reads its text from
        // it.
        BuildModeHotkeys();
        PasteCheck.IsChecked = config.Paste;
        TapToggleCheck.IsChecked = config.HotkeyTapToggle;
        KeepRecordingsCheck.IsChecked = config.KeepRecordings;
        // Fractional seconds are truncated for display, e.g. 90.7 shows as 90; zero or negative
        // shows as 0.
        MaxSecondsBox.Text = config.MaxRecordSeconds > 0
            ? ((int)config.MaxRecordSeconds).ToString()
            : "0";
        PolishCheck.IsChecked = config.AiPolish;
        OllamaUrlBox.Text = config.OllamaUrl;
        // A non-positive rate shows as DefaultTypingWpm, the same fallback Save uses.
        TypingWpmBox.Text = config.TypingWpm > 0 ? config.TypingWpm.ToString() : StatsCalculator.DefaultTypingWpm.ToString();
        NoticeText.Text = string.Empty;
    }

    /// <summary>One binding row per registered dictation style.</summary>
    private void BuildModeHotkeys()
    {
        // Clearing first makes a repeated Reload rebuild the rows rather than append to them.
        ModeHotkeysList.Items.Clear();
        if (_controller is null) return;
        foreach (var mode in _controller.Modes.Modes)
        {
            var row = new Grid { Margin = new Thickness(0, 5, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = new TextBlock
            {
                Text = mode.Name,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)FindResource("TextDimBrush")
            };
            // Tag carries the style id that PendingFor and SetPending use as the dictionary key.
            var box = new TextBox { MinWidth = 200, IsReadOnly = true, Tag = mode.Id };
            box.Text = _pendingModeHotkeys.GetValueOrDefault(mode.Id, "");
            System.Windows.Controls.Grid.SetColumn(box, 1);
            box.GotFocus += HotkeyBox_GotFocus;
            box.KeyDown += HotkeyBox_KeyDown;
            // The same handler is attached to both the tunnelling and the bubbling key event.
            box.PreviewKeyDown += HotkeyBox_KeyDown;
            box.LostFocus += HotkeyBox_LostFocus;
            row.Children.Add(label);
            row.Children.Add(box);
            ModeHotkeysList.Items.Add(row);
        }
    }

    private void UpdateModelHint()
    {
        if (ModelCombo.SelectedItem is ModelInfo model)
        {
            ModelHintText.Text = $"Тип: {model.Type} · каталог: {model.Directory}";
        }
    }

    private void SyncDecode(string mode)
    {
        // Any mode other than "accuracy", including an unknown one, selects speed.
        DecodeSpeed.IsChecked = mode != "accuracy";
        DecodeAccuracy.IsChecked = mode == "accuracy";
    }

    private void ModelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateModelHint();

    private void Decode_Click(object sender, RoutedEventArgs e)
    {
        // A toggle without a string Tag counts as speed.
        if (sender is ToggleButton toggle) SyncDecode(toggle.Tag as string ?? "speed");
    }

    // ===== hotkeys =====

    private string PendingFor(TextBox box)
    {
        if (box == HotkeyBox) return _pendingHotkey ?? "f8";
        if (box == CancelHotkeyBox) return _pendingCancelHotkey ?? "esc";
        if (box == ModeHotkeyBox) return _pendingModeHotkey ?? "ctrl+alt+m";
        // Any box other than the three fixed ones is a style row; a style with no binding shows
        // empty.
        return _pendingModeHotkeys.GetValueOrDefault((string)box.Tag, "");
    }

    private void SetPending(TextBox box, string value)
    {
        if (box == HotkeyBox) _pendingHotkey = value;
        else if (box == CancelHotkeyBox) _pendingCancelHotkey = value;
        else if (box == ModeHotkeyBox) _pendingModeHotkey = value;
        else _pendingModeHotkeys[(string)box.Tag] = value;
    }

    private void HotkeyBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box) return;
        box.Text = "Нажмите клавиши…";
        _capturing = box;
        if (_controller is not null)
        {
            // Each focus adds a subscription and each LostFocus removes one, so the two must stay
            // paired or OnRawKey would run several times per press.
            _controller.RawKeyPressed += OnRawKey;
        }
    }

    private void HotkeyBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box) return;
        // Replaces the capture prompt with the pending value, whether or not a new combination was
        // captured.
        box.Text = PendingFor(box);
        if (_controller is not null)
        {
            _controller.RawKeyPressed -= OnRawKey;
        }
        if (_capturing == box) _capturing = null;
    }

    /// <summary>A key combination reported by the controller while a box is capturing.</summary>
    private void OnRawKey(string spec)
    {
        if (_capturing is null) return;
        // esc cancels: the pending value is kept and shown again. Moving focus then ends the
        // capture through LostFocus, which also unsubscribes.
        if (spec == "esc")
        {
            _capturing.Text = PendingFor(_capturing);
            _capturing.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            return;
        }
        SetPending(_capturing, spec);
        _capturing.Text = spec;
        // Focus moves on after one combination, so a raw key ends the capture.
        _capturing.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }

    private void HotkeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            box.Text = PendingFor(box);
            box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
            return;
        }
        var virtualKey = MapVirtualKey(key);
        // Keys without a mapping are ignored and left unhandled.
        if (virtualKey is null) return;
        var modifiers = Keyboard.Modifiers;
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("ctrl");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("shift");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("alt");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("win");
        // If the pressed key is itself a modifier, only count it as a modifier.
        switch (virtualKey)
        {
            // Pressing Left Ctrl maps to 0xA2 with the Control flag set. Removing "ctrl" makes the
            // spec only that key's name rather than ctrl plus the same key.
            case 0xA2: case 0xA3: parts.Remove("ctrl"); break;
            case 0xA4: case 0xA5: parts.Remove("alt"); break;
            case 0xA0: case 0xA1: parts.Remove("shift"); break;
            case 0x5B: case 0x5C: parts.Remove("win"); break;
        }
        parts.Add(HotkeySpec.KeyName(virtualKey.Value));
        var spec = string.Join('+', parts);
        // Unlike OnRawKey, focus stays in the box, so a later press overwrites this spec; only
        // Escape moves focus away.
        SetPending(box, spec);
        box.Text = spec;
        e.Handled = true;
    }

    /// <summary>WPF key → Windows virtual-key code (approximate).</summary>
    private static int? MapVirtualKey(Key key)
    {
        // Letters, digits and F-keys are contiguous in the Key enum, so an offset is added to the
        // base code: Key.C gives 'A' + 2 = 67, and Key.F5 gives 0x70 + 4 = 0x74.
        if (key >= Key.A && key <= Key.Z) return 'A' + (key - Key.A);
        if (key >= Key.D0 && key <= Key.D9) return '0' + (key - Key.D0);
        if (key >= Key.F1 && key <= Key.F24) return 0x70 + (key - Key.F1);
        // Numpad keys and any other key not listed return null.
        return key switch
        {
            Key.Space => 0x20,
            Key.Tab => 0x09,
            Key.Enter => 0x0D,
            Key.Back => 0x08,
            Key.Insert => 0x2D,
            Key.Delete => 0x2E,
            Key.Home => 0x24,
            Key.End => 0x23,
            Key.PageUp => 0x21,
            Key.PageDown => 0x22,
            Key.Left => 0x25,
            Key.Up => 0x26,
            Key.Right => 0x27,
            Key.Down => 0x28,
            Key.Escape => 0x1B,
            Key.LeftShift => 0xA0,
            Key.RightShift => 0xA1,
            Key.LeftCtrl => 0xA2,
            Key.RightCtrl => 0xA3,
            Key.LeftAlt => 0xA4,
            Key.RightAlt => 0xA5,
            Key.LWin => 0x5B,
            Key.RWin => 0x5C,
            Key.OemPlus => 0xBB,
            Key.OemMinus => 0xBD,
            Key.OemPeriod => 0xBE,
            Key.OemComma => 0xBC,
            Key.OemQuestion => 0xBF,
            Key.OemSemicolon => 0xBA,
            Key.OemQuotes => 0xDE,
            Key.OemOpenBrackets => 0xDB,
            Key.OemCloseBrackets => 0xDD,
            Key.OemPipe => 0xDC,
            Key.OemTilde => 0xC0,
            _ => null
        };
    }

    /// <summary>Only digits in the numeric fields.</summary>
    private void DigitsOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects typed text unless every character is a digit, so signs and decimal points can't
        // be typed.
        e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^\d+$");
    }

    // ===== save =====

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null) return;
        var specs = new List<string>();
        // Covers the three fixed hotkeys plus every style hotkey. Null or blank entries are
        // skipped, so several unbound styles are neither parse errors nor duplicates.
        foreach (var spec in new[] { _pendingHotkey, _pendingCancelHotkey, _pendingModeHotkey }
                     .Concat(_pendingModeHotkeys.Values)
                     .Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            // The first spec that fails to parse stops the save with a notice, and nothing is
            // applied.
            if (!HotkeySpec.TryParse(spec!, out var parsed) || parsed is null)
            {
                NoticeText.Text = $"Хоткей «{spec}» не распознан";
                return;
            }
            // Duplicates are compared on the parsed form's text, ignoring case, not on the raw
            // pending strings.
            specs.Add(parsed.ToString());
        }
        if (specs.Distinct(StringComparer.OrdinalIgnoreCase).Count() != specs.Count)
        {
            NoticeText.Text = "Одно сочетание назначено дважды";
            return;
        }
        // Unparseable or negative input becomes 0, e.g. an emptied box saves 0.
        var seconds = double.TryParse(MaxSecondsBox.Text, out var parsedSeconds) && parsedSeconds >= 0
            ? parsedSeconds : 0;
        // An empty or zero rate falls back to DefaultTypingWpm, the same value Reload displays for
        // it.
        var wpm = int.TryParse(TypingWpmBox.Text, out var parsedWpm) && parsedWpm > 0 ? parsedWpm : StatsCalculator.DefaultTypingWpm;
        // Config fields not listed keep their current values; the controller's config changes only
        // through ApplyConfigAsync.
        var updated = _controller.Config with
        {
            ModelDirectory = (ModelCombo.SelectedItem as ModelInfo)?.Directory
                             ?? _controller.Config.ModelDirectory,
            DecodeMode = DecodeAccuracy.IsChecked == true ? "accuracy" : "speed",
            Hotkey = _pendingHotkey ?? _controller.Config.Hotkey,
            CancelHotkey = _pendingCancelHotkey ?? _controller.Config.CancelHotkey,
            ModeHotkey = _pendingModeHotkey ?? _controller.Config.ModeHotkey,
            ModeHotkeys = new Dictionary<string, string>(_pendingModeHotkeys),
            Paste = PasteCheck.IsChecked == true,
            HotkeyTapToggle = TapToggleCheck.IsChecked == true,
            KeepRecordings = KeepRecordingsCheck.IsChecked == true,
            MaxRecordSeconds = seconds,
            AiPolish = PolishCheck.IsChecked == true,
            OllamaUrl = string.IsNullOrWhiteSpace(OllamaUrlBox.Text)
                ? _controller.Config.OllamaUrl
                : OllamaUrlBox.Text.Trim(),
            TypingWpm = wpm
        };
        // When the apply returns false, the notice is left unchanged.
        if (await _controller.ApplyConfigAsync(updated))
        {
            NoticeText.Text = "Сохранено";
        }
    }
}
