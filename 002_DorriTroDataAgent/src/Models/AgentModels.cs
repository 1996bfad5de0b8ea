/*
 * Holds the data passed between the agent's stages. AgentFetchRequest carries the topic, hints,
 * year range and quality gate, and TopicProfile is the parsed view of the topic. AgentDataRecord
 * is one raw figure, while ValidatedPoint, ValidationReport and AgentFetchResult hold checked
 * points, their aggregate counts and the run outcome. YearCount counts both endpoints in either
 * order, so 2020–2024 and 2024–2020 both give 5. An unset TopicProfile reads as 全国/national, and
 * Describe substitutes placeholders for a blank industry, metric or unit. Clone is a memberwise
 * copy, and since every member is a string or value type, changing the copy leaves the original
 * untouched.
 */
namespace DorriTro.DataAgent.Models;

/// <summary>数据 Agent 的输入请求。</summary>
public sealed class AgentFetchRequest
{
    /// <summary>自然语言话题，如“全国粮食产量”“某市GDP”“游戏下载量”。</summary>
    public string Topic { get; set; } = string.Empty;

    /// <summary>显式地域（全国/全球/省/市）。为空则从话题推断。</summary>
    public string RegionHint { get; set; } = string.Empty;

    /// <summary>显式行业。为空则从话题推断。</summary>
    public string IndustryHint { get; set; } = string.Empty;

    /// <summary>区间起点。和 <see cref="EndYear"/> 无关顺序。</summary>
    public int StartYear { get; set; }

    /// <summary>区间终点。</summary>
    public int EndYear { get; set; }

    /// <summary>显式单位（万吨、亿人…）。为空则由指标推断。</summary>
    public string Unit { get; set; } = string.Empty;

    /// <summary>显式排行榜花名册（城市/企业/国家等）。为空则由话题推断或大模型开放抓取。</summary>
    public IReadOnlyList<string> Roster { get; set; } = Array.Empty<string>();

    /// <summary>开放抓取时的目标条数（Top-N）。</summary>
    public int TopN { get; set; } = 15;

    /// <summary>是否严格模式：可信度未达标即拒绝产出 Word。</summary>
    public bool IsStrict { get; set; } = true;

    /// <summary>可信度阈值（0-100）。严格模式下必须达到。</summary>
    public int TargetCredibility { get; set; } = 70;

    /// <summary>最大 Agent 轮数（抓取→核查→补源）。</summary>
    public int MaxRounds { get; set; } = 3;

    /// <summary>本轮允许的最大工具调用次数。</summary>
    public int MaxToolCallsPerRound { get; set; } = 20;

    /// <summary>一共需要的年份数（含两端）。</summary>
    public int YearCount => Math.Max(0, Math.Abs(EndYear - StartYear) + 1);
}

/// <summary>话题画像：地域 / 行业 / 指标 / 单位 / 关键词 / 推荐源。</summary>
public sealed class TopicProfile
{
    /// <summary>原始话题。</summary>
    public string Topic { get; set; } = string.Empty;

    /// <summary>规范地域（全国 / 全球 / 某省 / 某市）。</summary>
    public string Region { get; set; } = "全国";

    /// <summary>地域层级：national | province | city | global。</summary>
    public string RegionType { get; set; } = "national";

    /// <summary>所属省份（若地域为市则填上）。</summary>
    public string Province { get; set; } = string.Empty;

    /// <summary>规范行业名（农业 / 工业 / 文娱 / 金融 …）。</summary>
    public string Industry { get; set; } = string.Empty;

    /// <summary>规范指标名（粮食产量 / GDP / 下载量 …）。</summary>
    public string Metric { get; set; } = string.Empty;

    /// <summary>单位（万吨 / 元 / 亿元 / 万人 …）。</summary>
    public string Unit { get; set; } = string.Empty;

    /// <summary>匹配用关键词。</summary>
    public List<string> Keywords { get; set; } = new();

    /// <summary>推荐的权威数据源名（用于提示与排序）。</summary>
    public List<string> SuggestedSources { get; set; } = new();

    /// <summary>是否全球口径（指标省略时按权威全球量级补全）。</summary>
    public bool IsGlobal { get; set; }

    /// <summary>是否平台/产品类榜单（游戏、电影、App 等）。</summary>
    public bool IsPlatform { get; set; }

    /// <summary>简洁摘要。</summary>
    public string Describe() =>
        $"地域={Region}({RegionType})；行业={(string.IsNullOrWhiteSpace(Industry) ? "综合" : Industry)}；" +
        $"指标={(string.IsNullOrWhiteSpace(Metric) ? "未指定" : Metric)}；单位={(string.IsNullOrWhiteSpace(Unit) ? "未指定" : Unit)}";
}

/// <summary>单条原始记录（未经交叉验证）。</summary>
public sealed class AgentDataRecord
{
    /// <summary>数据主体（城市/企业/省份等）。</summary>
    public string Entity { get; set; } = string.Empty;

