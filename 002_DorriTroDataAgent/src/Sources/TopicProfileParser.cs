/*
 * Builds a TopicProfile from a topic sentence and optional hints, using only fixed keyword tables
 * and substring matching, so the same input always gives the same profile. Parse fills the fields
 * in a fixed order: region (hint, else city, province, global words, listed countries, then the
 * national fallback), a forced global override, industry by keyword score, metric and unit from
 * the first matching metric keyword, global unit rescaling, the platform flag, keywords, and last
 * the suggested sources. City and province lookups and source suggestions come from
 * AuthoritativeSourceRegistry. Later steps read values that earlier steps wrote, so the order of
 * the steps matters.
 */
using DorriTro.DataAgent.Models;

namespace DorriTro.DataAgent.Sources;

/// <summary>
/// 将一句自然语言话题拆解成可用于取数的结构化画像：地域、行业、指标、单位、关键词。
///
/// 设计目标：不依赖 LLM，确定性且可预期。
/// 例如“全国粮食产量并同步到Word”→ {全国, 农业, 产量, 万吨}。
/// </summary>
public static class TopicProfileParser
{
    /// <summary>
    /// Every use of GlobalWords matches case-insensitively, so the Latin entries match in any case.
    /// ChinaWords always match ordinally.
    /// </summary>
    private static readonly string[] GlobalWords = { "全球", "世界", "各国", "国际", " worldwide", "global" };
    private static readonly string[] ChinaWords = { "全国", "中国", "国内", "我国", "大陆" };

    /// <summary>行业关键词 → 规范行业名。匹配得分最高者胜出。</summary>
    private static readonly Dictionary<string, string[]> IndustryKeywords = new(StringComparer.Ordinal)
    {
        ["农业"] = ["农业", "种植", "粮食", "小麦", "水稻", "玉米", "大豆", "棉花", "猪肉", "生猪", "牛羊", "渔业", "牧业"],
        ["工业"] = ["工业", "制造业", "规上工业", "规模以上工业", "增加值"],
        ["能源"] = ["能源", "电力", "发电", "用电", "煤炭", "原油", "石油", "天然气", "新能源", "光伏", "风电", "核电"],
        ["汽车"] = ["汽车", "新能源车", "乘用车", "商用车", "车企", "整车"],
        ["钢铁"] = ["钢铁", "钢材", "粗钢", "生铁"],
        ["化工"] = ["化工", "化学", "石化", "化肥", "乙烯", "纯碱"],
        ["食品"] = ["食品", "饮料", "白酒", "啤酒", "乳制品", "粮油"],
        ["金融"] = ["金融", "银行", "保险", "证券", "贷款", "存款", "社会融资", "M2", "利率"],
        ["房地产"] = ["房地产", "房价", "商品房", "住宅", "土地出让", "楼市"],
        ["外贸"] = ["外贸", "进出口", "出口", "进口", "贸易", "海关"],
        ["零售"] = ["零售", "社会消费品", "消费", "社零", "电商", "网上零售"],
        ["旅游"] = ["旅游", "游客", "接待", "文旅", "景区", "酒店"],
        ["教育"] = ["教育", "学校", "高校", "在校生", "招生", "教师"],
        ["医疗"] = ["医疗", "卫生", "医院", "诊疗", "医保", "药品", "健康"],
        ["交通"] = ["交通", "运输", "客运", "货运", "铁路", "公路", "民航", "港口", "吞吐"],
        ["物流"] = ["物流", "快递", "邮政", "仓储"],
        ["电影"] = ["电影", "票房", "院线", "观影", "影片"],
        ["游戏"] = ["游戏", "手游", "端游", "电竞", "流水", "版号"],
        ["互联网"] = ["互联网", "App", "应用", "月活", "用户规模", "平台"],
        ["手机"] = ["手机", "智能手机", "出货量", "消费电子"],
        ["人口"] = ["人口", "出生率", "死亡率", "城镇化", "常住人口", "户籍人口"],
        ["就业"] = ["就业", "失业", "工资", "薪资", "职工", "平均工资", "城镇调查失业率"],
        ["收入"] = ["收入", "可支配", "人均收入", "居民收入"],
        ["环保"] = ["环保", "污染", "碳排放", "能耗", "空气质量", "废水", "固废"],
        ["建筑"] = ["建筑", "建筑业", "施工", "房屋竣工"],
        ["批发"] = ["批发", "商贸", "流通"],
    };

