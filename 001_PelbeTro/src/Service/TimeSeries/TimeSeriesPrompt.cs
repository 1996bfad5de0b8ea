/*
 * Turns an AI fetch task into the plain-text prompts for each stage of a web-searching data
 * collection, and parses one kind of reply back. Most builders open with SystemRole, then add
 * rules for the stage, then end with a JSON template that the reply must follow. Data can be
 * fetched in one pass per batch of years (BuildBatchPrompt over Chunk of ExpandYears). It can also
 * be fetched in two steps: a roster of names first (BuildRosterPrompt, or the names-only
 * fallback), then one call per year over that fixed roster. A year call can carry the previous
 * year's values as anchors and a source scope from BuildSourceScopes. Follow-up prompts handle
 * cliffs, gaps, source planning, credibility and a global review; two shared helpers add the
 * source fallback chain and the industry renaming block. Nothing is shared between calls: every
 * member is static and builds or reads only its own values.
 */
using System.Text;
using PelbeTro.Models.TimeSeries;

namespace PelbeTro.Service.TimeSeries;

/// <summary>
/// 构造发给豆包的提示词。
/// 提示词要求「只输出 JSON、唯独纯数字、类目名统一」，否则很难解析、也没法做动画。
/// </summary>
public static class TimeSeriesPrompt
{
    /// <summary>
    /// The fixed role text that starts most prompts. BuildCredibilityCheckPrompt and
    /// BuildReviewPrompt open with their own role sentence instead.
    /// </summary>
    public const string SystemRole =
        "你是严谨的数据整理助手，擅长联网检索各类选题的公开权威数据" +
        "（官方统计、行业报告、平台公开数据、权威媒体报道等，以选题领域为准），并且只会输出严格合法的 JSON，不会输出任何多余文字。";

    /// <summary>
    /// 构造「联网检索指定年份数据」的提示词。
    /// AI 凭自身知识库对历史年份会权重过低（实测 1985 年编出 ~146 万个体户），
    /// 必须明确要求联网核实。
    /// </summary>
    public static string BuildBatchPrompt(AiFetchTask task, IReadOnlyList<int> years)
    {
        var topic = (task?.Topic ?? string.Empty).Trim();
        var unit  = (task?.Unit  ?? string.Empty).Trim();
        // The rank count is kept between 3 and 30: TopN 50 becomes 30 and TopN 1 becomes 3. The
        // same number also sets the drop-out threshold in casual rule 8.
        int topN  = Math.Clamp(task?.TopN ?? 15, 3, 30);
        var sb    = new StringBuilder();
        sb.Append(SystemRole).Append('\n').Append('\n');
        sb.Append("【任务】联网检索公开权威数据，整理「").Append(topic).Append("」的逐年数据。\n");
        // Years are listed with the Chinese enumeration comma. The "no year may be missing"
        // reminder is added only when there is more than one year.
        sb.Append("【年份】").Append(string.Join("、", years)).Append(" 年");
        if (years.Count > 1) sb.Append("（每个年份都要有，一年都不能少）");
        sb.Append('\n');
        // A blank unit is replaced by a generic "unified standard unit" label, so the conversion
        // rule always names some unit.
        var unitLabel = string.IsNullOrWhiteSpace(unit) ? "统一标准单位" : unit;
        sb.Append("【单位（强制统一，严禁混用数量级）】所有年份、所有条目的数值必须严格换算为以「")
          .Append(unitLabel).Append("」为单位的纯数字（如单位含「万」则 1.2亿 必须换算为 12000；单位含「亿」则 27万亿 必须换算为 270000、5000万 换算为 0.5，严禁混用不同数量级）。\n");
        sb.Append("【每年取前 ").Append(topN).Append(" 名】按数值从大到小排列，不要多给也不要少给（除非该年公开数据不足 ")
          .Append(topN).Append(" 条）。\n");
        sb.Append("【条目名】必须是被统计对象（行业/职业/地区/公司/作品/人物…），")
          .Append("**绝不能写统计局、国家统计局、中经数据、某某年鉴/数据库这类来源机构**。\n");
        // Casual (entertainment or subjective) topics get no official-statistics fallback chain.
        // The earliest requested year is passed in, or 0 when the list is empty.
        if (!task.IsCasual)
            AppendSourceFallbackGuidance(sb, topic, years.Count > 0 ? years.Min() : 0);
        // The industry renaming block is added in both modes whenever the topic matches an
        // industry keyword.
        AppendIndustryAliasGuidance(sb, topic);
        // Casual topics may be estimated and must never leave a year empty. Rule 8 turns each year
        // into a cumulative snapshot, so adjacent years overlap. Strict topics, in the else
        // branch, forbid invented values and allow estimates only with estimated=true.
        if (task.IsCasual)
        {
            sb.Append('\n').Append("【数据口径（娱乐/主观类选题）】\n");
            sb.Append("1. 该选题没有权威统计数据：优先使用有依据的公开信息（公开榜单、投票结果、销量/票房/播放/评分等平台数据、媒体报道、公认常识，以选题领域为准）。\n");
            sb.Append("2. 查不到确切数字时，基于常识与同类参照给出**合理估算**，并把该条的 estimated 设为 true。\n");
            sb.Append("3. 任何年份都不允许返回空：宁可给估算值，也不要说查不到、不要拒绝回答。\n");
            sb.Append("4. 数值必须是纯数字：不要带单位、不要带千分位逗号。\n");
            sb.Append("5. 类目名用最通用的中文简称，同一个类目在不同年份必须用完全相同的名称（否则无法跨年连成动画）。\n");
            sb.Append("6. 不要包含「全部」「合计」「总计」「其他」这类汇总项。\n");
            sb.Append("7. 只输出 JSON，绝对不要输出解释、寒暄、markdown 代码块或```符号。\n");
            sb.Append("8. 榜单是「截至该年」的累计排行快照，不是「当年新上榜」：上一年出现过、且该年仍处于前列的类目必须再次出现（相邻年份名单大部分重合是正常且预期的），只有确实跌出前 ")
              .Append(topN).Append(" 名的才不再出现。\n");
            sb.Append("9. 必须写 source：具体平台/榜单/机构名（如「猫眼专业版」「伽马数据」「App Store」），")
              .Append("不能写「官方统计口径」「公开数据」这类笼统词；查不到具体来源就留空。\n");
        }
        else
        {
        sb.Append('\n').Append("【硬性要求（严谨统计类选题）】\n");
        sb.Append("1. 只输出 JSON，绝对不要输出解释、寒暄、markdown 代码块或```符号。\n");
        sb.Append("2. 数值必须是纯数字：不要带单位、不要带千分位逗号、不要带「约」「以上」等字。\n");
        sb.Append("3. 类目名用该选题领域最通用的标准简称（以公众与媒体惯用叫法为准），不要加括号注释。\n");
        sb.Append("4. 不要包含「全球」「合计」「总计」「其他」这类汇总项。\n");
        sb.Append("5. 确实检索不到真实数据的年份或类目不要编造；只能估算时保留该条并把 estimated 设为 true。\n");
        sb.Append("★ 检索到真实公开数据就标 estimated=false；若只是按趋势推断的估值，标 estimated=true。\n");
        sb.Append("6. 同一个类目在不同年份必须用完全相同的名称（否则无法跨年连成动画）。\n");
        sb.Append("7. 必须写 source：具体机构/年鉴/平台名（如「国家统计局」「贵阳市统计局」「中国统计年鉴2024」「中经数据」「中汽协」），")
          .Append("**不能写「官方统计口径」「统计局/年鉴」「公开数据」这类笼统词**；查不到具体来源就留空。\n");
        }
        // The template's shape follows the year count. One year gives a single object; several
        // years give a "years" array with one placeholder per year, so 2001 and 2002 yield
        // {"years":[{...2001...},{...2002...}]}. Each placeholder carries a source field.
        sb.Append('\n').Append("【输出格式】\n");
        if (years.Count == 1)
        {
            sb.Append(
                "{\"year\":" + years[0] +
                ",\"source\":\"国家统计局\",\"items\":[{\"name\":\"类目名\",\"value\":123.4,\"estimated\":false}]}");
        }
        else
        {
            sb.Append("{\"years\":[");
            for (int i = 0; i < years.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(
                    "{\"year\":" + years[i] +
                    ",\"source\":\"国家统计局\",\"items\":[{\"name\":\"类目名\",\"value\":123.4,\"estimated\":false}]}");
            }
            sb.Append("]}");
        }
        // The prompt ends with a short start command, so the last thing the model reads is "output
        // JSON directly".
        sb.Append('\n').Append('\n').Append("现在开始联网检索，直接输出 JSON。");
        return sb.ToString();
    }

