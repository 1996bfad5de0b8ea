/*
 * Holds a fixed catalogue of statistics sources and lookup tables, and turns a TopicProfile into
 * an ordered list of sources to consult. All is both the pool of candidates and the order of
 * preference. Suggest filters All by scope, by each descriptor's own Matches test, by a fixed set
 * of general Ids and by names from IndustryAuthorities, and may add one synthesized provincial
 * entry built from ProvinceStatsUrls. The tables are built once at type initialization and exposed
 * only through read-only interfaces. Suggest keeps no state between calls and returns a new list
 * each time.
 */
using DorriTro.DataAgent.Models;

namespace DorriTro.DataAgent.Sources;

/// <summary>数据源注册表：用户只给话题，程序判断该话题最权威去哪里查数据。</summary>
public static class AuthoritativeSourceRegistry
{
    /// <summary>
    /// Ids must stay distinct, because Suggest deduplicates on Id, ignoring case. Entry order
    /// matters twice: the IndustryAuthorities lookup in Suggest takes the first entry whose Name
    /// matches, and the final sort keeps insertion order among equal ranks. Tier is ranked A before
    /// B, and Scope is compared against the profile's RegionType. The first six entries carry no
    /// Industries or Indicators arrays, and Suggest adds five of them by Id rather than by topic.
    /// </summary>
    public static readonly IReadOnlyList<SourceDescriptor> All = new List<SourceDescriptor>
    {
        // ===== 综合类 =====
        new() { Id = "nbs", Name = "国家统计局·国家数据", Tier = "A", Scope = "national", Url = "https://data.stats.gov.cn/", Access = "search", Notes = "全国/省/市/县年度与季度数据；找不到时用站内检索+统计公报/年鉴" },
        new() { Id = "nbs_yearbook", Name = "中国统计年鉴", Tier = "A", Scope = "national", Url = "https://www.stats.gov.cn/sj/ndsj/", Access = "html", Notes = "分行业、分地区年鉴；2023 起部分表为图片，需要 OCR 或换用国家数据 API" },
        new() { Id = "nbs_press", Name = "国家统计局·统计公报/新闻发布", Tier = "A", Scope = "national", Url = "https://www.stats.gov.cn/sj/zxfb/", Access = "html", Notes = "年度/季度统计公报，适合补最新年份" },
        new() { Id = "cei", Name = "中经数据（中经网统计数据库）", Tier = "B", Scope = "national", Url = "https://ceidata.cei.cn/", Access = "search", Notes = "覆盖国家统计局、海关总署等数据；部分内容需登录，公开页仍可检索" },
        new() { Id = "eps", Name = "EPS 数据平台", Tier = "B", Scope = "national", Url = "https://www.epsnet.com.cn/", Access = "search", Notes = "宏观/区域/行业数据库，公开摘要可用" },
        new() { Id = "wind", Name = "Wind / 同花顺 iFinD 公开摘要", Tier = "B", Scope = "national", Url = "https://www.wind.com.cn/", Access = "search", Notes = "专业金融数据；只使用公开摘要/新闻稿，不绕过登录" },

        // ===== 部委、行业协会、平台与国际机构 =====
        new() { Id = "customs", Name = "海关总署", Tier = "A", Scope = "national", Url = "http://www.customs.gov.cn/", Access = "html", Industries = new[] { "外贸", "进出口", "海关" }, Indicators = new[] { "进出口", "出口", "进口", "贸易" } },
        new() { Id = "pboc", Name = "中国人民银行", Tier = "A", Scope = "national", Url = "http://www.pbc.gov.cn/", Access = "html", Industries = new[] { "金融", "银行", "货币" }, Indicators = new[] { "贷款", "存款", "利率", "M2", "社会融资" } },
        new() { Id = "csrc", Name = "中国证监会", Tier = "A", Scope = "national", Url = "http://www.csrc.gov.cn/", Access = "html", Industries = new[] { "证券", "基金", "上市公司" }, Indicators = new[] { "市值", "融资", "股价" } },
        new() { Id = "moa", Name = "农业农村部", Tier = "A", Scope = "national", Url = "https://www.moa.gov.cn/", Access = "html", Industries = new[] { "农业", "种植业", "畜牧业", "渔业", "粮食" }, Indicators = new[] { "产量", "播种面积", "猪肉", "粮食" } },
        new() { Id = "miit", Name = "工业和信息化部", Tier = "A", Scope = "national", Url = "https://www.miit.gov.cn/", Access = "html", Industries = new[] { "工业", "制造业", "电子信息", "软件", "通信" }, Indicators = new[] { "产量", "增加值", "出货量", "业务收入" } },
        new() { Id = "nea", Name = "国家能源局", Tier = "A", Scope = "national", Url = "https://www.nea.gov.cn/", Access = "html", Industries = new[] { "能源", "电力", "煤炭", "石油", "天然气", "新能源" }, Indicators = new[] { "发电量", "用电量", "装机", "产量" } },
        new() { Id = "mot", Name = "交通运输部", Tier = "A", Scope = "national", Url = "https://www.mot.gov.cn/", Access = "html", Industries = new[] { "交通", "运输", "物流", "快递", "港口" }, Indicators = new[] { "货运量", "客运量", "快递业务量", "吞吐量" } },
        new() { Id = "mct", Name = "文化和旅游部", Tier = "A", Scope = "national", Url = "https://www.mct.gov.cn/", Access = "html", Industries = new[] { "旅游", "文化", "演出" }, Indicators = new[] { "旅游收入", "接待人次", "票房", "演出" } },
        new() { Id = "nhc", Name = "国家卫生健康委员会", Tier = "A", Scope = "national", Url = "http://www.nhc.gov.cn/", Access = "html", Industries = new[] { "医疗", "卫生", "健康", "医药" }, Indicators = new[] { "诊疗人次", "床位", "医保", "药品" } },
        new() { Id = "moe", Name = "教育部", Tier = "A", Scope = "national", Url = "http://www.moe.gov.cn/", Access = "html", Industries = new[] { "教育", "学校", "高校" }, Indicators = new[] { "在校生", "招生", "教师", "教育经费" } },
        new() { Id = "mohrss", Name = "人力资源和社会保障部", Tier = "A", Scope = "national", Url = "http://www.mohrss.gov.cn/", Access = "html", Industries = new[] { "就业", "工资", "社保", "人力资源" }, Indicators = new[] { "工资", "就业", "社保", "参保" } },
        new() { Id = "mohurd", Name = "住房和城乡建设部", Tier = "A", Scope = "national", Url = "https://www.mohurd.gov.cn/", Access = "html", Industries = new[] { "房地产", "建筑", "住房" }, Indicators = new[] { "房价", "商品房", "施工", "竣工" } },
        new() { Id = "mofcom", Name = "商务部", Tier = "A", Scope = "national", Url = "http://www.mofcom.gov.cn/", Access = "html", Industries = new[] { "外贸", "零售", "消费", "商贸" }, Indicators = new[] { "进出口", "社零", "消费", "外资" } },
        new() { Id = "spb", Name = "国家邮政局", Tier = "A", Scope = "national", Url = "https://www.spb.gov.cn/", Access = "html", Industries = new[] { "物流", "快递", "邮政" }, Indicators = new[] { "快递业务量", "业务收入" } },
        new() { Id = "mee", Name = "生态环境部", Tier = "A", Scope = "national", Url = "https://www.mee.gov.cn/", Access = "html", Industries = new[] { "环保", "污染", "碳排放" }, Indicators = new[] { "空气质量", "碳排放", "废水", "固废" } },
        new() { Id = "nra", Name = "国家电影局", Tier = "A", Scope = "national", Url = "https://www.chinafilm.gov.cn/", Access = "html", Industries = new[] { "电影", "影视", "院线" }, Indicators = new[] { "票房", "观影人次", "银幕" } },
        new() { Id = "nppa", Name = "国家新闻出版署", Tier = "A", Scope = "national", Url = "https://www.nppa.gov.cn/", Access = "html", Industries = new[] { "出版", "游戏", "版号" }, Indicators = new[] { "版号", "销售收入", "出版物" } },
        new() { Id = "caam", Name = "中国汽车工业协会", Tier = "B", Scope = "industry", Url = "http://www.caam.org.cn/", Access = "html", Industries = new[] { "汽车", "新能源车", "商用车" }, Indicators = new[] { "销量", "产量", "出口" } },
        new() { Id = "cpcif", Name = "中国石油和化学工业联合会", Tier = "B", Scope = "industry", Url = "http://www.cpcif.org.cn/", Access = "html", Industries = new[] { "化工", "石油", "石化" }, Indicators = new[] { "产量", "产值", "价格" } },
        new() { Id = "chinaisa", Name = "中国钢铁工业协会", Tier = "B", Scope = "industry", Url = "http://www.chinaisa.org.cn/", Access = "html", Industries = new[] { "钢铁", "钢材" }, Indicators = new[] { "产量", "价格", "出口" } },
        new() { Id = "cnfia", Name = "中国食品工业协会", Tier = "B", Scope = "industry", Url = "http://www.cnfia.cn/", Access = "html", Industries = new[] { "食品", "饮料", "白酒" }, Indicators = new[] { "产量", "营收", "利润" } },
        new() { Id = "cgigc", Name = "中国音数协游戏工委 / 伽马数据", Tier = "B", Scope = "industry", Url = "https://www.cgigc.com.cn/", Access = "search", Industries = new[] { "游戏", "手游", "电竞" }, Indicators = new[] { "销售收入", "用户规模", "流水" } },
        new() { Id = "maoyan", Name = "猫眼专业版", Tier = "B", Scope = "platform", Url = "https://piaofang.maoyan.com/", Access = "search", Industries = new[] { "电影", "票房", "院线" }, Indicators = new[] { "票房", "观影人次", "排片" } },
        new() { Id = "endata", Name = "艺恩数据", Tier = "B", Scope = "platform", Url = "https://www.endata.com.cn/", Access = "search", Industries = new[] { "电影", "剧集", "综艺" }, Indicators = new[] { "票房", "播放量", "市占" } },
        new() { Id = "questmobile", Name = "QuestMobile", Tier = "B", Scope = "industry", Url = "https://www.questmobile.com.cn/", Access = "search", Industries = new[] { "互联网", "App", "移动应用" }, Indicators = new[] { "用户数", "月活", "使用时长" } },
        new() { Id = "sensor_tower", Name = "Sensor Tower", Tier = "B", Scope = "global", Url = "https://sensortower.com/", Access = "search", Industries = new[] { "游戏", "App", "手游" }, Indicators = new[] { "下载量", "收入", "流水" } },
        new() { Id = "steamdb", Name = "SteamDB / Steam 官方", Tier = "B", Scope = "platform", Url = "https://steamdb.info/", Access = "search", Industries = new[] { "游戏", "Steam", "端游" }, Indicators = new[] { "在线人数", "销量", "峰值" } },
        new() { Id = "appstore", Name = "App Store / Google Play 官方榜单", Tier = "A", Scope = "platform", Url = "https://apps.apple.com/", Access = "search", Industries = new[] { "App", "应用", "手游" }, Indicators = new[] { "下载量", "收入", "排名" } },
        new() { Id = "eastmoney", Name = "东方财富", Tier = "B", Scope = "company", Url = "https://www.eastmoney.com/", Access = "api", Industries = new[] { "股票", "上市公司", "股价", "证券" }, Indicators = new[] { "股价", "市值", "营收", "利润" } },
        new() { Id = "cninfo", Name = "巨潮资讯（上市公司公告）", Tier = "A", Scope = "company", Url = "http://www.cninfo.com.cn/", Access = "search", Industries = new[] { "上市公司", "年报", "招股书" }, Indicators = new[] { "营收", "利润", "产量", "销量" } },
        new() { Id = "sec", Name = "SEC EDGAR", Tier = "A", Scope = "global", Url = "https://www.sec.gov/edgar/", Access = "search", Industries = new[] { "美股", "上市公司" }, Indicators = new[] { "营收", "利润", "用户数" } },
        new() { Id = "worldbank", Name = "世界银行公开数据", Tier = "A", Scope = "global", Url = "https://data.worldbank.org/", Access = "api", Industries = new[] { "全球", "各国", "宏观" }, Indicators = new[] { "GDP", "人口", "通胀", "失业", "寿命", "碳排放" } },
        new() { Id = "imf", Name = "IMF Data", Tier = "A", Scope = "global", Url = "https://www.imf.org/en/Data", Access = "search", Industries = new[] { "全球", "各国", "宏观" }, Indicators = new[] { "GDP", "通胀", "债务", "汇率" } },
        new() { Id = "un", Name = "UN Data", Tier = "A", Scope = "global", Url = "https://data.un.org/", Access = "search", Industries = new[] { "全球", "各国", "人口", "社会" }, Indicators = new[] { "人口", "教育", "健康", "经济" } },
        new() { Id = "oecd", Name = "OECD Data", Tier = "A", Scope = "global", Url = "https://data.oecd.org/", Access = "search", Industries = new[] { "全球", "发达国家", "宏观" }, Indicators = new[] { "GDP", "就业", "教育", "研发" } },
    };

