/*
 * Page type whose parameterless constructor does nothing, so it holds no state.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages;

/// <summary>
/// 会员中心页的宿主薄壳。
/// </summary>
public class MembershipCenterPage : Page
{
    public MembershipCenterPage()
    {
    }
}