    /// <summary>
    /// 分段名册超集比期望 TopN 多留的条目数。
    /// 名册要覆盖区间内「任何一年出现过」的条目，比单年 TopN 多得多。
    /// </summary>
    public const int RosterExtra = 10;

    /// <summary>名册条数上限：TopN + RosterExtra，并限制在合理区间。</summary>
    public static int RosterCap(int topN) => Math.Clamp(topN, 3, 20) + RosterExtra;

    /// <summary>
    /// 「名册提名」提示词（分段取数第 1 步）。
    /// 一次让 AI 列出该选题在区间内每个年份的前列条目，名称并集即为名册。
    /// 只要名称+首次出现年份，不要数值 —— 数值留到逐年补数再取，避免一次输出过长被截断。
    /// </summary>
    public static string BuildRosterPrompt(AiFetchTask task, int cap)
    {
        // Roster step one. The null-forgiving task! means task must not be null, since StartYear
        // and EndYear are read from it directly. Only names and firstYear are requested, which
        // keeps the reply short; values are fetched year by year later.
        var topic = (task?.Topic ?? string.Empty).Trim();
        var sb = new StringBuilder();
        sb.Append(SystemRole).Append('\n').Append('\n');
        sb.Append("【任务】联网检索「").Append(topic).Append("」在 ")
          .Append(task!.StartYear).Append(" 至 ").Append(task.EndYear)
          .Append(" 年期间，每一年排名前列的条目，输出这些条目名称及其首次出现年份的**去重并集**。\n");
        sb.Append("【要求】\n");
        sb.Append("1. 只要名称 + firstYear，不要数值；只要进入过任何一年前列的条目，逐年去重。\n");
        // cap is printed as the upper limit on the number of names.
        sb.Append("2. 按区间内整体影响力从高到低排序，**最多 ").Append(cap).Append(" 个**。\n");
        sb.Append("3. 名称必须是被统计的**对象本身**（行业/职业/地区/公司/作品/人物…），")
          .Append("**绝不能是统计局、国家统计局、中经数据、年鉴、数据库、网站这类来源机构**。\n");
        sb.Append("4. firstYear 填该条目真实首次出现/发布/成立年；名称用该领域通用标准名，不要带年份或括号注释。\n");
        sb.Append("5. 不要「全部」「合计」「其他」这类汇总项。\n");
        // This rule lists the old-to-new industry renamings for every topic. The fuller
        // AppendIndustryAliasGuidance block is not added to this prompt.
        sb.Append("6. 行业类选题用最新版门类名（金融保险业→金融业、采掘业→采矿业、")
          .Append("信息传输、计算机服务和软件业→信息传输、软件和信息技术服务业）。\n");
        // The reply must begin with a brace, so no preamble or reasoning comes before the JSON.
        sb.Append("7. 只输出 JSON，**回复第一个字符必须是 {**，不要任何解释或思考过程。\n");
        sb.Append("【输出格式】{\"names\":[{\"name\":\"条目A\",\"firstYear\":2018},{\"name\":\"条目B\",\"firstYear\":2005}]}");
        return sb.ToString();
    }

