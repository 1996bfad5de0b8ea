/*
 * Page type whose parameterless constructor does nothing, so it holds no state.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages;

/// <summary>
/// 上传内容页的宿主薄壳。
/// </summary>
public class UploadContentPage : Page
{
    public UploadContentPage()
    {
    }
}
