/*
 * Shows the app's modal dialogs from any thread. Each public method chooses a dialog kind and
 * whether a cancel button appears. Show then runs the dialog on the WPF dispatcher: directly on
 * the UI thread, synchronously for confirms so the answer can be returned, and queued for plain
 * notices, which return false at once.
 */
using System.Windows;
using PelbeTro.Views.Dialogs;

namespace PelbeTro.Core;
/// <summary>WPF 宿主弹窗封装。</summary>
public static class Ui
{
    public static void Alert(string title, string message) =>
        Show(title, message, AppDialogKind.Info, false);

    public static void Error(string title, string message) =>
        Show(title, message, AppDialogKind.Error, false);

    public static void Success(string title, string message) =>
        Show(title, message, AppDialogKind.Success, false);

    public static bool Confirm(string title, string message) =>
        Show(title, message, AppDialogKind.Question, true);

    public static bool Confirm(string title, string message, string okText, string cancelText) =>
        Show(title, message, AppDialogKind.Question, true, okText, cancelText);
    private static bool Show(
        string title,
        string message,
        AppDialogKind kind,
        bool showCancel,
        string okText = "确定",
        string cancelText = "取消")
    {
        // Without the WPF assemblies (off Windows) there is no running application either: nothing
        // is shown and the result is false.
        try { return ShowOnDispatcher(title, message, kind, showCancel, okText, cancelText); }
        catch (FileNotFoundException) { return false; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ShowOnDispatcher(string title, string message, AppDialogKind kind, bool showCancel, string okText, string cancelText)
    {
        // With no running application or dispatcher, nothing is shown and the result is false.
        var app = Application.Current;
        if (app?.Dispatcher == null)
            return false;

        var result = false;

        if (app.Dispatcher.CheckAccess())
        {
            ShowDialog();
        }
        else if (showCancel)
        {
            // Invoke waits for the dialog to close, so result is set before it is read below.
            app.Dispatcher.Invoke(ShowDialog);
        }
        else
        {
            // Not waited on: result is still false when returned, and the void callers ignore it.
            app.Dispatcher.BeginInvoke(ShowDialog);
        }

        return result;

        void ShowDialog()
        {
            try
            {
                var dialog = new AppDialogWindow(title, message, kind, showCancel, okText, cancelText);
                // Prefers the active window, else MainWindow. The owner is set only if that window
                // is already loaded.
                var owner = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog)
                            ?? app.MainWindow;
                if (owner != null && owner.IsLoaded && owner != dialog)
                    dialog.Owner = owner;
                // Only an explicit true counts as accepted. Closing the dialog any other way, or
                // an exception, leaves false.
                result = dialog.ShowDialog() == true;
            }
            catch { /* 弹窗异常不阻塞主流程 */ }
        }
    }
}
