/*
 * Page type whose parameterless constructor does nothing, so it holds no state.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages;

/// <summary>时间序列抓取任务页的宿主薄壳。</summary>
public class TimeSeriesTaskPage : Page
{
    public TimeSeriesTaskPage()
    {
    }
}
