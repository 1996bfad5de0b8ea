/*
 * Holds the output size, frame rate, timing budgets, particle, audio-mix and debug settings for an
 * offline render, plus helpers that turn durations into frame counts and dp into pixels.
 * FromAppsetting copies stored settings into a new instance and then calls Normalize. Normalize
 * clamps each range and shrinks both animation budgets to fit the video length. Once an encoder's
 * limits are known, ClampToEncoderCapabilities can lower the size or frame rate; it keeps
 * dimensions even but does not rerun Normalize.
 */
using System;
using System.Linq;

namespace PelbeTro.Service.VideoRender
{
    /// <summary>
    /// 离线视频渲染参数。
    /// </summary>
    public sealed class VideoRenderOptions
    {
        /// <summary>参考屏幕宽度（dp）。</summary>
        public const double ReferenceDpWidth = 411.0;

        #region 输出规格

        public int Width { get; set; } = 1440;
        public int Height { get; set; } = 2560;
        public int Fps { get; set; } = 60;
        public int BitRate { get; set; } = 20_000_000;        // 20 Mbps：图表细节不被压糊
        public int DurationSeconds { get; set; } = 31;
        public int KeyFrameIntervalSeconds { get; set; } = 1; // 强制 I 帧间隔（秒）

        /// <summary>渲染并行线程数</summary>
        public int RenderThreadCount { get; set; } = 4;

        /// <summary>
        /// Rounds duration times frame rate and is never below 1; with the defaults, 31 s × 60 fps
        /// gives 1860 frames.
        /// </summary>
        public int TotalFrames => Math.Max(1, (int)Math.Round(DurationSeconds * (double)Fps));
        /// <summary>
        /// Uses DurationSeconds alone, not AudioDurationMs, so 31 s gives 31000 ms.
        /// </summary>
        public int TotalDurationMs => DurationSeconds * 1000;

        #endregion

        #region UI / DPI 比例

        /// <summary>UI 缩放比例：当前渲染宽度 / 参考维度宽度。在 512px 预览下约等于 1.25。</summary>
        public double UiScale => Width / ReferenceDpWidth;

        /// <summary>把 dp 数值换算为当前渲染画布的像素值。</summary>
        public float Px(double dp) => (float)(dp * UiScale);

        #endregion

        #region 时间轴

        /// <summary>图表飞入总动画预算（ms）。</summary>
        public int ChartAnimationBudgetMs { get; set; } = 23_000;

        /// <summary>第一块飞入前等待（ms）。</summary>
        public int FirstItemDelayMs { get; set; } = 500;

        /// <summary>画面内最多同屏可见的图表块数量。</summary>
        public int MaxVisibleItems { get; set; } = 6;

        /// <summary>每块自身飞入时长 = 槽位间隔 × 该比例。</summary>
        public double GrowDurationRatio { get; set; } = 0.80;

        /// <summary>折线 / 饼图入场动画预算（ms）。</summary>
		 public int LinePieAnimationBudgetMs { get; set; } = 25_000;

        /// <summary>图表结束后的停留时长（ms）。</summary>
		 public int ChartTailHoldMs { get; set; } = 1_500;

        /// <summary>开场引语时长（秒）。</summary>
		 public double IntroQuoteSeconds { get; set; } = 4.0;

        /// <summary>粒子数量。</summary>
		 public int ParticleCount { get; set; } = 35;

        /// <summary>粒子速度系数：1 = 原速；2 = 2 倍。</summary>
		 public double ParticleSpeedScale { get; set; } = 1.0;

        /// <summary>背景图不透明度。</summary>
		 public double BackgroundImageOpacity { get; set; } = 1.0;

        /// <summary>是否叠加水印。</summary>
        public bool WatermarkEnabled { get; set; } = true;

        /// <summary>水印昵称。</summary>
        public string WatermarkNickname { get; set; } = string.Empty;

        #endregion

        #region 调试

        /// <summary>
        /// The pipeline dumps frame 0 and then every DumpDebugFrameStep-th frame while frame / step
        /// is below DumpDebugFrameCount, so the defaults write frames 0, 30, 60, 90, 120 and 150.
        /// </summary>
        public bool DumpDebugFrames { get; set; } = false;
        public int DumpDebugFrameCount { get; set; } = 6;
        public int DumpDebugFrameStep { get; set; } = 30;

        #endregion

        #region 实际音频时长