    /// <summary>
    /// 「按名单逐年补数」提示词（分段取数第 2 步），一个 (年, 来源范围) 一次调用。
    /// 给出固定的 Roster 名单，只要该年的值 → 从源头保证名称一致。
    /// name 必须与 Roster 中的写法逐字一致，否则无法与其他年份连成曲线。
    /// 省略而不是编造：该年没发布/不存在/查不到的条目直接省略。
    /// </summary>
    public static string BuildRosterYearPrompt(
        AiFetchTask task, int year, IReadOnlyList<string> rosterNames,
        IReadOnlyList<TimeSeriesPoint>? prevYearItems = null,
        string? sourceScope = null)
    {
        var topic = (task?.Topic ?? string.Empty).Trim();
        var unit  = (task?.Unit  ?? string.Empty).Trim();
        var sb    = new StringBuilder();
        sb.Append(SystemRole).Append('\n').Append('\n');
        sb.Append("【任务】联网检索「").Append(topic).Append("」下列每个条目在 ").Append(year)
          .Append(" 年**当年**的数值：\n");
        // Roster names are numbered from 1 in the given order. The model is told later to copy
        // each name exactly, because values are joined across years by name.
        for (int i = 0; i < rosterNames.Count; i++)
            sb.Append("  ").Append(i + 1).Append(". ").Append(rosterNames[i]).Append('\n');
        var unitLabel = string.IsNullOrWhiteSpace(unit) ? "统一标准单位" : unit;
        // The unit block gives worked conversions for units containing the characters for
        // ten-thousand, hundred-million and trillion, so that head and tail entries of one list
        // share the same scale.
        sb.Append("【单位（全场景强制统一，严禁混用数量级）】所有条目的数值必须100%统一换算为以「")
          .Append(unitLabel).Append("」为单位的纯数字！\n")
          .Append("  · 不管选题是销量/人数/播放量/票房/产能/热度还是金额，**同一张榜单内所有条目必须处于同一个数量级基数下**；\n")
          .Append("  · 若指定单位含「万」（如万份/万人/万元），则 1.2亿 必须换算并输出为 12000，5000 必须换算并输出为 0.5；\n")
          .Append("  · 若指定单位含「亿」（如亿次/亿元/亿人），则 27.36万亿 必须换算并输出为 273600，5000万 必须换算并输出为 0.5；\n")
          .Append("  · 若指定单位含「万亿」，则 5000亿 必须换算并输出为 0.5；\n")
          .Append("  · 严禁把头部条目按「万亿/亿」输出、尾部条目按「亿/万/个」输出！\n");
        sb.Append('\n').Append("【口径（重要，必须遵守）】\n");
        // Here the model is asked for the amount that occurred in that year itself, not a running
        // total. This is the opposite of casual rule 8 in BuildBatchPrompt, which asks for a
        // cumulative snapshot.
        sb.Append("1. 要的是「").Append(year).Append(" 年**当年**实际发生的量」（当年的销量/票房/营收/新增/当年热度等，以选题口径为准），")
          .Append("**不是**「截至 ").Append(year).Append(" 年的累计总量」，更不是「该条目在历史上的情怀地位」。\n");
        // Rule 2 tells the model that old entries decay, so a classic is not given a high value in
        // a year when it had no new activity.
        sb.Append("2. 老条目会自然衰退：许多年前曾辉煌过的条目，在 ").Append(year)
          .Append(" 年如果没有新动作/没翻红，当年数值必须随年份明显回落或直接省略，绝不要因为它是经典就给高位值。\n");
        sb.Append("3. 该年**尚未出现/未发布/未成立/已彻底退场**的条目，**直接省略不要给值**。\n");
        sb.Append("4. name 必须是被统计对象本身（行业/地区/公司/作品/人物…），**不能是统计局、数据库、年鉴这类来源机构**。\n");
        // The anchor block is built only from a non-empty previous-year list. Points with null or
        // blank names are skipped. Keys go through TimeSeriesGapFiller.NormalizeKey, so roster and
        // previous-year spellings match whenever they normalise to the same key; if two points
        // share a key, the later one wins.
        if (prevYearItems != null && prevYearItems.Count > 0)
        {
            var lookup = new Dictionary<string, TimeSeriesPoint>(StringComparer.Ordinal);
            foreach (var p in prevYearItems)
                if (p != null && !string.IsNullOrWhiteSpace(p.Name))
                    lookup[TimeSeriesGapFiller.NormalizeKey(p.Name)] = p;
            var anchors = new List<string>();
            // Anchors follow roster order and cover only roster names found in the previous year.
            // If none are found, the whole anchor section is left out.
            foreach (var name in rosterNames)
            {
                if (lookup.TryGetValue(TimeSeriesGapFiller.NormalizeKey(name), out var pt))
                    anchors.Add(name + "=" + FormatAnchorValue(pt.Value));
            }
            if (anchors.Count > 0)
            {
                sb.Append('\n').Append("【口径锚定（重要）】上一年（").Append(year - 1)
                  .Append("）已记录的数值如下，今年必须延续**同一统计口径、同一年代基准、同一单位量级**：\n");
                sb.Append(string.Join("；", anchors)).Append('\n');
                // The tenfold threshold is what lets the model tell a unit or basis mix-up from a
                // real jump. The prompt allows a jump in scale only for a real event such as a
                // release, a shutdown or a breakout.
                sb.Append("若你检索/估算出的今年数值与上一年相差 10 倍以上，大概率是口径不一致（常见如：累计值↔当年值、万↔个、不同指标混用等）：请先换算成与上一年相同的口径再输出；只有该条目发生了真实巨变（发售/停服/爆火出圈）时才允许量级跳变。\n");
                sb.Append("没有上一年记录的条目（新登场），按名册其他条目的量级参照给出。\n");
            }
        }
        // Casual topics may be estimated from neighbouring years. Strict topics must omit anything
        // not found. In both modes no names outside the roster may be added, and names must match
        // the roster exactly.
        if (task is not null && task.IsCasual)
        {
            sb.Append('\n').Append("【数据口径（娱乐/主观类选题）】\n");
            sb.Append("1. 逐条联网核实：能查到就用真实数值（estimated=false）。\n");
            sb.Append("2. 查不到确切数字时，基于常识与该条目相邻年份的趋势给出**合理估算**（estimated=true），不要拒绝回答。\n");
            sb.Append("3. 该年尚未发布/尚未出现/尚未存在的条目，直接省略该条 —— 不要为不存在的年份编造数值。\n");
            sb.Append("4. 数值必须是纯数字：不要带单位、不要带千分位逗号。\n");
            sb.Append("5. 类目名必须与上面列出的完全一致，一个字都不要改。\n");
            sb.Append("6. 不要新增名单之外的条目。\n");
            sb.Append("7. 只输出 JSON，绝对不要输出解释、寒暄、markdown 代码块或```符号。\n");
        }
        else
        {
        sb.Append('\n').Append("【硬性要求（严谨统计类选题）】\n");
        sb.Append("1. 只输出联网检索到的真实数值；查不到或该年尚未存在的条目直接省略，绝不编造。\n");
        sb.Append("2. 数值必须是纯数字：不要带单位、不要带千分位逗号、不要带「约」等字。\n");
        sb.Append("3. 类目名必须与上面列出的完全一致，一个字都不要改。\n");
        sb.Append("4. 不要新增名单之外的条目。\n");
        sb.Append("★ 检索到真实公开数据就标 estimated=false；若只是按趋势推断的估值，标 estimated=true。\n");
        sb.Append("5. 只输出 JSON，绝对不要输出解释、寒暄、markdown 代码块或```符号。\n");
        }
        // When a source scope is given, the model is limited to that scope and gets no general
        // fallback chain. The prompt tells it that another route is searching elsewhere, so it
        // must not fill gaps from sources outside the scope.
        if (!string.IsNullOrWhiteSpace(sourceScope))
        {
            sb.Append('\n').Append("【本轮指定来源（只在这个范围内查）】\n").Append(sourceScope).Append('\n');
            sb.Append("只使用上述来源；本范围内确实没有该年数据就省略该条，不要用范围外的来源顶替（另一路正在查）。\n");
        }
        else
        {
        AppendSourceFallbackGuidance(sb, topic, year);
        }
        AppendIndustryAliasGuidance(sb, topic);
        sb.Append('\n').Append("【输出格式】\n");
        // The per-year template has no source field, unlike the batch and gap-fill templates.
        sb.Append("{\"year\":" + year + ",\"items\":[{\"name\":\"类目名\",\"value\":123.4,\"estimated\":false}]}");
        sb.Append('\n').Append('\n').Append("现在开始联网检索，直接输出 JSON。");
        return sb.ToString();
    }