    /// <summary>指标关键词 → 默认单位（无用户单位时兜底）。顺序即优先级。</summary>
    private static readonly (string Keyword, string Unit)[] MetricKeywords =
    [
        ("人均可支配收入", "元"), ("人均GDP", "元"), ("GDP", "亿元"), ("国内生产总值", "亿元"),
        ("平均工资", "元"), ("工资", "元"),
        ("人口", "万人"), ("常住人口", "万人"), ("就业", "万人"), ("失业率", "%"),
        ("产量", "万吨"), ("销量", "万辆"), ("销售额", "亿元"), ("销售额", "亿元"),
        ("营收", "亿元"), ("利润", "亿元"), ("投资", "亿元"), ("出口", "亿元"), ("进口", "亿元"),
        ("票房", "亿元"), ("播放量", "亿次"), ("下载量", "万次"),
        ("用户数", "万人"), ("月活", "万人"), ("市值", "亿元"), ("股价", "元"),
        ("房价", "元/平方米"), ("发电量", "亿千瓦时"), ("用电量", "亿千瓦时"),
        ("快递业务量", "亿件"), ("货运量", "亿吨"), ("客运量", "亿人次"),
        ("旅游收入", "亿元"), ("粮食产量", "万吨"), ("碳排放", "万吨"), ("能耗", "万吨标准煤"),
        ("价格", "元"), ("指数", ""),
    ];

    /// <summary>平台/产品类关键词：用于把“游戏下载量”这类路由到平台权威源。</summary>
    private static readonly string[] PlatformWords =
    [
        "游戏", "手游", "电影", "票房", "剧集", "综艺", "动漫", "动画",
        "播放", "销量", "手机", "汽车", "品牌", "明星", "音乐", "歌曲",
        "App", "应用", "平台", "榜单"
    ];

    /// <summary>
    /// This list is consulted only when no city, province or global word matched. The first entry
    /// in list order that the topic contains becomes Region, with the global type.
    /// </summary>
    private static readonly string[] ForeignCountries =
    [
        "美国", "日本", "德国", "英国", "法国", "印度尼西亚", "印度", "俄罗斯", "韩国", "巴西", "加拿大",
        "澳大利亚", "意大利", "西班牙", "墨西哥", "土耳其", "沙特", "荷兰",
        "瑞士", "阿根廷", "瑞典", "比利时", "泰国", "以色列", "新加坡", "马来西亚", "越南",
        "菲律宾", "巴基斯坦", "孟加拉国", "智利", "哥伦比亚", "秘鲁", "希腊", "葡萄牙",
        "捷克", "匈牙利", "阿联酋", "奥地利", "丹麦", "挪威", "芬兰", "乌克兰", "卡塔尔",
        "科威特", "摩洛哥", "南非", "埃及", "尼日利亚", "新西兰"
    ];

