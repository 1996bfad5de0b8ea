/*
 * Holds a fixed, in-memory catalogue of scene page styles and answers lookups against it. A static
 * build step fills one list of descriptors: the five legacy styles come first, followed by the
 * newer styles grouped by category. Every query reads that list. Id lookups fall back to its first
 * entry, tag search filters it, and the prompt helpers group or count it by data shape. Category
 * records sit in a separate list and are joined to styles only by matching id strings. Nothing
 * here changes the catalogue after type initialization, so members can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelbeTro.Core.Story;

/// <summary>
/// Every public lookup reads All, and a style's CategoryId must equal one of the Id values in
/// Categories exactly for CategoryOf to find its category.
/// </summary>
public static class SceneStyleCatalog
{
    /// <summary>
    /// Order runs 0 to 6 in list order, and each Id is the category string passed to Add and Legacy
    /// in Build. CountInCategory matches these ids ignoring case, while CategoryOf uses plain
    /// ordinal equality, so the case must agree.
    /// </summary>
    public static readonly IReadOnlyList<SceneStyleCategory> Categories = new List<SceneStyleCategory>
    {
        new() { Id = "open", Name = "开场标题", Order = 0, Description = "片头、章节、金句，只放文案不放数据" },
        new() { Id = "compare", Name = "对比构成", Order = 1, Description = "比大小、看构成、算增减" },
        new() { Id = "rank", Name = "排名榜单", Order = 2, Description = "名次与强弱，一屏读完" },
        new() { Id = "trend", Name = "趋势走势", Order = 3, Description = "时间上的变化与拐点" },
        new() { Id = "number", Name = "数字聚焦", Order = 4, Description = "一个数字撑起一页" },
        new() { Id = "structure", Name = "关系结构", Order = 5, Description = "流向、层级、网络、分布" },
        new() { Id = "process", Name = "流程时间", Order = 6, Description = "步骤、排期、阶段与路径" },
    };

    /// <summary>
    /// Static initializers run in textual order. All is built before NewStyles, which filters it,
    /// so moving NewStyles above All would make it read a null list during type initialization.
    /// All[0] is the legacy "title" entry, and Get and TryGet both fall back to it.
    /// </summary>
    public static IReadOnlyList<SceneStyleDescriptor> All { get; } = Build();

    // 不含老五套的新画风。
    public static IReadOnlyList<SceneStyleDescriptor> NewStyles { get; } =
        All.Where(s => !s.IsLegacy).ToList();

    private static List<SceneStyleDescriptor> Build()
    {
        // The shown calls add 105 descriptors, so the initial capacity of 110 holds them all
        // without regrowing. Ids must stay unique, because lookups take the first match and a
        // duplicate later in the list could never be found. Variant strings may repeat across
        // bodies: "dual", "candle" and "waterfall" each appear under more than one body.
        var list = new List<SceneStyleDescriptor>(110);

        // —— 老五套画风 ——
        Legacy(list, "title", "标题卡", "open", "简约 电影 开场 大字",
            "等距体块做地基，标题压在中央", seconds: 3.6);
        // Legacy entries take their shape from their id inside Legacy rather than from a
        // parameter, so "bars" becomes Points and "ridge" becomes Series there.
        Legacy(list, "bars", "对比柱", "compare", "科技 等距 体块 对比",
            "等距立方柱，高度编码数值", seconds: 6.5);
        Legacy(list, "rank", "排名", "rank", "商务 横向 条形 排名",
            "横向条逐条生长，名次在左", seconds: 7.0);
        Legacy(list, "ridge", "趋势", "trend", "科技 折线 发光 山脊",
            "折线加山体填充，沿脊线生长", seconds: 8.0);
        Legacy(list, "stat", "大数字", "number", "简约 环形 计数 数字",
            "环形进度圈住一个滚动数字", seconds: 4.5);

        // —— 开场标题：去掉全部数据，只剩文案与氛围 ——
        Add(list, "t-hero", "左对齐主标题", "open", "简约 电影 负空间 片头",
            "大字靠左压在留白上，像片头字幕",
            SceneDataShape.None, SceneMotif.Starfield, SceneBody.Text, "heroLeft", 3.8);
        // Every opener uses SceneDataShape.None and passes no maxPoints, so Add stores MaxPoints
        // as 0 for all of them.
        Add(list, "t-cinema", "电影字幕条", "open", "电影 黑边 字幕 宽银幕",
            "上下黑边裁出宽银幕，标题落在字幕位",
            SceneDataShape.None, SceneMotif.None, SceneBody.Text, "cinemaBand", 4.0);
        Add(list, "t-cover", "杂志封面", "open", "商务 杂志 排版 封面",
            "刊名压图、期号竖排，像一本商业杂志",
            SceneDataShape.None, SceneMotif.Halftone, SceneBody.Text, "cover", 4.2);
        Add(list, "t-blueprint", "蓝图图纸", "open", "科技 蓝图 线条 工程",
            "图纸边框加引线标注，标题写在图签里",
            SceneDataShape.None, SceneMotif.Blueprint, SceneBody.Text, "blueprintTitle", 4.2);
        Add(list, "t-glyph", "巨型单字", "open", "简约 冲击 排版 留白",
            "一个字撑满画面，标题缩在角落",
            SceneDataShape.None, SceneMotif.Dots, SceneBody.Text, "glyph", 3.4);
        Add(list, "t-editorial", "头版报纸", "open", "教育 纸媒 复古 分栏",
            "报头细线加分栏假文，标题横跨两栏",
            SceneDataShape.None, SceneMotif.Notebook, SceneBody.Text, "editorial", 4.4);
        Add(list, "t-collage", "撕纸拼贴", "open", "创意 拼贴 活泼 手工",
            "几张斜卡片与胶带，标题贴在其中一张",
            SceneDataShape.None, SceneMotif.Tape, SceneBody.Text, "collage", 4.2);
        Add(list, "t-neon", "霓虹灯牌", "open", "科幻 霓虹 夜店 发光 炫酷",
            "灯管勾边加电流闪烁，吊在一根横梁上",
            SceneDataShape.None, SceneMotif.Scanlines, SceneBody.Text, "neon", 3.8);
        Add(list, "t-terminal", "终端启动", "open", "科技 游戏 代码 黑客",
            "命令行逐行打印，最后打出标题",
            SceneDataShape.None, SceneMotif.Circuit, SceneBody.Text, "terminal", 4.6);
        Add(list, "t-quote", "大字引语", "open", "人文 引语 衬线 金句",
            "巨型引号压住一句话，署名落在下方",
            SceneDataShape.None, SceneMotif.Rays, SceneBody.Text, "quote", 4.2);
        Add(list, "t-chapter", "章节编号", "open", "简约 章节 编号 秩序",
            "描边大号码加一条细线，标题在右侧",
            SceneDataShape.None, SceneMotif.Horizon, SceneBody.Text, "chapter", 3.4);
        Add(list, "t-hud", "抬头仪表", "open", "科幻 HUD 仪表 取景框 炫酷",
            "四角取景框与刻度尺，标题居中",
            SceneDataShape.None, SceneMotif.Orbits, SceneBody.Text, "hudTitle", 4.0);

        // —— 对比构成 ——
        Add(list, "c-wire", "蓝图线框柱", "compare", "科技 蓝图 线条 线框 炫酷",
            "空心线框柱加发光描边，像工程图",
            SceneDataShape.Points, SceneMotif.Blueprint, SceneBody.Column, "wire", 6.6, maxPoints: 6);
        // Most comparison styles pass an explicit maxPoints of 6 or 7, which overrides Add's
        // default of 6 for Points.
        Add(list, "c-skyline", "城市天际线", "compare", "科技 城市 天际线 炫酷",
            "数值变成楼高，楼体一格格亮着窗",
            SceneDataShape.Points, SceneMotif.Starfield, SceneBody.Column, "skyline", 7.0, maxPoints: 7);
        Add(list, "c-dots", "点阵柱", "compare", "简约 点阵 克制 医疗",
            "一根柱子就是一串圆点，数得清",
            SceneDataShape.Points, SceneMotif.Dots, SceneBody.Column, "dots", 6.4, maxPoints: 6);
        Add(list, "c-capsule", "胶囊柱", "compare", "商务 圆润 现代 干净",
            "圆头胶囊配渐变，最耐看的一种",
            SceneDataShape.Points, SceneMotif.Horizon, SceneBody.Column, "capsule", 6.4, maxPoints: 6);
        Add(list, "c-glass", "玻璃面板", "compare", "商务 玻璃 质感 高光",
            "半透明玻璃柱，带高光与倒影",
            SceneDataShape.Points, SceneMotif.Rays, SceneBody.Column, "glass", 6.6, maxPoints: 6);
        Add(list, "c-pixel", "像素方块", "compare", "游戏 像素 复古 8bit",
            "一格一格的像素方块堆出高度",
            SceneDataShape.Points, SceneMotif.Pixels, SceneBody.Column, "pixel", 6.4, maxPoints: 6);
        Add(list, "c-hatch", "斜线填充", "compare", "线稿 排版 报纸 版画",
            "斜线填充的柱子，像铜版画插图",
            SceneDataShape.Points, SceneMotif.Notebook, SceneBody.Column, "hatch", 6.4, maxPoints: 6);
        Add(list, "c-slab", "斜切柱", "compare", "商务 动感 斜切 现代",
            "平行四边形柱体，整体向左倾",
            SceneDataShape.Points, SceneMotif.Tape, SceneBody.Column, "slab", 6.4, maxPoints: 6);
        Add(list, "c-radial", "径向花瓣", "compare", "科幻 雷达 环形 炫酷",
            "柱子从圆心向外张开成花瓣",
            SceneDataShape.Points, SceneMotif.Orbits, SceneBody.Column, "radial", 6.8, maxPoints: 6);
        Add(list, "c-hex", "蜂巢柱", "compare", "科技 蜂巢 结构 硬核",
            "六边形棱柱，像一块蜂巢切片",
            SceneDataShape.Points, SceneMotif.Circuit, SceneBody.Column, "hex", 6.4, maxPoints: 6);
        Add(list, "c-candle", "蜡烛柱", "compare", "财经 K线 交易 盘面",
            "每根都是蜡烛，带上下影线",
            SceneDataShape.Points, SceneMotif.Candles, SceneBody.Column, "candle", 6.4, maxPoints: 6);
        Add(list, "c-ribbon", "缎带柱", "compare", "品牌 柔美 展陈 发布会",
            "柱顶飘一段缎带，柔化数字的硬",
            SceneDataShape.Points, SceneMotif.Halftone, SceneBody.Column, "ribbon", 6.4, maxPoints: 6);
        Add(list, "c-stack", "构成总条", "compare", "商务 占比 构成 一条",
            "所有类目拼成一根百分之百长条",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Column, "stack", 6.8, maxPoints: 6);
        Add(list, "c-waterfall", "瀑布增减", "compare", "财经 增减 归因 瀑布",
            "从零一级级累加，涨绿跌红",
            SceneDataShape.Points, SceneMotif.Candles, SceneBody.Column, "waterfall", 7.2, maxPoints: 7);
        // This is the only comparison style with Series shape. It passes no maxPoints, so Add
        // stores 0 rather than 6, and it appears under Series in the prompt tables.
        Add(list, "c-dual", "双序列对比", "compare", "商务 对比 分组 并列",
            "两根柱子一组，按年并列比较",
            SceneDataShape.Series, SceneMotif.None, SceneBody.Column, "dual", 6.8);
        Add(list, "c-stair", "阶梯递进", "compare", "教育 阶梯 递进 台阶",
            "柱子首尾相接，像一段向上台阶",
            SceneDataShape.Points, SceneMotif.Dots, SceneBody.Column, "stair", 6.4, maxPoints: 6);
        Add(list, "c-dotplot", "横向点图", "compare", "简约 点图 统计 学术",
            "一根轴上一排圆点，名字在左",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Column, "dotplot", 6.2, maxPoints: 7);
        Add(list, "c-tag", "标签条", "compare", "轻量 标签 清单 胶囊",
            "每个数是一个胶囊标签，按值放大",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Column, "tag", 6.0, maxPoints: 6);
        Add(list, "c-mono", "单色细线", "compare", "极简 细线 留白 克制 线条",
            "一根根发丝细线，只给最大值上色",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Column, "mono", 6.0, maxPoints: 7);
        Add(list, "c-origami", "折纸体块", "compare", "创意 折纸 立体 手工",
            "三角折面拼出柱体，像纸折的",
            SceneDataShape.Points, SceneMotif.Tape, SceneBody.Column, "origami", 6.4, maxPoints: 6);

        // —— 排名榜单 ——
        Add(list, "r-podium", "领奖台", "rank", "体育 颁奖 前三 荣誉",
            "三级领奖台，冠军站在中间最高",
            SceneDataShape.Points, SceneMotif.Rays, SceneBody.Rank, "podium", 7.0, maxPoints: 3);
        // The podium caps at 3 points to match its three steps. The other rank styles allow
        // between 5 and 8 points.
        Add(list, "r-scoreboard", "记分牌", "rank", "体育 游戏 计分 面板",
            "深色记分牌，名次与分数逐行亮起",
            SceneDataShape.Points, SceneMotif.Scanlines, SceneBody.Rank, "scoreboard", 7.0, maxPoints: 8);
        Add(list, "r-ladder", "阶梯榜", "rank", "教育 阶梯 上升 递进",
            "每一名一级台阶，往左退一级",
            SceneDataShape.Points, SceneMotif.Dots, SceneBody.Rank, "ladder", 7.0, maxPoints: 8);
        Add(list, "r-tower", "塔楼榜", "rank", "科技 城市 高度 天际",
            "横向排开的一组楼，越高越靠前",
            SceneDataShape.Points, SceneMotif.Starfield, SceneBody.Rank, "tower", 7.0, maxPoints: 8);
        Add(list, "r-cards", "卡片叠", "rank", "商务 卡片 叠放 档案",
            "每张卡片一名，斜着叠成一摞",
            SceneDataShape.Points, SceneMotif.Halftone, SceneBody.Rank, "cards", 7.0, maxPoints: 6);
        Add(list, "r-orbit", "环形榜", "rank", "科幻 轨道 环形 炫酷",
            "名次绕圆心排一圈，连线指向中心",
            SceneDataShape.Points, SceneMotif.Orbits, SceneBody.Rank, "orbit", 7.6, maxPoints: 6);
        Add(list, "r-table", "榜单表", "rank", "商务 表格 正式 汇报",
            "表头加斑马纹，最稳妥的排法",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Rank, "table", 7.0, maxPoints: 8);
        Add(list, "r-type", "逐条落下", "rank", "科技 终端 打字机 极客",
            "命令行一条条打印出来，带光标",
            SceneDataShape.Points, SceneMotif.Circuit, SceneBody.Rank, "type", 7.0, maxPoints: 7);
        Add(list, "r-tags", "标签云", "rank", "轻量 标签 云 词云",
            "名字按大小铺满一屏，像词云",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Rank, "tags", 7.0, maxPoints: 8);
        Add(list, "r-badge", "徽章榜", "rank", "游戏 荣誉 徽章 成就",
            "每名一枚圆徽章，名次刻在中间",
            SceneDataShape.Points, SceneMotif.Tape, SceneBody.Rank, "badge", 7.0, maxPoints: 5);
        Add(list, "r-progress", "百分比榜", "rank", "财经 进度 占比 轨道",
            "细轨道加填充条，右侧跟百分比",
            SceneDataShape.Points, SceneMotif.Candles, SceneBody.Rank, "progress", 7.0, maxPoints: 8);
        Add(list, "r-bars", "横条清单", "rank", "商务 横向 清单 紧凑",
            "横向长条，数值压在条内",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Rank, "barsList", 7.0, maxPoints: 7);

        // —— 趋势走势 ——
        Add(list, "l-grid", "折线网格", "trend", "财经 折线 网格 标准 医疗 线条",
            "最标准的网格折线，带一层面积底色",
            SceneDataShape.Series, SceneMotif.Candles, SceneBody.Line, "grid", 8.0);
        // Trend styles all use Series shape, and most pass no maxPoints, which leaves MaxPoints at
        // 0.
        Add(list, "l-mountain", "山体剪影", "trend", "电影 山脊 剪影 大气",
            "数据化成山，脊线上有一排细密刻度",
            SceneDataShape.Series, SceneMotif.Starfield, SceneBody.Line, "mountain", 8.6);
        Add(list, "l-area", "面积堆叠", "trend", "财经 面积 占比 累计",
            "多条面积一层层叠上去，看结构变化",
            SceneDataShape.Series, SceneMotif.None, SceneBody.Line, "area", 8.0);
        Add(list, "l-step", "阶梯走势", "trend", "商务 阶梯 离散 突变 线条",
            "只走直角，专治阶段性跳变",
            SceneDataShape.Series, SceneMotif.Blueprint, SceneBody.Line, "step", 8.0);
        Add(list, "l-spiral", "螺旋时间", "trend", "科幻 螺旋 时间 深度 炫酷",
            "时间绕成螺旋，越往外离现在越近",
            SceneDataShape.Series, SceneMotif.Orbits, SceneBody.Line, "spiral", 9.0);
        Add(list, "l-radar", "雷达对比", "trend", "体育 雷达 多维 能力",
            "多边形雷达，两组数据套在一起",
            SceneDataShape.Series, SceneMotif.Circuit, SceneBody.Line, "radar", 8.0);
        Add(list, "l-ring", "环形时间", "trend", "教育 环形 周期 一年",
            "一年绕一圈，用回环的方式读时间",
            SceneDataShape.Series, SceneMotif.Dots, SceneBody.Line, "ringTime", 8.4);
        Add(list, "l-spark", "火花线阵列", "trend", "财经 迷你 多序列 面板",
            "每行一条小火花线，末尾带最新值",
            SceneDataShape.Series, SceneMotif.Candles, SceneBody.Line, "spark", 8.0);
        // The explicit maxPoints of 2 wins over the shape rule in Add, so this Series style stores
        // MaxPoints 2, not 0.
        Add(list, "l-dual", "双轴分离", "trend", "财经 双轴 对照 量纲",
            "左轴画线、右轴画柱，两种量纲并存",
            SceneDataShape.Series, SceneMotif.None, SceneBody.Line, "dual", 8.6, maxPoints: 2);
        Add(list, "l-small", "年份小卡", "trend", "教育 小图 矩阵 逐年",
            "每年一张小卡，大数字加同比箭头",
            SceneDataShape.Series, SceneMotif.Notebook, SceneBody.Line, "small", 8.0);
        Add(list, "l-beam", "光束射线", "trend", "科幻 射线 发光 舞台 炫酷",
            "光束从底部射出，串成一条曲线",
            SceneDataShape.Series, SceneMotif.Rays, SceneBody.Line, "beam", 8.0);
        Add(list, "l-polar", "极坐标曲线", "trend", "科技 极坐标 环形 数学",
            "极坐标下画曲线，首尾自然闭合",
            SceneDataShape.Series, SceneMotif.Orbits, SceneBody.Line, "polar", 8.6);
        Add(list, "l-timeline", "节点时间轴", "trend", "教育 时间轴 节点 叙事",
            "一年一个节点，连成一条细轴",
            SceneDataShape.Series, SceneMotif.Dots, SceneBody.Line, "timeline", 8.0);
        Add(list, "l-candle", "K线走势", "trend", "财经 K线 交易 盘面",
            "相邻值当开盘收盘，画成蜡烛",
            SceneDataShape.Series, SceneMotif.Candles, SceneBody.Line, "candle", 8.0);
        Add(list, "l-contour", "等高线地形", "trend", "科技 等高线 地形 工程 线条",
            "同一条线反复外扩，像一张地形图",
            SceneDataShape.Series, SceneMotif.Blueprint, SceneBody.Line, "contour", 8.6);
        Add(list, "l-slope", "斜率对比", "trend", "商务 起终 斜率 对照",
            "只画首尾两端，看谁在超车",
            SceneDataShape.Series, SceneMotif.None, SceneBody.Line, "slope", 7.2);
        Add(list, "l-waterfall", "趋势瀑布", "trend", "财经 瀑布 累计 桥",
            "按年累加，每个台阶是一年的增量",
            SceneDataShape.Series, SceneMotif.Grid, SceneBody.Line, "waterfall", 8.0);
        Add(list, "l-horizon", "地平线曲线", "trend", "电影 极简 地平线 氛围",
            "只留一条发光线和地平线，其余留白",
            SceneDataShape.Series, SceneMotif.Horizon, SceneBody.Line, "horizon", 8.0);

        // —— 数字聚焦：一个数字撑起一页 ——
        Add(list, "n-gauge", "仪表盘", "number", "工业 仪表 刻度 驾驶舱",
            "半圆仪表配指针，像在看一块表盘",
            SceneDataShape.Number, SceneMotif.Scanlines, SceneBody.Number, "gauge", 5.0);
        // Number styles never pass maxPoints, so Add stores MaxPoints 0 for every one of them.
        Add(list, "n-flip", "翻牌数字", "number", "财经 翻牌 机械 交易所",
            "分格翻牌，中缝把数字切成上下两半",
            SceneDataShape.Number, SceneMotif.Grid, SceneBody.Number, "flip", 5.0);
        Add(list, "n-halo", "光晕巨数", "number", "科技 发光 巨字 冲击 炫酷",
            "数字背后一圈光晕，字大得压满屏",
            SceneDataShape.Number, SceneMotif.Rays, SceneBody.Number, "halo", 4.8);
        Add(list, "n-split", "分格数字", "number", "科幻 HUD 分段 科幻",
            "数字切成几段，四角挂满读数",
            SceneDataShape.Number, SceneMotif.Orbits, SceneBody.Number, "split", 4.8);
        Add(list, "n-ticker", "跑马数字", "number", "财经 跑马 行情 直播",
            "上下两条行情带，中间是主角数字",
            SceneDataShape.Number, SceneMotif.Candles, SceneBody.Number, "ticker", 4.6);
        Add(list, "n-stamp", "印章数字", "number", "人文 印章 落款 中式",
            "红色印章圈住数字，边上还有墨点",
            SceneDataShape.Number, SceneMotif.Notebook, SceneBody.Number, "stamp", 4.6);
        Add(list, "n-dual", "双数对照", "number", "商务 对照 双数 比较",
            "两个数字并排，中间一条分隔线",
            SceneDataShape.Number, SceneMotif.None, SceneBody.Number, "dual", 5.2);
        Add(list, "n-pillar", "光柱数字", "number", "科幻 光柱 竖排 未来",
            "一根光柱顶住数字，上下都是刻度",
            SceneDataShape.Number, SceneMotif.Horizon, SceneBody.Number, "pillar", 5.0);
        Add(list, "n-matrix", "数字矩阵", "number", "科幻 游戏 矩阵 雨 炫酷",
            "背景是落下的数字，主角压在正中",
            SceneDataShape.Number, SceneMotif.Pixels, SceneBody.Number, "matrix", 5.0);
        Add(list, "n-cell", "单元格", "number", "教育 表格 公式 板书",
            "像表格里被选中的一格，旁边是公式",
            SceneDataShape.Number, SceneMotif.Notebook, SceneBody.Number, "cell", 4.8);
        Add(list, "n-thermo", "温度计", "number", "医疗 温度 量筒 刻度",
            "一根竖直量筒，液面停在数值处",
            SceneDataShape.Number, SceneMotif.Medical, SceneBody.Number, "thermo", 5.0);
        Add(list, "n-signal", "信号强度", "number", "科技 信号 阶梯 覆盖",
            "五格信号条按数值点亮，像测网速",
            SceneDataShape.Number, SceneMotif.Grid, SceneBody.Number, "signal", 4.6);
        Add(list, "n-outline", "描边空心", "number", "极简 描边 大字 冷酷 线条",
            "只留字的外轮廓，空心得很有态度",
            SceneDataShape.Number, SceneMotif.Dots, SceneBody.Number, "outline", 4.6);
        Add(list, "n-target", "靶心命中", "number", "体育 靶心 命中 精准",
            "同心靶环加十字线，数字落在靶心",
            SceneDataShape.Number, SceneMotif.Rays, SceneBody.Number, "target", 5.0);

        // —— 关系结构：网络、层级、桑基、同心圆 ——
        Add(list, "s-network", "节点网络", "structure", "科技 网络 关系 拓扑 医疗 炫酷",
            "中心节点牵着四周，连成一张网",
            SceneDataShape.Points, SceneMotif.Circuit, SceneBody.Structure, "network", 7.0, maxPoints: 7);
        // Structure styles all take Points input, capped between 3 (venn) and 8 (matrixGrid).
        Add(list, "s-sankey", "桑基流向", "structure", "财经 流向 分配 迁移",
            "左边分散、右边汇合，缎带越宽量越大",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Structure, "sankey", 7.6, maxPoints: 6);
        Add(list, "s-tree", "组织树", "structure", "商务 层级 树 组织",
            "根在上、叶在下，直角折线连起来",
            SceneDataShape.Points, SceneMotif.Grid, SceneBody.Structure, "tree", 7.0, maxPoints: 6);
        Add(list, "s-concentric", "同心圆", "structure", "科幻 同心 层级 嵌套",
            "一圈套一圈，越里面越是核心",
            SceneDataShape.Points, SceneMotif.Orbits, SceneBody.Structure, "concentric", 7.0, maxPoints: 5);
        Add(list, "s-venn", "交叠圈", "structure", "教育 交叠 共识 集合",
            "两个圆交出一块，那里才是共识",
            SceneDataShape.Points, SceneMotif.Dots, SceneBody.Structure, "venn", 6.5, maxPoints: 3);
        Add(list, "s-matrix", "方格热力", "structure", "科技 游戏 矩阵 热力",
            "一格一个强度，颜色深浅就是数值",
            SceneDataShape.Points, SceneMotif.Grid, SceneBody.Structure, "matrixGrid", 7.0, maxPoints: 8);
        Add(list, "s-funnel", "漏斗转化", "structure", "商务 漏斗 转化 流失",
            "一层层收窄，看每一步漏掉多少",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Structure, "funnel", 6.8, maxPoints: 6);
        Add(list, "s-pyramid", "金字塔", "structure", "教育 层级 金字塔 结构",
            "从塔尖到塔基，层级一目了然",
            SceneDataShape.Points, SceneMotif.Tape, SceneBody.Structure, "pyramid", 6.8, maxPoints: 5);
        Add(list, "s-quadrant", "四象限", "structure", "商务 象限 定位 战略",
            "两条轴线切出四块，各自归位",
            SceneDataShape.Points, SceneMotif.Grid, SceneBody.Structure, "quadrant", 7.0, maxPoints: 6);
        Add(list, "s-onion", "洋葱分层", "structure", "教育 分层 包裹 拆解",
            "半圆一层层剥开，每层一个名字",
            SceneDataShape.Points, SceneMotif.Halftone, SceneBody.Structure, "onion", 7.0, maxPoints: 5);
        Add(list, "s-chain", "依赖链", "structure", "科技 链路 串联 系统 线条",
            "方块串成一条链，箭头指向下游",
            SceneDataShape.Points, SceneMotif.Blueprint, SceneBody.Structure, "chain", 6.8, maxPoints: 5);
        Add(list, "s-bubble", "气泡分布", "structure", "财经 气泡 规模 散点",
            "气泡大小就是量级，位置天然成簇",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Structure, "bubble", 7.0, maxPoints: 6);

        // —— 流程时间：流程、路径、排期、阶段 ——
        Add(list, "p-arrows", "横向流程", "process", "商务 流程 箭头 步骤 线条",
            "节点从左到右，箭头带出下一步",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Process, "horizontal", 7.0, maxPoints: 5);
        // Process styles also take Points input, with caps from 4 (stageCards) to 6.
        Add(list, "p-vertical", "纵向步骤", "process", "教育 步骤 清单 教程 医疗",
            "竖着一列编号节点，适合讲步骤",
            SceneDataShape.Points, SceneMotif.Grid, SceneBody.Process, "vertical", 7.0, maxPoints: 5);
        Add(list, "p-gantt", "甘特排期", "process", "商务 排期 进度 项目",
            "一行一道工序，条越长工期越久",
            SceneDataShape.Points, SceneMotif.None, SceneBody.Process, "gantt", 7.5, maxPoints: 6);
        Add(list, "p-milestone", "里程碑", "process", "商务 里程碑 时间 节点",
            "一条时间轴，上下交错挂着节点",
            SceneDataShape.Points, SceneMotif.Dots, SceneBody.Process, "milestone", 7.0, maxPoints: 6);
        Add(list, "p-cycle", "循环闭环", "process", "科技 循环 闭环 飞轮",
            "首尾相接成一圈，箭头指出方向",
            SceneDataShape.Points, SceneMotif.Orbits, SceneBody.Process, "cycle", 7.5, maxPoints: 5);
        Add(list, "p-branch", "分支决策", "process", "科技 游戏 分支 判断",
            "一个起点分叉成几条路，各自有去向",
            SceneDataShape.Points, SceneMotif.Blueprint, SceneBody.Process, "branch", 7.0, maxPoints: 5);
        Add(list, "p-subway", "路线图", "process", "教育 线路 站点 交通 线条",
            "折线串起一串站点，像一张地铁图",
            SceneDataShape.Points, SceneMotif.Grid, SceneBody.Process, "subway", 7.5, maxPoints: 6);
        Add(list, "p-climb", "攀登", "process", "体育 攀爬 目标 突破",
            "阶梯往上，顶上插一面旗",
            SceneDataShape.Points, SceneMotif.Rays, SceneBody.Process, "climb", 7.0, maxPoints: 5);
        Add(list, "p-arch", "拱形阶段", "process", "建筑 拱形 递进 工程",
            "柱子沿一段拱排开，抬出进程感",
            SceneDataShape.Points, SceneMotif.Blueprint, SceneBody.Process, "arch", 7.0, maxPoints: 5);
        Add(list, "p-stage", "阶段卡片", "process", "轻量 卡片 阶段 步骤",
            "一张卡一个阶段，箭头顶在卡角",
            SceneDataShape.Points, SceneMotif.Halftone, SceneBody.Process, "stageCards", 7.0, maxPoints: 4);
        Add(list, "p-sweep", "雷达扫描", "process", "科幻 游戏 扫描 追踪 炫酷",
            "扫描线转过一圈，目标逐个亮起",
            SceneDataShape.Points, SceneMotif.Orbits, SceneBody.Process, "sweep", 6.8, maxPoints: 5);
        Add(list, "p-thread", "时间线索", "process", "人文 线索 叙事 手记 医疗",
            "一条线穿过整屏，事情串在线上",
            SceneDataShape.Points, SceneMotif.Notebook, SceneBody.Process, "thread", 7.5, maxPoints: 5);

        // The returned list keeps insertion order, which fixes the order of All, the grouping
        // order in DescribeForPrompt and the id order listed by PromptShapeTable.
        return list;
    }

    /// <summary>
    /// An explicit positive maxPoints is stored as given. Otherwise Points styles default to 6 and
    /// every other shape to 0. For example, t-hero (None) gets 0, c-dual (Series) gets 0, and
    /// l-dual (Series, maxPoints 2) gets 2. Tags split on spaces and tabs with empty entries
    /// dropped, so "科技 蓝图 线条 线框 炫酷" yields five tags.
    /// </summary>
    private static void Add(List<SceneStyleDescriptor> list, string id, string name, string category,
        string tags, string description, SceneDataShape shape, SceneMotif motif, SceneBody body,
        string variant, double seconds, int maxPoints = 0)
    {
        list.Add(new SceneStyleDescriptor
        {
            Id = id,
            Name = name,
            CategoryId = category,
            Description = description,
            Shape = shape,
            Motif = motif,
            Body = body,
            Variant = variant,
            Tags = tags.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries),
            Seconds = seconds,
            MaxPoints = maxPoints > 0 ? maxPoints : (shape == SceneDataShape.Points ? 6 : 0)
        });
    }

    /// <summary>
    /// Shape is picked by id: "title" gives None, "ridge" gives Series, "stat" gives Number, and
    /// anything else, such as "bars" or "rank", gives Points. Motif is always None, Body is always
    /// Legacy and Variant repeats the id. MaxPoints is 8 for "rank" and 6 for all others, so even
    /// the text-only legacy title reports 6, unlike the new openers, which report 0.
    /// </summary>
    private static void Legacy(List<SceneStyleDescriptor> list, string id, string name, string category,
        string tags, string description, double seconds)
    {
        list.Add(new SceneStyleDescriptor
        {
            Id = id,
            Name = name,
            CategoryId = category,
            Description = description,
            Shape = id switch { "title" => SceneDataShape.None, "ridge" => SceneDataShape.Series, "stat" => SceneDataShape.Number, _ => SceneDataShape.Points },
            Motif = SceneMotif.None,
            Body = SceneBody.Legacy,
            Variant = id,
            Tags = tags.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries),
            Seconds = seconds,
            MaxPoints = id == "rank" ? 8 : 6
        });
    }

    /// <summary>
    /// The match ignores case, so "Compare" counts the same as "compare". An unknown or null id
    /// matches nothing and returns 0.
    /// </summary>
    public static int CountInCategory(string categoryId)
    {
        return All.Count(s => string.Equals(s.CategoryId, categoryId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Because this goes through Get, an unknown or blank style id resolves to the legacy title and
    /// returns the "open" category instead of null. Null comes back only when a descriptor's
    /// CategoryId has no exact, case-sensitive match in Categories.
    /// </summary>
    public static SceneStyleCategory? CategoryOf(string styleId)
    {
        var d = Get(styleId);
        return Categories.FirstOrDefault(c => c.Id == d.CategoryId);
    }

    /// <summary>
    /// The fixed fallback name is used only when CategoryOf returns null. Unknown style ids already
    /// resolve to the title's category inside Get, so they never reach it.
    /// </summary>
    public static string CategoryNameOf(string styleId)
    {
        return CategoryOf(styleId)?.Name ?? "其它";
    }

    /// <summary>
    /// Matching trims the input and ignores case, so " C-Wire " finds c-wire. Null, blank or
    /// unmatched ids return All[0], the legacy "title" card, rather than null or an exception, so
    /// callers cannot tell a miss from a real "title" request.
    /// </summary>
    public static SceneStyleDescriptor Get(string styleId)
    {
        if (!string.IsNullOrWhiteSpace(styleId))
        {
            var hit = All.FirstOrDefault(s =>
                string.Equals(s.Id, styleId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hit != null)
                return hit;
        }
        return All[0];
    }

    /// <summary>
    /// The out value is set to All[0] before any early return, so a failed lookup still hands back
    /// the same fallback Get would give. The matching rules are the same as in Get, and only the
    /// bool reports whether the id was actually found.
    /// </summary>
    public static bool TryGet(string styleId, out SceneStyleDescriptor descriptor)
    {
        descriptor = All[0];
        if (string.IsNullOrWhiteSpace(styleId))
            return false;
        var hit = All.FirstOrDefault(s =>
            string.Equals(s.Id, styleId.Trim(), StringComparison.OrdinalIgnoreCase));
        if (hit == null)
            return false;
        descriptor = hit;
        return true;
    }

    /// <summary>
    /// This and the wrappers below share Get's fallback. For example, NameOf("nope") gives the
    /// title card's name, MaxPointsOf("nope") gives 6 and DefaultSecondsOf("nope") gives 3.6.
    /// </summary>
    public static string NameOf(string styleId)
    {
        return Get(styleId).Name;
    }

    public static SceneDataShape ShapeOf(string styleId)
    {
        return Get(styleId).Shape;
    }

    public static int MaxPointsOf(string styleId)
    {
        return Get(styleId).MaxPoints;
    }

    public static double DefaultSecondsOf(string styleId)
    {
        return Get(styleId).Seconds;
    }

    /// <summary>
    /// A blank query returns All itself rather than a filtered copy. Otherwise every word must
    /// match the same style (AND, not OR), and the match test is delegated to the descriptor's
    /// Matches method.
    /// </summary>
    public static IReadOnlyList<SceneStyleDescriptor> Search(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return All;
        // The query splits on spaces, tabs, full-width commas and enumeration commas. A query made
        // only of separators leaves no words, and words.All is then true for every style, so a
        // copy of the whole catalogue comes back.
        var words = query.Split([' ', '\t', '，', '、'], StringSplitOptions.RemoveEmptyEntries);
        return All.Where(s => words.All(w => s.Matches(w))).ToList();
    }

    // 给提示词看的清单：按画面主体分组列出 id(名称)。
    public static string DescribeForPrompt(SceneDataShape shape)
    {
        var sb = new StringBuilder();
        foreach (var group in All.Where(s => s.Shape == shape).GroupBy(s => s.Body))
        {
            sb.Append("- ");
            sb.Append(string.Join("、", group.Select(s => s.Id + "(" + s.Name + ")")));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    // 给提示词看的数据形状说明：每种形状列出画风与字段要求。
    public static string PromptShapeTable()
    {
        var sb = new StringBuilder();
        // The local function writes into the enclosing StringBuilder, so calling it appends two
        // lines to the result: the titled id list and the field rules for that shape.
        void Section(string title, string rules, SceneDataShape shape)
        {
            var ids = All.Where(s => s.Shape == shape).Select(s => s.Id).ToList();
            sb.AppendLine($"- {title}（{ids.Count}）：{string.Join("、", ids)}");
            sb.AppendLine($"  字段：{rules}");
        }

        // The rule texts name the JSON fields the generator is told to produce, such as heading,
        // caption, bigNumber, bigLabel, points, years, series and unit. Code that reads the
        // generated data depends on these names, so they must change together.
        Section("只放文案", "heading 大字、caption 一句话；不要数据", SceneDataShape.None);
        Section("一个数字", "bigNumber（可带 % 或小数）、bigLabel（必须带单位）、heading、caption", SceneDataShape.Number);
        // For Points data, values come sorted from largest to smallest. The item count defaults to
        // between 4 and 6 when no count is given, even though some styles' MaxPoints allow as many
        // as 8.
        Section("类目 + 数值", "points 数组 [{\"name\":\"类目\",\"value\":数字}]，从大到小；数量取 count，未指定时 4~6 个；unit 单位", SceneDataShape.Points);
        // For Series data, every values array must be as long as years. For example, five years
        // need five numbers in each of the one or two series.
        Section("年份 + 序列", "years 字符串数组（4~8 个）、series 数组（1~2 组 {\"name\":\"序列名\",\"values\":[数字…]}，长度必须等于 years）、unit 单位", SceneDataShape.Series);
        return sb.ToString();
    }

    /// <summary>
    /// The tokens are the lowercase shape names the prompt side expects. Any shape outside the
    /// three named cases maps to "series". An unknown style id goes through Get to the legacy
    /// title, whose shape is None, so it yields "none".
    /// </summary>
    public static string PromptShapeOf(string styleId)
    {
        return ShapeOf(styleId) switch
        {
            SceneDataShape.None => "none",
            SceneDataShape.Number => "number",
            SceneDataShape.Points => "points",
            _ => "series"
        };
    }
}
