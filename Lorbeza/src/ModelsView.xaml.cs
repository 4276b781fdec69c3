/*
 * Lists installed models and downloadable catalog entries and lets the user delete or download
 * them, both behind the licence check in Allowed. Refresh rebuilds both lists from
 * ModelLibrary.Scan and ModelDownloadCatalog.Specs. Each row's button carries its model or spec in
 * its Tag, which the click handlers read back. After a delete or a successful download the lists
 * are refreshed and Changed is raised.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Lorbeza.Core;

namespace Lorbeza.App;

/// <summary>Страница «Модели»: установленные модели и загрузка из каталога.</summary>
public partial class ModelsView : UserControl
{
    public sealed record InstalledRow(InstalledModel Model, string Title);
    public sealed record CatalogRow(ModelDownloadSpec Spec, string Title);

    private AppController? _controller;
    private bool _downloading;

    public ModelsView()
    {
        InitializeComponent();
    }

    /// <summary>Raised after a model is installed or removed.</summary>
    public event Action? Changed;

    public void Bind(AppController controller)
    {
        _controller = controller;
        Refresh();
    }

    public void Refresh()
    {
        if (_controller is null) return;
        var config = _controller.Config;
        // SizeBytes is shown in mebibytes with no decimals; for example, 157286400 bytes / 1048576
        // gives 150 МБ.
        InstalledList.ItemsSource = ModelLibrary.Scan(config)
            .Select(model => new InstalledRow(model, $"{model.Name} · {model.Type} · {model.SizeBytes / 1048576.0:F0} МБ{(model.Active ? " · активная" : "")}"))
            .ToList();
        CatalogList.ItemsSource = ModelDownloadCatalog.Specs
            .Select(spec => new CatalogRow(spec, $"{spec.Name} · {spec.SizeMb} МБ{(ModelLibrary.IsInstalled(config, spec) ? " · установлена" : "")}"))
            .ToList();
    }

    private bool Allowed()
    {
        // Models are part of the core, which the licence opens.
        if (_controller is not null && LicenseGate.AllowsCore(_controller.Licenses.Current)) return true;
        StatusText.Text = "Нужна активная лицензия";
        return false;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The model comes from the clicked button's Tag; a button without an InstalledModel does
        // nothing.
        if (_controller is null || sender is not Button { Tag: InstalledModel model } || !Allowed()) return;
        try
        {
            ModelLibrary.Delete(_controller.Config, model);
            StatusText.Text = $"Модель «{model.Name}» удалена";
            Refresh();
            Changed?.Invoke();
        }
        catch (IOException error)
        {
            StatusText.Text = error.Message;
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        // _downloading allows one download at a time; further clicks return until the finally
        // block clears it.
        if (_controller is null || _downloading || sender is not Button { Tag: ModelDownloadSpec spec } || !Allowed()) return;
        _downloading = true;
        StatusText.Text = $"Скачиваю «{spec.Name}»…";
        try
        {
            // A Progress<T> created on the UI thread reports back on that thread, so the callback
            // can set DownloadProgress directly.
            var installed = await ModelLibrary.DownloadAsync(_controller.Config, spec, new Progress<double>(value => DownloadProgress.Value = value));
            StatusText.Text = $"Модель установлена: {installed.Directory}";
            Refresh();
            Changed?.Invoke();
        }
        catch (Exception error)
        {
            StatusText.Text = "Ошибка загрузки: " + error.Message;
        }
        finally
        {
            _downloading = false;
        }
    }
}
