/*
 * Turns a year-by-year dataset into a timeline for a growing line chart. Build sorts the frames by
 * year, keeps a capped set of series with their colors and flags, precomputes monotone spline
 * tangents and per-year maxima, and derives MsPerYear so that intro, growth and tail fit the
 * requested length. StateAt is called once per frame with the elapsed ms. It maps that time to a
 * fractional year index through ProgressAt and samples each series up to that point. Nothing
 * changes after Build.
 */
using SkiaSharp;
using PelbeTro.Models.TimeSeries;

namespace PelbeTro.Service.TimeSeries;

/// <summary>
/// 年份折线图的渐入渐出排程。
/// 复用竞赛排序日程的"动效公式模式"：读取 dataset 全部年份 → 为每个年份分配一段区间 →
/// 对外暴露纯函数 CueMsFor / SegmentStartMs / StateAt / ProgressAt / MsPerYear 供预览与渲染共用
/// （参照 RaceSchedule.CueMsFor 等）。x 轴是年份，首段逐年长出（0→1 走完第一个等宽格）、
/// 到最后一年停住不再走，折线点从上一年的值平滑过渡到本年。整体一次播完（不循环），末帧留
/// <see cref="TailHoldMs"/> 稳住。
/// </summary>
public sealed class YearLineSchedule
{
	private const float DimmedAlpha = 0.32f;
	private const double AxisHeadroom = 1.15;
	private const double SamplesPerYear = 4d;

	public int StartYear { get; private set; }
	public int EndYear { get; private set; }
	public int YearCount => _years.Count;
	public int SeriesCount => _seriesNames.Count;
	public int TotalDurationMs { get; private set; }
	public int IntroEndMs { get; private init; }
	public int TailHoldMs { get; private init; }
	public double MsPerYear { get; private set; }
	public double YMin { get; private set; }
	public bool IsEmpty => _years.Count == 0;

	public double VoiceCueRatio { get; private init; } = 0.75;

	public int MaxVisibleYears { get; private init; } = 6;

