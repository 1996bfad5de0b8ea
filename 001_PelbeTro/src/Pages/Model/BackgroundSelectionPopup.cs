/*
 * Page type whose parameterless constructor does nothing, so it holds no state.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages.Model;

/// <summary>背景素材选择页。</summary>
public class BackgroundSelectionPopup : Page
{
    public BackgroundSelectionPopup()
    {
    }
}