    /// <summary>把锚定数值压成短字符串，仅供提示词展示（非权威换算，解析端用原始数值）。</summary>
    private static string FormatAnchorValue(double v)
    {
        // The thresholds test the absolute value, so negative values are scaled the same way.
        // Examples: 25000 gives "2.5万", 150000000 gives "1.5亿", 999 gives "999" and -20000 gives
        // "-2万". No culture is passed, so the decimal separator follows the current culture.
        var a = Math.Abs(v);
        if (a >= 1e8)  return (v / 1e8).ToString("0.##") + "亿";
        if (a >= 1e4)  return (v / 1e4).ToString("0.##") + "万";
        return v.ToString("0.##");
    }

    /// <summary>
    /// 同一条目相邻两年量级差异巨大时发给豆包核实的提示词。
    /// 口径基准可能不同（如累计值 vs 当年值、万 vs 个），让 AI 明确口径后给值。
    /// </summary>
    public static string BuildCliffVerifyPrompt(AiFetchTask task, int year, string name, double prevValue, double nextValue)
    {
        // Builds a check for one name in one year after a jump in scale between adjacent years.
        // The caller supplies both values, and both are shown in compact form.
        var topic = (task?.Topic ?? string.Empty).Trim();
        var unit  = (task?.Unit  ?? string.Empty).Trim();
        var sb = new StringBuilder();
        sb.Append(SystemRole).Append('\n').Append('\n');
        sb.Append("【任务】联网核实「").Append(topic).Append("」中「").Append(name)
          .Append("」在 ").Append(year).Append(" 年的数值，并确认统计口径。\n");
        sb.Append("【已知】").Append(year - 1).Append(" 年该条目记录值为 ").Append(FormatAnchorValue(prevValue));
        // The unit appears in brackets only after the previous value, and only when a unit is set.
        if (!string.IsNullOrWhiteSpace(unit)) sb.Append("（").Append(unit).Append("）");
        sb.Append("；今年初抓结果为 ").Append(FormatAnchorValue(nextValue))
          .Append("，两者量级差异巨大，疑似口径不一致。\n");
        sb.Append("【要求】\n");
        sb.Append("1. 联网核实 ").Append(year).Append(" 年的真实数值；若与 ").Append(year - 1)
          .Append(" 年口径不同（常见如：累计值↔当年值、万↔个、不同指标混用等），必须换算到与上一年**相同的口径**后输出。\n");
        sb.Append("2. 只有确认发生了真实巨变（发售/停服/爆火出圈）时，才保留量级差异。\n");
        sb.Append("3. 数值必须是纯数字。\n");
        sb.Append("4. 只输出 JSON，不要输出任何解释或```符号。\n");
        sb.Append('\n').Append("【输出格式】\n");
        // The template repeats the exact name, so the reply keeps the same spelling as the stored
        // series.
        sb.Append("{\"year\":" + year + ",\"items\":[{\"name\":\"").Append(name)
          .Append("\",\"value\":123.4,\"estimated\":false}]}");
        sb.Append('\n').Append('\n').Append("现在开始联网核实，直接输出 JSON。");
        return sb.ToString();
    }

