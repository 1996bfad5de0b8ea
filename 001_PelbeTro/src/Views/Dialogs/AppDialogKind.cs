/*
 * Lists five dialog kinds.
 */

namespace PelbeTro.Views.Dialogs;

public enum AppDialogKind
{
    Info,
    Success,
    Warning,
    Error,
    Question
}
