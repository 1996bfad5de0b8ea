/*
 * Turns a one-line request into a storyboard in two stages. PlanAsync asks the chat service to
 * pick one of three preset skeletons and rewrite its copy. TryParse validates that reply and Apply
 * lays it over a fresh StoryPresets skeleton; if either step fails, GuessPreset chooses a skeleton
 * by keyword instead. FillAsync later sends BuildFillPrompt for an existing framework, and
 * ApplyFillJson writes headings, captions and chart data back into that same framework by scene
 * index. ParseRequestedCount is used both when building the fill prompt and when trimming the
 * returned points, so the prompt and the trimming agree on the same item count.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using PelbeTro.Service.AI;

namespace PelbeTro.Core.Story;

public static class StoryPlanner
{
    /// <summary>给 AI 的提示词：只让它选骨架、改写文案，不让它编数字。</summary>
    public static string BuildPrompt(string instruction)
    {
        var sb = new StringBuilder();
        sb.AppendLine("你是数据叙事短片的编剧。根据用户的一句话，从下面三个剧本骨架里选最贴近的一个，并改写文案。");
        sb.AppendLine("骨架：");
        // The ids listed here must match StoryPresets.Catalog, because TryParse rejects any other
        // id. The scene counts tell the model how many scenes to return, and Apply pairs the
        // returned scenes with the preset's scenes by position.
        sb.AppendLine("- ai-landscape（6 场）：开场标题 / 各国 AI 论文占比（对比柱）/ 全球 AI 投资额（趋势）/ AI 企业数量（排名）/ 67 个国家发布战略（大数字）/ 结尾标题");
        sb.AppendLine("- ev-market（5 场）：开场标题 / 国内品牌市场份额（对比柱）/ 出口量排名（排名）/ 全年销量（大数字）/ 结尾标题");
        sb.AppendLine("- county（5 场）：开场标题 / 县域常住人口（趋势）/ 人口净流入省份（对比柱）/ 县域人口总量（大数字）/ 结尾标题");
        sb.AppendLine("只输出 JSON，不要解释，不要代码块：");
        sb.AppendLine("{\"preset\":\"骨架id\",\"title\":\"整片标题，不超过 16 字\",\"subtitle\":\"副标题，不超过 24 字\",\"scenes\":[{\"heading\":\"本场标题\",\"caption\":\"本场一句话字幕，不超过 22 字\"}]}");
        sb.AppendLine("规则：");
        sb.AppendLine("1. scenes 的数量必须与所选骨架一致，顺序一致，不能增删。");
        sb.AppendLine("2. 不要写具体统计数字（数字由数据层负责），可以写定性描述。");
        sb.AppendLine("3. 每一场都要有 heading 和 caption，caption 要是完整的一句话。");
        // The user's sentence is appended verbatim as the last rule line, after all the fixed
        // instructions.
        sb.AppendLine($"4. 用户输入：{instruction}");
        return sb.ToString();
    }

    /// <summary>生成分镜框架。AI 可用就让它起标题和每场文案，不可用就走关键词 + 原始骨架。</summary>
    public static async System.Threading.Tasks.Task<StoryboardSpec?> PlanAsync(IAIChatService? ai, string instruction, Action<string>? log = null)
    {
        StoryboardSpec? spec = null;
        // The model is tried only when there is both a non-blank instruction and a service;
        // otherwise control goes straight to the keyword path.
        if (!string.IsNullOrWhiteSpace(instruction) && ai != null)
        {
            try
            {
                // Because of ConfigureAwait(false), the log callbacks after this await may run on
                // a thread-pool thread rather than the caller's thread.
                var raw = await ai.SendMessageAsync(BuildPrompt(instruction), null).ConfigureAwait(false);
                var plan = TryParse(raw);
                if (plan != null)
                {
                    spec = Apply(plan);
                    log?.Invoke("模型生成分镜文案成功");
                }
                else
                {
                    log?.Invoke("模型输出无法解析，改用关键词选骨架");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the AI call is caught and logged here, so it never escapes;
                // the method then falls through to the keyword path below.
                log?.Invoke($"模型不可用，改用关键词选骨架：{ex.Message}");
            }
        }

        if (spec == null)
        {
            spec = StoryPresets.Create(GuessPreset(instruction));
        }

        // Apply has already marked its subtitle; this line covers the keyword path, where a blank
        // preset subtitle becomes the illustrative-data label.
        spec.Subtitle = string.IsNullOrWhiteSpace(spec.Subtitle) ? "示意数据" : spec.Subtitle;
        return spec;
    }

    public static string BuildFillPrompt(StoryboardSpec framework)
    {
        var sb = new StringBuilder();
        sb.AppendLine("你是数据可视化短片的画面设计师。用户已经定好主题，并逐个写好了每一场分镜的画面样式、分镜主题和旁白。");
        sb.AppendLine("请为每一场生成：画面标题、画面字幕，以及该样式需要的数据。");
        sb.AppendLine();
        sb.AppendLine("每个画面样式只认一种数据形态，对照下表按 kind 填字段：");
        sb.Append(SceneStyleCatalog.PromptShapeTable());
        sb.AppendLine();
        sb.AppendLine("规则：");
        sb.AppendLine("1. 不要改写旁白，旁白由用户负责。");
        sb.AppendLine("2. 数据要量级合理、彼此自洽；这是演示片，允许估算，但不要编造精确出处。");
        sb.AppendLine("3. 每一场都必须给出 caption；number 形态的 bigLabel 必须带单位（例如「亿人 · 县域常住人口」）。");
        sb.AppendLine("4. value / values 必须是纯数字，不能带单位；heading 与 caption 不要写同一句话。");
        sb.AppendLine("5. ★ 如果某场给了 count，points 的数量必须正好等于 count。用户写「前三」就是 3 个，写「TOP10」就是 10 个，绝不能自作主张多给。");
        sb.AppendLine("6. 文字要短：heading ≤ 14 字，caption ≤ 22 字。");
        sb.AppendLine("7. scenes 的数量和 index 必须与输入完全一致。");
        sb.AppendLine("8. 只输出 JSON，不要解释，不要代码块：");
        sb.AppendLine("{\"scenes\":[{\"index\":0,\"heading\":\"\",\"caption\":\"\",\"unit\":\"\",\"points\":[{\"name\":\"\",\"value\":0}],\"years\":[\"\"],\"series\":[{\"name\":\"\",\"values\":[0]}],\"bigNumber\":\"\",\"bigLabel\":\"\"}]}");
        sb.AppendLine();
        sb.AppendLine("输入：");
        sb.AppendLine("主题：" + framework.Title + (string.IsNullOrWhiteSpace(framework.Subtitle) ? "" : " / " + framework.Subtitle));
        sb.AppendLine("分镜：");
        for (var i = 0; i < framework.Scenes.Count; i++)
        {
            var s = framework.Scenes[i];
            // The topic is checked before the narration. A count is emitted only when one is
            // found, which is what rule 5 of the prompt refers to.
            var req = ParseRequestedCount(s.Topic) ?? ParseRequestedCount(s.Narration);
            // The loop index i is the index the model must echo back; ApplyFillJson uses it to
            // find the scene to write into.
            sb.AppendLine($"{i}. kind={s.Kind}; shape={SceneStyleCatalog.PromptShapeOf(s.Kind)}; topic={s.Topic}; narration={s.Narration}" + (req.HasValue ? $"; count={req.Value}" : string.Empty));
        }
        return sb.ToString();
    }

    /// <summary>从分镜主题 / 旁白里读「前五」「TOP10」「3个」这类条数要求。
    /// 只认这几种写法，不做自然语言推断。
    /// 取不到返回 null，让上层沿用场景默认条数。</summary>
    public static int? ParseRequestedCount(string? text)
    {
        // The four patterns are tried in order and the first usable match wins. For example,
        // 「前十二名」 is caught by the first pattern as 「十二」, giving 12, before the 「名」 suffix pattern
        // is ever tried.
        if (string.IsNullOrWhiteSpace(text)) return null;

        // 前五 / 前12：数字或汉字数词紧跟「前」
        var m = System.Text.RegularExpressions.Regex.Match(text, "前\\s*([0-9]{1,2}|[一二三四五六七八九十]{1,3})");
        if (m.Success)
        {
            var n = ParseNumberToken(m.Groups[1].Value);
            // If a matched token is not a supported numeral, the method falls through to the next
            // pattern instead of returning null.
            if (n.HasValue) return Clamp(n.Value);
        }

        // top10 / TOP 3
        m = System.Text.RegularExpressions.Regex.Match(text, @"(?:TOP|Top|top)\s*([0-9]{1,2})");
        if (m.Success && int.TryParse(m.Groups[1].Value, out var top)) return Clamp(top);

        // 5个 / 3国 / 8强
        m = System.Text.RegularExpressions.Regex.Match(text, @"([0-9]{1,2})\s*(?:强|个|国|项|名|位)");
        if (m.Success && int.TryParse(m.Groups[1].Value, out var arabic)) return Clamp(arabic);

        m = System.Text.RegularExpressions.Regex.Match(text, @"([一二三四五六七八九十]{1,3})\s*(?:强|个|国|项|名|位)");
        if (m.Success)
        {
            var n = ParseNumberToken(m.Groups[1].Value);
            // 「一个」「一项」多为泛指的量词短语，不当作条数。
            if (n.HasValue && n.Value > 1) return Clamp(n.Value);
        }

        return null;
    }

    /// <summary>
    /// Keeps counts within 2..20. For example, 「前一」 yields 1 and is raised to 2, and TOP50 is cut
    /// to 20.
    /// </summary>
    private static int Clamp(int n) => n < 2 ? 2 : n > 20 ? 20 : n;

    /// <summary>「三」/「十二」/「二十」这类中文数。不引入完整的中文数字解析，
    /// 只覆盖剧本里会写的这几种。</summary>
    private static int? ParseNumberToken(string token)
    {
        // Arabic tokens from the first pattern are returned unchanged, before any Chinese numeral
        // handling.
        if (int.TryParse(token, out var arabic)) return arabic;

        var digits = new System.Collections.Generic.Dictionary<char, int>
        {
            ['一'] = 1,
            ['二'] = 2,
            ['三'] = 3,
            ['四'] = 4,
            ['五'] = 5,
            ['六'] = 6,
            ['七'] = 7,
            ['八'] = 8,
            ['九'] = 9
        };

        // Handles the forms 十=10, 七=7, 十二=12, 二十=20 and 三十五=35. Any other shape, such as 「十十」,
        // returns null.
        if (token == "十") return 10;
        if (token.Length == 1 && digits.TryGetValue(token[0], out var one)) return one;
        if (token.Length == 2 && token[0] == '十' && digits.TryGetValue(token[1], out var teen)) return 10 + teen;
        if (token.Length == 2 && token[1] == '十' && digits.TryGetValue(token[0], out var tens)) return tens * 10;
        if (token.Length == 3 && token[1] == '十' && digits.TryGetValue(token[0], out var t) && digits.TryGetValue(token[2], out var u)) return t * 10 + u;
        return null;
    }

    /// <summary>按分镜补数据与画面字幕。AI 失败返回 null，由调用方保留原框架。</summary>
    public static async System.Threading.Tasks.Task<StoryboardSpec?> FillAsync(IAIChatService? ai, StoryboardSpec framework, Action<string>? log = null)
    {
        // Returns null rather than the framework itself, so the caller can tell that nothing was
        // filled.
        if (ai == null || framework == null || framework.Scenes.Count == 0) return null;
        try
        {
            var raw = await ai.StreamSendMessageAsync(BuildFillPrompt(framework), null, null, 4000, null, true).ConfigureAwait(false);
            // ApplyFillJson writes into the scene objects of the framework passed in, so a
            // non-null result is that same instance.
            var filled = ApplyFillJson(framework, raw);
            if (filled == null)
            {
                log?.Invoke("模型输出无法解析，保留当前框架");
                return null;
            }
            return filled;
        }
        catch (Exception ex)
        {
            log?.Invoke("AI 补全失败：" + ex.Message);
            return null;
        }
    }

    public static StoryboardSpec? ApplyFillJson(StoryboardSpec framework, string aiText)
    {
        if (framework == null || string.IsNullOrWhiteSpace(aiText)) return null;

        // Slicing from the first '{' to the last '}' drops any prose or code fence the model wraps
        // around the JSON.
        var s = aiText.IndexOf('{');
        var e = aiText.LastIndexOf('}');
        if (s < 0 || e <= s) return null;

        FillResult? result;
        try { result = JsonConvert.DeserializeObject<FillResult>(aiText.Substring(s, e - s + 1)); }
        catch { return null; }
        if (result?.Scenes == null || result.Scenes.Count == 0) return null;

        var applied = 0;
        foreach (var fs in result.Scenes!)
        {
            // Entries with an out-of-range index are skipped. If two entries share an index, the
            // later one overwrites the fields it supplies.
            if (fs == null || fs.Index < 0 || fs.Index >= framework.Scenes.Count) continue;
            var sc = framework.Scenes[fs.Index];
            var changed = false;

            // The heading is capped at 22 characters and the caption at 30, which is looser than
            // the 14 and 22 the prompt asks for.
            if (!string.IsNullOrWhiteSpace(fs.Heading)) { sc.Heading = Clamp(fs.Heading!, 22); changed = true; }
            if (!string.IsNullOrWhiteSpace(fs.Caption)) { sc.Caption = Clamp(fs.Caption!, 30); changed = true; }
            // A unit on its own does not set changed, so it does not count toward applied.
            if (!string.IsNullOrWhiteSpace(fs.Unit)) sc.Unit = fs.Unit!.Trim();

            // Unnamed points are dropped and the rest are ranked by value, largest first. For
            // example, if the model returns 7 points for a topic containing 「前五」, the top 5 are
            // kept. With no count requested, at most 8 are kept. If fewer than 2 survive, the
            // scene keeps its old points.
            if (fs.Points != null && fs.Points.Count >= 2)
            {
                var sorted = fs.Points
                    .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name))
                    .OrderByDescending(p => p.Value)
                    .ToList();
                // 用户在分镜里写的「前五」「3个」优先于模型自己的偏好。
                // 主题里通常带数量（「人口净流入最多的前五个省」），旁白里也就是重复一遍。
                var requested = ParseRequestedCount(sc.Topic) ?? ParseRequestedCount(sc.Narration);
                sorted = sorted.Take(requested ?? 8).ToList();
                if (sorted.Count >= 2) { sc.Points = sorted; changed = true; }
            }

            // Blank years are removed after the two-entry check, and at most ten are kept.
            if (fs.Years != null && fs.Years.Count >= 2)
            {
                sc.Years = fs.Years.Where(y => !string.IsNullOrWhiteSpace(y)).Take(10).ToList();
                changed = true;
            }
            // Series are applied only when the scene has at least two years, either new or
            // existing. At most three series are taken, each needing two or more values. Series
            // longer than the year list are cut: with 5 years, a 7-value series keeps its first 5.
            // Shorter series are left as they are.
            if (fs.Series != null && fs.Series.Count > 0 && sc.Years.Count >= 2)
            {
                var series = fs.Series
                    .Where(s => s != null && s.Values != null && s.Values.Count >= 2)
                    .Take(3).ToList();
                foreach (var ser in series)
                    if (ser.Values.Count > sc.Years.Count) ser.Values = ser.Values.Take(sc.Years.Count).ToList();
                if (series.Count > 0) { sc.Series = series; changed = true; }
            }

            if (!string.IsNullOrWhiteSpace(fs.BigNumber)) { sc.BigNumber = fs.BigNumber!.Trim(); changed = true; }
            if (!string.IsNullOrWhiteSpace(fs.BigLabel)) { sc.BigLabel = Clamp(fs.BigLabel!, 26); changed = true; }

            if (changed) applied++;
        }
        // A reply that changed no scene counts as a failure, so FillAsync logs it and returns
        // null.
        if (applied == 0) return null;

        // 没给题头的场，用主题回退。
        foreach (var sc in framework.Scenes)
        {
            // This runs for every scene, touched or not. A blank heading falls back to the scene's
            // topic, then to the film title; a blank caption falls back to the narration cut to 30
            // characters, or to empty.
            if (string.IsNullOrWhiteSpace(sc.Heading)) sc.Heading = string.IsNullOrWhiteSpace(sc.Topic) ? framework.Title : sc.Topic;
            if (string.IsNullOrWhiteSpace(sc.Caption)) sc.Caption = string.IsNullOrWhiteSpace(sc.Narration) ? string.Empty : Clamp(sc.Narration, 30);
        }
        framework.Subtitle ??= string.Empty;
        // A subtitle that already mentions illustrative or sample data is left alone. A blank one
        // gets the AI-estimate label, and any other text gets the illustrative-data suffix
        // appended.
        if (!framework.Subtitle.Contains("示意", StringComparison.Ordinal) && !framework.Subtitle.Contains("示例", StringComparison.Ordinal))
            framework.Subtitle = string.IsNullOrWhiteSpace(framework.Subtitle) ? "AI 估算 · 示意数据" : framework.Subtitle + " · 示意数据";
        framework.Normalize();
        return framework;
    }

    /// <summary>把模型输出的 JSON 应用到一套骨架上（标题 / 副标题 / 每场题头 + 字幕）。
    /// 解析失败返回 null，由调用方保留骨架原文案。</summary>
    public static StoryboardSpec? ApplyPlanJson(string json)
    {
        // Same path as PlanAsync's AI branch, but for text the caller already holds, and with no
        // keyword fallback.
        var plan = TryParse(json);
        return plan != null ? Apply(plan) : null;
    }

    private static CopyPlan? TryParse(string aiText)
    {
        if (string.IsNullOrWhiteSpace(aiText)) return null;
        var start = aiText.IndexOf('{');
        var end = aiText.LastIndexOf('}');
        if (start < 0 || end <= start) return null;

        try
        {
            var plan = JsonConvert.DeserializeObject<CopyPlan>(aiText.Substring(start, end - start + 1));
            if (plan == null || string.IsNullOrWhiteSpace(plan.Preset)) return null;
            // The preset must match a catalog id, ignoring case. An unknown id makes PlanAsync
            // fall back to GuessPreset.
            if (!StoryPresets.Catalog.Any(c => string.Equals(c.Id, plan.Preset, StringComparison.OrdinalIgnoreCase))) return null;
            // An explicit JSON null for scenes is replaced with an empty list so that Apply can
            // take its count.
            plan.Scenes ??= new();
            return plan;
        }
        catch
        {
            return null;
        }
    }

    private static StoryboardSpec Apply(CopyPlan plan)
    {
        var spec = StoryPresets.Create(plan.Preset);
        // The title is capped at 18 characters and the subtitle at 26, two more than the prompt's
        // limits.
        if (!string.IsNullOrWhiteSpace(plan.Title)) spec.Title = Clamp(plan.Title, 18);
        if (!string.IsNullOrWhiteSpace(plan.Subtitle)) spec.Subtitle = Clamp(plan.Subtitle, 26);

        // Scenes are paired by position. If the plan has 4 scenes and the preset has 5, the fifth
        // keeps its preset copy; extra plan scenes are ignored.
        var count = Math.Min(plan.Scenes.Count, spec.Scenes.Count);
        for (var i = 0; i < count; i++)
        {
            var src = plan.Scenes[i];
            if (src == null) continue;
            if (!string.IsNullOrWhiteSpace(src.Heading)) spec.Scenes[i].Heading = Clamp(src.Heading, 22);
            if (!string.IsNullOrWhiteSpace(src.Caption)) spec.Scenes[i].Caption = Clamp(src.Caption, 26);
        }

        if (!spec.Subtitle.Contains("示意", StringComparison.Ordinal) && !spec.Subtitle.Contains("示例", StringComparison.Ordinal))
        {
            spec.Subtitle = string.IsNullOrWhiteSpace(spec.Subtitle) ? "示意数据" : spec.Subtitle + " · 示意数据";
        }

        spec.Normalize();
        return spec;
    }

    private static string Clamp(string text, int max)
    {
        var value = (text ?? string.Empty).Trim();
        // Trims first, then cuts to max UTF-16 characters. For example, a 30-character caption
        // with max 26 keeps its first 26 characters.
        return value.Length <= max ? value : value.Substring(0, max);
    }

    /// <summary>关键词兜底：说汽车 / 新能源 / 销量就走新能源，说县 / 城市 / 人口就走县域，
    /// 其余一律回退到 AI 全景。宁可走一个像样的默认，也不让用户卡在「没匹配上」。</summary>
    public static string GuessPreset(string instruction)
    {
        var text = instruction ?? string.Empty;
        // The vehicle keywords are checked first, so 「城市汽车销量」 picks ev-market even though it also
        // contains 「城市」. A null or unmatched instruction gives ai-landscape.
        if (text.Contains("车") || text.Contains("新能源") || text.Contains("销量") || text.Contains("品牌")) return "ev-market";
        if (text.Contains("县城") || text.Contains("县") || text.Contains("人口") || text.Contains("迁徙") || text.Contains("城市")) return "county";
        return "ai-landscape";
    }

    private sealed class CopyPlan
    {
        [JsonProperty("preset")] public string Preset { get; set; } = string.Empty;
        [JsonProperty("title")] public string Title { get; set; } = string.Empty;
        [JsonProperty("subtitle")] public string Subtitle { get; set; } = string.Empty;
        /// <summary>
        /// An explicit JSON null can still override these defaults, which is why TryParse
        /// re-creates Scenes and every text field is checked with IsNullOrWhiteSpace.
        /// </summary>
        [JsonProperty("scenes")] public System.Collections.Generic.List<CopyScene> Scenes { get; set; } = new();
    }

    private sealed class CopyScene
    {
        [JsonProperty("heading")] public string Heading { get; set; } = string.Empty;
        [JsonProperty("caption")] public string Caption { get; set; } = string.Empty;
    }

    private sealed class FillResult
    {
        /// <summary>
        /// An explicit JSON null for scenes is caught by the null check right after deserialising.
        /// </summary>
        [JsonProperty("scenes")] public System.Collections.Generic.List<FillScene>? Scenes { get; set; } = new();
    }

    private sealed class FillScene
    {
        /// <summary>
        /// A missing index deserialises as 0, so an entry without an index writes into the first
        /// scene.
        /// </summary>
        [JsonProperty("index")] public int Index { get; set; }
        [JsonProperty("heading")] public string? Heading { get; set; }
        [JsonProperty("caption")] public string? Caption { get; set; }
        [JsonProperty("unit")] public string? Unit { get; set; }
        [JsonProperty("points")] public System.Collections.Generic.List<StoryPoint>? Points { get; set; }
        [JsonProperty("years")] public System.Collections.Generic.List<string>? Years { get; set; }
        [JsonProperty("series")] public System.Collections.Generic.List<StorySeries>? Series { get; set; }
        [JsonProperty("bigNumber")] public string? BigNumber { get; set; }
        [JsonProperty("bigLabel")] public string? BigLabel { get; set; }
    }
}