        /// <summary>
        /// 实际音频总时长（毫秒）。
        /// 0 或负数表示使用 DurationSeconds。
        /// </summary>
        public int AudioDurationMs { get; set; } = 0;

        /// <summary>
        /// 有效音频时长（毫秒）：AudioDurationMs 大于 0 时取之，否则取 TotalDurationMs。
        /// </summary>
        public int EffectiveAudioDurationMs => AudioDurationMs > 0 ? AudioDurationMs : TotalDurationMs;

        #endregion

        #region 音量

        /// <summary>背景音乐在混音中的音量（0..2）。</summary>
        public float BgmGain { get; set; } = 0.18f;
        /// <summary>人声在混音中的音量（0..3）。</summary>
        public float VoiceGain { get; set; } = 1.45f;
        /// <summary>是否使用编码器 Surface 输入。</summary>
        public bool UseEncoderSurfaceInput { get; set; } = true;

        #endregion

        #region 帧 / 秒 换算

        /// <summary>
        /// Not rounded, so it gives the exact start time of a frame; at 60 fps, frame 90 maps to
        /// 1500 ms.
        /// </summary>
        public double FrameToMs(int frame) => frame * 1000.0 / Fps;
        /// <summary>
        /// Seconds counterpart of FrameToMs, so frame 90 at 60 fps is 1.5 s; MsToFrame below uses
        /// Math.Round's default half-to-even rule, so a time landing exactly on 2.5 frames becomes
        /// frame 2.
        /// </summary>
        public double FrameToSeconds(int frame) => (double)frame / Fps;
        /// <summary>时间（毫秒）→ 帧号，四舍五入。</summary>
        public int MsToFrame(double ms) => (int)Math.Round(ms * Fps / 1000.0);

        #endregion

        /// <summary>
        /// Normalizes before returning, so the ranges Normalize enforces already hold on the
        /// instance the caller receives.
        /// </summary>
        public static VideoRenderOptions FromAppsetting()
        {
            var options = new VideoRenderOptions
            {
                Width = Appsetting.VideoWidth,
                Height = Appsetting.VideoHeight,
                Fps = Appsetting.VideoFps,
                BitRate = Appsetting.VideoBitRate,
                DurationSeconds = Appsetting.VideoDurationSeconds,
                KeyFrameIntervalSeconds = Appsetting.VideoKeyFrameIntervalSeconds,
                RenderThreadCount = Appsetting.RenderThreadCount,
                ChartAnimationBudgetMs = Appsetting.ChartAnimationBudgetMs,
                FirstItemDelayMs = Appsetting.FirstItemDelayMs,
                MaxVisibleItems = Appsetting.MaxVisibleAnimatedItems,
                GrowDurationRatio = Appsetting.ChartGrowDurationRatio,
                LinePieAnimationBudgetMs = Appsetting.LinePieAnimationBudgetMs,
                ChartTailHoldMs = Appsetting.ChartTailHoldMs,
                IntroQuoteSeconds = Appsetting.IntroQuoteSeconds,
                ParticleCount = Appsetting.ParticleCount,
                ParticleSpeedScale = Appsetting.ParticleSpeedScale,
                BackgroundImageOpacity = Appsetting.BackgroundImageOpacity,
                WatermarkEnabled = Appsetting.VideoWatermarkEnabled,
                WatermarkNickname = Appsetting.VideoWatermarkNickname,
                DumpDebugFrames = Appsetting.DumpDebugFrames,
                DumpDebugFrameCount = Appsetting.DumpDebugFrameCount,
                DumpDebugFrameStep = Appsetting.DumpDebugFrameStep,
                AudioDurationMs = Appsetting.VideoAudioDurationMs,
                BgmGain = Appsetting.BgmGain,
                VoiceGain = Appsetting.VoiceGain,
                UseEncoderSurfaceInput = Appsetting.UseEncoderSurfaceInput
            };
            // Must run after every property is set, because the budget cap depends on duration,
            // intro, first-item delay and tail hold together.
            options.Normalize();
            return options;
        }

