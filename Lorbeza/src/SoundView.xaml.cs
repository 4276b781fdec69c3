/*
 * Settings panel for UI sound effects and microphone choice, inert until Bind hands it the
 * controller. Bind wires the slider and checkbox so that every change writes a new config through
 * ApplyToConfig, and Refresh copies the current config back into the controls. The _loading flag
 * stops that copy from echoing straight back as a write.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorbeza.App;

public partial class SoundView : UserControl
{
    private AppController? _controller;
    private MicrophoneComboBinding? _microphones;
    private bool _loading;

    public SoundView()
    {
        InitializeComponent();
    }

    public void Bind(AppController controller)
    {
        _controller = controller;
        _microphones = new MicrophoneComboBinding(controller, MicCombo, false);
        // The label shows the truncated whole number, so a slider value of 42.7 reads "42%".
        VolumeSlider.ValueChanged += (_, _) => VolumeText.Text = $"{(int)VolumeSlider.Value}%";
        VolumeSlider.ValueChanged += (_, _) => ApplyToConfig();
        EffectsCheck.Checked += (_, _) => ApplyToConfig();
        EffectsCheck.Unchecked += (_, _) => ApplyToConfig();
        // Runs after the handlers are attached, so the _loading guard is what keeps this first
        // fill from saving the config.
        Refresh();
    }

    public void Refresh()
    {
        if (_controller is null)
        {
            return;
        }
        _loading = true;
        EffectsCheck.IsChecked = _controller.Config.SoundEffects;
        VolumeSlider.Value = _controller.Config.SoundVolume;
        _loading = false;
    }

    private void TestStart_Click(object sender, RoutedEventArgs e)
    {
        // ApplyToConfig is async void and returns at its first await, so the sound may play before
        // the config update finishes.
        ApplyToConfig();
        AppSounds.Play(UiSound.RecordStart);
    }

    private void TestStop_Click(object sender, RoutedEventArgs e)
    {
        ApplyToConfig();
        AppSounds.Play(UiSound.RecordStop);
    }

    /// <summary>
    /// Builds a copy of Config with only the two sound fields replaced; an indeterminate checkbox
    /// (null) counts as off.
    /// </summary>
    private async void ApplyToConfig()
    {
        if (_controller is null || _loading)
        {
            return;
        }
        await _controller.ApplyConfigAsync(_controller.Config with
        {
            SoundEffects = EffectsCheck.IsChecked == true,
            SoundVolume = (int)VolumeSlider.Value
        });
    }
}
