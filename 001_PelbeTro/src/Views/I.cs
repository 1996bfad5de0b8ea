/*
 * Declares the single-method interface that switchable content sub-pages implement.
 */
namespace PelbeTro.Views;

/// <summary>
/// 内容主控件可切换的子页面需实现此接口；页面显示时调用。
/// </summary>
public interface I
{
    void OnPageAppearing();
}