	/// <summary>
	/// 构造排程：读取 <see cref="TimeSeriesDataset.Frames"/> 全部年份，
	/// <param name="voiceCueRatio">每年段的语音 cue 位置（0.1~1，默认 0.75）。</param>
	/// <param name="maxVisibleYears">可见年份窗口宽度（默认 6，至少 2）。</param>
	/// </summary>
	public static YearLineSchedule Build(TimeSeriesDataset dataset, int maxDurationMs, int introEndMs, int tailHoldMs, double voiceCueRatio = 0.75, int maxVisibleYears = 6)
	{
		// Inputs are clamped before use. Negative intro or tail values become 0, the cue ratio
		// stays in 0.1 to 1, and the window is at least 2 years wide, so maxVisibleYears 1 becomes
		// 2.
		var schedule = new YearLineSchedule
		{
			IntroEndMs = Math.Max(0, introEndMs),
			TailHoldMs = Math.Max(0, tailHoldMs),
			VoiceCueRatio = Math.Clamp(voiceCueRatio, 0.1, 1.0),
			MaxVisibleYears = Math.Max(2, maxVisibleYears),
		};
		if (dataset is null || dataset.Frames.Count == 0)
		{
			schedule.TotalDurationMs = Math.Max(1000, introEndMs + tailHoldMs);
			schedule.MsPerYear = 1000;
			return schedule;
		}

		// Frames are sorted by year, so every later list indexed by yi lines up with _years. The
		// spline x values stored below are these indices, not calendar years.
		var orderedFrames = dataset.Frames.OrderBy(f => f.Year).ToList();
		foreach (var frame in orderedFrames)
			schedule._years.Add(frame.Year);
		schedule.StartYear = schedule._years[0];
		schedule.EndYear = schedule._years[^1];

		// Series beyond Appsetting.YearLineMaxSeries are dropped. With no series names, Build
		// returns here with the year range set, year maxima of 100 and the same fallback timing
		// as an empty dataset, but without computing tangents or the axis bottom.
		var names = dataset.SeriesNames().Take(Appsetting.YearLineMaxSeries).ToList();
		if (names.Count == 0)
		{
			foreach (var _ in schedule._years)
				schedule._maxAtYear.Add(100);
			schedule.TotalDurationMs = Math.Max(1000, introEndMs + tailHoldMs);
			schedule.MsPerYear = 1000;
			return schedule;
		}

		var paletteIndex = 0;
		double seriesMin = double.MaxValue;
		double seriesMax = double.MinValue;
		foreach (var name in names)
		{
			schedule._seriesNames.Add(name);
			var style = dataset.FindStyle(name);
			schedule._colors[name] = ParseColor(style?.ColorHex, paletteIndex);
			schedule._highlight[name] = style?.Highlight ?? false;
			paletteIndex++;

			var values = new List<double?>(schedule._years.Count);
			var knotX = new List<int>();
			var knotY = new List<double>();
			for (var yi = 0; yi < schedule._years.Count; yi++)
			{
				var item = orderedFrames[yi].Items.FirstOrDefault(i =>
					string.Equals(i.Name?.Trim(), name, StringComparison.Ordinal));
				if (item is null)
				{
					// A year without a value gets no spline knot, so the curve later bridges the
					// gap between the neighbouring years that do have values.
					values.Add(null);
					continue;
				}
				values.Add(item.Value);
				knotX.Add(yi);
				knotY.Add(item.Value);
				if (item.Value < seriesMin)
					seriesMin = item.Value;
				if (item.Value > seriesMax)
					seriesMax = item.Value;
				if (item.Estimated)
					schedule._estimated[name] = true;
			}
			schedule._valuesBySeries[name] = values;
			schedule._knotIndexBySeries[name] = knotX;
			schedule._knotValueBySeries[name] = knotY;
			// 保形切线为每条折线单次预计算，绘制时再 O(1) 取样
			schedule._tangentsBySeries[name] = knotX.Count >= 2
				? MonotoneCubic.Tangents(knotX, knotY)
				: Array.Empty<double>();
		}

		schedule.HasHighlight = schedule._highlight.Values.Any(v => v);

		// 各年"该年最大值"：用于"每年先把 Y 轴高度调到该年最大值附近 → 再画该年折线"。
		var runningMax = double.MinValue;
		// A year where no series has a value reuses the previous year's maximum, and a leading run
		// of such years uses 100. For example, maxima 40, none, 70 become 40, 40, 70.
		for (var yi = 0; yi < schedule._years.Count; yi++)
		{
			var yearMax = double.MinValue;
			foreach (var name in schedule._seriesNames)
			{
				var value = schedule._valuesBySeries[name][yi];
				if (value.HasValue && value.Value > yearMax)
					yearMax = value.Value;
			}
			if (yearMax == double.MinValue)
				yearMax = runningMax;
			runningMax = yearMax;
			schedule._maxAtYear.Add(yearMax == double.MinValue ? 100 : yearMax);
		}

		// The axis bottom is 0 whenever all values are non-negative or no two values differ. Only
		// a negative minimum pushes it down, with a 10% margin, so -20 gives -22.
		if (seriesMin == double.MaxValue || seriesMax <= seriesMin)
			schedule.YMin = 0;
		else if (seriesMin >= 0)
			schedule.YMin = 0; // 0 起
		else
			schedule.YMin = seriesMin * 1.1;

		// 从 maxDurationMs 反推 MsPerYear，确保"一次播完"
		var totalForTransition = Math.Max(3000, maxDurationMs - schedule.IntroEndMs - schedule.TailHoldMs);
		// Growth spans count-1 year steps because the line reaches the last year at progress
		// count-1 and then stops. Example: maxDurationMs 20000, intro 1000, tail 1000 and 5 years
		// give 18000 ms over 4 steps, so MsPerYear is 4500 and the total is exactly 20000.
		var segmentSpan = Math.Max(1, schedule._years.Count - 1);
		var computedMsPerYear = (double)totalForTransition / segmentSpan;
		computedMsPerYear = Math.Max(1500, computedMsPerYear);
		schedule.MsPerYear = computedMsPerYear;
		schedule.TotalDurationMs = (int)Math.Round(schedule.IntroEndMs + computedMsPerYear * segmentSpan + schedule.TailHoldMs); // 整体一次播完

		// 若因最小段宽被迫放宽，把 TotalDurationMs 钳回长度上限 maxDurationMs，
		// 钳值时成比例压缩 MsPerYear。
		if (schedule.TotalDurationMs > maxDurationMs)
		{
			// Example: 30 years with maxDurationMs 20000 and intro and tail of 1000 each. 18000/29
			// is about 621, which is raised to 1500, making the total 45500. The ratio 18000/45500
			// shrinks MsPerYear to about 593, and the total is reported as 20000.
			var ratio = (double)(maxDurationMs - schedule.IntroEndMs - schedule.TailHoldMs) / schedule.TotalDurationMs;
			schedule.MsPerYear = ratio > 0 ? schedule.MsPerYear * ratio : 600;
			schedule.TotalDurationMs = maxDurationMs;
		}
		return schedule;
	}

