using System.Windows.Controls;

namespace Lorbeza.App;

/// <summary>
/// Keeps a microphone ComboBox in step with the controller: the device list, the selected device,
/// and the user's choice sent back through SetDevice.
/// </summary>
public sealed class MicrophoneComboBinding
{
    private readonly AppController _controller;
    private readonly ComboBox _combo;
    private readonly int _offset;
    private bool _updating;

    public MicrophoneComboBinding(AppController controller, ComboBox combo, bool includeDefault)
    {
        _controller = controller;
        _combo = combo;
        // With the system default first, combo index 0 is device -1.
        _offset = includeDefault ? 1 : 0;
        controller.MicrophonesEnumerated += names => combo.Dispatcher.Invoke(() => Fill(names));
        controller.DeviceSelected += index => combo.Dispatcher.Invoke(() => Select(index));
        combo.SelectionChanged += (_, _) =>
        {
            if (!_updating && combo.SelectedIndex >= 0) _controller.SetDevice(combo.SelectedIndex - _offset);
        };
        Fill(controller.Microphones);
    }

    private void Fill(IReadOnlyList<string> names)
    {
        _updating = true;
        _combo.Items.Clear();
        if (_offset == 1) _combo.Items.Add("Системный по умолчанию");
        foreach (var name in names) _combo.Items.Add(name);
        _updating = false;
        Select(_controller.DeviceIndex);
    }

    private void Select(int index)
    {
        _updating = true;
        var item = index + _offset;
        _combo.SelectedIndex = item >= 0 && item < _combo.Items.Count ? item : -1;
        _updating = false;
    }
}
