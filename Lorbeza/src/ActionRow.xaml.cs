/*
 * Shows a clickable row with an icon, a title and a subtitle. Each dependency property's change
 * callback copies the new value straight into its XAML element (TitleText, SubtitleText or
 * IconPath). Mouse enter and leave swap the background of Bd, and Row_Click raises Clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lorbeza.App;

public partial class ActionRow : UserControl
{
    /// <summary>
    /// The default is string.Empty, so the callback only runs once a different value is set. Until
    /// then TitleText keeps whatever text the XAML gives it.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(ActionRow),
            new PropertyMetadata(string.Empty,
                (d, _) => ((ActionRow)d).TitleText.Text = (string)d.GetValue(TitleProperty)));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(ActionRow),
            new PropertyMetadata(string.Empty,
                (d, _) => ((ActionRow)d).SubtitleText.Text = (string)d.GetValue(SubtitleProperty)));

    /// <summary>
    /// The default is null, so IconPath.Data stays as the XAML declares it until an Icon is
    /// assigned.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(ActionRow),
            new PropertyMetadata(null,
                (d, _) => ((ActionRow)d).IconPath.Data = (Geometry)d.GetValue(IconProperty)));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public Geometry? Icon { get => (Geometry)GetValue(IconProperty); set => SetValue(IconProperty, value); }

    public event Action? Clicked;

    public ActionRow()
    {
        InitializeComponent();
        // FindResource looks up the hover brush on every enter and throws if no resource named
        // BgCardHoverBrush is in scope. On leave, the background becomes a new transparent brush
        // rather than any brush the XAML set.
        MouseEnter += (_, _) => Bd.Background = (SolidColorBrush)FindResource("BgCardHoverBrush");
        MouseLeave += (_, _) => Bd.Background = new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// Clicked carries no sender or arguments, so a subscriber handling several rows must capture
    /// which row it is in its own closure.
    /// </summary>
    private void Row_Click(object sender, MouseButtonEventArgs e) => Clicked?.Invoke();
}