	/// <summary>
	/// 年份索引的段起点 ms：IntroEndMs + 索引 × MsPerYear。
	/// </summary>
	public double SegmentStartMs(int yearIndex) => IntroEndMs + yearIndex * MsPerYear;

	/// <summary>
	/// 年份的语音 cue ms：本年段起点后 <see cref="VoiceCueRatio"/> 个段长处，
	/// 且不晚于下一段起点前 50ms；未知年份返回 <see cref="IntroEndMs"/>。
	/// </summary>
	public double CueMsFor(int year)
	{
		// Lookup is by calendar year, not by index. Example with IntroEndMs 1000, MsPerYear 4500
		// and ratio 0.75: the third year starts at 10000 and cues at 13375. With ratio 1, the raw
		// cue of 14500 is pulled back to 14450.
		var index = _years.IndexOf(year);
		if (index < 0)
			return IntroEndMs;
		var raw = SegmentStartMs(index) + MsPerYear * VoiceCueRatio;
		var segmentEnd = SegmentStartMs(index) + MsPerYear;
		return Math.Min(raw, Math.Max(0, segmentEnd - 50)); // 本段内 VoiceCueRatio 处，且下一段前留 50ms
	}

	/// <summary>全程进度：线性映射模拟时间，封顶（0 = 首年，年数 - 1 = 末年）。</summary>
	public double ProgressAt(double ms)
	{
		if (_years.Count <= 1)
			return 0;
		var maxAllowed = _years.Count - 1;
		return Math.Clamp((ms - IntroEndMs) / MsPerYear, 0, maxAllowed);
	}

