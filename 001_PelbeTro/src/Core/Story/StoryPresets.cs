/*
 * Builds the bundled sample storyboards and converts storyboards to and from JSON. Create maps a
 * preset id to one of four private factory methods, and each call returns a newly constructed
 * StoryboardSpec, so callers can edit the result without affecting later calls. Catalog lists the
 * ids with a display title and description for a picker, and the chosen id is then passed to
 * Create. ToJson writes indented JSON and TryParse reads it back, returning null instead of
 * throwing for blank, malformed or scene-less input.
 */
using Newtonsoft.Json;

namespace PelbeTro.Core.Story;

/// <summary>分镜预设与序列化。</summary>
public static class StoryPresets
{
    /// <summary>
    /// Any id not matched below falls to the default arm, so "ai-landscape", unknown ids, empty
    /// strings and null all return the AI landscape preset, and an unrecognized id never throws.
    /// </summary>
    public static StoryboardSpec Create(string id)
        => id switch
        {
            "ev-market" => CreateEv(),
            "county" => CreateCounty(),
            "showcase" => CreateShowcase(),
            _ => CreateAiLandscape()
        };

    /// <summary>
    /// This is the only preset that sets Width, Height and Fps explicitly, to 1920×1080 at 30. Each
    /// scene kind fills different fields: Points for bars and rank, Years plus Series for ridge,
    /// and BigNumber with BigLabel for stat.
    /// </summary>
    private static StoryboardSpec CreateAiLandscape() => new()
    {
        Title = "AI 版图的三层楼",
        Subtitle = "示例分镜 · 示意数据",
        Style = "night-tech",
        Width = 1920,
        Height = 1080,
        Fps = 30,
        Scenes =
        [
            new StorySceneSpec
            {
                // Ridge data pairs Years with Series values one to one; below, eight years carry
                // eight investment values running from 300 to 1610.
                Kind = "title", Heading = "AI 版图的三层楼",
                Caption = "有人盖楼，有人借地基，有人只画了图纸", Seconds = 4.2
            },
            new StorySceneSpec
            {
                Kind = "bars", Heading = "各国 AI 论文占比", Unit = "%",
                Caption = "中美两国，贡献了全球一半以上的论文", Seconds = 7.0,
                Points =
                [
                    new("中国", 28.6), new("美国", 24.1), new("欧盟", 17.3),
                    new("印度", 8.9), new("日本", 4.2), new("韩国", 3.6)
                ]
            },
            new StorySceneSpec
            {
                Kind = "ridge", Heading = "全球 AI 投资额", Unit = "亿美元",
                Caption = "七年时间，投资规模翻了五倍", Seconds = 8.5,
                Years = ["2018", "2019", "2020", "2021", "2022", "2023", "2024", "2025"],
                Series =
                [
                    new("投资额", [300, 380, 470, 720, 900, 1120, 1360, 1610])
                ]
            },
            new StorySceneSpec
            {
                Kind = "rank", Heading = "AI 企业数量", Unit = "家",
                Caption = "数量不等于能力，但没有数量就没有生态", Seconds = 7.0,
                Points =
                [
                    new("美国", 12800), new("中国", 4600), new("英国", 1900), new("印度", 1500),
                    new("德国", 900), new("以色列", 800), new("法国", 700), new("日本", 620)
                ]
            },
            new StorySceneSpec
            {
                Kind = "stat", Heading = "全球 AI 战略",
                BigNumber = "67", BigLabel = "个国家发布了自己的 AI 战略",
                Caption = "真正的竞争，不在榜单上", Seconds = 5.0
            },
            new StorySceneSpec
            {
                Kind = "title", Heading = "数据会说话，但要看谁在听",
                Caption = "—— 糯包谷创作台 · 分镜样片", Seconds = 3.6
            }
        ]
    };

