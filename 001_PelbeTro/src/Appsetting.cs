/*
 * Holds process-wide state as public statics that the rest of the program reads and writes
 * directly. This covers the session (login flag, token, user, ban-status cache), API base
 * addresses and colours. It also covers render, encoding, background and audio settings. Only
 * IsVideoRenderPaused is volatile, and nothing here locks. SessionChanged notifies listeners of
 * login changes, but only when a caller invokes RaiseSessionChanged. ApplyDurationForChartType
 * rewrites VideoDurationSeconds and VideoBitRate together. It chooses a branch from the chart type
 * stored in Preferences and from the year count or card count.
 */
using Microsoft.Maui.Controls;
using PelbeTro.Core;
using PelbeTro.Models;
using PelbeTro.Pages;
using System.Collections.ObjectModel;

namespace PelbeTro;

/// <summary>
/// 全局应用状态。
/// </summary>
public class Appsetting
{
    public static event EventHandler SessionChanged;

    public static void RaiseSessionChanged()
    {
        // The event is static, so the sender is always null.
        SessionChanged?.Invoke(null, EventArgs.Empty);
    }

    public static ObservableCollection<ClassifyModel> GlobleClassifyModel;
	public static string url = "https://api.studio.example/api";
	public static string ossUrl = "https://oss.studio.example";
	/// <summary>
	/// Root of a stand-in for every server (stubs/StudioServer), or null to use each address as
	/// written. UseServerFromEnvironment sets it at start from the PELBETRO_SERVER variable.
	/// </summary>
	public static string? StandInServer;
	public const string StandInServerVariable = "PELBETRO_SERVER";

	/// <summary>把所有服务器地址指向替身：url、ossUrl，以及各处经 AtServer 读取的固定地址。</summary>
	public static void UseServer(string baseUrl)
	{
		StandInServer = baseUrl.Trim().TrimEnd('/');
		url = StandInServer + "/api";
		ossUrl = StandInServer;
	}

	/// <summary>启动时调用：环境变量 PELBETRO_SERVER 有值时改用该替身；未设置则地址保持原样。</summary>
	public static void UseServerFromEnvironment()
	{
		var server = Environment.GetEnvironmentVariable(StandInServerVariable);
		if (!string.IsNullOrWhiteSpace(server))
			UseServer(server);
	}

	/// <summary>
	/// A fixed server address as written, or, with a stand-in set, the same path and query on the
	/// stand-in: https://api.payment.example/api/payment/x becomes {StandInServer}/api/payment/x.
	/// </summary>
	public static string AtServer(string address) =>
		StandInServer == null ? address : StandInServer + new Uri(address).PathAndQuery;
	public static bool IsLogin = false;
	public static UserModel userModel = null;
	public static string AccessToken = "";
	public static string MainColor = "#5698c3";
	public static string ThemeColor = "#5698c3";
	public static bool IsCanncelGenerateVideo = false;
	// 暂停标志
	public static volatile bool IsVideoRenderPaused = false;
	public static string FontColor = "#000000";

	/// <summary>当前加载的数据系列</summary>
	public static ObservableCollection<PilotInfo> SeriesData = new();

	// ========== 视频渲染参数 ==========
	public static bool UseFrameRenderPipeline = true;
	/// <summary>
	/// Defaults describe a 1440×2560 portrait frame at 30 fps; VideoDurationSeconds and
	/// VideoBitRate are overwritten on every ApplyDurationForChartType call.
	/// </summary>
	public static int VideoWidth = 1440;
	public static int VideoHeight = 2560;
	public static int VideoFps = 30;
	public static int RenderThreadCount = 6;
	public static int VideoBitRate = 30000000;
	public static int VideoDurationSeconds = 31;
	public static int VideoKeyFrameIntervalSeconds = 1;
	public static int ChartAnimationBudgetMs = 28000;
	public static int FirstItemDelayMs = 500;
	public static int MaxVisibleAnimatedItems = 6;
	public static double ChartGrowDurationRatio = 0.85;
	public static int LinePieAnimationBudgetMs = 28000;
	public static int ChartTailHoldMs = 2500;
	public static double IntroQuoteSeconds = 3.5;

