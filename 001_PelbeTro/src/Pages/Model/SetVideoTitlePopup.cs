/*
 * Page type whose parameterless constructor does nothing, so it holds no state.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages.Model;

/// <summary>
/// 子页：设置视频标题。
/// </summary>
public class SetVideoTitlePopup : Page
{
    public SetVideoTitlePopup()
    {
    }
}
