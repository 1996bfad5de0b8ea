/*
 * Lists five dialog kinds; the WPF types are imported under Wpf-prefixed aliases so they cannot
 * clash with same-named types.
 */
using PelbeTro.Core;
using WpfApplicationWindow = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace PelbeTro.Views.Dialogs;

public enum AppDialogKind
{
    Info,
    Success,
    Warning,
    Error,
    Question
}
