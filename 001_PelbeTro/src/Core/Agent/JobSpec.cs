/*
 * Turns a one-sentence instruction into a JobSpec in one of two ways: BuildPlannerPrompt produces
 * a prompt whose JSON reply TryParseFromAi extracts and deserializes, or ParseByRules derives the
 * spec locally from the same text. Both paths end in Normalize. Normalize lets explicit wording in
 * the instruction override the planned chart type, unit and years, and it fills defaults. It also
 * keeps the chart type consistent with a single- or multi-year range, clamps TopN and reshapes the
 * title to 10-16 characters. ClassifyChoice carries the publishing categories listed in the
 * prompt.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PelbeTro.Core.Agent
{
    /// <summary>
    /// Agent 一键出片的任务规格（自然语言解析后的结构化结果）。
    /// </summary>
    public sealed class JobSpec
    {
        [JsonProperty("topic")] public string Topic { get; set; } = string.Empty;
        /// <summary>
        /// Defaults apply when the JSON omits a field; StartYear and EndYear default to 0, which
        /// Normalize replaces.
        /// </summary>
        [JsonProperty("chartType")] public string ChartType { get; set; } = "race";
        [JsonProperty("startYear")] public int StartYear { get; set; }
        [JsonProperty("endYear")] public int EndYear { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; } = string.Empty;
        [JsonProperty("source")] public string Source { get; set; } = string.Empty;
        [JsonProperty("title")] public string Title { get; set; } = string.Empty;
        [JsonProperty("subtitle")] public string Subtitle { get; set; } = string.Empty;
        [JsonProperty("classifyId")] public long ClassifyId { get; set; }
        [JsonProperty("classifyTitle")] public string ClassifyTitle { get; set; } = string.Empty;
        /// <summary>
        /// Normalize clamps this to the range 5 to 20.
        /// </summary>
        [JsonProperty("topN")] public int TopN { get; set; } = 12;

        /// <summary>
        /// Equal years count as single-year, and so does a reversed range before Normalize swaps
        /// it.
        /// </summary>
        [JsonIgnore]
        public bool IsMultiYear => EndYear > StartYear;

        /// <summary>
        /// Unknown codes are shown as the raw code string.
        /// </summary>
        [JsonIgnore]
        public string ChartTypeText => ChartType switch
        {
            "race" => "跨年跳动榜单",
            "year_pie" => "跨年饼图",
            "year_line" => "跨年线形图",
            "bar" => "条形排名",
            "line" => "线形趋势",
            "pie" => "比例饼图",
            "card" => "滚动卡片",
            _ => ChartType
        };
    }

    /// <summary>
    /// 任务规格解析。两条路：
    /// 1) <see cref="BuildPlannerPrompt"/> 让 AI 规划
    /// 2) <see cref="ParseByRules"/> 本地规则兜底
    /// </summary>
    public static class JobSpecParser
    {
        /// <summary>
        /// Used when no year is given: the range runs from five years before EndYear up to EndYear,
        /// six years inclusive.
        /// </summary>
        private const int DefaultYearSpan = 5;

        /// <summary>
        /// The prompt lists the fields, then the chart-type rules, then the instruction last;
        /// currentYear fixes the default range stated in rule 1.
        /// </summary>
        public static string BuildPlannerPrompt(string instruction, int currentYear, IReadOnlyList<ClassifyChoice>? classifyList = null)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("你是数据视频创作任务规划器。把用户的一句话转成 JSON，只输出 JSON，不要任何解释。\n");
            sb.Append("字段：\n");
            sb.Append("- topic：数据检索词（精简、可搜索，例如「全球各国GDP」「中国新能源汽车销量」）\n");
            sb.Append("- chartType：race=跨年跳动榜单 / year_pie=跨年饼图 / year_line=跨年线形图 / bar=条形排名 / line=线形趋势 / pie=比例饼图 / card=滚动卡片\n");
            sb.Append("- startYear / endYear：整数年份\n");
            sb.Append("- unit：数据单位（如「万辆」「亿元」），不确定就给空串\n");
            sb.Append("- source：数据来源（如「国家统计局」），不确定就给空串\n");
            sb.Append("- title：视频发布标题，必须 10-16 个中文字（不含标点），必须采用抖音爆款短视频的取标题手法：\n");
            sb.Append("  · 制造悬念/好奇缺口：用「竟然」「没想到」「原来」「真相是」勾住点击欲\n");
            sb.Append("  · 制造反差与冲突：用「第一」「垫底」「反超」「断层」「暴涨」「暴跌」等强对比词\n");
            sb.Append("  · 直给最炸的结果：把最反常识、最意外的信息直接摆进标题\n");
            sb.Append("  · 带情绪与口语感：可用「杀疯了」「太离谱」「破防」「炸了」等网络化表达\n");
            sb.Append("  · 严禁平铺直叙（如「XX行业数据排行」「XX情况统计」），严禁引号书名号，不要输出任何解释文字\n");
            sb.Append("- subtitle：副标题（不超过 20 字，可为空）\n");
            // classifyId and classifyTitle are requested only when a non-empty list is supplied;
            // otherwise they stay at 0 and empty after parsing.
            if (classifyList is not null && classifyList.Count > 0)
            {
                sb.Append("- classifyId：从下面的发布分区列表里选最匹配的一个分区 ID（只填数字）\n");
                sb.Append("- classifyTitle：所选分区的名称\n");
            }
            sb.Append("- topN：画面同时展示条数，默认 12\n");
            sb.Append("规则：\n");
            // Rule 0 mirrors DetectExplicitChartType, which Normalize applies anyway, so an
            // explicitly named chart wins even if the reply ignores this rule.
            sb.Append("0. **用户原话明确写了图型时，必须采用用户写的图型**，优先级高于「排名/榜单/对比」等关键词。")
              .Append("「线形图/线性图/折线图/曲线图/动态线」→ year_line（跨年）或 line（单年）；")
              .Append("「饼图/占比/比例/构成」→ year_pie/pie；")
              .Append("「条形图/柱状图」→ race（跨年）或 bar（单年）；")
              .Append("「跳动/竞赛」→ race；「卡片」→ card。\n");
            sb.Append("1. 用户没说年份时，取 ").Append(currentYear - DefaultYearSpan).Append(" 到 ").Append(currentYear).Append("。\n");
            sb.Append("2. 没有明确图型时，出现「排名/榜单/排行/对比/第一」且跨多个年份 → race。\n");
            sb.Append("3. 没有明确图型时，出现「占比/比例/构成」→ year_pie（跨年）或 pie（单年）。\n");
            sb.Append("4. 没有明确图型时，出现「趋势/走势/变化/增长」→ year_line（跨年）或 line（单年）。\n");
            sb.Append("5. 只给了单一年份且没有明确图型 → bar。\n");
            sb.Append("6. 不要编造数据，只做规划。\n");
            if (classifyList is not null && classifyList.Count > 0)
            {
                sb.Append("可选发布分区（classifyId = 名称）：\n");
                foreach (var c in classifyList)
                {
                    // Each choice goes on its own line as "Id = Title", the list classifyId is to
                    // be picked from.
                    sb.Append("  ").Append(c.Id).Append(" = ").Append(c.Title).Append('\n');
                }
            }
            // The raw instruction is appended unchanged as the final line.
            sb.Append("用户输入：").Append(instruction);
            return sb.ToString();
        }

        /// <summary>解析 AI 返回的 JSON，容错地处理前后夹带的噪声。</summary>
        public static JobSpec? TryParseFromAi(string aiText, string instruction)
        {
            if (string.IsNullOrWhiteSpace(aiText)) return null;

            // Takes the span from the first { to the last }, so prose or code fences around the
            // JSON are dropped. If no such pair exists, or deserialization throws, the result is
            // null rather than an exception.
            int start = aiText.IndexOf('{');
            int end = aiText.LastIndexOf('}');
            if (start < 0 || end <= start) return null;

            try
            {
                var spec = JsonConvert.DeserializeObject<JobSpec>(aiText[start..(end + 1)]);
                if (spec is null) return null;
                Normalize(spec, instruction);
                return spec;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>本地规则兜底解析。</summary>
        public static JobSpec ParseByRules(string instruction)
        {
            // Local fallback that never returns null. It takes the topic from the cleaned
            // instruction, the years from any four-digit years found, the chart type from keywords
            // and the title from the topic, then runs the same Normalize pass as the AI path.
            var spec = new JobSpec
            {
                Topic = CleanTopic(instruction),
            };

            var years = ExtractYears(instruction);
            int currentYear = DateTime.Now.Year;
            // Two or more distinct years span from the smallest to the largest; one year gives a
            // single-year range; none gives the default six-year window ending this year.
            if (years.Count >= 2)
            {
                spec.StartYear = years.Min();
                spec.EndYear = years.Max();
            }
            else if (years.Count == 1)
            {
                spec.StartYear = years[0];
                spec.EndYear = years[0];
            }
            else
            {
                spec.StartYear = currentYear - DefaultYearSpan;
                spec.EndYear = currentYear;
            }

            bool multiYear = spec.EndYear > spec.StartYear;
            spec.ChartType = GuessChartType(instruction, multiYear);
            // Cut to 16 characters here; Normalize later pads titles under 10 characters.
            spec.Title = spec.Topic.Length > 16 ? spec.Topic[..16] : spec.Topic;
            Normalize(spec, instruction);
            return spec;
        }

        /// <summary>
        /// Mutates spec in place, and the order of steps matters. The explicit chart type is
        /// detected against the years the spec holds at that point, and only afterwards are years
        /// overridden from the instruction. The year_ and single-year conversions further down then
        /// reconcile the chart type with the final range.
        /// </summary>
        private static void Normalize(JobSpec spec, string instruction)
        {
            // 1) AI 规划出的 topic 常为「数据」「统计」这类无意义占位词，会把批量抓取的搜索词带偏；
            //    出现此类占位时回落到用户原话清洗出的真实主题（且绝不能用占位词覆盖已有的好 topic）。
            if (string.IsNullOrWhiteSpace(spec.Topic))
            {
                spec.Topic = CleanTopic(instruction);
            }
            else if (IsPlaceholder(spec.Topic))
            {
                string fromInstruction = CleanTopic(instruction);
                // If the cleaned instruction is itself a placeholder, for example an empty
                // instruction giving 数据, the existing topic is kept.
                if (!IsPlaceholder(fromInstruction)) spec.Topic = fromInstruction;
            }

            // 2) 图型：用户原话明确写了图型时以原话为准（AI 规划偶尔会无视用户指定的图型），
            //    只有原话没提图型时才采纳 AI 的 chartType；AI 也没给才走 GuessChartType。
            string? explicitChart = DetectExplicitChartType(instruction, spec.EndYear > spec.StartYear);
            if (!string.IsNullOrWhiteSpace(explicitChart)) spec.ChartType = explicitChart!;
            if (string.IsNullOrWhiteSpace(spec.ChartType))
            {
                spec.ChartType = GuessChartType(instruction, spec.EndYear > spec.StartYear);
            }

            // 3) 单位：从用户原话抽取「单位：万辆」这类明确写法，作为强制口径覆盖 AI 规划（AI 可能不认口径、仍按亿计数）。
            var mUnit = Regex.Match(instruction ?? string.Empty, @"(?<!为)单位\s*[:：]?\s*([^\s，,。；;、]{1,8})");
            if (!mUnit.Success)
                mUnit = Regex.Match(instruction ?? string.Empty, @"以\s*([^\s，,。；;、]{1,12})\s*为单位");
            if (mUnit.Success)
            {
                // For example, 单位为万辆的谢谢 captures 为万辆的谢谢. TrimStart drops 为, and the split keeps
                // only the text before the first filler particle, leaving 万辆.
                string u = mUnit.Groups[1].Value.TrimStart('为', '是');
                // 去掉收尾夹带的「的谢谢吧呢吗」等口语助词，避免「兆辆的谢谢」这种噪声
                u = Regex.Split(u, @"(?:的|谢谢|吧|呢|吗|哦|啊|呀)")[0].Trim();
                // Only a non-empty result overrides the planned unit.
                if (u.Length > 0) spec.Unit = u;
            }

            int currentYear = DateTime.Now.Year;
            // 用户原话里写了年份时以原话为准
            var years = ExtractYears(instruction);
            // Years written in the instruction replace the planned ones; when none are found, the
            // planned years stay.
            if (years.Count >= 2)
            {
                spec.StartYear = years.Min();
                spec.EndYear = years.Max();
            }
            else if (years.Count == 1)
            {
                spec.StartYear = years[0];
                spec.EndYear = years[0];
            }
            // Zero or negative years are defaulted: EndYear to the current year, and StartYear to
            // five years earlier but never before 1990.
            if (spec.EndYear <= 0)
            {
                spec.EndYear = currentYear;
            }
            if (spec.StartYear <= 0)
            {
                spec.StartYear = Math.Max(1990, spec.EndYear - DefaultYearSpan);
            }
            // A reversed range is swapped rather than rejected.
            if (spec.StartYear > spec.EndYear)
            {
                (spec.StartYear, spec.EndYear) = (spec.EndYear, spec.StartYear);
            }

            // A single-year range turns year_pie into pie and any other year_ code into line, so
            // year_line over one year becomes line.
            if (!spec.IsMultiYear && spec.ChartType.StartsWith("year_", StringComparison.Ordinal))
            {
                spec.ChartType = spec.ChartType == "year_pie" ? "pie" : "line";
            }
            if (spec.IsMultiYear)
            {
                // 跨年时单年图型一律换成跨年版本，否则只会取最后一年的数据
                if (spec.ChartType == "bar" || spec.ChartType == "pie" || spec.ChartType == "line" || spec.ChartType == "card")
                {
                    // The mapping is pie to year_pie, line to year_line, and bar or card to race.
                    spec.ChartType = spec.ChartType == "pie" ? "year_pie" : spec.ChartType == "line" ? "year_line" : "race";
                }
            }

            if (spec.TopN < 5) spec.TopN = 5;
            if (spec.TopN > 20) spec.TopN = 20;
            // Empty or placeholder titles fall back to the topic before the title is shaped.
            if (string.IsNullOrWhiteSpace(spec.Title) || IsPlaceholder(spec.Title)) spec.Title = spec.Topic;

            // 4) 标题：去掉空白；过短时套上悬念式前后缀，过长时截到 16 字。
            spec.Title = Regex.Replace(spec.Title ?? string.Empty, @"\s+", string.Empty).Trim();
            // A 4-character title becomes 4+4+7 = 15 characters, inside the window; a 9-character
            // title becomes 20 and is cut to 16 by the next line.
            if (spec.Title.Length < 10) spec.Title = "没想到！" + spec.Title + "第一名竟然是它";
            if (spec.Title.Length > 16) spec.Title = spec.Title[..16];
        }

        /// <summary>
        /// Empty or whitespace text counts as a placeholder, as do the exact words 数据, 统计 or data
        /// in any case; longer text containing them does not.
        /// </summary>
        private static bool IsPlaceholder(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0) return true;
            return t == "数据" || t == "统计" || string.Equals(t, "data", StringComparison.OrdinalIgnoreCase);
        }

        // 用户原话里明确写了图型名称 → 返回对应图型代码，否则返回 null（交给 AI/启发式）。
        private static string? DetectExplicitChartType(string instruction, bool multiYear)
        {
            string text = instruction ?? string.Empty;
            // Checks run in this order and the first hit wins, so text naming both 折线 and 饼图
            // yields a line chart. The English words match case-insensitively as substrings.
            if (text.Contains("线形图") || text.Contains("线性图") || text.Contains("折线图") ||
                text.Contains("折线") || text.Contains("曲线图") || text.Contains("曲线") ||
                text.Contains("动态线") || text.Contains("line", StringComparison.OrdinalIgnoreCase))
            {
                return multiYear ? "year_line" : "line";
            }
            if (text.Contains("饼图") || text.Contains("环形图") || text.Contains("占比") || text.Contains("比例") || text.Contains("构成"))
            {
                return multiYear ? "year_pie" : "pie";
            }
            if (text.Contains("跳动") || text.Contains("竞赛") || text.Contains("race", StringComparison.OrdinalIgnoreCase))
            {
                return "race";
            }
            if (text.Contains("条形") || text.Contains("柱状") || text.Contains("横向条"))
            {
                // Bar wording over several years maps to race, the multi-year ranking chart in the
                // planner's list.
                return multiYear ? "race" : "bar";
            }
            if (text.Contains("卡片") || text.Contains("card", StringComparison.OrdinalIgnoreCase))
            {
                return "card";
            }
            return null;
        }

        /// <summary>
        /// The fallback order is explicit chart wording, then proportion keywords, then trend
        /// keywords, then 卡片. With no hit, a single year gives bar and several years give race.
        /// </summary>
        private static string GuessChartType(string instruction, bool multiYear)
        {
            string text = instruction ?? string.Empty;
            // 先认用户明确写的图型
            string? explicitType = DetectExplicitChartType(instruction, multiYear);
            if (!string.IsNullOrWhiteSpace(explicitType)) return explicitType!;
            // 其次按语义词推断
            if (text.Contains("占比") || text.Contains("比例") || text.Contains("构成"))
            {
                return multiYear ? "year_pie" : "pie";
            }
            if (text.Contains("趋势") || text.Contains("走势") || text.Contains("变化") || text.Contains("增长"))
            {
                return multiYear ? "year_line" : "line";
            }
            if (text.Contains("卡片"))
            {
                return "card";
            }
            // 单年 → 条形排名；跨年 → 跳动榜单（默认）
            if (!multiYear)
            {
                return "bar";
            }
            return "race";
        }

        private static List<int> ExtractYears(string text)
        {
            var years = new List<int>();
            if (string.IsNullOrWhiteSpace(text)) return years;

            // Matches any 19xx or 20xx run of four digits, including one inside a longer digit
            // string.
            foreach (Match m in Regex.Matches(text, @"(19|20)\d{2}"))
            {
                if (int.TryParse(m.Value, out int y) && y >= 1900 && y <= 2100)
                {
                    years.Add(y);
                }
            }
            // Duplicates are removed and the list is sorted ascending, so Min, Max and the
            // years[0] single-year case are all well defined.
            return years.Distinct().OrderBy(x => x).ToList();
        }

        private static string CleanTopic(string instruction)
        {
            string text = (instruction ?? string.Empty).Trim();
            // Empty input yields the placeholder 数据, which IsPlaceholder recognises.
            if (text.Length == 0) return "数据";

            string[] noise =
            {
                "帮我", "请", "麻烦", "做一期", "做一个", "生成", "制作", "来一个", "来一期",
                "视频", "数据可视化", "可视化", "动画", "的"
            };
            foreach (var n in noise)
            {
                // Plain substring removal in list order anywhere in the text; 的 is stripped at
                // every position, not only as a suffix.
                text = text.Replace(n, string.Empty);
            }
            text = Regex.Replace(text, @"\s+", string.Empty);
            return text.Length == 0 ? "数据" : text;
        }
    }

    /// <summary>
    /// One publishing category offered to the planner; its Id is written into the prompt and
    /// expected back as classifyId.
    /// </summary>
    public sealed class ClassifyChoice
    {
        public long Id { get; set; }
        public string Title { get; set; } = string.Empty;
    }
}