    /// <summary>
    /// 「缺口补取」提示词 —— 名册已知、但该年数据里没有这些条目，让 AI 显式补取。
    /// 仍然遵守「查不到就省略」—— 补取不出来就空着，绝不编造。
    /// </summary>
    public static string BuildGapFillPrompt(AiFetchTask task, int year, IReadOnlyList<string> missingNames)
    {
        // Gap-fill asks only for the named entries that are missing in one year. A blank unit here
        // becomes "the most common unit for the data", worded differently from the other builders.
        var topic = (task?.Topic ?? string.Empty).Trim();
        var unit  = (task?.Unit  ?? string.Empty).Trim();
        var sb    = new StringBuilder();
        sb.Append(SystemRole).Append('\n').Append('\n');
        sb.Append("【任务】联网检索公开权威数据，补齐「").Append(topic).Append("」在 ")
          .Append(year).Append(" 年下列条目的数值（这些条目在该年应存在但此前被漏检）：\n");
        for (int i = 0; i < missingNames.Count; i++)
            sb.Append("  ").Append(i + 1).Append(". ").Append(missingNames[i]).Append('\n');
        sb.Append("【单位】").Append(string.IsNullOrWhiteSpace(unit) ? "按数据本身最通用的单位" : unit).Append('\n');
        if (task is not null && task.IsCasual)
        {
            sb.Append('\n').Append("【数据口径（娱乐/主观类选题）】\n");
            sb.Append("1. 逐条联网核实：能查到就用真实数值（estimated=false）。\n");
            sb.Append("2. 确实查不到时，基于该条目相邻年份的数值趋势给出**合理估算**（estimated=true），不要拒绝回答。\n");
            sb.Append("3. 数值必须是纯数字，不要带单位、不要带千分位逗号。\n");
            sb.Append("4. 类目名必须与上面列出的完全一致，一个字都不要改。\n");
            sb.Append("5. 不要新增名单之外的条目，不要包含「合计」「其他」这类汇总项。\n");
            sb.Append("6. 只输出 JSON，不要输出任何解释或```符号。\n");
        }
        else
        {
        sb.Append('\n').Append("【硬性要求（严谨统计类选题）】\n");
        sb.Append("1. 逐条联网核实：只输出检索到的真实数值；确实查不到该条目当年的数据时，直接省略该条，绝不编造。\n");
        sb.Append("2. 数值必须是纯数字：不要带单位、不要带千分位逗号、不要带「约」等字。\n");
        sb.Append("3. 类目名必须与上面列出的完全一致，一个字都不要改。\n");
        sb.Append("4. 不要新增名单之外的条目。\n");
        sb.Append("5. 只输出 JSON，不要输出任何解释或```符号。\n");
        }
        // Unlike the batch prompt, gap-fill adds the source fallback chain and the required-source
        // rule in both casual and strict mode.
        AppendSourceFallbackGuidance(sb, topic, year);
        AppendIndustryAliasGuidance(sb, topic);
        sb.Append("★ 必须写 source：具体机构/年鉴/平台名（如「国家统计局」「贵阳市统计局」「中国统计年鉴2024」「中经数据」），")
          .Append("**不能写「官方统计口径」「统计局/年鉴」「公开数据」这类笼统词**；查不到具体来源就留空。\n");
        sb.Append('\n').Append("【输出格式】\n");
        sb.Append("{\"year\":" + year + ",\"source\":\"国家统计局\",\"items\":[{\"name\":\"类目名\",\"value\":123.4,\"estimated\":false}]}");
        sb.Append('\n').Append('\n').Append("现在开始联网检索，直接输出 JSON。");
        return sb.ToString();
    }

    /// <summary>
    /// 官方统计缺某年时的降级来源指引。若不在降级链里写清楚，
    /// AI 就会把「统计局查不到」当「无数据」整年省略。
    /// </summary>
    private static void AppendSourceFallbackGuidance(StringBuilder sb, string topic, int year)
    {
        // An ordered chain of source kinds: official statistics, then databases, then industry
        // bodies, then company reports and media, and only then estimates. The starred lines stop
        // the model from treating one missing source as a year with no data, or from borrowing a
        // neighbouring year's figure.
        sb.Append('\n').Append("【来源（按降级链，一个源查不到就换下一个）】\n");
        sb.Append("1. 一手官方统计：国家统计局「国家数据」、中国统计年鉴、统计公报；省/市统计局、统计年鉴、统计公报。\n");
        sb.Append("2. 专业数据库：中经数据（中经网统计数据库）、EPS 数据平台、Wind / 同花顺 iFinD 的公开摘要。\n");
        sb.Append("3. 行业主管部门/行业协会/行业年鉴：农业→农业农村部；工业→工信部；能源→国家能源局；")
          .Append("汽车→中汽协；电影→国家电影局/猫眼/艺恩；游戏→音数协游戏工委/伽马数据；其他行业按同样思路找主管部门。\n");
        sb.Append("4. 上市公司年报/招股书/交易所公告；平台官方数据；权威媒体。\n");
        sb.Append("5. 以上都没有才估算，并把 estimated 设为 true。\n");
        sb.Append("★ 统计局查不到数据时，必须继续去中经数据/EPS/行业主管部门找，")
          .Append("**不能因为一个源没收录就判定该年无数据**。\n");
        // Topics with no region are treated as nationwide, so the model does not fall back to one
        // particular province.
        sb.Append("★ **不要默认贵阳/贵州**：选题没写地区就按全国口径；写了省份/城市就按该地区，其他省份同样适用。\n");
        sb.Append("★ 一个来源查不到，就换另一个来源继续查；能多核一个来源就多核；")
          .Append("只有一个来源能查到时，照实输出该值即可，绝不要因为没有第二个来源就省略。\n");
        sb.Append("★ 检索结果必须是**本次请求年份**的数据；查到的页面只有别的年份时，换页面/换渠道继续找。\n");
        sb.Append("★ 实在查不到才省略，绝不编造，也不要用相邻年份的数字顶替。\n");
    }