	// ========== 背景视觉配置 ==========
	public static int ParticleCount = 15;
	public static double ParticleSpeedScale = 0.5;
	public static double BackgroundImageOpacity = 1.0;
	public static double BackgroundDimOpacity = 0.45;
	public static double BackgroundSaturation = 0.35;

	// ========== 淡水印 ==========
	public static bool VideoWatermarkEnabled = true;
	public static string VideoWatermarkNickname = string.Empty;
	public static bool DumpDebugFrames = false;
	public static int DumpDebugFrameCount = 6;
	public static int DumpDebugFrameStep = 30;
	public static int VideoAudioDurationMs = 0;
	public static float BgmGain = 0.32f;
	public static float VoiceGain = 1.45f;
	public static bool UseEncoderSurfaceInput = false;

	// ========== 平滑性配置 ==========
	public static int RaceMaxDurationSeconds = 180;
	/// <summary>
	/// RaceMsPerYear and RaceTailHoldMs feed ComputeRaceDurationSeconds, and the YearLine
	/// counterparts feed ComputeYearLineDurationSeconds, so changing them changes video length
	/// directly.
	/// </summary>
	public static int RaceMsPerYear = 4800;
	public static int YearPieMsPerYearFloor = 5000;
	public static int RaceTailHoldMs = 2500;
	public static int RaceVisibleBarCount = 15;
	public static int ChartLeftInsetDp = 30;
	/// <summary>
	/// PreviewMode lays the chart out with the fixed playback insets below instead of measuring the
	/// title; off by default, so preview and export share one layout. The bottom inset is the right
	/// margin (about 15% of the 411 dp reference width), as SkiaVideoFrameComposer uses it.
	/// </summary>
	public static bool PreviewMode = false;
	public static double ChartTopInsetPlaybackDp = 100;
	public static double ChartBottomInsetPlaybackDp = 62;
	public static double ChartBottomSafeRatio = 0.86;
	public static double RaceTransitionRatio = 0.95;
	public static bool RaceUseLinearMotion = true;
	public static double RaceVoiceCueRatio = 0.75;
	public static bool RaceShowBarTrack = false;
	public static int RaceVideoBitRate = 10000000;
	public static int YearLineMaxDurationSeconds = 180;
	public static int YearLineMsPerYear = 4200;
	public static int YearLineTailHoldMs = 2500;
	public static double YearLineVoiceCueRatio = 0.75;
	public static int YearLineMaxSeries = 10;
	public static int YearLineVideoBitRate = 10000000;
	public static int MaxFetchYears = 30;
	public static int FetchBatchYears = 1;

	// ========== 音频延长策略 ==========
	public static bool LoopBgmToFillVideo = true;
	public static int BgmLoopCrossfadeMs = 250;
	public static int BgmEndFadeMs = 1500;

	public static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

	/// <summary>
	/// Fallback length and bit rate restored by the last branch of ApplyDurationForChartType.
	/// </summary>
	public const int NormalVideoDurationSeconds = 31;
	public const int NormalVideoBitRate = 20000000;

	public static Microsoft.Maui.Controls.Page CurrentPage { get; set; }
	public static CreatVideoPage CurrentCreatVideoPage { get; set; }
	/// <summary>AI 附件菜单禁用标记；回到生成页后复位为 false。</summary>
	public static bool DisableAiAttachMenu = false;
	/// <summary>
	/// Read from Preferences on every access, so a changed setting applies on the next call; it
	/// defaults to "bar".
	/// </summary>
	public static string CurrentChartType => Microsoft.Maui.Storage.Preferences.Get("SwitchChartTypeVal", "bar");

