/*
 * Page whose input filling and focusing are both forwarded to DesktopUi handlers, so the page
 * itself keeps no input text or focus state.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using PelbeTro.Core;

namespace PelbeTro.Pages;

/// <summary>
/// AI 会话页。
/// </summary>
public class AIChatPage : Page
{
    /// <summary>
    /// 替换 AI 编辑器输入框的文本
    /// </summary>
    public Task SafeFillInputTextAsync(string text) => DesktopUi.OnAiChatFillInput(text);

    public void FocusMessageInput()
    {
        DesktopUi.OnAiChatFocusInput();
    }

    public AIChatPage()
    {
    }
}