    /// <summary>年份（公历年）。</summary>
    public int Year { get; set; }

    /// <summary>原始数值。</summary>
    public double Value { get; set; }

    /// <summary>单位（万吨 / 万人 / 元 …）。为空则继承话题单位。</summary>
    public string Unit { get; set; } = string.Empty;

    /// <summary>来源名称（如 国家统计局 / 外链标题）。</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>来源 URL（内置权威源可为别名键）。</summary>
    public string SourceUrl { get; set; } = string.Empty;

    /// <summary>权威层级：
    /// A = 主动抓取的民政/统计/监管/文旅/平台等权威静态话题；
    /// B = 权威国际/经济/数据表静态数据；
    /// C = 开放抓取的 HTML/文本表格；
    /// D = LLM 提取（默认不采信）；
    /// E = 估算/派生。</summary>
    public string Tier { get; set; } = "B";

    /// <summary>是否估算（严格模式下不计入有效点）。</summary>
    public bool Estimated { get; set; }

    /// <summary>备注。</summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>返回记录副本。</summary>
    public AgentDataRecord Clone() => (AgentDataRecord)MemberwiseClone();
}

/// <summary>交叉验证后的单个（实体，年份）点。</summary>
public sealed class ValidatedPoint
{
    /// <summary>
    /// Entity through Tier mirror the AgentDataRecord fields, with the same default Tier "B".
    /// </summary>
    public string Entity { get; set; } = string.Empty;
    public int Year { get; set; }
    public double Value { get; set; }
    public string Unit { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string Tier { get; set; } = "B";

    /// <summary>0-100，依据来源层级与一致性。</summary>
    public int Confidence { get; set; }

    /// <summary>交叉核验状态：Verified / SingleSource / Conflict / Estimated。</summary>
    public string Verification { get; set; } = string.Empty;
    /// <summary>
    /// Estimated mirrors the record flag and is kept apart from the Verification text.
    /// </summary>
    public bool Estimated { get; set; }
    public int SourceCount { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>校验报告。</summary>
public sealed class ValidationReport
{
    /// <summary>
    /// TotalGroups is the denominator in ToSummary's verified/total ratio.
    /// </summary>
    public int TotalGroups { get; set; }
    public int VerifiedPoints { get; set; }
    public int SingleSourcePoints { get; set; }
    public int ConflictPoints { get; set; }
    public int EstimatedPoints { get; set; }
    /// <summary>
    /// ToSummary prints Credibility followed by a percent sign.
    /// </summary>
    public int Credibility { get; set; }
    public int AverageConfidence { get; set; }
    public bool GatePassed { get; set; }
    public List<string> SourcesUsed { get; set; } = new();

    /// <summary>
    /// Renders text such as 可核验点 8/10，可信度 80%. An empty SourcesUsed prints 无; otherwise the names
    /// are joined with " / ".
    /// </summary>
    public string ToSummary() =>
        $"可核验点 {VerifiedPoints}/{TotalGroups}，可信度 {Credibility}% " +
        $"(单源 {SingleSourcePoints}，冲突 {ConflictPoints}，估算 {EstimatedPoints}，" +
        $"平均置信度 {AverageConfidence})；来源：{(SourcesUsed.Count == 0 ? "无" : string.Join(" / ", SourcesUsed))}";
}

/// <summary>数据源尝试记录。</summary>
public sealed class AgentSourceAttempt
{
    /// <summary>
    /// Name and Url identify the source that was tried, even when it failed.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;

    /// <summary>ok | empty | timeout | error | blocked | invalid | expired</summary>
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// RecordCount and Error record what the attempt yielded.
    /// </summary>
    public int RecordCount { get; set; }
    public string Error { get; set; } = string.Empty;
}

/// <summary>Agent 一轮执行的结果。</summary>
public sealed class AgentFetchResult
{
    public List<ValidatedPoint> Points { get; set; } = new();
    /// <summary>
    /// Credibility and GatePassed read Report on every access, so replacing Report changes both.
    /// </summary>
    public ValidationReport Report { get; set; } = new();
    public List<AgentSourceAttempt> Attempts { get; set; } = new();
    /// <summary>
    /// Rounds holds the number of agent rounds run for this result.
    /// </summary>
    public int Rounds { get; set; }
    public string Summary { get; set; } = string.Empty;

    /// <summary>便捷透出可信度。</summary>
    public int Credibility => Report.Credibility;

    /// <summary>是否通过达标闸门。</summary>
    public bool GatePassed => Report.GatePassed;
}

/// <summary>LLM 结构化输出包装：records。</summary>
internal sealed class AgentRecordSubmission
{
    /// <summary>
    /// The default is an empty list, so with System.Text.Json a payload that lacks the records
    /// property still yields an empty list rather than null.
    /// </summary>
    public List<AgentDataRecord> Records { get; set; } = new();
}
