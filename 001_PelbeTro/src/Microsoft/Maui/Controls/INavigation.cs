/*
 * Navigation contract over two stacks: PushAsync and PopAsync work the ordinary stack,
 * PushModalAsync and PopModalAsync the modal one, and each stack is readable as a list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Maui.Controls;

/// <summary>页面导航接口（普通栈 + 模态栈）。</summary>
public interface INavigation
{
    Task PushAsync(Page page, bool animated);

    Task PushModalAsync(Page page);

    Task PopModalAsync();

    Task PushAsync(Page page);

    Task PopAsync();

    IReadOnlyList<Page> ModalStack { get; }

    IReadOnlyList<Page> NavigationStack { get; }
}
