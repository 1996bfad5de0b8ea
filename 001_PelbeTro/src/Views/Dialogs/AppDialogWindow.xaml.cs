/*
 * Shows a borderless, draggable dialog. The constructor fills in the text and captions, then
 * colours the icon and OK button by kind. The caller reads the choice from DialogResult: OK gives
 * true, while Cancel, Escape or the header close button give false. Brush lookups fall back to
 * fixed brushes, so a missing theme key still leaves a usable dialog.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.Core;

namespace PelbeTro.Views.Dialogs;

public partial class AppDialogWindow : Window
{
    public AppDialogWindow(string title, string message, AppDialogKind kind = AppDialogKind.Info, bool showCancel = true, string okText = "确定", string cancelText = "取消")
    {
        InitializeComponent();

        // A blank title is replaced with a default caption, and a null message becomes empty text.
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "提示" : title;
        MessageText.Text = message ?? string.Empty;
        OkButton.Content = okText;
        CancelButton.Content = cancelText;
        // Hiding Cancel still leaves the header close button, which also returns false.
        CancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;

        ApplyKind(kind);
    }

    private void ApplyKind(AppDialogKind kind)
    {
        // Info and any unlisted kind share the default tuple. Warning and Error both use "!" and
        // differ only in colour.
        var (icon, soft, solid) = kind switch
        {
            AppDialogKind.Success => ("✓", "BrushSuccessSoft", "BrushSuccess"),
            AppDialogKind.Warning => ("!", "BrushGoldSoft", "BrushGold"),
            AppDialogKind.Error => ("!", "BrushDangerSoft", "BrushDanger"),
            AppDialogKind.Question => ("?", "BrushAccentSoft", "BrushAccent"),
            _ => ("i", "BrushAccentSoft", "BrushAccent")
        };

        IconText.Text = icon;
        IconBorder.Background = FindBrush(soft, Brushes.Transparent);
        IconBorder.BorderBrush = FindBrush(solid, Brushes.Transparent);
        IconText.Foreground = FindBrush(solid, Brushes.White);

        if (kind == AppDialogKind.Error)
        {
            // Only the Error kind restyles the OK button.
            OkButton.Style = (Style)FindResource("BtnDanger");
        }
    }

    private static Brush FindBrush(string key, Brush fallback)
    {
        try
        {
            // A missing key or a resource that is not a Brush gives null and so the fallback; the
            // catch covers lookups that throw.
            return Application.Current?.TryFindResource(key) as Brush ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws if the left button is no longer down, so the empty catch keeps a
            // quick click from failing.
            try { DragMove(); } catch { }
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // On a window opened with ShowDialog, setting DialogResult closes it and becomes
        // ShowDialog's return value.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
