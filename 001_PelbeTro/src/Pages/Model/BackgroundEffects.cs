/*
 * Page type whose parameterless constructor does nothing, so it holds no state.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages.Model;

/// <summary>
/// 背景设置页。
/// </summary>
public class BackgroundEffects : Page
{
    public BackgroundEffects()
    {
    }
}