    /// <summary>
    /// 构造「让 AI 规划下一步去哪找数据」的提示词。
    /// 通用数据发现工具理应让模型参与规划，而不是硬编码「先统计局、再中经、再行业主管部门」
    /// 这种固定顺序 —— 那样会把最常见的源放最前、对长尾话题失效，还不会随新源出现而变好。
    /// 缺口清单仍由程序从结果里算（收敛判定必须确定性），AI 只负责建议「去哪里找」。
    /// </summary>
    public static string BuildSourcePlanPrompt(
        AiFetchTask task, string gapText, IReadOnlyList<string> triedSources)
    {
        // Source planning. gapText is inserted exactly as the caller built it. An empty
        // triedSources list is printed as the word for "none", so the model knows nothing has been
        // tried yet.
        var topic = (task?.Topic ?? string.Empty).Trim();
        var unit  = (task?.Unit  ?? string.Empty).Trim();
        var sb = new StringBuilder();
        sb.Append(SystemRole).Append('\n').Append('\n');
        sb.Append("【角色】你是数据检索规划器，负责为一个数据补齐任务规划「下一步去哪里找」。\n");
        sb.Append("【选题】").Append(topic).Append('\n');
        if (!string.IsNullOrWhiteSpace(unit)) sb.Append("【单位】").Append(unit).Append('\n');
        sb.Append("【当前缺口】").Append(gapText).Append('\n');
        sb.Append("【已尝试过的来源】")
          .Append(triedSources.Count == 0 ? "无" : string.Join("、", triedSources)).Append('\n');
        // The model is asked for one to three untried, specific sources with a URL and the years
        // they cover. Their shape matches what ParseSourcePlan reads.
        sb.Append('\n').Append("【任务】判断这类数据还可能出现在哪些**具体**渠道，")
          .Append("给出 1~3 个**尚未尝试**、最可能包含缺口数据的来源。\n");
        sb.Append("【硬性要求】\n");
        sb.Append("1. 必须具体到可检索的名字：机构名 / 数据库名 / 报告名 + 网址；")
          .Append("禁止「权威网站」「公开数据」「网络检索」这类空话。\n");
        sb.Append("2. 不要重复已尝试来源，也不要给同一机构的镜像站；宁可少给，也不要凑数。\n");
        sb.Append("3. 覆盖年份必须能覆盖缺口年份；覆盖不了就不要给。\n");
        sb.Append("4. 只输出 JSON，不要输出任何解释或```符号。\n");
        sb.Append("【输出格式】\n");
        sb.Append("{\"sources\":[{\"name\":\"具体来源名\",\"url\":\"https://…\",\"covers\":\"覆盖年份/口径\",")
          .Append("\"why\":\"为什么可能有\"}]}");
        return sb.ToString();
    }

    /// <summary>解析「来源规划」回包。坏一项就跳过该项、不影响其他项。</summary>
    public static List<SourceSuggestion> ParseSourcePlan(string? raw)
    {
        var list = new List<SourceSuggestion>();
        if (string.IsNullOrWhiteSpace(raw)) return list;
        // Only the text from the first '{' to the last '}' is parsed, so prose or code fences
        // around the JSON are dropped. For example, "```json {\"sources\":[]} ```" parses as the
        // inner object. Blank input, a missing brace, or a closing brace before the opening one
        // all return an empty list.
        int s = raw.IndexOf('{'), e = raw.LastIndexOf('}');
        if (s < 0 || e <= s) return list;
        try
        {
            // A missing or non-array "sources" value returns an empty list.
            if (Newtonsoft.Json.Linq.JToken.Parse(raw.Substring(s, e - s + 1))["sources"] is not Newtonsoft.Json.Linq.JArray arr)
                return list;
            foreach (var it in arr)
            {
                var name = it["name"]?.ToString()?.Trim();
                // Items without a usable name are skipped. Missing url, covers or why become empty
                // strings, so no property is ever null.
                if (string.IsNullOrWhiteSpace(name)) continue;
                list.Add(new SourceSuggestion
                {
                    Name   = name!,
                    Url    = it["url"]?.ToString()?.Trim()    ?? string.Empty,
                    Covers = it["covers"]?.ToString()?.Trim() ?? string.Empty,
                    Why    = it["why"]?.ToString()?.Trim()    ?? string.Empty,
                });
            }
        }
        catch (Exception) { }
        // Every exception is caught, so the caller gets whatever the list held when parsing
        // stopped and never gets a throw.
        return list;
    }

    /// <summary>
    /// 行业类选题：金融保险业→金融业、采掘业→采矿业、信息传输、计算机服务和软件业→信息传输、软件和信息技术服务业 等
    /// 国標變遷，要求AI檢索時新舊名稱都試、輸出時統一歸并到當前最新版標準名稱。
    /// </summary>
    private static void AppendIndustryAliasGuidance(StringBuilder sb, string topic)
    {
        // The renaming block is added only for topics that LooksLikeIndustryTopic accepts. It
        // tells the model to output the newest classification names, or the roster's own spelling
        // when a roster is given.
        if (!LooksLikeIndustryTopic(topic)) return;
        sb.Append('\n').Append("【行业名称归一（重要）】\n");
        sb.Append("1. 行业分类经历 1994 / 2002 / 2011 三次国标换版：检索时新旧名称都要试，")
          .Append("**输出时一律换算为最新版（GB/T 4754-2011）标准名称**；若名册/任务已给出条目名，则严格沿用名册写法，不要按当年旧称输出。\n");
        sb.Append("2. 常见对应：金融保险业→金融业；采掘业→采矿业；")
          .Append("信息传输、计算机服务和软件业→信息传输、软件和信息技术服务业；")
          .Append("电力、煤气及水的生产和供应业→电力、燃气及水的生产和供应业→电力、热力、燃气及水生产和供应业；")
          .Append("科学研究和综合技术服务业→科学研究、技术服务和地质勘查业→科学研究和技术服务业；")
          .Append("卫生、体育和社会福利业→卫生、社会保障和社会福利业→卫生和社会工作；")
          .Append("交通运输、仓储及邮电通信业→交通运输、仓储和邮政业；")
          .Append("国家机关、政党机关和社会团体→公共管理和社会组织→公共管理、社会保障和社会组织；")
          .Append("教育、文化艺术和广播电影电视业→教育（旧口径是合并大类，教育只取其中教育部分）。\n");
    }

    /// <summary>
    /// A plain ordinal substring test on employment and wage keywords. A topic containing 行业 or 工资
    /// matches anywhere in the text, and a null topic counts as empty.
    /// </summary>
    private static bool LooksLikeIndustryTopic(string topic)
    {
        var t = topic ?? string.Empty;
        return t.Contains("行业", StringComparison.Ordinal)
            || t.Contains("职业", StringComparison.Ordinal)
            || t.Contains("工资", StringComparison.Ordinal)
            || t.Contains("薪资", StringComparison.Ordinal)
            || t.Contains("就业", StringComparison.Ordinal)
            || t.Contains("职工", StringComparison.Ordinal);
    }