    /// <summary>
    /// Sets no Width, Height or Fps, so the spec keeps whatever StoryboardSpec initializes for
    /// them. The scenes follow the same order as the other presets: title, charts, stat, then a
    /// closing title.
    /// </summary>
    private static StoryboardSpec CreateEv() => new()
    {
        Title = "一年卖出 1280 万辆",
        Subtitle = "示例分镜 · 示意数据",
        Style = "bright-biz",
        Scenes =
        [
            new StorySceneSpec
            {
                // The opening heading repeats Title, and the stat scene's BigNumber "1280" matches
                // it. All three are separate strings, so changing the figure means editing each
                // place by hand.
                Kind = "title", Heading = "一年卖出 1280 万辆",
                Caption = "新能源车的牌桌，已经换了坐次", Seconds = 3.8
            },
            new StorySceneSpec
            {
                Kind = "bars", Heading = "国内品牌市场份额", Unit = "%",
                Caption = "头部的份额，比想象中更集中", Seconds = 6.5,
                Points =
                [
                    new("比亚迪", 33.2), new("特斯拉", 11.8), new("吉利", 7.4),
                    new("五菱", 6.1), new("理想", 4.8), new("蔚来", 3.2)
                ]
            },
            new StorySceneSpec
            {
                Kind = "rank", Heading = "出口量排名", Unit = "万辆",
                Caption = "出口，成了第二条增长曲线", Seconds = 6.5,
                Points =
                [
                    new("比利时", 62), new("巴西", 48), new("英国", 41),
                    new("泰国", 36), new("澳大利亚", 29), new("西班牙", 24)
                ]
            },
            new StorySceneSpec
            {
                Kind = "stat", Heading = "全年销量",
                BigNumber = "1280", BigLabel = "万辆 · 全年新能源乘用车销量",
                Caption = "每卖出四辆车，就有一辆是新能源", Seconds = 4.8
            },
            new StorySceneSpec
            {
                Kind = "title", Heading = "价格战之后，拼的是体系",
                Caption = "—— 糯包谷创作台 · 分镜样片", Seconds = 3.4
            }
        ]
    };

    /// <summary>
    /// The ridge scene here has ten Years and ten Series values, keeping the one-value-per-year
    /// pairing used by every yearly scene in these presets.
    /// </summary>
    private static StoryboardSpec CreateCounty() => new()
    {
        Title = "县城人口去哪儿了",
        Subtitle = "示例分镜 · 示意数据",
        Style = "paper-ink",
        Scenes =
        [
            new StorySceneSpec
            {
                // The ridge values are fractional (8.9 down to 8.15) while the bars scene uses
                // whole numbers. Both Points and Series accept doubles, so either form works.
                Kind = "title", Heading = "县城，正在消失还是重生？",
                Caption = "十年之间，一批县城换了活法", Seconds = 4.0
            },
            new StorySceneSpec
            {
                Kind = "ridge", Heading = "县域常住人口", Unit = "亿人",
                Caption = "总量在降，但降幅正在收窄", Seconds = 8.0,
                Years = ["2015", "2016", "2017", "2018", "2019", "2020", "2021", "2022", "2023", "2024"],
                Series =
                [
                    new("常住人口", [8.9, 8.82, 8.74, 8.65, 8.55, 8.42, 8.30, 8.22, 8.18, 8.15])
                ]
            },
            new StorySceneSpec
            {
                Kind = "bars", Heading = "人口净流入省份", Unit = "万人",
                Caption = "人往哪儿走，钱就往哪儿走", Seconds = 6.5,
                Points =
                [
                    new("广东", 218), new("浙江", 156), new("江苏", 98),
                    new("上海", 64), new("北京", 52), new("福建", 38)
                ]
            },
            new StorySceneSpec
            {
                Kind = "stat", Heading = "县域人口",
                BigNumber = "1.7", BigLabel = "亿人 · 仍在县域生活",
                Caption = "小城的故事，还没有讲完", Seconds = 4.6
            },
            new StorySceneSpec
            {
                Kind = "title", Heading = "不是每座县城都要长成大城市",
                Caption = "—— 糯包谷创作台 · 分镜样片", Seconds = 3.4
            }
        ]
    };