	public YearLineFrameState StateAt(double ms)
	{
		if (_years.Count == 0)
		{
			return new YearLineFrameState { IsBeforeStart = true, YMax = 100 };
		}

		// 还没进入折线生长段：停在第一年，不输出折线。
		if (ms < IntroEndMs)
		{
			return new YearLineFrameState
			{
				Year = StartYear,
				IsBeforeStart = true,
				Years = _years,
				WindowStart = 0,
				WindowSpan = Math.Max(0.0001, Math.Min(MaxVisibleYears - 1, _years.Count - 1)),
				YMin = YMin,
				YMax = _maxAtYear[0] <= 0 ? 100 : _maxAtYear[0] * AxisHeadroom,
			};
		}

		var progress = ProgressAt(ms);

		// 定宽滑窗：窗宽恒为 Min(W-1, count-1) 个年份跨度，窗口随进度线性滑动；
		// 少于 W 年时 WindowStart 钳在 0。
		var windowSpan = Math.Max(0.0001, Math.Min(MaxVisibleYears - 1, _years.Count - 1));
		// Example with MaxVisibleYears 6 and 10 years: the span is 5 and the start may move up to
		// 4. At progress 7.3 the window covers indices 2.3 to 7.3, which keeps the growing tip on
		// its right edge. With 3 years the span is 2 and the start stays at 0.
		var maxWindowStart = Math.Max(0, _years.Count - 1 - windowSpan);
		var windowStart = Math.Clamp(progress - windowSpan, 0, maxWindowStart);

		// Y 轴上限在年 N 段内（进度 0→1）从本年最大值线性走到下一年最大值，再留出顶部余量。
		var yearIndex = (int)Math.Floor(progress);
		// Example: progress 2.4 with a year maximum of 80 at index 2 and 100 at index 3 gives 88,
		// and the 1.15 headroom makes YMax 101.2. At the last year there is no next maximum, so
		// the top stops moving.
		if (yearIndex > _years.Count - 1)
			yearIndex = _years.Count - 1;
		var t = progress - yearIndex;
		var prevMax = _maxAtYear[yearIndex];
		var nextMax = yearIndex + 1 < _maxAtYear.Count ? _maxAtYear[yearIndex + 1] : prevMax;
		if (prevMax <= 0) prevMax = 100;
		if (nextMax <= 0) nextMax = prevMax;
		var fullMax = Math.Max(0.000001, (prevMax + (nextMax - prevMax) * t) * AxisHeadroom);

		var seriesStates = new List<YearLineSeriesState>();
		foreach (var name in _seriesNames)
		{
			var knotX = _knotIndexBySeries[name];
			var knotY = _knotValueBySeries[name];
			// Series with no values are skipped. A series whose first value lies beyond the
			// current progress is not drawn yet. A series whose last value comes before the final
			// year stops growing there, because end and TipX never pass lastYear.
			if (knotX.Count == 0)
				continue;

			var firstYear = knotX[0];
			var lastYear = knotX[^1];
			if (progress < firstYear)
				continue;

			var tangents = _tangentsBySeries[name];
			var end = Math.Min(progress, lastYear);
			const double step = 1.0 / SamplesPerYear;
			var points = new List<YearLinePoint>((int)((end - firstYear) * SamplesPerYear) + 2);
			// Samples are taken every quarter year from the first knot up to, but not including,
			// end. The exact end point is added after the loop, so when progress equals firstYear
			// the series is a single point.
			for (var x = (double)firstYear; x < end; x += step)
			{
				var px = Math.Min(x, end);
				points.Add(new YearLinePoint
				{
					X = px,
					Y = MonotoneCubic.Evaluate(knotX, knotY, tangents, px),
				});
			}
			var tipY = MonotoneCubic.Evaluate(knotX, knotY, tangents, end);
			points.Add(new YearLinePoint { X = end, Y = tipY });

			var highlight = HasHighlight && _highlight.TryGetValue(name, out var hl) && hl;
			seriesStates.Add(new YearLineSeriesState
			{
				Name = name,
				Color = _colors.TryGetValue(name, out var c) ? c : RaceSchedule.DefaultPalette[0],
				Alpha = !HasHighlight || highlight ? 1f : DimmedAlpha,
				Highlight = highlight,
				IsEstimated = _estimated.TryGetValue(name, out var est) && est,
				Points = points,
				TipX = Math.Min(progress, lastYear),
				TipY = tipY,
			});
		}

		// The displayed year is the nearest whole index using Math.Round's default rounding to
		// even. So 2.4 and 2.5 both show index 2, while 3.5 shows index 4.
		return new YearLineFrameState
		{
			Year = _years[Math.Clamp((int)Math.Round(progress), 0, _years.Count - 1)],
			IsBeforeStart = false,
			Series = seriesStates,
			Years = _years,
			WindowStart = windowStart,
			WindowSpan = windowSpan,
			YMin = YMin,
			YMax = fullMax,
		};
	}

	private static SKColor ParseColor(string? hex, int fallbackIndex)
	{
		if (!string.IsNullOrWhiteSpace(hex))
		{
			try { return SKColor.Parse(hex); }
			catch { /* fall through */ }
		}
		return RaceSchedule.DefaultPalette[Math.Abs(fallbackIndex) % RaceSchedule.DefaultPalette.Length];
	}