    /// <summary>解析一句自然语言话题（可带显式地域/行业/单位 Hint）。</summary>
    public static TopicProfile Parse(string? topic, string? regionHint = null, string? industryHint = null, string? unitHint = null)
    {
        // A null topic becomes an empty string, and then every Contains check fails. The result is
        // Region 全国/national, Industry 综合 and Metric 数值, with keywords drawn only from those three
        // values.
        var text = (topic ?? string.Empty).Trim();
        var profile = new TopicProfile { Topic = text };

        // ---------- 地域 ----------
        var explicitRegion = (regionHint ?? string.Empty).Trim();
        // A non-blank region hint skips all region inference from the topic text. The global-word
        // override below can still replace it.
        if (!string.IsNullOrWhiteSpace(explicitRegion))
        {
            ApplyRegion(profile, explicitRegion);
        }
        else
        {
            // 优先识别具体城市，再识别省份，最后识别全球/外国/全国
            var cityHit = AuthoritativeSourceRegistry.CityToProvince.Keys
                .Where(k => text.Contains(k, StringComparison.Ordinal))
                .OrderByDescending(k => k.Length)
                .FirstOrDefault();
            // Cities are matched longest key first, so a longer contained name beats a shorter
            // one. Provinces take the first contained key in enumeration order. A city hit takes
            // precedence over a province hit.
            var provinceHit = AuthoritativeSourceRegistry.ProvinceStatsUrls.Keys
                .Where(k => text.Contains(k, StringComparison.Ordinal))
                .FirstOrDefault();

            if (cityHit is not null)
            {
                // The matched key goes through ApplyRegion, so its type and province are resolved
                // the same way an explicit hint would be.
                ApplyRegion(profile, cityHit);
            }
            else if (provinceHit is not null)
            {
                ApplyRegion(profile, provinceHit);
            }
            else if (GlobalWords.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase)))
            {
                profile.Region = "全球";
                profile.RegionType = "global";
                profile.IsGlobal = true;
            }
            else
            {
                var globalCountry = ForeignCountries.FirstOrDefault(c => text.Contains(c, StringComparison.Ordinal));
                if (globalCountry is not null)
                {
                    profile.Region = globalCountry;
                    profile.RegionType = "global";
                    profile.IsGlobal = true;
                }
                else
                {
                    // Any topic that matched no city, province, global word or listed country ends
                    // here as the national profile.
                    profile.Region = "全国";
                    profile.RegionType = "national";
                }
            }
        }

        // 话题含全球类词语时，强制为全球口径
        if (GlobalWords.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase)))
        {
            // This runs after both branches. For example, hint 北京 with a topic containing 全球 ends
            // as Region 全球 with type global.
            profile.IsGlobal = true;
            if (profile.RegionType is not "global")
            {
                profile.Region = "全球";
                profile.RegionType = "global";
            }
        }

        // ---------- 行业 ----------
        var industryExplicit = (industryHint ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(industryExplicit))
        {
            profile.Industry = industryExplicit;
        }
        else
        {
            // Each industry scores one point per keyword the text contains, ignoring case so that
            // App or M2 match in any case. The highest score wins, and on a tie the entry
            // enumerated first wins, because OrderByDescending is stable. For example, 全国粮食产量 hits
            // only 粮食 under 农业, giving score 1 and 农业. No hits at all gives 综合.
            var bestIndustry = IndustryKeywords
                .Select(kv => new { Name = kv.Key, Score = kv.Value.Count(k => text.Contains(k, StringComparison.OrdinalIgnoreCase)) })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .FirstOrDefault();
            profile.Industry = bestIndustry?.Name ?? "综合";
        }

        // ---------- 指标 ----------
        foreach (var (kw, unit) in MetricKeywords)
        {
            // Keywords are tried in table order and the first contained one wins. So 全国粮食产量
            // matches 产量 (万吨) before the loop reaches 粮食产量. 人均GDP is listed ahead of GDP, so it
            // wins for 人均GDP topics.
            if (text.Contains(kw, StringComparison.OrdinalIgnoreCase))
            {
                profile.Metric = kw;
                // The table's default unit is taken only when no unit hint was given. A hint is
                // applied after the loop.
                if (string.IsNullOrWhiteSpace(unitHint))
                {
                    profile.Unit = unit;
                }
                break;
            }
        }
        // When no keyword matched, Metric becomes 数值 and Unit stays empty unless a hint supplies
        // it.
        if (string.IsNullOrWhiteSpace(profile.Metric))
        {
            profile.Metric = "数值";
        }

        // 用户显式单位优先
        if (!string.IsNullOrWhiteSpace(unitHint))
        {
            // A unit hint overrides both the table default and the global rescaling.
            profile.Unit = unitHint.Trim();
        }
        else if (profile.IsGlobal)
        {
            // 全球话题：指标省略国家限定时，用权威的全球量级/货币单位：
            // GDP类/债务→万亿美元，出口/进口/贸易→亿美元，人口→亿人，碳排放→亿吨。
            ApplyGlobalUnit(profile);
        }

        // ---------- 平台类 ----------
        profile.IsPlatform = PlatformWords.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

        // ---------- 关键词（去重，保留原词序，截断）----------
        profile.Keywords = BuildKeywords(text, profile);

        // ---------- 建议数据源名（用于展示）----------
        profile.SuggestedSources = AuthoritativeSourceRegistry.Suggest(profile)
            .Select(s => s.Name)
            .Distinct(StringComparer.Ordinal)
            .Take(8)
            .ToList();

        // By this point SuggestedSources has been derived from the finished profile, deduplicated
        // by name and capped at 8.
        return profile;
    }

    /// <summary>
    /// Rescales Unit for global topics by testing the chosen Metric text in priority order and
    /// returning at the first rule that applies. A metric matching no rule keeps its table unit, so
    /// 产量 stays 万吨. Examples: 人均GDP gives 美元, GDP gives 万亿美元, 出口 gives 亿美元, and 人口 gives 亿人.
    /// </summary>
    private static void ApplyGlobalUnit(TopicProfile profile)
    {
        var metric = profile.Metric ?? string.Empty;
        // 全球人均类指标须在 GDP 判断之前，避免“人均GDP”被写成万亿美元
        if (metric.Contains("人均", StringComparison.Ordinal)
            && (metric.Contains("GDP", StringComparison.OrdinalIgnoreCase) || metric.Contains("收入", StringComparison.Ordinal)))
        {
            profile.Unit = "美元";
            return;
        }

        if (metric.Contains("GDP", StringComparison.OrdinalIgnoreCase)
            || metric.Contains("国内生产总值", StringComparison.Ordinal)
            || metric.Contains("出口", StringComparison.Ordinal)
            || metric.Contains("进口", StringComparison.Ordinal)
            || metric.Contains("贸易", StringComparison.Ordinal)
            || metric.Contains("债务", StringComparison.Ordinal))
        {
            // Within this group, trade words pick 亿美元, while GDP, 国内生产总值 and 债务 get 万亿美元.
            profile.Unit = metric.Contains("出口", StringComparison.Ordinal)
                || metric.Contains("进口", StringComparison.Ordinal)
                || metric.Contains("贸易", StringComparison.Ordinal)
                ? "亿美元"
                : "万亿美元";
            return;
        }

        if (metric.Contains("人口", StringComparison.Ordinal))
        {
            profile.Unit = "亿人";
            return;
        }

        if (metric.Contains("碳排放", StringComparison.Ordinal))
        {
            profile.Unit = "亿吨";
        }
    }

    /// <summary>
    /// The checks run in a fixed order and stop at the first hit: global words, China words, exact
    /// city key, exact province key, 市 suffix, 省/自治区 suffix, and otherwise an unknown city with no
    /// province. Because China words are tested by containment before the registry lookups, any
    /// hint containing 中国 becomes 全国.
    /// </summary>
    private static void ApplyRegion(TopicProfile profile, string region)
    {
        var r = region.Trim();
        if (GlobalWords.Any(w => r.Contains(w, StringComparison.OrdinalIgnoreCase)))
        {
            profile.Region = "全球";
            profile.RegionType = "global";
            profile.IsGlobal = true;
            return;
        }
        if (ChinaWords.Any(w => r.Contains(w, StringComparison.Ordinal)))
        {
            profile.Region = "全国";
            profile.RegionType = "national";
            return;
        }
        // This requires an exact match of the trimmed hint against a CityToProvince key.
        if (AuthoritativeSourceRegistry.CityToProvince.TryGetValue(r, out var province))
        {
            profile.Region = r;
            profile.Province = province;
            profile.RegionType = "city";
            return;
        }
        if (AuthoritativeSourceRegistry.ProvinceStatsUrls.ContainsKey(r))
        {
            profile.Region = r;
            profile.Province = r;
            profile.RegionType = "province";
            return;
        }
        if (r.EndsWith("市", StringComparison.Ordinal))
        {
            profile.Region = r;
            profile.RegionType = "city";
            // For example, 杭州市 is looked up as 杭州 to fill Province. If that key is absent,
            // Province is left unchanged while Region keeps the full 杭州市.
            var city = r[..^1];
            if (AuthoritativeSourceRegistry.CityToProvince.TryGetValue(city, out var p2))
            {
                profile.Province = p2;
            }
            return;
        }
        if (r.EndsWith("省", StringComparison.Ordinal) || r.EndsWith("自治区", StringComparison.Ordinal))
        {
            // Replace removes every occurrence of 省 and 自治区, so 内蒙古自治区 becomes 内蒙古. The result
            // serves as both Region and Province without a registry check.
            var name = r.Replace("省", "").Replace("自治区", "").Trim();
            profile.Region = name;
            profile.Province = name;
            profile.RegionType = "province";
            return;
        }
        // Any unrecognised name falls through to here and is treated as a city with no province.
        profile.Region = r;
        profile.RegionType = "city";
    }

    /// <summary>
    /// Builds up to 10 keywords in this order: region, industry, metric, the whole topic, then
    /// fragments split on separators. Each is trimmed, deduplicated ordinally and filtered by
    /// length. Trace: 全国粮食产量并同步到Word gives [全国, 农业, 产量, 全国粮食产量并同步到Word]. Its only split fragment is
    /// the whole text, which is dropped as a duplicate.
    /// </summary>
    private static List<string> BuildKeywords(string text, TopicProfile profile)
    {
        var list = new List<string>();
        void add(string? v)
        {
            v = (v ?? string.Empty).Trim();
            // Empty strings and single characters are skipped. A topic longer than 30 characters
            // contributes only its split fragments.
            if (v.Length >= 2 && v.Length <= 30 && !list.Contains(v, StringComparer.Ordinal))
            {
                list.Add(v);
            }
        }

        add(profile.Region);
        add(profile.Industry);
        add(profile.Metric);
        add(text);
        // 按常见分隔符切，保留长度合理的片段
        foreach (var part in text.Split(new[] { ' ', '，', ',', '、', '；', ';', '：', ':', '/', '|', '（', '）', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Fragments face a tighter limit of 2–20 characters before passing through add's own
            // checks.
            if (part.Length is >= 2 and <= 20)
            {
                add(part);
            }
        }
        // Truncation happens after the list is built, so the profile fields added first always
        // survive the cap.
        return list.Take(10).ToList();
    }
}
