/*
 * Passes toast, navigation, route and chat-input requests from app code to the host window through
 * static events that the host subscribes to. Push and pop calls first update the local page stacks
 * on the caller's thread, then queue the event on the main thread. The returned task is already
 * complete, so awaiting it does not wait for the handlers. Alert and confirm requests run
 * Ui.Confirm on a pool thread.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace PelbeTro.Core;

/// <summary>WPF 宿主 UI 桥接</summary>
public static class DesktopUi
{
    public static event EventHandler<string>? ToastRequested;
    public static event EventHandler<Page>? ModalPushRequested;
    public static event EventHandler? ModalPopRequested;
    public static event EventHandler<Page>? PushRequested;
    public static event EventHandler? PopRequested;
    public static event EventHandler<string>? RouteRequested;
    public static event EventHandler<string>? AiChatFillInputRequested;
    public static event EventHandler? AiChatFocusInputRequested;

    /// <summary>
    /// Pages are kept in push order, so the last item is the top page; only the push and pop
    /// methods below change them.
    /// </summary>
    private static readonly List<Page> _modalStack = new();
    private static readonly List<Page> _navStack = new();

    public static IReadOnlyList<Page> ModalStack => _modalStack;
    public static IReadOnlyList<Page> NavigationStack => _navStack;

    /// <summary>
    /// Off the UI thread, Ui.Confirm blocks on the dispatcher until the dialog closes. The task
    /// therefore yields the button choice without stalling the awaiting thread.
    /// </summary>
    public static Task<bool> DisplayAlertAsync(string title, string message) =>
        Task.Run(() => Ui.Confirm(title, message));

    public static Task<bool> DisplayConfirmAsync(string title, string message) =>
        Task.Run(() => Ui.Confirm(title, message));

    public static void Toast(string message) => ToastRequested?.Invoke(null, message);

    public static Task PushModalAsync(Page page)
    {
        _modalStack.Add(page);
        return EventAsync(() => ModalPushRequested?.Invoke(null, page));
    }

    public static Task PopModalAsync()
    {
        // On an empty stack nothing is removed, but the pop event is still raised.
        if (_modalStack.Count > 0)
            _modalStack.RemoveAt(_modalStack.Count - 1);
        return EventAsync(() => ModalPopRequested?.Invoke(null, EventArgs.Empty));
    }

    public static Task PushAsync(Page page)
    {
        _navStack.Add(page);
        return EventAsync(() => PushRequested?.Invoke(null, page));
    }

    public static Task PopAsync()
    {
        if (_navStack.Count > 0)
            _navStack.RemoveAt(_navStack.Count - 1);
        return EventAsync(() => PopRequested?.Invoke(null, EventArgs.Empty));
    }

    public static Task GoToAsync(string uri)
    {
        return EventAsync(() => RouteRequested?.Invoke(null, uri));
    }

    /// <summary>
    /// Handlers receive a null sender. Any exception they throw happens later on the main thread,
    /// not in the caller's task.
    /// </summary>
    private static Task EventAsync(Action raise)
    {
        MainThread.BeginInvokeOnMainThread(raise);
        return Task.CompletedTask;
    }

    public static Task OnAiChatFillInput(string text)
    {
        // Queued the same way as EventAsync, so the input may not be filled yet when the task is
        // awaited.
        MainThread.BeginInvokeOnMainThread(() => AiChatFillInputRequested?.Invoke(null, text));
        return Task.CompletedTask;
    }

    public static void OnAiChatFocusInput()
    {
        MainThread.BeginInvokeOnMainThread(() => AiChatFocusInputRequested?.Invoke(null, EventArgs.Empty));
    }
}