	private readonly List<int> _years = new();
	private readonly List<string> _seriesNames = new();
	private readonly Dictionary<string, List<double?>> _valuesBySeries = new();
	private readonly Dictionary<string, List<int>> _knotIndexBySeries = new();
	private readonly Dictionary<string, List<double>> _knotValueBySeries = new();
	private readonly Dictionary<string, double[]> _tangentsBySeries = new();
	private readonly Dictionary<string, SKColor> _colors = new();
	private readonly Dictionary<string, bool> _highlight = new();
	private readonly Dictionary<string, bool> _estimated = new();
	private readonly List<double> _maxAtYear = new();
	public bool HasHighlight { get; private set; }

	/// <summary>
	/// Fritsch-Carlson 保形三次样条（PCHIP）：通过各节点且相邻点之间单调不过冲。
	/// 切线数组为每条折线单次预计算，绘制时 O(1) 取样。
	/// </summary>
	private static class MonotoneCubic
	{
		/// <summary>为节点序列计算保形切线。</summary>
		public static double[] Tangents(IReadOnlyList<int> xs, IReadOnlyList<double> ys)
		{
			var n = ys.Count;
			var tangents = new double[n];
			if (n < 2)
				return tangents;

			var secant = new double[n - 1];
			for (var k = 0; k < n - 1; k++)
			{
				var h = xs[k + 1] - xs[k];
				secant[k] = h <= 0 ? 0 : (ys[k + 1] - ys[k]) / h;
			}

			// 端点用割线外推
			tangents[0] = secant[0];
			tangents[n - 1] = secant[n - 2];
			// 内部点：相邻割线异号或为 0 时置 0（保形），否则取加权调和均值（Fritsch-Carlson）
			for (var k = 1; k < n - 1; k++)
			{
				// Example: knots at x 0, 1, 2 with values 0, 10, 30 give secants 10 and 20. Both
				// weights are 3, so the middle tangent is 6/(3/10 + 3/20), about 13.33, which lies
				// between the two secants.
				if (secant[k - 1] * secant[k] <= 0)
				{
					tangents[k] = 0;
					continue;
				}
				var h0 = xs[k] - xs[k - 1];
				var h1 = xs[k + 1] - xs[k];
				var w1 = 2 * h1 + h0;
				var w2 = h1 + 2 * h0;
				tangents[k] = (w1 + w2) / (w1 / secant[k - 1] + w2 / secant[k]);
			}
			return tangents;
		}

		/// <summary>用预计算切线做 Hermite 求值，节点区间外取端点值。</summary>
		public static double Evaluate(IReadOnlyList<int> xs, IReadOnlyList<double> ys, double[] m, double x)
		{
			var n = xs.Count;
			if (n == 0)
				return 0;
			// A tangent array shorter than the knot list, such as the empty one Build stores for
			// series with fewer than two knots, makes the curve a constant at the first value.
			if (n == 1 || m.Length < n)
				return ys[0];
			if (x <= xs[0])
				return ys[0];
			if (x >= xs[n - 1])
				return ys[n - 1];

			// 二分定位段
			var lo = 0;
			var hi = n - 1;
			while (hi - lo > 1)
			{
				var mid = (lo + hi) / 2;
				if (xs[mid] <= x)
					lo = mid;
				else
					hi = mid;
			}

			var h = xs[lo + 1] - xs[lo];
			var t = (x - xs[lo]) / h;
			var t2 = t * t;
			var t3 = t2 * t;

			var h00 = 2 * t3 - 3 * t2 + 1;
			var h10 = t3 - 2 * t2 + t;
			var h01 = -2 * t3 + 3 * t2;
			var h11 = t3 - t2;

			return h00 * ys[lo] + h10 * h * m[lo] + h01 * ys[lo + 1] + h11 * h * m[lo + 1];
		}
	}
}