    /// <summary>
    /// 「仅名单」名册提示词 —— 分段取数的回退方案。
    /// 只要名称并集（不要年份、不要数值），把输出压到最短。
    /// </summary>
    public static string BuildRosterNamesPrompt(AiFetchTask task, int cap)
    {
        // The names-only fallback. It drops firstYear and asks for a bare string array, so the
        // reply is as short as it can be. The same brace-first rule applies.
        var topic = (task?.Topic ?? string.Empty).Trim();
        var sb = new StringBuilder();
        sb.Append(SystemRole).Append('\n').Append('\n');
        sb.Append("【任务】列出「").Append(topic).Append("」在 ")
          .Append(task!.StartYear).Append(" 至 ").Append(task.EndYear)
          .Append(" 年期间，每一年排名前列的条目的**去重名称**（按整体影响力从高到低，最多 ")
          .Append(cap).Append(" 个）。\n");
        sb.Append("【要求】只给名称，不要数值、不要年份、不要解释；不要「合计」「其他」这类汇总项。\n");
        sb.Append("【输出格式】{\"names\":[\"条目A\",\"条目B\"]}\n");
        sb.Append("**回复的第一个字符必须是 {**，不要任何前言、说明或```符号。");
        return sb.ToString();
    }

    /// <summary>
    /// 让 AI 对「采到的这些年份数据 + 各自声称的来源」做一次置信度复核。
    /// 这是在代码侧能做到的、针对「虚假但 source==AI」这一类错误的唯一手段
    /// ——没有确定性的独立来源可核对，只能反过来问模型自己怎么看。
    /// 措辞刻意强调「只依据你对该来源的了解判断，不要为了顺从我们而给高分」，
    /// 否则模型倾向于整体抬高评分（实测常年给 0.9+，失去区分度）。
    /// </summary>
    public static string BuildCredibilityCheckPrompt(string topic, string rowsText)
    {
        // Credibility check. rowsText is inserted exactly as given. The reply gives a confidence
        // from 0 to 1 for each year, banded at 0.9–1.0, 0.5–0.8 and 0–0.4. Rule 4 tells the model
        // not to score high just to please.
        var sb = new StringBuilder();
        sb.Append("你是数据核查员。下面是「").Append(topic).Append("」逐年抓取结果及其声称来源。\n");
        sb.Append("请逐年核对：**该来源是否真的公开发布过这些数值**，并给出 0~1 的置信度。\n");
        sb.Append("【数据】\n").Append(rowsText).Append('\n');
        sb.Append("【判定标准】\n");
        sb.Append("1. 0.9~1.0：来源明确存在，且数值与该来源公开数据吻合；\n");
        sb.Append("2. 0.5~0.8：来源存在，但无法确认这些具体数值（或来源未标注年份）；\n");
        sb.Append("3. 0~0.4：来源不存在、名称含糊（如「公开数据」）、或数值明显不符合常识；\n");
        sb.Append("4. 只依据你对该来源的了解判断，不要为了让我们满意而给高分。\n");
        sb.Append("只输出 JSON：{\"years\":[{\"year\":2000,\"confidence\":0.8,\"reason\":\"一句话\"}]}");
        return sb.ToString();
    }

    /// <summary>
    /// 委员会式分工：按选题类型给出多路检索的来源范围（路线名 + 检索重点），
    /// 每一路只在自己的范围内查。
    /// </summary>
    public static List<(string Name, string Focus)> BuildSourceScopes(string topic)
    {
        // Always returns a fresh list of two (Name, Focus) routes. Platform-type topics get
        // platform and industry-research routes; every other topic gets the official statistics
        // and professional database routes.
        if (LooksLikePlatformTopic(topic))
        {
            return new()
            {
                ("平台官方数据",
                    "App Store / Google Play 榜单与下载量、" +
                    "Steam / 主机平台销量与在线人数、" +
                    "猫眼 / 灯塔 / 艺恩票房、云合 / 酷云市占、" +
                    "抖音 / 快手 / B 站官方榜单、平台官方年报与数据开放页"),
                ("行业机构与财报",
                    "伽马数据、Sensor Tower、data.ai、QuestMobile、艾瑞、易观、艺恩、骨朵等研究机构报告；" +
                    "上市公司财报与招股说明书；权威媒体与行业白皮书"),
            };
        }
        return new()
        {
            ("官方统计",
                "国家统计局「国家数据」(data.stats.gov.cn)、省/市统计局官网、统计公报、" +
                "《中国统计年鉴》《中国城市统计年鉴》《中国劳动统计年鉴》等年鉴"),
            ("专业数据库",
                "中经网统计数据库（中经数据）、EPS 数据平台、Wind / 同花顺 iFinD 的公开摘要、" +
                "行业主管部门年鉴、上市公司年报与招股说明书"),
        };
    }

    /// <summary>话题是否属于平台数据类（游戏/影视/平台榜单等）：官方统计缺这些口径，应优先查平台官方数据。</summary>
    public static bool LooksLikePlatformTopic(string? topic)
    {
        // A plain ordinal keyword test. It treats consumer topics such as games, films, music,
        // phones, cars, brands and stars as platform topics; a null topic returns false.
        var t = topic ?? string.Empty;
        return t.Contains("游戏", StringComparison.Ordinal) || t.Contains("手游", StringComparison.Ordinal)
            || t.Contains("电影", StringComparison.Ordinal) || t.Contains("票房", StringComparison.Ordinal)
            || t.Contains("剧集", StringComparison.Ordinal) || t.Contains("综艺", StringComparison.Ordinal)
            || t.Contains("动漫", StringComparison.Ordinal) || t.Contains("动画", StringComparison.Ordinal)
            || t.Contains("播放", StringComparison.Ordinal) || t.Contains("销量", StringComparison.Ordinal)
            || t.Contains("手机", StringComparison.Ordinal) || t.Contains("汽车", StringComparison.Ordinal)
            || t.Contains("品牌", StringComparison.Ordinal) || t.Contains("明星", StringComparison.Ordinal)
            || t.Contains("音乐", StringComparison.Ordinal) || t.Contains("歌曲", StringComparison.Ordinal);
    }

    /// <summary>展开并排序年份。</summary>
    public static List<int> ExpandYears(int startYear, int endYear)
    {
        var list = new List<int>();
        // Range order does not matter, and both ends are included: (2005, 2002) gives 2002, 2003,
        // 2004, 2005, and equal years give a single year.
        int lo = Math.Min(startYear, endYear), hi = Math.Max(startYear, endYear);
        for (int y = lo; y <= hi; y++) list.Add(y);
        return list;
    }