	/// <summary>按当前图表类型设置视频时长与码率；文字卡滚动的时长随卡片数量变化。</summary>
	public static void ApplyDurationForChartType(int raceYearCount = 0, bool hasIntroQuote = false)
	{
		// A race or year_line type with a year count of 0 skips its branch and ends in the normal
		// default of 31 s at 20 Mbps, as does card_scroll with no cards.
		if (CurrentChartType == "race" && raceYearCount > 0)
		{
			VideoDurationSeconds = ComputeRaceDurationSeconds(raceYearCount, hasIntroQuote);
			VideoBitRate = RaceVideoBitRate;
		}
		else if (CurrentChartType == "year_line" && raceYearCount > 0)
		{
			VideoDurationSeconds = ComputeYearLineDurationSeconds(raceYearCount, hasIntroQuote);
			VideoBitRate = YearLineVideoBitRate;
		}
		else if (CurrentChartType == "card_scroll" && (Service.CreatVideo.CreationCardStore.Cards?.Count ?? 0) > 0)
		{
			int count = Service.CreatVideo.CreationCardStore.Cards.Count;
			// Four seconds per card, clamped to 12–180: 2 cards give 12 s, 10 cards 40 s, 60 cards
			// 180 s.
			VideoDurationSeconds = Math.Min(180, Math.Max(12, count * 4));
			VideoBitRate = 12_000_000;
		}
		else
		{
			VideoDurationSeconds = NormalVideoDurationSeconds;
			VideoBitRate = NormalVideoBitRate;
		}
	}

	public static bool IsIntroQuoteEnabled()
	{
		try
		{
			// A missing, blank or unparsable setting, or an absent or null IsQuotevOpen key, all
			// read as disabled; a non-boolean value throws into the catch and also yields false.
			string raw = Microsoft.Maui.Storage.Preferences.Get("ConfirmVideoSet", null);
			if (string.IsNullOrWhiteSpace(raw))
			{
				return false;
			}
			var token = Newtonsoft.Json.Linq.JObject.Parse(raw);
			return token.Value<bool?>("IsQuotevOpen") ?? false;
		}
		catch
		{
			return false;
		}
	}

	public static int ComputeRaceDurationSeconds(int yearCount, bool hasIntroQuote = false)
	{
		if (yearCount <= 0)
		{
			return NormalVideoDurationSeconds;
		}
		// With defaults, 10 years without intro: 10×4800 + 2500 = 50500 ms, rounded up to 51 s;
		// with intro add 3500 for 54 s; 1 year gives 8 s, raised to 10; 40 years give 195 s,
		// capped at 180.
		double ms = yearCount * (double)RaceMsPerYear + (hasIntroQuote ? IntroQuoteSeconds * 1000.0 : 0) + RaceTailHoldMs;
		int sec = (int)Math.Ceiling(ms / 1000.0);
		return Math.Clamp(sec, 10, RaceMaxDurationSeconds);
	}

	public static int ComputeYearLineDurationSeconds(int yearCount, bool hasIntroQuote = false)
	{
		if (yearCount <= 0)
		{
			return NormalVideoDurationSeconds;
		}
		// Counts the steps between years, with at least one, so 1 and 2 years both give 4200 +
		// 2500 = 6700 ms, 7 s, raised to 10; 11 years give 10×4200 + 2500 = 44500 ms, 45 s.
		double ms = Math.Max(1, yearCount - 1) * (double)YearLineMsPerYear
			+ (hasIntroQuote ? IntroQuoteSeconds * 1000.0 : 0)
			+ YearLineTailHoldMs;
		int sec = (int)Math.Ceiling(ms / 1000.0);
		return Math.Clamp(sec, 10, YearLineMaxDurationSeconds);
	}

	// 用户禁用状态缓存（避免频繁查询）
	public static UserBanStatusModel? CurrentUserBanStatus { get; set; }
	/// <summary>
	/// MinValue together with a null CurrentUserBanStatus is the empty-cache state that
	/// ClearUserBanStatusCache restores.
	/// </summary>
	public static DateTime LastUserBanStatusCheckTime { get; set; } = DateTime.MinValue;
	public static TimeSpan UserBanStatusCacheDuration { get; set; } = TimeSpan.FromSeconds(30);

	/// <summary>
	/// 清除用户禁用状态缓存
	/// </summary>
	public static void ClearUserBanStatusCache()
	{
		CurrentUserBanStatus = null;
		LastUserBanStatusCheckTime = DateTime.MinValue;
	}
}