        /// <summary>
        /// Clamps each listed setting into a fixed range, then caps both animation budgets by the
        /// time left over; calling it again on the same values changes nothing.
        /// </summary>
        public void Normalize()
        {
            // Clamps first and then rounds down to even, so a requested 1441 becomes 1440; the
            // limits are even, so the result stays inside the range.
            Width = MakeEven(Math.Clamp(Width, 240, 4320));     // H.264 不接受奇数维度
            Height = MakeEven(Math.Clamp(Height, 240, 7680));
            Fps = Math.Clamp(Fps, 10, 120);
            BitRate = Math.Clamp(BitRate, 500_000, 120_000_000);
            DurationSeconds = Math.Clamp(DurationSeconds, 1, 600);
            KeyFrameIntervalSeconds = Math.Clamp(KeyFrameIntervalSeconds, 1, 10);
            ChartAnimationBudgetMs = Math.Clamp(ChartAnimationBudgetMs, 1000, 120000);
            LinePieAnimationBudgetMs = Math.Clamp(LinePieAnimationBudgetMs, 1000, 120000);
            ChartTailHoldMs = Math.Clamp(ChartTailHoldMs, 0, 60000);
            FirstItemDelayMs = Math.Clamp(FirstItemDelayMs, 0, 10000);
            MaxVisibleItems = Math.Clamp(MaxVisibleItems, 1, 50);
            GrowDurationRatio = Math.Clamp(GrowDurationRatio, 0.05, 1.0);
            // Capped at the already clamped duration, which is why DurationSeconds is clamped
            // before this line.
            IntroQuoteSeconds = Math.Clamp(IntroQuoteSeconds, 0.0, DurationSeconds);
            ParticleCount = Math.Clamp(ParticleCount, 0, 2000);
            ParticleSpeedScale = Math.Clamp(ParticleSpeedScale, 0.05, 10.0);
            BgmGain = Math.Clamp(BgmGain, 0f, 2f);
            VoiceGain = Math.Clamp(VoiceGain, 0f, 3f);
            // 动画预算不超过引语、首块等待与结尾停留之外的可用时长
            double spans = TotalDurationMs - IntroQuoteSeconds * 1000.0 - FirstItemDelayMs - ChartTailHoldMs;
            // With the defaults, spans = 31000 − 4000 − 500 − 1500 = 25000 ms, so neither budget
            // changes. A 10 s video gives 4000 ms, and both budgets drop to 4000. When spans is
            // zero or negative, the budgets keep their clamped values of at least 1000 ms.
            if (spans > 0)
            {
                ChartAnimationBudgetMs = Math.Min(ChartAnimationBudgetMs, (int)spans);
                LinePieAnimationBudgetMs = Math.Min(LinePieAnimationBudgetMs, (int)spans);
            }
        }

        /// <summary>
        /// 按编码器能力校正请求参数。最大尺寸或最大帧率为 0 代表无上限；所有宽高保持偶数。
        /// 返回 true 仅在请求参数被修改时发生。
        /// </summary>
        public bool ClampToEncoderCapabilities(int maxWidth, int maxHeight, int maxFps)
        {
            bool changed = false;
            // Width is checked first, and height is scaled by the same ratio to keep the aspect;
            // 1440x2560 with maxWidth 1080 gives ratio 0.75 and 1080x1920.
            if (maxWidth > 0 && Width > maxWidth)
            {
                double ratio = (double)maxWidth / Width;
                Width = MakeEven(maxWidth);
                Height = MakeEven((int)Math.Round(Height * ratio));
                changed = true;
            }
            // Sees the result of the width step, so both limits can apply in turn; 1440x2560 with
            // only maxHeight 1080 gives ratio 0.421875, height 1080 and width rounded from 607.5
            // to 608.
            if (maxHeight > 0 && Height > maxHeight)
            {
                double ratio = (double)maxHeight / Height;
                Height = MakeEven(maxHeight);
                Width = MakeEven((int)Math.Round(Width * ratio));
                changed = true;
            }
            if (maxFps > 0 && Fps > maxFps)
            {
                // Never goes below 10 here, so a maxFps under 10 still yields 10 and the method
                // reports a change.
                Fps = Math.Max(10, maxFps);
                changed = true;
            }
            return changed;
        }

        /// <summary>把输入向下取偶数（多数编码器与组合器都要求偶数）。</summary>
        public static int MakeEven(int value) => value % 2 == 0 ? value : value - 1;

        public override string ToString()
        {
            // The pipeline prints this in its start log; bit rate appears in Mbps with one
            // decimal, so 20000000 becomes 20.0.
            return $"{Width}x{Height}@{Fps}fps, {BitRate / 1e6:F1}Mbps, {DurationSeconds}s, {TotalFrames}帧";
        }

    }
}
