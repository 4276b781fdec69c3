/*
 * Shows the license held by the controller's Licenses store and sends activate and deactivate
 * requests through one shared HttpClient with an 8-second timeout. Bind subscribes to the store's
 * Changed event. Each change then redraws the status, its colour, the masked key and the
 * deactivate button through Refresh.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Страница «Лицензия»: ключ, активация, деактивация и текущий статус.</summary>
public partial class LicenseView : UserControl
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private AppController? _controller;

    public LicenseView()
    {
        InitializeComponent();
    }

    public void Bind(AppController controller)
    {
        _controller = controller;
        // Dispatcher.Invoke runs Refresh on the view's own thread, so the store may raise Changed
        // from any thread.
        controller.Licenses.Changed += () => Dispatcher.Invoke(Refresh);
        Refresh();
    }

    public void Refresh()
    {
        var current = _controller?.Licenses.Current;
        // A null license or an unlisted status both fall to the no-license text.
        StatusText.Text = current?.Status switch
        {
            LicenseStatus.Active => "Активна",
            LicenseStatus.Offline => "Активна (офлайн)",
            LicenseStatus.Pending => "Ожидает проверки",
            LicenseStatus.Invalid => "Ключ недействителен",
            LicenseStatus.Expired => "Срок истёк",
            LicenseStatus.LimitReached => "Лимит устройств",
            _ => "Нет лицензии",
        };
        // The colour follows LicenseGate.AllowsCore, not the status text.
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(LicenseGate.AllowsCore(current) ? "SuccessBrush" : "WarningBrush");
        DetailText.Text = current is null ? "Введите ключ и нажмите «Активировать»." : $"{LicenseKey.Mask(current.Key)} · {current.Detail}";
        DeactivateButton.IsEnabled = current is not null;
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null) return;
        // The button stays disabled for the whole request and is re-enabled in finally, even when
        // activation throws.
        ActivateButton.IsEnabled = false;
        try
        {
            await _controller.Licenses.ActivateAsync(KeyBox.Text, _controller.Config.LicenseEndpoint, Http);
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null) return;
        // Deactivation is not awaited, and the key box is cleared at once.
        _controller.Licenses.Deactivate(_controller.Config.LicenseEndpoint, Http);
        KeyBox.Text = string.Empty;
    }
}