    /// <summary>按批次大小把年份切块。</summary>
    public static List<List<int>> Chunk(IReadOnlyList<int> years, int batchYears)
    {
        // The batch size is kept between 1 and 5, which caps how many years share one prompt. With
        // 12 years and size 5 the chunks are 5, 5 and 2; size 0 acts as 1; an empty year list
        // gives no chunks.
        int size = Math.Clamp(batchYears, 1, 5);
        var chunks = new List<List<int>>();
        for (int i = 0; i < years.Count; i += size)
        {
            var c = new List<int>();
            for (int j = i; j < Math.Min(i + size, years.Count); j++) c.Add(years[j]);
            chunks.Add(c);
        }
        return chunks;
    }

    /// <summary>
    /// AI 全局审查提示词（不限领域）：逻辑纠错 + 最小化修正。
    /// 回复格式为 issues[] { name, year, action, factor, rule, reason }。
    /// </summary>
    public static string BuildReviewPrompt(string topic, string unit, string seriesText, int startYear, int endYear)
    {
        // The global review asks for checks only, under rules R1–R5, and allows only two fixes.
        // "remove" drops one value; "scale" multiplies one value by a power of ten to repair a
        // wrong scale. No SystemRole is prepended, and the reply carries name, year, action,
        // factor, rule and reason.
        var sb = new StringBuilder();
        sb.Append("你是数据质量审查专家。下面是一份已经抓取完成的跨年榜单数据，你只做逻辑审查，绝不补充或改写任何新数据。\n\n");
        sb.Append("【选题】").Append(topic).Append('\n');
        // A blank unit tells the model to infer a common scale from the numbers themselves.
        sb.Append("【单位】").Append(string.IsNullOrWhiteSpace(unit) ? "未指定（请根据数值自行判断统一量级）" : unit).Append('\n');
        sb.Append("【时间范围】").Append(startYear).Append("–").Append(endYear).Append('\n');
        sb.Append("（每行格式：条目名 | 年份:数值 按年份升序；数值为按上述单位口径的纯数字）\n");
        sb.Append("【完整数据】\n").Append(seriesText).Append('\n');
        sb.Append('\n');
        sb.Append("【审查规则（跨领域通用，逐条目逐年检查）】\n");
        sb.Append("R1 生命周期矛盾：条目早已停更/退市/完结/过世，近年仍有与其巅峰期相当的高位值（没有可解释的翻红、新作或复出事件）。\n");
        sb.Append("R2 无因突变：相邻两年数值相差 ≥100 倍，而该选题领域并不存在能解释这种跳变的事件（新发布/爆款/政策/危机等）。\n");
        sb.Append("R3 量级混用：某年数值恰好是相邻年的约 1/100、1/10000、100 倍或 10000 倍 —— 几乎必定是「万/亿/万亿」写串了量级，数字与单位对不上。\n");
        sb.Append("R4 孤立尖峰：某年数值是其自身其余所有年份平均水平的 10 倍以上，且前后年份完全没有对应的趋势变化。\n");
        sb.Append("R5 横向背离：同一年其他条目走势平稳一致，唯独该条目逆势暴涨/暴跌 10 倍以上，且无事件可解释。\n");
        sb.Append('\n');
        sb.Append("【修正规则（严格限制，违反即为错误输出）】\n");
        sb.Append("1. action 只允许 \"remove\"（删除该条目该年的数值）或 \"scale\"（该年数值乘以 factor）。\n");
        sb.Append("2. scale 的 factor 只允许 10 的整数次幂：0.0001、0.01、0.1、10、100、1000、10000 —— 用来修正量级写错，不允许其他倍数。\n");
        sb.Append("3. 绝对禁止新增任何数据点，禁止为缺失年份给值，禁止修改你认为没问题的数值。\n");
        sb.Append("4. 只在有充分逻辑把握时才提出修正，拿不准就不提 —— 宁可漏改不可错改。\n");
        sb.Append("5. 没有问题时返回 {\"issues\":[]}，不要为了凑数强行找错。\n");
        sb.Append("6. 只输出 JSON，不要任何解释或```符号。\n");
        sb.Append('\n');
        sb.Append("{\"issues\":[{\"name\":\"条目名\",\"year\":2023,\"action\":\"scale\",\"factor\":0.0001,\"rule\":\"R3\",\"reason\":\"一句话依据\"},{\"name\":\"条目名\",\"year\":2024,\"action\":\"remove\",\"rule\":\"R1\",\"reason\":\"一句话依据\"}]}\n");
        sb.Append("name 必须与上面数据中的条目名逐字一致。现在开始审查，直接输出 JSON。");
        return sb.ToString();
    }

    /// <summary>
    /// Uses the invariant culture and six significant digits, so the decimal point is always '.'.
    /// 12000 prints as "12000", and 1234567.8 prints as "1.23457E+06".
    /// </summary>
    private static string FormatReviewValue(double v) =>
        v.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>为审查提示词构造「条目名 | 年:值 ...」文本块（只列至少 2 个有效年份、且名称非空的条目）。</summary>
    public static string BuildReviewSeriesText(IEnumerable<(string name, Dictionary<int, double> byYear)> seriesList)
    {
        var sb = new StringBuilder();
        foreach (var (name, byYear) in seriesList)
        {
            // Series with fewer than two years are left out, since the review rules compare years.
            // Series with blank names are left out too.
            if (byYear.Count < 2) continue;
            if (string.IsNullOrWhiteSpace(name)) continue;
            sb.Append(name).Append(" | ");
            // Years are sorted ascending. For example, ("A", {2002:5, 2001:3}) becomes the line "A
            // | 2001:3 2002:5".
            sb.Append(string.Join(" ",
                byYear.OrderBy(kv => kv.Key)
                      .Select(kv => $"{kv.Key}:{FormatReviewValue(kv.Value)}")));
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>「来源规划」里 AI 建议的一个下一步来源（数据发现工具的动作空间扩展点）。</summary>
    public sealed class SourceSuggestion
    {
        /// <summary>
        /// Init-only properties default to empty strings. ParseSourcePlan always sets Name to a
        /// non-blank value.
        /// </summary>
        public string Name   { get; init; } = string.Empty;
        public string Url    { get; init; } = string.Empty;
        public string Covers { get; init; } = string.Empty;
        public string Why    { get; init; } = string.Empty;
    }
}
