/*
 * Builds a one-scene 1920×1080, 30 fps storyboard that previews a single scene style with fixed
 * sample content chosen from the descriptor's data shape, category and variant. For creates and
 * normalizes the storyboard. SceneOf picks content per shape and hands point- and series-shaped
 * styles to FillPoints and FillSeries, which write straight into the scene's Points, Series,
 * Years, Unit and Heading.
 */
namespace PelbeTro.Core.Story;

/// <summary>
/// 为单个风格构造一份最小的预览规格：每种数据形态各一个样本场景。
///
/// 风格本身是不接触数据的——它只消费留白器已经产出的世界。
/// 预览因此也必须走同一条数据通路，否则“预览成功”就只证明了形状，
/// 从不证明它能承接真实内容。这里给的数字是固定的占位数据，
/// 目的只有一个：把每种形态压到它最容易挤爆的位置上看一眼。
/// </summary>
public static class SceneStyleSample
{
    /// <summary>
    /// styleId only labels the storyboard; the scene content depends on the descriptor alone, so
    /// one descriptor previews the same data under every style id.
    /// </summary>
    public static StoryboardSpec For(SceneStyleDescriptor descriptor, string styleId = "night-tech")
    {
        var story = new StoryboardSpec
        {
            Title = "样式预览",
            Subtitle = string.Empty,
            Style = styleId,
            Width = 1920,
            Height = 1080,
            Fps = 30
        };
        story.Scenes = [SceneOf(descriptor)];
        // Normalize is called only once Scenes holds the sample scene, so it works on the finished
        // storyboard.
        story.Normalize();
        return story;
    }

    public static StorySceneSpec SceneOf(SceneStyleDescriptor descriptor)
    {
        var scene = new StorySceneSpec
        {
            Kind = descriptor.Id,
            Topic = "样式预览",
        };

        // A shape outside these four cases falls through with only Kind and Topic set, so the
        // scene carries no heading, caption or data.
        switch (descriptor.Shape)
        {
            case SceneDataShape.None:
                scene.Heading = "数据会说话";
                scene.Caption = "但要看谁在听";
                break;
            case SceneDataShape.Number:
                scene.Heading = "全年规模";
                scene.BigNumber = "68.4%";
                scene.BigLabel = "同比增长 · 连续三年加速";
                scene.Caption = "增速回来了，结构也变了";
                break;
            case SceneDataShape.Points:
                FillPoints(scene, descriptor);
                break;
            case SceneDataShape.Series:
                FillSeries(scene, descriptor);
                break;
        }
        return scene;
    }

    private static void FillPoints(StorySceneSpec scene, SceneStyleDescriptor descriptor)
    {
        (string name, double value)[] data;
        // CategoryId picks the sample set; any unlisted category, null included, gets the regional
        // share data in percent.
        switch (descriptor.CategoryId)
        {
            case "rank":
                scene.Heading = "区域规模排名";
                scene.Unit = "亿元";
                data = [
                    ("华东", 4860), ("华南", 3120), ("华北", 2470), ("西南", 1680),
                    ("华中", 1190), ("东北", 720), ("西北", 460), ("港澳台", 210)];
                break;
            case "structure":
                scene.Heading = "产业链构成";
                scene.Unit = "家";
                data = [
                    ("研发", 86), ("制造", 64), ("渠道", 47), ("服务", 33),
                    ("回收", 18), ("物流", 12)];
                break;
            case "process":
                scene.Heading = "从立项到上线";
                scene.Unit = "周";
                data = [
                    ("立项", 2), ("设计", 4), ("开发", 7), ("测试", 3),
                    ("上线", 2), ("复盘", 1)];
                break;
            default:
                scene.Heading = "各区域占比";
                scene.Unit = "%";
                data = [
                    ("华东", 32.6), ("华南", 24.1), ("华北", 17.3),
                    ("西南", 11.8), ("华中", 8.4), ("东北", 5.2)];
                break;
        }

        // The stack variant replaces the data and unit whatever the category, but keeps the
        // heading the category chose. A rank category with the stack variant shows the ranking
        // heading over four percentage parts that sum to 100.
        if (descriptor.Shape == SceneDataShape.Points && descriptor.Variant == "stack")
        {
            scene.Unit = "%";
            data = [
                ("核心业务", 42), ("成长业务", 27), ("新兴业务", 18), ("其他", 13)];
        }

        // Points are appended in the order listed, which is the order the style receives them.
        foreach (var (name, value) in data)
            scene.Points.Add(new StoryPoint(name, value));
    }

    private static void FillSeries(StorySceneSpec scene, SceneStyleDescriptor descriptor)
    {
        scene.Heading = "七年的增长曲线";
        scene.Unit = "亿元";
        scene.Years = ["2019", "2020", "2021", "2022", "2023", "2024", "2025"];

        // Each series holds seven values, one per entry in Years. The radar variant keeps the
        // growth heading but switches Unit.
        switch (descriptor.Variant)
        {
            case "dual":
                scene.Series.Add(new StorySeries("营收", [320, 368, 452, 610, 780, 960, 1180]));
                scene.Series.Add(new StorySeries("利润", [42, 58, 76, 92, 118, 146, 181]));
                scene.Heading = "营收与利润";
                break;
            case "radar":
                scene.Series.Add(new StorySeries("今年", [78, 86, 64, 92, 71, 58, 83]));
                scene.Series.Add(new StorySeries("去年", [62, 74, 58, 80, 66, 62, 70]));
                scene.Unit = "分";
                break;
            default:
                scene.Series.Add(new StorySeries("规模", [320, 368, 452, 610, 780, 960, 1180]));
                break;
        }
        // The caption is set after the switch, so every variant shares it. It matches the
        // single-series data, which grows from 320 to 1180, about 3.7 times.
        scene.Caption = "七年时间，规模翻了将近四倍";
    }
}