    /// <summary>
    /// Keys are short province-level names compared exactly (ordinal), so a name with an
    /// administrative suffix or extra whitespace finds nothing, and Suggest then adds no provincial
    /// entry. There are 31 keys, and each value becomes the Url of the descriptor that Suggest
    /// synthesizes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ProvinceStatsUrls = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["北京"] = "https://tjj.beijing.gov.cn/", ["天津"] = "https://stats.tj.gov.cn/", ["河北"] = "https://tjj.hebei.gov.cn/",
        ["山西"] = "https://tjj.shanxi.gov.cn/", ["内蒙古"] = "https://tj.nmg.gov.cn/", ["辽宁"] = "https://tjj.ln.gov.cn/",
        ["吉林"] = "https://tjj.jl.gov.cn/", ["黑龙江"] = "https://tjj.hlj.gov.cn/", ["上海"] = "https://tjj.sh.gov.cn/",
        ["江苏"] = "https://tj.jiangsu.gov.cn/", ["浙江"] = "https://tjj.zj.gov.cn/", ["安徽"] = "https://tjj.ah.gov.cn/",
        ["福建"] = "https://tjj.fujian.gov.cn/", ["江西"] = "http://tjj.jiangxi.gov.cn/", ["山东"] = "http://tjj.shandong.gov.cn/",
        ["河南"] = "https://tjj.henan.gov.cn/", ["湖北"] = "https://tjj.hubei.gov.cn/", ["湖南"] = "https://tjj.hunan.gov.cn/",
        ["广东"] = "http://stats.gd.gov.cn/", ["广西"] = "http://tjj.gxzf.gov.cn/", ["海南"] = "https://stats.hainan.gov.cn/",
        ["重庆"] = "https://tjj.cq.gov.cn/", ["四川"] = "https://tjj.sc.gov.cn/", ["贵州"] = "https://stjj.guizhou.gov.cn/",
        ["云南"] = "http://stats.yn.gov.cn/", ["西藏"] = "http://tjj.xizang.gov.cn/", ["陕西"] = "http://tjj.shaanxi.gov.cn/",
        ["甘肃"] = "http://tjj.gansu.gov.cn/", ["青海"] = "http://tjj.qinghai.gov.cn/", ["宁夏"] = "http://tj.nx.gov.cn/",
        ["新疆"] = "http://tjj.xinjiang.gov.cn/",
    };

    /// <summary>
    /// Maps a city name to a key of ProvinceStatsUrls; every value here is such a key, and the four
    /// municipalities map to themselves. Lookup is exact and ordinal, so a city that is not listed
    /// has no entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CityToProvince = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["北京"] = "北京", ["上海"] = "上海", ["天津"] = "天津", ["重庆"] = "重庆",
        ["石家庄"] = "河北", ["太原"] = "山西", ["呼和浩特"] = "内蒙古", ["沈阳"] = "辽宁", ["大连"] = "辽宁",
        ["长春"] = "吉林", ["哈尔滨"] = "黑龙江", ["南京"] = "江苏", ["苏州"] = "江苏", ["无锡"] = "江苏",
        ["杭州"] = "浙江", ["宁波"] = "浙江", ["温州"] = "浙江", ["合肥"] = "安徽", ["福州"] = "福建", ["厦门"] = "福建",
        ["泉州"] = "福建", ["南昌"] = "江西", ["济南"] = "山东", ["青岛"] = "山东", ["郑州"] = "河南", ["武汉"] = "湖北",
        ["长沙"] = "湖南", ["广州"] = "广东", ["深圳"] = "广东", ["佛山"] = "广东", ["东莞"] = "广东", ["南宁"] = "广西",
        ["海口"] = "海南", ["三亚"] = "海南", ["成都"] = "四川", ["贵阳"] = "贵州", ["遵义"] = "贵州", ["昆明"] = "云南",
        ["拉萨"] = "西藏", ["西安"] = "陕西", ["兰州"] = "甘肃", ["西宁"] = "青海", ["银川"] = "宁夏", ["乌鲁木齐"] = "新疆",
    };

    /// <summary>各行业对应的权威发布机构。</summary>
    public static readonly IReadOnlyDictionary<string, string[]> IndustryAuthorities = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["农业"] = new[] { "农业农村部", "国家统计局" },
        ["工业"] = new[] { "工业和信息化部", "国家统计局" },
        ["能源"] = new[] { "国家能源局", "国家统计局" },
        ["汽车"] = new[] { "中国汽车工业协会", "工业和信息化部" },
        ["钢铁"] = new[] { "中国钢铁工业协会", "工业和信息化部" },
        ["化工"] = new[] { "中国石油和化学工业联合会", "工业和信息化部" },
        ["食品"] = new[] { "中国食品工业协会", "国家统计局" },
        ["金融"] = new[] { "中国人民银行", "国家金融监督管理总局", "证监会" },
        ["房地产"] = new[] { "国家统计局", "住房和城乡建设部" },
        ["外贸"] = new[] { "海关总署", "商务部" },
        ["零售"] = new[] { "国家统计局", "商务部" },
        ["旅游"] = new[] { "文化和旅游部", "国家统计局" },
        ["教育"] = new[] { "教育部", "国家统计局" },
        ["医疗"] = new[] { "国家卫生健康委员会", "国家统计局" },
        ["交通"] = new[] { "交通运输部", "国家统计局" },
        ["物流"] = new[] { "交通运输部", "国家邮政局" },
        ["电影"] = new[] { "国家电影局", "猫眼专业版", "艺恩数据" },
        ["游戏"] = new[] { "中国音数协游戏工委", "伽马数据", "Sensor Tower" },
        ["互联网"] = new[] { "工业和信息化部", "QuestMobile" },
        ["手机"] = new[] { "工业和信息化部", "IDC/Canalys" },
        ["能源化工"] = new[] { "国家能源局", "中国石油和化学工业联合会" },
        ["环保"] = new[] { "生态环境部", "国家统计局" },
        ["人口"] = new[] { "国家统计局" },
        ["就业"] = new[] { "国家统计局", "人力资源和社会保障部" },
        ["收入"] = new[] { "国家统计局" },
    };

    /// <summary>按话题挑选可能相关的权威源，并按等级和地域范围排序。</summary>
    public static List<SourceDescriptor> Suggest(TopicProfile profile)
    {
        // Sources are collected in the order they are first added. OrderBy is stable, so the order
        // of the add calls below decides the order among sources that share the same tier and
        // scope rank.
        var list = new List<SourceDescriptor>();
        // Records Ids already taken, ignoring case, so a source reached by several branches is
        // kept once, at its first position.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every insertion goes through add, so the steps below may overlap without creating
        // duplicates.
        void add(SourceDescriptor source) { if (seen.Add(source.Id)) list.Add(source); }

        // A global profile first takes every entry with Scope "global", whatever its industry or
        // metric.
        if (profile.IsGlobal) foreach (var s in All.Where(s => s.Scope == "global")) add(s);
        // Topic matching is left to each descriptor's Matches, called with the profile's Industry
        // and Metric; matching entries keep the order they have in All.
        foreach (var s in All.Where(s => s.Matches(profile.Industry, profile.Metric))) add(s);
        // 综合部委（公报/年鉴）
        if (!profile.IsGlobal)
        {
            // The five general sources are added in All's order; this Id pattern compares exactly
            // and is case-sensitive, unlike the seen set. Next, Industry is looked up exactly in
            // IndustryAuthorities. Each listed name adds the first entry in All whose Name
            // contains that name or is contained in it, so a short form found inside a registered
            // Name still matches. A name with no such entry adds nothing, and two names that
            // resolve to the same entry add it once.
            foreach (var s in All.Where(s => s.Id is "nbs" or "nbs_yearbook" or "nbs_press" or "cei" or "eps")) add(s);

            // 按行业追加领域部委 + 省统计局
            if (!string.IsNullOrWhiteSpace(profile.Industry) && IndustryAuthorities.TryGetValue(profile.Industry, out var authorityNames))
                foreach (var name in authorityNames) { var m = All.FirstOrDefault(s => s.Name.Contains(name, StringComparison.Ordinal) || name.Contains(s.Name, StringComparison.Ordinal)); if (m is not null) add(m); }
            // Only province or city profiles whose Province is a key of ProvinceStatsUrls get a
            // synthesized entry. Its Id is "province_" plus the province name, and no Id in All
            // starts that way, so it cannot collide. For a city profile, Province must already
            // hold the province key, because no CityToProvince lookup happens here.
            if (profile.RegionType is "province" or "city" && !string.IsNullOrWhiteSpace(profile.Province) && ProvinceStatsUrls.TryGetValue(profile.Province, out var stats))
                add(new SourceDescriptor { Id = "province_" + profile.Province, Name = profile.Province + "省统计局", Tier = "A", Scope = "province", Url = stats, Access = "search", Notes = "省级统计公报/年鉴；地市数据优先省统计局+市统计局" });
        }
        // Platform entries are added for any platform profile, whether global or not.
        if (profile.IsPlatform) foreach (var s in All.Where(s => s.Scope == "platform")) add(s);
        // Ensures that nbs and cei appear in every result. Non-global profiles already got them
        // above. For a global profile they are appended here, unless an earlier step added them.
        foreach (var s in All.Where(s => s.Id is "nbs" or "cei")) add(s);
        // Sorts by tier (A, then B, then any other value), and within a tier puts sources whose
        // Scope equals RegionType first. Example: for a profile with RegionType "province", the
        // synthesized entry (Tier A, Scope "province") moves ahead of every Tier A national
        // source. For a "city" profile, no entry has Scope "city", so it keeps its insertion place
        // among the Tier A sources.
        return list.OrderBy(s => s.Tier == "A" ? 0 : s.Tier == "B" ? 1 : 2).ThenBy(s => s.Scope == profile.RegionType ? 0 : 1).ToList();
    }
}
