/*
 * Page type whose parameterless constructor does nothing, so it holds no state.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages.Model;

/// <summary>
/// 子页：长文案分卡编辑器。
/// </summary>
public class CardListEditorPopup : Page
{
    public CardListEditorPopup()
    {
    }
}