    /// <summary>
    /// Uses prefixed Kind values such as "t-hero" and "c-skyline" instead of the plain kinds used
    /// by the other presets. It also reuses one region dataset across the skyline and podium
    /// scenes, and one yearly series across the mountain and polar scenes.
    /// </summary>
    private static StoryboardSpec CreateShowcase() => new()
    {
        Title = "画面样式巡览",
        Subtitle = "100 个新样式 · 示意数据",
        Style = "night-tech",
        Scenes =
        [
            new StorySceneSpec
            {
                // The podium takes only the first three regions of the skyline data. The mountain
                // and polar scenes hold separate copies of identical Years and values, so editing
                // one leaves the other unchanged.
                Kind = "t-hero", Heading = "同一组数据，可以长成一百种样子",
                Caption = "选对版式，比堆满数字更重要", Seconds = 3.6
            },
            new StorySceneSpec
            {
                Kind = "c-skyline", Heading = "城市天际线", Unit = "亿元",
                Caption = "数值变成楼高，最高的那栋自己说话", Seconds = 5.4,
                Points = [new("华东", 4860), new("华南", 3120), new("华北", 2470), new("西南", 1680), new("华中", 1190), new("东北", 720)]
            },
            new StorySceneSpec
            {
                Kind = "l-mountain", Heading = "山体剪影", Unit = "亿元",
                Caption = "趋势不该只有折线，也可以是一座山", Seconds = 5.6,
                Years = ["2019", "2020", "2021", "2022", "2023", "2024", "2025"],
                Series = [new("规模", [320, 368, 452, 610, 780, 960, 1180])]
            },
            new StorySceneSpec
            {
                Kind = "r-podium", Heading = "领奖台", Unit = "亿元",
                Caption = "前三名值得一个台子", Seconds = 4.8,
                Points = [new("华东", 4860), new("华南", 3120), new("华北", 2470)]
            },
            new StorySceneSpec
            {
                Kind = "n-halo", Heading = "光晕巨数", BigNumber = "68.4%",
                BigLabel = "同比增长 · 连续三年加速", Caption = "一个数字，就够撑起一页", Seconds = 3.8
            },
            new StorySceneSpec
            {
                Kind = "s-sankey", Heading = "桑基流向", Unit = "家",
                Caption = "从各环节汇到总量，宽度就是占比", Seconds = 5.0,
                Points = [new("研发", 86), new("制造", 64), new("渠道", 47), new("服务", 33), new("回收", 18), new("物流", 12)]
            },
            new StorySceneSpec
            {
                Kind = "p-cycle", Heading = "循环闭环", Unit = "周",
                Caption = "转一圈，回到起点再出发", Seconds = 5.0,
                Points = [new("立项", 2), new("设计", 4), new("开发", 7), new("测试", 3), new("上线", 2)]
            },
            new StorySceneSpec
            {
                Kind = "l-polar", Heading = "极坐标玫瑰", Unit = "亿元",
                Caption = "同样七年，换一个圆来看", Seconds = 5.0,
                Years = ["2019", "2020", "2021", "2022", "2023", "2024", "2025"],
                Series = [new("规模", [320, 368, 452, 610, 780, 960, 1180])]
            },
            new StorySceneSpec
            {
                Kind = "t-quote", Heading = "数据不会自己讲故事",
                Caption = "—— 糯包谷创作台 · 分镜样片", Seconds = 3.4
            }
        ]
    };

    /// <summary>
    /// Id is what gets passed to Create; "ai-landscape" has no arm of its own and reaches its
    /// preset through the default. Title and Desc are display text only and Create never reads
    /// them, so the scene counts written in Desc (6, 5, 5, 9) must be kept in step with the
    /// factories by hand.
    /// </summary>
    public static readonly (string Id, string Title, string Desc)[] Catalog =
    [
        ("ai-landscape", "AI 版图三层楼", "暗夜科技 · 6 场 / 约 34 秒"),
        ("ev-market", "新能源车一年", "明亮商务 · 5 场 / 约 28 秒"),
        ("county", "县城人口去哪儿了", "手绘纸感 · 5 场 / 约 30 秒"),
        ("showcase", "画面样式巡览", "新样式样片 · 9 场 / 约 30 秒")
    ];

    /// <summary>
    /// Indented output keeps saved storyboards readable, and TryParse reads the same shape back.
    /// </summary>
    public static string ToJson(StoryboardSpec spec)
        => JsonConvert.SerializeObject(spec, Formatting.Indented);

    /// <summary>
    /// Every failure path returns null, so callers only need a null check.
    /// </summary>
    public static StoryboardSpec? TryParse(string json)
    {
        // Blank or whitespace-only text is rejected before it reaches the parser.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var spec = JsonConvert.DeserializeObject<StoryboardSpec>(json);
            // A spec with no scenes counts as invalid, so a loaded storyboard always has at least
            // one scene. A null Scenes list would throw here and also end in null through the
            // catch.
            if (spec is null || spec.Scenes.Count == 0) return null;
            // Normalize runs only on specs that passed the checks above, and any exception it
            // throws also yields null.
            spec.Normalize();
            return spec;
        }
        catch
        {
            // Malformed JSON or a type mismatch from the deserializer ends up here.
            return null;
        }
    }
}
