/*
 * Declares the single-method interface that switchable content sub-pages implement. The page
 * kinds the views name (IPageAppearing, IRefreshablePage, IAIChatPage) are the same contract, so
 * they only extend it, and MainWindow calls OnPageAppearing through ISwitchablePage on every
 * navigation.
 */
namespace PelbeTro.Views;

/// <summary>
/// 内容主控件可切换的子页面需实现此接口；页面显示时调用。
/// </summary>
public interface ISwitchablePage
{
    void OnPageAppearing();
}

/// <summary>出现时重新加载的一级页面（智能体任务、会员中心、我的视频）。</summary>
public interface IPageAppearing : ISwitchablePage { }

/// <summary>出现时刷新列表的页面（上传内容、跨年份抓取任务）。</summary>
public interface IRefreshablePage : ISwitchablePage { }

/// <summary>AI 会话页。</summary>
public interface IAIChatPage : ISwitchablePage { }
