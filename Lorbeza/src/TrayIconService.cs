/*
 * Owns the notification-area icon and its dark context menu. Each menu command goes to a callback
 * the caller supplies, so this class opens no windows itself. The two language items mirror
 * Config.Language and are re-checked both after a menu switch and on the controller's
 * LanguageChanged event. SetState only changes the tooltip. Dispose hides and frees the icon.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lorbeza.App;

public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly AppController _controller;
    private readonly ToolStripMenuItem _ruItem;
    private readonly ToolStripMenuItem _enItem;

    public TrayIconService(
        AppController controller,
        Action onOpenMainWindow,
        Action onOpenHistory,
        Action onOpenSettings,
        Action onOpenDiagnostics,
        Func<Task> onExit)
    {
        _controller = controller;
        _icon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Visible = true,
            Text = "Lorbeza"
        };
        // Double-clicking the icon does the same as the "Open" menu item.
        _icon.DoubleClick += (_, _) => onOpenMainWindow();

        // These handlers are async lambdas, so the click returns while SetLanguageAsync is still
        // running.
        _ruItem = new ToolStripMenuItem("Русский", null, async (_, _) => await SwitchLanguage("ru"));
        _enItem = new ToolStripMenuItem("English", null, async (_, _) => await SwitchLanguage("en"));

        var menu = new ContextMenuStrip
        {
            Renderer = new DarkMenuRenderer()
        };
        menu.Items.Add("Открыть Lorbeza", null, (_, _) => onOpenMainWindow());
        menu.Items.Add("История", null, (_, _) => onOpenHistory());
        menu.Items.Add("Настройки", null, (_, _) => onOpenSettings());
        menu.Items.Add("Диагностика", null, (_, _) => onOpenDiagnostics());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_ruItem);
        menu.Items.Add(_enItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, async (_, _) => await onExit());
        _icon.ContextMenuStrip = menu;

        // Sets the initial checks, then subscribes so that language changes made outside the tray
        // menu also move the check marks.
        UpdateLanguageChecks();
        controller.LanguageChanged += _ => UpdateLanguageChecks();
    }

    public void SetState(string state, string label)
    {
        // Only the label reaches the tooltip; a label "Recording" gives "Lorbeza — Recording".
        _icon.Text = $"Lorbeza — {label}";
    }

    private async Task SwitchLanguage(string language)
    {
        await _controller.SetLanguageAsync(language);
        // Re-reads Config after the awaited switch, so the checks follow whatever language the
        // controller actually stored.
        UpdateLanguageChecks();
    }

    private void UpdateLanguageChecks()
    {
        // Anything other than exactly "en", including null, checks Russian, so exactly one of the
        // two items is checked at any time.
        _ruItem.Checked = _controller.Config.Language != "en";
        _enItem.Checked = _controller.Config.Language == "en";
    }

    private static Icon LoadTrayIcon()
    {
        using var stream = typeof(TrayIconService).Assembly
            .GetManifestResourceStream("Lorbeza.App.Resources.tray.ico");
        // If the embedded resource name does not match, the tray falls back to the stock
        // application icon instead of throwing.
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }

    public void Dispose()
    {
        // Hiding first removes the icon from the notification area before the object is freed.
        _icon.Visible = false;
        _icon.Dispose();
    }

    // ToolStripMenuItem рисуется системным Renderer'ом по умолчанию — он
    // белый и плохо сочетается с тёмным UI Lorbeza (одна область на экране
    // и системное меню трея сосуществуют). Простого способа наследовать
    // ContextMenuStrip и одновременно нормально стилизовать его через WPF
    // нет (ContextMenuStrip не FrameworkElement), поэтому перекрашиваем
    // через ProfessionalColorTable.
    private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        public DarkMenuRenderer() : base(new DarkColorTable()) { }
    }

    /// <summary>
    /// Flat dark palette: each gradient's begin, middle and end share one color, so the menu draws
    /// as solid fills. Background is 31,31,37, hover 38,38,45, pressed and separators 46,46,54, and
    /// the hovered item's border uses the accent 110,139,255.
    /// </summary>
    private sealed class DarkColorTable : ProfessionalColorTable
    {
        public override Color MenuBorder => Color.FromArgb(60, 60, 70);
        public override Color MenuItemBorder => Color.FromArgb(110, 139, 255);
        public override Color ToolStripDropDownBackground => Color.FromArgb(31, 31, 37);
        public override Color ImageMarginGradientBegin => Color.FromArgb(31, 31, 37);
        public override Color ImageMarginGradientMiddle => Color.FromArgb(31, 31, 37);
        public override Color ImageMarginGradientEnd => Color.FromArgb(31, 31, 37);
        public override Color MenuItemSelected => Color.FromArgb(38, 38, 45);
        public override Color MenuItemSelectedGradientBegin => Color.FromArgb(38, 38, 45);
        public override Color MenuItemSelectedGradientEnd => Color.FromArgb(38, 38, 45);
        public override Color MenuItemPressedGradientBegin => Color.FromArgb(46, 46, 54);
        public override Color MenuItemPressedGradientEnd => Color.FromArgb(46, 46, 54);
        public override Color SeparatorDark => Color.FromArgb(46, 46, 54);
        public override Color SeparatorLight => Color.FromArgb(46, 46, 54);
        public override Color MenuStripGradientBegin => Color.FromArgb(31, 31, 37);
        public override Color MenuStripGradientEnd => Color.FromArgb(31, 31, 37);
    }
}
