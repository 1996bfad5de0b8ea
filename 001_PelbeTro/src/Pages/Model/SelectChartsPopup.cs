/*
 * Page type whose parameterless constructor does nothing, so it holds no state.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages.Model;

/// <summary>
/// 子页：选择图表。
/// </summary>
public class SelectChartsPopup : Page
{
    public SelectChartsPopup()
    {
    }
}
