/*
 * Turns a one-sentence request into a timed StoryboardSpec, using the chat service in stages and a
 * built-in template when that fails. ComposeAsync asks for an outline, ApplyOutlineJson parses the
 * first usable JSON candidate into scenes, and FillDataAsync requests numbers in batches addressed
 * by scene index, demoting scenes without usable data to text styles. RepairText, TrimToFit and
 * Rebalance then settle text and seconds. Narration review must come after Rebalance, because each
 * page's narration limit is computed from its final seconds. All working state lives in the
 * StoryboardSpec handed from step to step; the class itself keeps only constant style tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelbeTro.Service.AI;

namespace PelbeTro.Core.Story
{
    /// <summary>
    /// 一句话 -> 可渲染分镜。
    ///
    /// 模型不写几何：它只产出「样式 + 数据 + 文案」。
    /// </summary>
    public static class StoryComposer
    {
        /// <summary>数据不够用时回退的纯文案样式。</summary>
        private static readonly string[] TextStyles = new[]
        {
            "t-hero", "t-quote", "t-chapter", "t-hud", "t-cinema",
        };

        /// <summary>逐页数据的优先样式：数据再小也能演出变化，不把分镜降级成纯文本。</summary>
        private static readonly string[] SafeDataStyles = new[]
        {
            "c-wire", "l-grid", "r-bars", "c-dots", "l-mountain",
            "r-progress", "n-halo", "s-network", "p-arrows",
            "c-capsule", "l-spark", "s-funnel",
        };

        /// <summary>
        /// Outcome of ComposeAsync: FromAi is true only on the AI path, and Message carries the
        /// short label returned with the spec, such as the review status.
        /// </summary>
        public sealed class ComposeResult
        {
            public StoryboardSpec Spec { get; init; }
            public bool FromAi { get; init; }
            public string Message { get; init; } = string.Empty;
        }

        /// <summary>一次性生成完整分镜（样式 + 数据 + 旁白）的提示词。</summary>
        public static string BuildPrompt(string instruction, double totalSeconds)
        {
            // Scene count follows SuggestSceneCount; for 60 seconds that is 8 scenes, and the
            // per-scene range below is derived from it.
            int suggested = SuggestSceneCount(totalSeconds);
            var sb = new StringBuilder();
            sb.AppendLine("你是数据叙事短片的总导演。用户只给一句话需求，你要直接产出可渲染的完整分镜脚本：");
            sb.AppendLine("每页的画面样式、画面标题、字幕、旁白，以及这一页要画的数据全部由你决定。");
            sb.AppendLine();
            sb.AppendLine("硬约束（违反任何一条，脚本会被退回重写）：");
            sb.AppendLine($"1. 总时长必须正好 {totalSeconds:0.#} 秒：所有 scenes 的 seconds 相加 = {totalSeconds:0.#}。");
            // Per-scene range sent to the model: for 60 seconds and 8 scenes, avg is 7.5, tight is
            // floor(5.625)=5 and loose is max(7, ceil(9.375))=10, so the prompt asks for 5~10
            // seconds. Tight never drops below 3, and loose stays at least 2 above tight.
            double avg = totalSeconds / Math.Max(1, suggested);
            int tight = Math.Max(3, (int)Math.Floor(avg * 0.75));
            int loose = Math.Max(tight + 2, (int)Math.Ceiling(avg * 1.25));
            sb.AppendLine($"2. 场数 = {suggested}（必须一场不多、一场不少）；每场 {tight}~{loose} 秒（平均 {avg:0.#} 秒），总时长必须落到 {totalSeconds:0.#} 秒。");
            sb.AppendLine("   片子越长场次越多，靠多切分镜推进节奏，不允许把某一页停在画面上十几秒。");
            sb.AppendLine("3. kind 只能从下面的样式清单里原样选，禁止自创 id。");
            sb.AppendLine("4. 第 1 场必须是「只放文案」的样式（做片头）；数据页至少占一半；");
            sb.AppendLine("   至少 1 个对比/排名类、1 个趋势类；同一种构图不要连续出现 3 次。");
            sb.AppendLine("5. 数据必须量级合理、彼此自洽，同一部片里的数字口径要一致；这是演示片，允许估算。");
            sb.AppendLine("   每场的数据要换一个切面（总量→结构→趋势→区域→人群→头部玩家…），不要所有页都在说同一件事。");
            // Narration length at 3.5 characters per second, scaled by 0.75 and 1.05 of the
            // average: 7.5 seconds gives 19~27 characters, with floors of 10 and 16 for short
            // scenes.
            sb.AppendLine($"6. 旁白是给人念的，按「1 秒约 3.5 个字」给量：每场 {Math.Max(10, (int)(avg * 3.5 * 0.75))}~{Math.Max(16, (int)(avg * 3.5 * 1.05))} 字。");
            sb.AppendLine("   要有干货：说清这一页数据的结论、反差或原因，带上关键数字/对比词，能承上启下；");
            sb.AppendLine("   不要念样式名，不要念一串数字，不要「让我们来看看」这类空话。");
            sb.AppendLine();
            sb.AppendLine("可用样式（kind 中文名｜数据形态）：");
            // CatalogDigest supplies the only kind ids the model may choose; the parsers replace
            // any other id with a data style.
            sb.Append(CatalogDigest());
            sb.AppendLine();
            sb.AppendLine("每种数据形态必须给全字段：");
            sb.AppendLine("- none：heading、caption、narration（不要数据）");
            sb.AppendLine("- points：unit、points 数组（4~6 个 {\"name\":\"类目\",\"value\":数字}，按值从大到小）");
            sb.AppendLine("- series：unit、years 数组（4~8 个）、series 数组（1~2 组 {\"name\":\"\",\"values\":[数字…]}，长度等于 years）");
            sb.AppendLine("- number：bigNumber（可带 % 或小数）、bigLabel（必须带单位）");
            sb.AppendLine();
            sb.AppendLine("文案长度：heading ≤ 14 字，caption ≤ 22 字。");
            sb.AppendLine("只输出 JSON，不要解释，不要代码块：");
            // The JSON skeleton below uses the field names ApplyJson reads (title, subtitle,
            // scenes, kind, seconds, points, years, series, bigNumber, bigLabel), so renaming one
            // here needs the same change in the parser.
            sb.AppendLine("{\"title\":\"片名，≤16字\",\"subtitle\":\"副标题，≤24字\",\"scenes\":[");
            sb.AppendLine("{\"kind\":\"c-wire\",\"seconds\":6,\"heading\":\"\",\"caption\":\"\",\"narration\":\"\",\"unit\":\"\",");
            sb.AppendLine("\"points\":[{\"name\":\"\",\"value\":0}],\"years\":[\"\"],\"series\":[{\"name\":\"\",\"values\":[0]}],");
            sb.AppendLine("\"bigNumber\":\"\",\"bigLabel\":\"\"}]}");
            sb.AppendLine();
            // A null instruction becomes an empty request line rather than throwing.
            sb.AppendLine("用户需求：" + (instruction ?? string.Empty).Trim());
            return sb.ToString();
        }

        /// <summary>
        /// 第一阶段 prompt：只决定「每场讲什么」，不写数据数组。
        ///
        /// 大纲与数据分开生成，数据由第二阶段按场补齐。
        /// </summary>
        public static string BuildOutlinePrompt(string instruction, double totalSeconds)
        {
            // Same scene-count and timing arithmetic as BuildPrompt, kept in locals because the
            // outline prompt reuses each value in several rules.
            int suggested = SuggestSceneCount(totalSeconds);
            double avg = totalSeconds / Math.Max(1, suggested);
            int tight = Math.Max(3, (int)Math.Floor(avg * 0.75));
            int loose = Math.Max(tight + 2, (int)Math.Ceiling(avg * 1.25));
            int narrLow = Math.Max(10, (int)(avg * 3.5 * 0.75));
            int narrHigh = Math.Max(16, (int)(avg * 3.5 * 1.05));
            var sb = new StringBuilder();
            sb.AppendLine("你是数据叙事短片的总导演。根据用户的一句话，设计一条分镜骨架。");
            sb.AppendLine("本阶段只决定「讲什么」：每场的画面样式、时长、画面标题、字幕、旁白；");
            sb.AppendLine("片头还要交出整片的标题、主旨与参考资料清单。数据由下一步单独生成，这一阶段不要输出任何数据数组。");
            sb.AppendLine();
            sb.AppendLine("硬约束（违反任何一条，脚本会被退回重写）：");
            sb.AppendLine($"1. 场数必须正好 {suggested} 场，不能多也不能少；每场 {tight}~{loose} 秒；所有 seconds 相加必须正好 {totalSeconds:0.#} 秒。");
            sb.AppendLine("   片子越长就切得越细，靠增加分镜推进节奏，不允许让某一页停在画面上十几秒。");
            sb.AppendLine("2. 场次构成（必须严格照做）：");
            sb.AppendLine("   第 1 场 = 片头文案样式；最后 1 场 = 收尾文案样式；");
            // Middle scenes are split by shape, with at least one of each. For 8 scenes, the 6
            // middle pages give round(2.7)=3 points pages, round(2.1)=2 series pages and
            // 6-round(4.8)=1 number page. Math.Round rounds a .5 case to the even number.
            sb.AppendLine($"   中间 {Math.Max(1, suggested - 2)} 场全部是数据页，其中：");
            sb.AppendLine($"   类目对比（points 形态）约 {Math.Max(1, (int)Math.Round((suggested - 2) * 0.45))} 场、");
            sb.AppendLine($"   趋势（series 形态）约 {Math.Max(1, (int)Math.Round((suggested - 2) * 0.35))} 场、");
            sb.AppendLine($"   大数字（number 形态）约 {Math.Max(1, (suggested - 2) - (int)Math.Round((suggested - 2) * 0.8))} 场。");
            sb.AppendLine("   中间不允许再塞「只有文案」的页面。");
            sb.AppendLine("3. kind 只能从下面的样式清单里原样选，禁止自创 id；同一种样式不要连续出现 3 次。");
            sb.AppendLine("4. 每场只讲一个切面（总量 → 结构 → 趋势 → 区域 → 人群 → 头部玩家 → 成本 → 风险…），");
            sb.AppendLine("   前后要有递进，不要所有页都在说同一件事。");
            sb.AppendLine($"5. 旁白按「1 秒约 3.5 个字」给量（数字会被念得更慢，宁短勿长）：每场 {narrLow}~{narrHigh} 字。要有干货：");
            sb.AppendLine("   给出结论、反差或原因，带一个关键数字；承上启下；不要「让我们来看看」这类空话，不要念样式名。");
            sb.AppendLine("   旁白提到数字时宁可写趋势/对比，不要编精确统计值 —— 具体数字由下一阶段的数据页给出。");
            // These opening rules line up with NormalizeOpening, which afterwards forces the
            // opening heading to the title and gathers every scene's sources onto the first scene.
            sb.AppendLine("6. ★ 第 1 场是片头入场，必须把整片的「标题 + 主旨 + 核心参考资料」交代清楚：");
            sb.AppendLine("   - heading 必须等于整片 title（片名），不能写成别的开场词；");
            sb.AppendLine("   - caption 必须是一句话主旨（≤22 字），不要重复片名；");
            sb.AppendLine("   - narration 报出片名或主旨，并点名 1~2 个核心来源；不要从头到尾念完整份清单；");
            sb.AppendLine("   - 第 1 场必须额外输出 sources 数组：3~5 条「机构/作者 · 报告或文献名 · 年份」，按重要度排序。");
            sb.AppendLine("     文献太多时只留最核心的几条。只列真实存在、与主题直接相关的来源；");
            sb.AppendLine("     不确定的不要编造机构名、报告名、年份或链接，写「公开资料整理」即可。");
            sb.AppendLine("     其它场次不要输出 sources。");
            sb.AppendLine("7. 每条旁白都必须和本场 heading/caption 讲同一件事，结论要能被本页内容支撑；");
            sb.AppendLine("   不要出现前后矛盾、因果倒置、把相关当因果、绝对化断言；这些会在自检阶段被改写。");
            sb.AppendLine();
            sb.AppendLine("可用样式（kind 中文名｜数据形态）：");
            sb.Append(CatalogDigest());
            sb.AppendLine();
            sb.AppendLine("文案长度：heading ≤ 14 字，caption ≤ 22 字。");
            // ApplyOutlineJson tries the extracted JSON candidates in order and keeps the first
            // that yields scenes, so trailing text after the JSON can only add candidates.
            sb.AppendLine("只输出 JSON，不要解释、不要代码块、不要输出思考过程，JSON 之后不要再写任何文字：");
            sb.AppendLine("{\"title\":\"片名，≤16字\",\"subtitle\":\"副标题，≤24字\",\"scenes\":[");
            sb.AppendLine("{\"kind\":\"t-hero\",\"seconds\":8,\"heading\":\"片名\",\"caption\":\"一句话主旨\",\"narration\":\"开场白\",\"sources\":[\"机构 · 报告/文献 · 年份\"]},");
            sb.AppendLine("{\"kind\":\"c-wire\",\"seconds\":7,\"heading\":\"画面标题\",\"caption\":\"一句话字幕\",\"narration\":\"旁白\"}]}");
            sb.AppendLine();
            sb.AppendLine("用户需求：" + (instruction ?? string.Empty).Trim());
            return sb.ToString();
        }

        /// <summary>解析大纲：回答里可能含好几段 JSON，逐段试，第一段能解析出分镜的为准。</summary>
        public static StoryboardSpec ApplyOutlineJson(string aiText, string instruction, double totalSeconds)
        {
            // Blank replies yield null, which ComposeAsync treats as an unparsable outline before
            // switching to the local template.
            if (string.IsNullOrWhiteSpace(aiText))
            {
                return null;
            }

            // Each candidate string from StoryVideoInfoPlanner.ExtractJsonObjects is tried in
            // order. A candidate that fails to parse or has fewer than two scenes is skipped, and
            // null after the loop means no candidate worked.
            foreach (var candidate in StoryVideoInfoPlanner.ExtractJsonObjects(aiText, "scenes"))
            {
                var spec = TryParseOutline(candidate);
                if (spec != null)
                {
                    return spec;
                }
            }

            return null;
        }

        /// <summary>单个 scenes JSON 的解析；失败返回 null，由调用方换下一个候选。</summary>
        private static StoryboardSpec TryParseOutline(string json)
        {
            // Any parse error returns null, so the caller moves on to the next candidate instead
            // of failing.
            JObject obj;
            try { obj = JObject.Parse(json); }
            catch { return null; }

            // A storyboard needs at least an opening and a closing page, so fewer than two raw
            // entries rejects the candidate.
            JArray arr = obj["scenes"] as JArray;
            if (arr == null || arr.Count < 2)
            {
                return null;
            }

            // The title is cut to 20 characters, with a default name when it is missing. A missing
            // subtitle stays empty here, and AddSampleWatermark fills it later in ComposeAsync.
            var spec = new StoryboardSpec
            {
                Title = Clamp(obj.Value<string>("title"), 20) ?? "AI 分镜片",
                Subtitle = Clamp(obj.Value<string>("subtitle"), 28) ?? string.Empty,
            };

            foreach (JToken token in arr)
            {
                JObject item = token as JObject;
                if (item == null)
                {
                    continue;
                }

                // Kinds are trimmed and lowercased before the catalog lookup. A missing seconds
                // value becomes 0, and Rebalance evens it out later. Topic is taken from the same
                // heading text.
                var scene = new StorySceneSpec
                {
                    Kind = (item.Value<string>("kind") ?? string.Empty).Trim().ToLowerInvariant(),
                    Seconds = item.Value<double?>("seconds") ?? 0d,
                    Heading = Clamp(item.Value<string>("heading"), 24) ?? string.Empty,
                    Caption = Clamp(item.Value<string>("caption"), 34) ?? string.Empty,
                    Narration = Clamp(item.Value<string>("narration"), 80) ?? string.Empty,
                    Topic = Clamp(item.Value<string>("heading"), 24) ?? string.Empty,
                };

                // Sources may be strings or objects. ReadSource flattens each one, entries are cut
                // to 40 characters, and blank results are dropped.
                JArray srcArr = item["sources"] as JArray;
                if (srcArr != null)
                {
                    foreach (JToken st in srcArr)
                    {
                        string s = Clamp(ReadSource(st), 40) ?? string.Empty;
                        if (s.Length > 0)
                        {
                            scene.Sources.Add(s);
                        }
                    }
                }

                // An unknown or blank kind is replaced by a data style chosen by how many scenes
                // were already added. For example, the fourth accepted scene, with three before
                // it, gets SafeDataStyles[3], which is c-dots.
                if (!SceneStyleCatalog.TryGet(scene.Kind, out _) || string.IsNullOrWhiteSpace(scene.Kind))
                {
                    scene.Kind = SafeDataStyles[spec.Scenes.Count % SafeDataStyles.Length];
                }

                spec.Scenes.Add(scene);
            }

            // Entries that were not JSON objects were skipped above, so the two-scene rule is
            // checked again on what survived.
            if (spec.Scenes.Count < 2)
            {
                return null;
            }

            // Composition runs first, so the opening scene already has a text kind when
            // NormalizeOpening moves the sources onto it and sets its heading and caption.
            NormalizeComposition(spec);
            NormalizeOpening(spec);

            return spec;
        }

        /// <summary>把形态归一：首场/末场保持文案，中间数据页不允许出现「只有文案」的空壳场。</summary>
        private static void NormalizeComposition(StoryboardSpec spec)
        {
            // Empty lists are left alone, because the rules below index the first and last scenes.
            if (spec.Scenes.Count == 0)
            {
                return;
            }

            // 开场必须是文案样式。
            if (SceneStyleCatalog.Get(spec.Scenes[0].Kind).Shape != SceneDataShape.None)
            {
                // A data kind on the opening page is swapped for the hero text style; any data
                // fields on that scene are not touched here.
                spec.Scenes[0].Kind = "t-hero";
            }

            // 收尾是文案。
            if (spec.Scenes.Count > 1 && SceneStyleCatalog.Get(spec.Scenes[spec.Scenes.Count - 1].Kind).Shape != SceneDataShape.None)
            {
                // The closing page gets the quote text style when its kind asks for data. With a
                // single scene this branch is skipped, so the opening rule is not undone.
                spec.Scenes[spec.Scenes.Count - 1].Kind = "t-quote";
            }

            // 中间的空壳场换成安全的数据样式（给多少数据都能演出变化）。
            int safeIndex = 0;
            // Only pages strictly between the first and last are inspected. A text kind there
            // becomes a data style, cycled with its own counter, so the first converted page gets
            // c-wire and the second gets l-grid. FillDataAsync later demotes any such page whose
            // data never arrives.
            for (int i = 1; i < spec.Scenes.Count - 1; i++)
            {
                if (SceneStyleCatalog.Get(spec.Scenes[i].Kind).Shape == SceneDataShape.None)
                {
                    spec.Scenes[i].Kind = SafeDataStyles[safeIndex++ % SafeDataStyles.Length];
                }
            }
        }

        /// <summary>
        /// 片头层级：第 1 页必须把片名/主旨和资料来源一次交代清楚。
        ///
        /// 全片来源收拢到首场，首场标题强制等于片名。
        /// </summary>
        private static void NormalizeOpening(StoryboardSpec spec)
        {
            // Nothing to do without scenes, because scene 0 is read unconditionally below.
            if (spec.Scenes.Count == 0)
            {
                return;
            }

            // 1. 全片来源只列在第 1 场，其他场的 sources 一律清空。
            var collected = new List<string>();
            // Sources from every scene, the opening included, are trimmed, cut to 40 characters
            // and de-duplicated in first-seen order. Each scene's list is then cleared, and only
            // the opening gets them back below.
            foreach (StorySceneSpec scene in spec.Scenes)
            {
                if (scene.Sources == null)
                {
                    continue;
                }

                foreach (string src in scene.Sources)
                {
                    string trimmed = (src ?? string.Empty).Trim();
                    if (trimmed.Length == 0)
                    {
                        continue;
                    }

                    if (trimmed.Length > 40)
                    {
                        trimmed = trimmed.Substring(0, 40);
                    }

                    // Duplicates are exact ordinal matches after trimming and cutting, so two
                    // spellings of the same report both survive.
                    if (!collected.Contains(trimmed, StringComparer.Ordinal))
                    {
                        collected.Add(trimmed);
                    }
                }

                scene.Sources.Clear();
            }

            StorySceneSpec opening = spec.Scenes[0];

            // 模型常把首场写成 t-glyph（单词切片，像填充物）；开场强制用英雄页。
            if (string.Equals(opening.Kind, "t-glyph", StringComparison.OrdinalIgnoreCase))
            {
                opening.Kind = "t-hero";
            }

            // 2. 开场资料：去重后最多 6 条，一条都没有时写示意口径。
            opening.Sources.AddRange(collected.Take(6));

            // When no scene supplied a source, a single placeholder source line is added, so the
            // opening always ends with at least one source.
            if (opening.Sources.Count == 0)
            {
                opening.Sources.Add("公开资料整理 · 示意口径");
            }

            // 3. 标题层级：整片 title 是片名，第一场 heading 必须就是它。
            if (!string.IsNullOrWhiteSpace(spec.Title))
            {
                // The opening heading is overwritten with the title cut to 20 characters; when the
                // title is blank, the model's own heading is kept.
                opening.Heading = Clamp(spec.Title, 20) ?? spec.Title;
            }

            // 4. 第一场字幕为空或与标题相同时，用去掉水印的副标题作主旨。
            if (string.IsNullOrWhiteSpace(opening.Caption) ||
                string.Equals(opening.Caption.Trim(), opening.Heading.Trim(), StringComparison.Ordinal))
            {
                // The replacement caption comes from the subtitle with the sample-data marker
                // stripped, cut to 34 characters, or from a fixed phrase when nothing remains.
                // Comparing against the heading after the title overwrite above catches captions
                // that merely repeat the title.
                string topical = StripSampleWatermark(spec.Subtitle);
                opening.Caption = string.IsNullOrWhiteSpace(topical)
                    ? "数据里的主线，一次讲清"
                    : Clamp(topical, 34) ?? topical;
            }
        }

        /// <summary>把副标题里的「· 示意数据」水印摘掉，只留主旨本身。</summary>
        private static string StripSampleWatermark(string subtitle)
        {
            // Null and blank subtitles give an empty string, which the caller treats as having no
            // topic.
            string value = (subtitle ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return string.Empty;
            }

            // Each marker cuts the text at its first occurrence. The longer forms with the
            // separator come first, so a subtitle like 'X · 示意数据' loses the separator too, and the
            // later markers then find nothing.
            foreach (string marker in new[] { "· 示意数据", "·示意数据", "示意数据", "示例数据" })
            {
                int idx = value.IndexOf(marker, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    value = value.Substring(0, idx);
                }
            }

            // Leftover separators at either end are trimmed, so 'X ·' after a cut, or '— X',
            // becomes 'X'.
            return value.Trim(' ', '·', '-', '—', '|');
        }

        /// <summary>
        /// 按场分批补数据。每批最多 10 个场景，
        /// 单批失败只影响该批，缺数据的场景回退成文案页，不丢掉整片。
        /// </summary>
        private static async Task FillDataAsync(IAIChatService ai, StoryboardSpec spec, string instruction, Action<string> log)
        {
            // Only scenes whose kind needs data are queued. The list holds scene indexes, which
            // BuildDataPrompt prints and TryApplyDataJson uses to write back, so scene order must
            // not change while batches are running.
            var pending = new List<int>();
            for (int i = 0; i < spec.Scenes.Count; i++)
            {
                if (SceneStyleCatalog.Get(spec.Scenes[i].Kind).Shape != SceneDataShape.None)
                {
                    pending.Add(i);
                }
            }

            if (pending.Count == 0)
            {
                return;
            }

            const int batchSize = 10;
            // Ceiling division: 23 data pages make 3 batches of 10, 10 and 3.
            int totalBatches = (pending.Count + batchSize - 1) / batchSize;
            for (int bi = 0; bi < totalBatches; bi++)
            {
                var batch = pending.Skip(bi * batchSize).Take(batchSize).ToList();
                try
                {
                    log?.Invoke($"正在生成数据（第 {bi + 1}/{totalBatches} 批，共 {pending.Count} 页）...");
                    string prompt = BuildDataPrompt(spec, instruction, batch);
                    // Each batch is a separate call, with a fixed 6144 in the slot where
                    // ComposeAsync passes its outline token budget. The reply is merged into spec
                    // at once, so a later failed batch keeps the earlier batches' data.
                    string answer = await ai.StreamSendMessageAsync(prompt, null, null, 6144, null, true).ConfigureAwait(false);
                    ApplyDataJson(answer, spec);
                }
                catch (Exception ex)
                {
                    // A failed batch is only logged; its scenes keep whatever data they had and
                    // are caught by the demotion pass below.
                    log?.Invoke($"第 {bi + 1} 批数据生成失败：{ex.Message}");
                }
            }

            // 形态没落地的场景回退成文案页（绝不留空图）。
            for (int i = 0; i < spec.Scenes.Count; i++)
            {
                // Every scene is checked, not just the queued ones, and text kinds always pass
                // HasUsableData. A failing page takes TextStyles[i % 5], so scene 7 becomes
                // t-chapter. Its chart data is cleared, while Unit is left as it was.
                StorySceneSpec scene = spec.Scenes[i];
                SceneStyleDescriptor descriptor = SceneStyleCatalog.Get(scene.Kind);
                if (!HasUsableData(scene, descriptor))
                {
                    scene.Kind = TextStyles[i % TextStyles.Length];
                    scene.Points.Clear();
                    scene.Series.Clear();
                    scene.Years.Clear();
                    scene.BigNumber = string.Empty;
                    scene.BigLabel = string.Empty;
                }
            }
        }

        /// <summary>第二阶段 prompt：样式与文案已定，只让模型按形态补数字。</summary>
        public static string BuildDataPrompt(StoryboardSpec spec, string instruction, IReadOnlyList<int> indexes)
        {
            var sb = new StringBuilder();
            sb.AppendLine("你在给一条数据短片补数据。下面这些分镜页的样式与文案已经定好，只缺数字。");
            // Title and instruction give the model the topic, and the heading and caption listed
            // for each page tell it what that chart must show.
            sb.AppendLine("片子主题：" + (spec.Title ?? string.Empty));
            if (!string.IsNullOrWhiteSpace(instruction))
            {
                sb.AppendLine("用户需求：" + instruction.Trim());
            }

            sb.AppendLine();
            sb.AppendLine("按样式补字段：");
            sb.AppendLine("- points 类：unit、points（4~6 个 {\"name\":\"类目\",\"value\":数字}，按值从大到小）");
            sb.AppendLine("- series 类：unit、years（4~8 个年份或刻度）、series（1~2 组 {\"name\":\"\",\"values\":[数字…]}，values 个数必须等于 years）");
            sb.AppendLine("- number 类：bigNumber（可带 % 或小数）、bigLabel（必须带单位）");
            sb.AppendLine();
            sb.AppendLine("规则：同一指标同一单位；量级合理；同页数字自洽；这是演示片，允许估算。");
            sb.AppendLine("只输出 JSON，不要解释、不要代码块、不要输出思考过程：");
            sb.AppendLine("{\"items\":[{\"index\":3,\"unit\":\"%\",\"points\":[{\"name\":\"\",\"value\":0}]},");
            sb.AppendLine("{\"index\":5,\"unit\":\"亿元\",\"years\":[\"2020\"],\"series\":[{\"name\":\"\",\"values\":[0]}]},");
            sb.AppendLine("{\"index\":7,\"bigNumber\":\"68.4\",\"bigLabel\":\"% · 增速\"}]}");
            sb.AppendLine();
            sb.AppendLine("本批分镜：");
            // Indexes outside the scene list are skipped, so a stale index cannot throw here.
            foreach (int index in indexes)
            {
                if (index < 0 || index >= spec.Scenes.Count)
                {
                    continue;
                }

                StorySceneSpec scene = spec.Scenes[index];
                SceneStyleDescriptor descriptor = SceneStyleCatalog.Get(scene.Kind);
                string need;
                // The requested fields follow the descriptor's shape. A text kind would be listed
                // as needing no data, though FillDataAsync only queues data shapes.
                switch (descriptor.Shape)
                {
                    case SceneDataShape.Points:
                        need = "类目对比（unit + points）";
                        break;
                    case SceneDataShape.Series:
                        need = "趋势（unit + years + series）";
                        break;
                    case SceneDataShape.Number:
                        need = "大数字（bigNumber + bigLabel）";
                        break;
                    default:
                        need = "文案页（不需要数据）";
                        break;
                }

                // Each line carries index=N in the same form as the JSON example, which is how
                // reply items map back to scenes.
                sb.AppendLine($"- index={index}｜{descriptor.Name}｜{need}｜标题「{scene.Heading}」｜字幕「{scene.Caption}」");
            }

            return sb.ToString();
        }

        public static void ApplyDataJson(string aiText, StoryboardSpec spec)
        {
            // 一个回答里可能含好几段 JSON；逐段试，解析出 items 就用。
            foreach (string candidate in StoryVideoInfoPlanner.ExtractJsonObjects(aiText, "\"items\""))
            {
                if (TryApplyDataJson(candidate, spec))
                {
                    return;
                }
            }
        }

        private static bool TryApplyDataJson(string json, StoryboardSpec spec)
        {
            JObject obj;
            try { obj = JObject.Parse(json); }
            catch { return false; }

            // A parsed object without an items array is not a match; returning false lets the next
            // candidate be tried.
            JArray items = obj["items"] as JArray;
            if (items == null)
            {
                return false;
            }

            foreach (JToken token in items)
            {
                JObject item = token as JObject;
                if (item == null)
                {
                    continue;
                }

                // A missing index becomes -1 and is skipped, along with out-of-range values.
                int index = item.Value<int?>("index") ?? -1;
                if (index < 0 || index >= spec.Scenes.Count)
                {
                    continue;
                }

                StorySceneSpec scene = spec.Scenes[index];

                // Unit, bigNumber and bigLabel only overwrite when the reply gives a non-blank
                // value, so an item that omits them keeps the scene's existing values.
                string unit = (item.Value<string>("unit") ?? string.Empty).Trim();
                if (unit.Length > 0)
                {
                    scene.Unit = unit;
                }

                // A points array in the reply replaces the whole list, even if every entry is then
                // rejected. Unnamed or non-finite points are dropped, and a missing value counts
                // as 0.
                JArray points = item["points"] as JArray;
                if (points != null)
                {
                    scene.Points.Clear();
                    foreach (JToken pt in points)
                    {
                        JObject p = pt as JObject;
                        if (p == null)
                        {
                            continue;
                        }

                        string name = Clamp(p.Value<string>("name"), 20) ?? string.Empty;
                        double value = p.Value<double?>("value") ?? 0d;
                        if (name.Length > 0 && !double.IsNaN(value) && !double.IsInfinity(value))
                        {
                            scene.Points.Add(new StoryPoint(name, value));
                        }
                    }
                }

                JArray years = item["years"] as JArray;
                if (years != null)
                {
                    scene.Years.Clear();
                    foreach (JToken yt in years)
                    {
                        // Year tokens go through ToString, so a numeric year such as 2020 arrives
                        // as the text '2020'.
                        string s = yt?.ToString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            scene.Years.Add(s.Trim());
                        }
                    }
                }

                JArray series = item["series"] as JArray;
                if (series != null)
                {
                    scene.Series.Clear();
                    foreach (JToken st in series)
                    {
                        JObject s = st as JObject;
                        if (s == null)
                        {
                            continue;
                        }

                        var values = new List<double>();
                        JArray raw = s["values"] as JArray;
                        if (raw != null)
                        {
                            foreach (JToken vt in raw)
                            {
                                // Missing or non-finite values become 0 rather than being dropped,
                                // which keeps each value at the same position as its year.
                                double v = vt.Value<double?>() ?? 0d;
                                if (double.IsNaN(v) || double.IsInfinity(v))
                                {
                                    v = 0d;
                                }
                                values.Add(v);
                            }
                        }

                        // A series with no values is discarded. An unnamed series is named by its
                        // position, so the second kept series becomes 序列2.
                        if (values.Count > 0)
                        {
                            scene.Series.Add(new StorySeries(Clamp(s.Value<string>("name"), 16) ?? $"序列{scene.Series.Count + 1}", values.ToArray()));
                        }
                    }
                }

                string bigNumber = (item.Value<string>("bigNumber") ?? string.Empty).Trim();
                if (bigNumber.Length > 0)
                {
                    scene.BigNumber = bigNumber;
                }

                string bigLabel = Clamp(item.Value<string>("bigLabel"), 32) ?? string.Empty;
                if (bigLabel.Length > 0)
                {
                    scene.BigLabel = bigLabel;
                }
            }

            // Returns true once items was found, whether or not any scene changed.
            return true;
        }

        /// <summary>口播速度：约 3.4 字/秒，给句子留一点呼吸余量。</summary>
        private static int NarrationLimit(StorySceneSpec scene)
        {
            // Limit sent to the reviewer, at 3.4 characters per second with a floor of 8: 7.5
            // seconds gives floor(25.5)=25, and 2 seconds gives 8. FitNarration later cuts at 3.6
            // per second, so a reviewed line within this limit is not cut again.
            return Math.Max(8, (int)Math.Floor(scene.EffectiveSeconds * 3.4));
        }

        /// <summary>旁白送审包：让远程模型先审一遍旁白再交付。</summary>
        public static string BuildReviewPrompt(StoryboardSpec spec, IReadOnlyList<int> indexes, string instruction = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("你是数据短片的审片编辑兼事实核查员。下面这些分镜的画面、数据和旁白都已经生成，");
            sb.AppendLine("请逐页核对【旁白】是否配得上这一页，并只改写有问题的旁白。");
            sb.AppendLine();
            sb.AppendLine("逐页检查四件事：");
            sb.AppendLine("1. 对得上画面：旁白讲的是本页标题/字幕和图上的数据，不要跑到别的页去；");
            sb.AppendLine("   数字、名次、涨跌方向必须和本页数据一致（数据在跌，旁白就不能说「持续走高」）。");
            sb.AppendLine("2. 事实逻辑：比较、因果、占比、增速等结论要站得住；不要把相关说成因果，不要绝对化。");
            sb.AppendLine("3. 有理有据：旁白里出现的数字必须能在本页数据里找到；不要新编机构、报告、引语或数字。");
            sb.AppendLine("   片头/文案页没有数据，旁白可以点出片名、主旨和来源，但不要编造统计数字（标题里的数字不算统计数字）。");
            sb.AppendLine("   只有定性判断、没有依据的空话，改成「数据里的一个具体反差/结论」。");
            sb.AppendLine("4. 片头（index=0）必须交代片名、主旨和核心来源：旁白要点到片名或主旨，并提 1~2 个参考资料；");
            sb.AppendLine("   完整来源已经列在画面上，旁白不要逐条念。");
            sb.AppendLine();
            sb.AppendLine("改写规则：");
            sb.AppendLine("- 只在发现问题时输出该页；没问题的页不要输出。");
            sb.AppendLine("- 如果某页旁白为空，补一条符合本页内容的旁白（issue 写「缺少旁白」）。");
            sb.AppendLine("- 只改 narration，不要改标题、字幕、数据和时长。");
            sb.AppendLine("- 保持口语、克制、有信息量；必须 ≤ 该页给出的「旁白上限」字数。");
            sb.AppendLine("- 不要写「旁白」「修订」「问题」这类元话语，直接给成片可念的句子。");
            sb.AppendLine("- 只输出 JSON，不要解释、不要代码块、不要输出思考过程：");
            sb.AppendLine("{\"items\":[{\"index\":0,\"issue\":\"一句话说明问题\",\"narration\":\"改写后的旁白\"}]}");
            sb.AppendLine();
            // Title plus subtitle, joined by ' / ' only when a subtitle exists, gives the reviewer
            // the film's topic.
            sb.AppendLine("整片标题：" + (spec.Title ?? string.Empty) + (string.IsNullOrWhiteSpace(spec.Subtitle) ? string.Empty : " / " + spec.Subtitle));
            if (!string.IsNullOrWhiteSpace(instruction))
            {
                sb.AppendLine("用户需求：" + instruction.Trim());
            }
            sb.AppendLine();
            sb.AppendLine("本批分镜：");
            // Each page lists its style name, its seconds and its narration limit. Index 0 also
            // gets an opening marker and the collected sources, which only the opening holds after
            // NormalizeOpening.
            foreach (int index in indexes)
            {
                if (index < 0 || index >= spec.Scenes.Count)
                {
                    continue;
                }

                StorySceneSpec scene = spec.Scenes[index];
                sb.AppendLine($"- index={index}｜{SceneStyleCatalog.NameOf(scene.Kind)}｜{scene.EffectiveSeconds:0.#}s｜旁白上限 {NarrationLimit(scene)} 字{(index == 0 ? "｜片头" : string.Empty)}");
                sb.AppendLine("  标题：" + (scene.Heading ?? string.Empty));
                sb.AppendLine("  字幕：" + (scene.Caption ?? string.Empty));
                sb.AppendLine("  旁白：" + (scene.Narration ?? string.Empty));
                if (index == 0 && scene.Sources != null && scene.Sources.Count > 0)
                {
                    sb.AppendLine("  参考资料：" + string.Join("｜", scene.Sources));
                }

                // The data line comes from DescribeReviewData, so the reviewer can check the
                // narration's numbers and trend direction against the chart.
                sb.AppendLine("  数据：" + DescribeReviewData(scene));
            }

            return sb.ToString();
        }

        /// <summary>把本页图上真正有的数字写给审片模型，让它能判断旁白和数据是否相符。</summary>
        private static string DescribeReviewData(StorySceneSpec scene)
        {
            // Uses the scene's current kind, so pages that FillDataAsync demoted to text report no
            // data. Output is capped at 8 points, 10 years and 2 series of 10 values each.
            switch (SceneStyleCatalog.ShapeOf(scene.Kind))
            {
                case SceneDataShape.Points:
                    return $"类目对比（单位 {scene.Unit}）：{string.Join("、", scene.Points.Take(8).Select(p => $"{p.Name} {p.Value:0.##}"))}";
                case SceneDataShape.Series:
                    return $"趋势（单位 {scene.Unit}）：年份 {string.Join("/", scene.Years.Take(10))}；{string.Join("；", scene.Series.Take(2).Select(s => s.Name + " " + string.Join(",", s.Values.Take(10).Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)))))}";
                case SceneDataShape.Number:
                    return "大数字 " + scene.BigNumber + "；说明 " + scene.BigLabel;
                default:
                    return "无数据（文案页）";
            }
        }

        /// <summary>
        /// 把送审包交给远程模型做一遍审片，只回填它改写过的旁白。
        /// 每批最多 8 页；单批失败保留原文，不连累其它批次。
        /// </summary>
        private static async Task<int> ReviewNarrationsAsync(IAIChatService ai, StoryboardSpec spec, string instruction, Action<string> log)
        {
            // Every scene is reviewed, text pages included, because the opening narration has its
            // own rules in the prompt.
            var pending = Enumerable.Range(0, spec.Scenes.Count).ToList();

            if (pending.Count == 0)
            {
                return 0;
            }

            const int pagesPerCall = 8;
            // Ceiling division: 20 scenes make 3 calls of 8, 8 and 4 pages.
            int totalCalls = (pending.Count + pagesPerCall - 1) / pagesPerCall;
            int changedTotal = 0;
            int succeeded = 0;
            var samples = new List<string>();
            for (int ci = 0; ci < totalCalls; ci++)
            {
                var batch = pending.Skip(ci * pagesPerCall).Take(pagesPerCall).ToList();
                try
                {
                    log?.Invoke($"AI 正在自检旁白（第 {ci + 1}/{totalCalls} 批，共 {batch.Count} 页）...");
                    // The budget is 6000 plus 320 per page, clamped to 7000..12000: 8 pages give
                    // 8560, 4 pages give 7280, and 1 page gives 6320, raised to 7000.
                    int budget = Math.Clamp(6000 + batch.Count * 320, 7000, 12000);
                    string prompt = BuildReviewPrompt(spec, batch, instruction);
                    string answer = await ai.StreamSendMessageAsync(prompt, null, null, budget, null, true).ConfigureAwait(false);
                    // ApplyReviewJson writes accepted rewrites straight into spec and appends up
                    // to eight issue notes to samples.
                    int applied = ApplyReviewJson(answer, spec, samples);
                    changedTotal += applied;
                    // A call counts as succeeded whenever it returned without throwing, even if
                    // the reply held no usable JSON.
                    succeeded++;
                }
                catch (Exception ex)
                {
                    log?.Invoke($"第 {ci + 1} 批旁白自检失败（保留原文）：{ex.Message}");
                }
            }

            // Up to three of the collected issue notes are echoed in the log line.
            if (changedTotal > 0)
            {
                string tail = samples.Count > 0 ? "（" + string.Join("；", samples.Take(3)) + "）" : string.Empty;
                log?.Invoke($"旁白自检：修订 {changedTotal} 条{tail}");
            }
            else if (succeeded > 0)
            {
                log?.Invoke("旁白自检：全部与分镜内容一致");
            }

            // -1 signals that every call failed, which ComposeAsync reports as an unfinished
            // review; 0 means the review ran with no changes.
            return succeeded == 0 ? -1 : changedTotal;
        }

        /// <summary>
        /// 解析复核回答并回填。
        /// models 偶尔会在 JSON 前面吐一段推理，也可能改法里带换行/引号，逐段试到能解析出 items。
        /// </summary>
        public static int ApplyReviewJson(string aiText, StoryboardSpec spec, List<string> issues = null)
        {
            // A missing spec or a blank reply applies nothing.
            if (spec == null || string.IsNullOrWhiteSpace(aiText))
            {
                return 0;
            }

            // The first candidate that deserializes with an items list decides the result, even
            // when it applies 0 changes. A -1 from TryApplyReviewJson means the next candidate is
            // tried.
            foreach (string candidate in StoryVideoInfoPlanner.ExtractJsonObjects(aiText, "\"items\""))
            {
                int applied = TryApplyReviewJson(candidate, spec, issues);
                if (applied >= 0)
                {
                    return applied;
                }
            }

            // No usable candidate counts as zero changes, not as a failure.
            return 0;
        }

        private static int TryApplyReviewJson(string json, StoryboardSpec spec, List<string> issues)
        {
            ReviewResult result;
            try
            {
                // Deserialization errors yield -1. An object without an items key keeps the
                // initializer's empty list and returns 0, which ends the candidate search.
                result = Newtonsoft.Json.JsonConvert.DeserializeObject<ReviewResult>(json);
            }
            catch
            {
                return -1;
            }

            if (result?.Items == null)
            {
                return -1;
            }

            int applied = 0;
            foreach (ReviewItem item in result.Items)
            {
                // Out-of-range indexes are skipped. A reply item that omits index deserializes
                // with 0 and so targets the opening page.
                if (item == null || item.Index < 0 || item.Index >= spec.Scenes.Count)
                {
                    continue;
                }

                // Both issue and narration are required, so an item that gives a narration without
                // naming an issue is not applied.
                if (string.IsNullOrWhiteSpace(item.Issue) || string.IsNullOrWhiteSpace(item.Narration))
                {
                    continue;
                }

                StorySceneSpec scene = spec.Scenes[item.Index];
                // Line breaks are flattened to spaces. A text shorter than 4 characters, or
                // identical to the current narration, is not counted as a change.
                string next = item.Narration.Trim().Replace("\r", " ").Replace("\n", " ");
                if (next.Length < 4 || string.Equals(next, scene.Narration, StringComparison.Ordinal))
                {
                    continue;
                }

                // A rewrite that still contains editorial wording is rejected outright, and the
                // original narration stays.
                if (ContainsMetaTalk(next))
                {
                    continue;
                }

                // Stored cut to 120 characters; FitNarration trims it again to the scene's length
                // afterwards.
                scene.Narration = Clamp(next, 120) ?? next;
                applied++;
                // At most 8 notes are kept, each with a 1-based page number and the issue cut to
                // 60 characters.
                if (issues != null && issues.Count < 8)
                {
                    issues.Add($"第 {item.Index + 1} 页：{Clamp(item.Issue, 60)}");
                }
            }

            return applied;
        }

        private static bool ContainsMetaTalk(string text)
        {
            // An ordinal substring match on any marker rejects the text, so a narration that uses
            // the first marker as an ordinary word is rejected too.
            string[] markers = { "旁白", "修订后", "改写后", "建议改为", "问题：", "问题:" };
            foreach (string marker in markers)
            {
                if (text.Contains(marker, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Deserialization target for the review reply; only items and their index, issue and
        /// narration fields are read.
        /// </summary>
        private sealed class ReviewResult
        {
            [Newtonsoft.Json.JsonProperty("items")]
            public List<ReviewItem> Items { get; set; } = new List<ReviewItem>();
        }

        private sealed class ReviewItem
        {
            [Newtonsoft.Json.JsonProperty("index")]
            public int Index { get; set; }

            [Newtonsoft.Json.JsonProperty("issue")]
            public string Issue { get; set; }

            [Newtonsoft.Json.JsonProperty("narration")]
            public string Narration { get; set; }
        }

        /// <summary>紧凑样式目录：只给 id 和名字，省 token。</summary>
        private static string CatalogDigest()
        {
            // Writes one header line per catalog category with its name and description, followed
            // by that category's 'id name' pairs on one line. The category match ignores case.
            var sb = new StringBuilder();
            foreach (SceneStyleCategory category in SceneStyleCatalog.Categories)
            {
                IEnumerable<string> lines = SceneStyleCatalog.All
                    .Where(s => string.Equals(s.CategoryId, category.Id, StringComparison.OrdinalIgnoreCase))
                    .Select(s => s.Id + " " + s.Name);
                sb.AppendLine($"【{category.Name}｜{category.Description}】");
                sb.AppendLine(string.Join("、", lines));
            }

            return sb.ToString();
        }

        /// <summary>按总时长建议场次数（节奏：约每 8 秒一场）。</summary>
        public static int SuggestSceneCount(double totalSeconds)
        {
            // About one scene per 8 seconds, rounded and then clamped to 4..40: 45 s gives
            // round(5.625)=6, 60 s gives 8 (7.5 rounds to even), 12 s gives 2, raised to 4, and
            // 300 s gives 38. Non-positive totals count as 1 second.
            return Math.Clamp((int)Math.Round(Math.Max(1d, totalSeconds) / 8d), 4, 40);
        }

        /// <summary>单场上限（秒）：平均时长的 1.6 倍，落在 12~18 秒之间。</summary>
        public static double MaxSceneSeconds(double totalSeconds, int sceneCount)
        {
            // 1.6 times the average, clamped to 12..18: 60 s over 8 scenes gives 7.5×1.6=12, and
            // 120 s over 8 scenes gives 24, cut to 18.
            return Math.Clamp(totalSeconds / Math.Max(1, sceneCount) * 1.6, 12d, 18d);
        }

        public static async Task<ComposeResult> ComposeAsync(IAIChatService ai, string instruction, double totalSeconds, string styleId, Action<string> log = null)
        {
            // Durations outside 12..300 seconds are clamped first; ParseSeconds uses the same
            // range.
            double total = Math.Clamp(totalSeconds, 12d, 300d);
            // The AI path runs only with a service and a non-blank request; otherwise control goes
            // straight to the template.
            if (ai != null && !string.IsNullOrWhiteSpace(instruction))
            {
                // The longer timeout is set only on the concrete AIChatService; other
                // implementations keep their own timeout.
                if (ai is AIChatService chat)
                {
                    chat.RequestTimeout = TimeSpan.FromMinutes(4);
                }

                try
                {
                    // 第一阶段：大纲（分镜 + 旁白 + 第 1 场的来源），不带数据。
                    string outlinePrompt = BuildOutlinePrompt(instruction, total);
                    // The outline budget is 4000 plus 320 per suggested scene, clamped to
                    // 8000..16000: 8 scenes give 6560, raised to 8000, and 38 scenes give 16160,
                    // cut to 16000.
                    int outlineTokens = Math.Clamp(4000 + SuggestSceneCount(total) * 320, 8000, 16000);
                    log?.Invoke($"AI 正在编排 {total:0.#} 秒的分镜（约 {SuggestSceneCount(total)} 场）...");
                    string aiText = await ai.StreamSendMessageAsync(outlinePrompt, null, null, outlineTokens, null, true).ConfigureAwait(false);
                    var spec = ApplyOutlineJson(aiText, instruction, total);
                    if (spec != null)
                    {
                        // 第二阶段：按场补数据。与旁白自检彼此独立：
                        // 自检挂了也必须保住已经补好的数据，反过来亦然。
                        await FillDataAsync(ai, spec, instruction, log).ConfigureAwait(false);
                        // Text repair, trimming and rebalancing run after data filling, because
                        // FillDataAsync may switch kinds and RepairText names empty headings after
                        // the final kind.
                        RepairText(spec, instruction);
                        TrimToFit(spec, total);
                        Rebalance(spec, total);
                        // 时长全部落位之后再复核：旁白上限取决于本页的 seconds。
                        int narrationFixed = -1;
                        // The review has its own try, so a failure there keeps the data already
                        // filled. An exception from the earlier steps jumps to the outer catch,
                        // and the template is used instead.
                        try
                        {
                            narrationFixed = await ReviewNarrationsAsync(ai, spec, instruction, log).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            log?.Invoke("旁白自检未完成（保留原文）：" + ex.Message);
                        }

                        // Narration is cut to fit the final seconds after the review. The subtitle
                        // then gets the sample-data marker, and an empty style id falls back to
                        // night-tech before Normalize runs.
                        FitNarration(spec);
                        AddSampleWatermark(spec);
                        spec.Style = string.IsNullOrWhiteSpace(styleId) ? "night-tech" : styleId;
                        spec.Normalize();
                        // The label follows narrationFixed: -1 means the review is unfinished, a
                        // positive count gives the number revised, and 0 means it passed.
                        string label = narrationFixed < 0
                            ? " · 旁白自检未完成"
                            : narrationFixed > 0
                                ? $" · 自检修订 {narrationFixed} 条旁白"
                                : " · 旁白自检通过";
                        log?.Invoke($"AI 编排完成：{spec.Scenes.Count} 场 / {spec.TotalSeconds:0.#} 秒{label}");
                        return new ComposeResult { Spec = spec, Message = "AI 生成" + label, FromAi = true };
                    }

                    // Reached when no candidate parsed; the reply length is logged and the
                    // template below is used.
                    log?.Invoke($"模型输出无法解析成分镜（返回 {aiText?.Length ?? 0} 字），改用本地模板");
                }
                catch (Exception ex)
                {
                    log?.Invoke("AI 编排失败，改用本地模板：" + ex.Message);
                }
            }

            // Template path, reached with no request, no service, an unparsable outline or an
            // exception; FromAi is false here.
            StoryboardSpec fb = BuildFallback(instruction, total);
            fb.Style = string.IsNullOrWhiteSpace(styleId) ? "night-tech" : styleId;
            fb.Normalize();
            log?.Invoke($"已用本地模板生成：{fb.Scenes.Count} 场 / {fb.TotalSeconds:0.#} 秒");
            return new ComposeResult { Spec = fb, Message = "本地模板", FromAi = false };
        }

        /// <summary>
        /// 从 JSON token 里读出来源的可读文本。
        /// 模型有时会把 sources 写成字符串数组（正常），有时会写成 {name,url} 对象数组 ——
        /// 直接 ToString 会得到脏对象串 "{ name = …, url = … }"，这是视频里乱码的来源。
        /// </summary>
        private static string ReadSource(JToken token)
        {
            // A null token gives an empty string, which callers drop.
            if (token == null)
            {
                return string.Empty;
            }

            // Plain string or number values are returned as their text.
            if (token is JValue value)
            {
                return value.Value?.ToString() ?? string.Empty;
            }

            // Objects are joined as org · name · year. The name comes from name, title or source,
            // and the org from author or org, so {"org":"A","name":"B","year":2023} gives 'A · B ·
            // 2023'. Missing parts are skipped, and an object with none of them gives an empty
            // string.
            if (token is JObject obj)
            {
                string name = obj.Value<string>("name") ?? obj.Value<string>("title") ?? obj.Value<string>("source") ?? string.Empty;
                string org = obj.Value<string>("author") ?? obj.Value<string>("org") ?? string.Empty;
                string year = obj.Value<string>("year") ?? string.Empty;
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(org))
                {
                    parts.Add(org.Trim());
                }

                if (!string.IsNullOrWhiteSpace(name))
                {
                    parts.Add(name.Trim());
                }

                if (!string.IsNullOrWhiteSpace(year))
                {
                    parts.Add(year.Trim());
                }

                return string.Join(" · ", parts);
            }

            // Other token types, such as nested arrays, fall back to their JSON text.
            return token.ToString();
        }

        /// <summary>数据来自演示口子时打水印，别假装是真实产物。</summary>
        private static void AddSampleWatermark(StoryboardSpec spec)
        {
            // A subtitle that already contains either sample marker is left alone, so repeated
            // calls do not stack markers.
            if (spec.Subtitle.Contains("示意", StringComparison.Ordinal) || spec.Subtitle.Contains("示例", StringComparison.Ordinal))
            {
                return;
            }

            spec.Subtitle = string.IsNullOrWhiteSpace(spec.Subtitle)
                ? "AI 生成 · 示意数据"
                : spec.Subtitle + " · 示意数据";
        }

        /// <summary>
        /// 解析 AI 回复的 JSON 并落成执行区可用的 <see cref="StoryboardSpec"/>。
        /// 模型偶尔会包一层说明文字或代码块，这里只截第一个花括号到最后一个花括号。
        /// </summary>
        public static StoryboardSpec ApplyJson(string aiText, string instruction, double totalSeconds)
        {
            if (string.IsNullOrWhiteSpace(aiText))
            {
                return null;
            }

            // Only the span from the first '{' to the last '}' is parsed, which strips surrounding
            // prose or code fences. A reply holding two separate objects fails the parse and
            // returns null.
            int start = aiText.IndexOf('{');
            int end = aiText.LastIndexOf('}');
            if (start < 0 || end <= start)
            {
                return null;
            }

            JObject obj;
            try { obj = JObject.Parse(aiText.Substring(start, end - start + 1)); }
            catch { return null; }

            JArray arr = obj["scenes"] as JArray;
            if (arr == null || arr.Count < 2)
            {
                return null;
            }

            // Unlike the outline path, a missing subtitle defaults straight to the AI sample-data
            // label here.
            var spec = new StoryboardSpec
            {
                Title = Clamp(obj.Value<string>("title"), 20) ?? "AI 分镜片",
                Subtitle = Clamp(obj.Value<string>("subtitle"), 28) ?? "AI 生成 · 示意数据",
            };

            // Separate counter for text-style fallbacks, advanced only when a page is demoted, so
            // demoted pages cycle through t-hero, t-quote and t-chapter.
            int fallbackIndex = 0;
            foreach (JToken token in arr)
            {
                JObject item = token as JObject;
                if (item == null)
                {
                    continue;
                }

                // The one-shot format carries data on each scene, so unit, big number and label
                // are read together with the text fields.
                var scene = new StorySceneSpec
                {
                    Kind = (item.Value<string>("kind") ?? string.Empty).Trim().ToLowerInvariant(),
                    Seconds = item.Value<double?>("seconds") ?? 0d,
                    Heading = Clamp(item.Value<string>("heading"), 24) ?? string.Empty,
                    Caption = Clamp(item.Value<string>("caption"), 34) ?? string.Empty,
                    Narration = Clamp(item.Value<string>("narration"), 80) ?? string.Empty,
                    Unit = (item.Value<string>("unit") ?? string.Empty).Trim(),
                    BigNumber = (item.Value<string>("bigNumber") ?? string.Empty).Trim(),
                    BigLabel = Clamp(item.Value<string>("bigLabel"), 32) ?? string.Empty,
                };

                JArray srcArr = item["sources"] as JArray;
                if (srcArr != null)
                {
                    foreach (JToken st in srcArr)
                    {
                        string s = Clamp(ReadSource(st), 40);
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            scene.Sources.Add(s);
                        }
                    }
                }

                // Unknown kinds get a data style indexed by the number of scenes accepted so far,
                // the same rule as in the outline parser.
                if (!SceneStyleCatalog.TryGet(scene.Kind, out _) || string.IsNullOrWhiteSpace(scene.Kind))
                {
                    scene.Kind = SafeDataStyles[spec.Scenes.Count % SafeDataStyles.Length];
                }

                JArray points = item["points"] as JArray;
                if (points != null)
                {
                    foreach (JToken pt in points)
                    {
                        JObject p = pt as JObject;
                        if (p == null)
                        {
                            continue;
                        }

                        string name = Clamp(p.Value<string>("name"), 20) ?? string.Empty;
                        double value = p.Value<double?>("value") ?? 0d;
                        if (name.Length > 0 && !double.IsNaN(value) && !double.IsInfinity(value))
                        {
                            scene.Points.Add(new StoryPoint(name, value));
                        }
                    }
                }

                JArray years = item["years"] as JArray;
                if (years != null)
                {
                    foreach (JToken yt in years)
                    {
                        string s = yt?.ToString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            scene.Years.Add(s.Trim());
                        }
                    }
                }

                JArray series = item["series"] as JArray;
                if (series != null)
                {
                    foreach (JToken st in series)
                    {
                        JObject s = st as JObject;
                        if (s == null)
                        {
                            continue;
                        }

                        var values = new List<double>();
                        JArray raw = s["values"] as JArray;
                        if (raw != null)
                        {
                            foreach (JToken vt in raw)
                            {
                                // Non-finite or missing values become 0, as in TryApplyDataJson.
                                double v = vt.Value<double?>() ?? 0d;
                                if (double.IsNaN(v) || double.IsInfinity(v))
                                {
                                    v = 0d;
                                }

                                values.Add(v);
                            }
                        }

                        if (values.Count > 0)
                        {
                            scene.Series.Add(new StorySeries(
                                Clamp(s.Value<string>("name"), 16) ?? $"序列{scene.Series.Count + 1}",
                                values.ToArray()));
                        }
                    }
                }

                // 形态缺数据就降级成纯文本页，绝不留空壳。
                if (!HasUsableData(scene, SceneStyleCatalog.Get(scene.Kind)))
                {
                    // The kind check runs after the data is read, so a page whose data falls short
                    // is demoted, and its chart fields cleared, before it is added.
                    scene.Kind = TextStyles[fallbackIndex++ % TextStyles.Length];
                    scene.Points.Clear();
                    scene.Series.Clear();
                    scene.Years.Clear();
                    scene.BigNumber = string.Empty;
                    scene.BigLabel = string.Empty;
                }

                spec.Scenes.Add(scene);
            }

            // Checked again after skipping non-object entries.
            if (spec.Scenes.Count < 2)
            {
                return null;
            }

            // 开场必须是文案页（片头）。
            if (SceneStyleCatalog.Get(spec.Scenes[0].Kind).Shape != SceneDataShape.None)
            {
                // A storyboard that starts with data gains a new 3.5-second hero page in front,
                // instead of having its first page converted. Rebalance later rescales that 3.5
                // along with the rest.
                spec.Scenes.Insert(0, new StorySceneSpec
                {
                    Kind = "t-hero",
                    Heading = string.IsNullOrWhiteSpace(spec.Title) ? "AI 分镜片" : spec.Title,
                    Caption = string.IsNullOrWhiteSpace(spec.Subtitle) ? string.Empty : spec.Subtitle,
                    Seconds = 3.5,
                });
            }

            // Same finishing order as ComposeAsync without data filling or review: opening, text
            // repair, trimming, rebalancing, then narration fitting.
            NormalizeOpening(spec);
            RepairText(spec, instruction);
            TrimToFit(spec, totalSeconds);
            Rebalance(spec, totalSeconds);
            FitNarration(spec);

            // Same marker rule as AddSampleWatermark, applied to the finished subtitle.
            if (!spec.Subtitle.Contains("示意", StringComparison.Ordinal) && !spec.Subtitle.Contains("示例", StringComparison.Ordinal))
            {
                spec.Subtitle = string.IsNullOrWhiteSpace(spec.Subtitle)
                    ? "AI 生成 · 示意数据"
                    : spec.Subtitle + " · 示意数据";
            }

            return spec;
        }

        /// <summary>
        /// 形态对应的数据是否够用。模型常把形态和数据对不上
        /// （编 8 家机构却只有 3 个点），够不够直接决定这一页是数据页还是纯文本页。
        /// </summary>
        private static bool HasUsableData(StorySceneSpec scene, SceneStyleDescriptor descriptor)
        {
            // Scenes with the None shape always pass, and unknown shapes never do.
            switch (descriptor.Shape)
            {
                case SceneDataShape.None:
                    return true;
                case SceneDataShape.Points:
                    // Points need at least two entries with two distinct names, so two points with
                    // the same name fail.
                    return scene.Points.Count >= 2 && scene.Points.Select(p => p.Name).Distinct().Count() >= 2;
                case SceneDataShape.Series:
                    // Series need at least two labels, at least one series, and every series must
                    // have at least two values.
                    return scene.Years.Count >= 2 && scene.Series.Count >= 1 && scene.Series.All(s => s.Values.Count >= 2);
                case SceneDataShape.Number:
                    // A number page only needs a non-blank BigNumber; BigLabel may be empty.
                    return !string.IsNullOrWhiteSpace(scene.BigNumber);
                default:
                    return false;
            }
        }

        /// <summary>补齐空标题/空字幕（缺 caption 时用旁白顶上），把照抄的占位类目名换成「其他」。</summary>
        private static void RepairText(StoryboardSpec spec, string instruction)
        {
            for (int i = 0; i < spec.Scenes.Count; i++)
            {
                StorySceneSpec scene = spec.Scenes[i];

                if (string.IsNullOrWhiteSpace(scene.Heading))
                {
                    // A blank heading becomes the title on scene 0 (or a default name) and the
                    // style's catalog name elsewhere.
                    scene.Heading = i == 0 ? (string.IsNullOrWhiteSpace(spec.Title) ? "AI 分镜片" : spec.Title) : SceneStyleCatalog.NameOf(scene.Kind);
                }

                if (string.IsNullOrWhiteSpace(scene.Caption))
                {
                    // A blank caption takes the narration cut to 34 characters, or else the
                    // subtitle, or else a fixed sample-data phrase.
                    scene.Caption = string.IsNullOrWhiteSpace(scene.Narration) ? (string.IsNullOrWhiteSpace(spec.Subtitle) ? "示意数据" : spec.Subtitle) : Clamp(scene.Narration, 34);
                }

                foreach (StoryPoint p in scene.Points)
                {
                    // Point names equal to the placeholders in the prompt's JSON example are
                    // renamed, so copied template text does not reach the screen.
                    if (p.Name == "类目" || p.Name == "名称" || p.Name == "name")
                    {
                        p.Name = "其他";
                    }
                }
            }
        }

        /// <summary>场数过多时从后往前删陪衬场次，把片子压进时长预算。</summary>
        private static void TrimToFit(StoryboardSpec spec, double totalSeconds)
        {
            // 至少 2.5 秒一场才能看清；场多时机械切碎最伤节奏。
            while (spec.Scenes.Count > 2 && spec.Scenes.Count * 2.5 > totalSeconds)
            {
                // Each pass removes the second-to-last scene, keeping the opening and closing
                // pages, until scenes × 2.5 fits. With 12 seconds and 6 scenes, two are dropped
                // (15 and 12.5 both exceed 12), and it stops at 4 scenes (10). The loop always
                // stops at two scenes.
                int removeAt = -1;
                for (int i = spec.Scenes.Count - 2; i >= 1; i--)
                {
                    removeAt = i;
                    break;
                }

                if (removeAt <= 0)
                {
                    break;
                }

                spec.Scenes.RemoveAt(removeAt);
            }
        }

        /// <summary>
        /// 把各场秒数摊平到精确的成片时长。
        ///
        /// 上下限随场次数变化：场越多单场越短（下限 2.5 秒才看得清），
        /// 场越少单场可以放宽（上限 18 秒，避免少数几页把后面的数据撑没了）。
        /// 上限总和 = 场次数 × <see cref="MaxSceneSeconds"/>；片子要是比这还长，
        /// 让上限按比例一起抬高，保证多余的时长摊得下去。
        /// </summary>
        public static void Rebalance(StoryboardSpec spec, double totalSeconds)
        {
            // There is nothing to spread without scenes or with a non-positive total.
            if (spec.Scenes.Count == 0 || totalSeconds <= 0)
            {
                return;
            }

            // maxSeconds depends on the scene count left after TrimToFit. The target is
            // totalSeconds held between count × 2.5 and count × maxSeconds. Each scene's effective
            // seconds are clamped into that range before scaling.
            double maxSeconds = MaxSceneSeconds(totalSeconds, spec.Scenes.Count);
            maxSeconds = Math.Max(maxSeconds, totalSeconds / spec.Scenes.Count);
            double target = Math.Clamp(totalSeconds, spec.Scenes.Count * 2.5, spec.Scenes.Count * maxSeconds);
            double sum = spec.Scenes.Sum(s => Math.Clamp(s.EffectiveSeconds, 2.5, maxSeconds));
            if (sum <= 0)
            {
                sum = spec.Scenes.Count;
            }

            // Proportional scaling: a 30-second film with scenes of 2, 10 and 20 seconds gets
            // maxSeconds 16 and bases 2.5, 10 and 16 (sum 28.5). These scale to 2.63, 10.53 and
            // 16.84, and the last is clamped to 16.
            foreach (StorySceneSpec scene in spec.Scenes)
            {
                double basis = Math.Clamp(scene.EffectiveSeconds, 2.5, maxSeconds);
                scene.Seconds = Math.Clamp(basis * target / sum, 2.5, maxSeconds);
            }

            // Up to four passes spread the remaining drift evenly over scenes that still have room
            // in that direction. In the example, the 0.84 left over goes 0.42 each to the first
            // two scenes, giving 3.05 and 10.95.
            for (int pass = 0; pass < 4; pass++)
            {
                double drift = target - spec.Scenes.Sum(s => s.Seconds);
                if (Math.Abs(drift) < 0.02)
                {
                    break;
                }

                List<StorySceneSpec> free = drift > 0
                    ? spec.Scenes.Where(s => s.Seconds < maxSeconds - 0.01).ToList()
                    : spec.Scenes.Where(s => s.Seconds > 2.5 + 0.01).ToList();
                if (free.Count == 0)
                {
                    break;
                }

                double share = drift / free.Count;
                foreach (StorySceneSpec scene in free)
                {
                    scene.Seconds = Math.Clamp(scene.Seconds + share, 2.5, maxSeconds);
                }
            }

            // Rounded to tenths: the example becomes 3.1, 10.9 and 16.0, which sum to 30.0.
            foreach (StorySceneSpec scene in spec.Scenes)
            {
                scene.Seconds = Math.Round(scene.Seconds, 1);
            }

            // 取整带来的 0.1 秒级偏差甩给还能调的最后一场。
            double finalDrift = Math.Round(target - spec.Scenes.Sum(s => s.Seconds), 1);
            if (Math.Abs(finalDrift) >= 0.05)
            {
                // The residue goes to the longest scene that can still move in that direction, not
                // necessarily the final scene. It is clamped, so a residue that fits nowhere
                // stays.
                StorySceneSpec last = spec.Scenes
                    .Where(s => finalDrift > 0 ? s.Seconds < maxSeconds : s.Seconds > 2.5)
                    .OrderByDescending(s => s.Seconds)
                    .FirstOrDefault();
                if (last != null)
                {
                    last.Seconds = Math.Round(Math.Clamp(last.Seconds + finalDrift, 2.5, maxSeconds), 1);
                }
            }
        }

        /// <summary>按本场时长截短旁白（约 3.6 字/秒，最少 8 字），尽量断在标点处。</summary>
        public static void FitNarration(StoryboardSpec spec)
        {
            foreach (StorySceneSpec scene in spec.Scenes)
            {
                if (string.IsNullOrWhiteSpace(scene.Narration))
                {
                    continue;
                }

                // The cut limit is 3.6 characters per second, at least 8: 7.5 seconds allows 27
                // characters, so longer lines are shortened.
                int max = Math.Max(8, (int)Math.Floor(scene.EffectiveSeconds * 3.6));
                if (scene.Narration.Length > max)
                {
                    scene.Narration = CutAtPunctuation(scene.Narration, max);
                }
            }
        }

        private static string CutAtPunctuation(string text, int max)
        {
            // Cuts are sought no earlier than 55% of the limit, with a minimum of 6: with max 27,
            // minCut is 14.
            int minCut = Math.Max(6, (int)(max * 0.55));
            // Scans backward from the limit for sentence or clause punctuation. The text before
            // the mark is kept, the mark itself is dropped, and trailing commas, enumeration marks
            // or colons are trimmed; a mark at index 20 keeps the first 20 characters.
            for (int i = Math.Min(max, text.Length) - 1; i >= minCut; i--)
            {
                if ("。！？；，、：".IndexOf(text[i]) >= 0)
                {
                    string head = text.Substring(0, i).TrimEnd('，', '、', '：');
                    if (head.Length >= minCut)
                    {
                        return head;
                    }
                }
            }

            // With no usable break point, the text is cut hard at max characters.
            return text.Substring(0, Math.Min(max, text.Length));
        }

        /// <summary>模型不可用时的兜底：用内置示意图表拼一条短片，保证按钮永远有东西可演示。</summary>
        public static StoryboardSpec BuildFallback(string instruction, double totalSeconds)
        {
            // The title is the trimmed request cut to 18 characters, or a default phrase when
            // there is no request.
            string title = string.IsNullOrWhiteSpace(instruction) ? "数据会说话" : instruction.Trim();
            if (title.Length > 18)
            {
                title = title.Substring(0, 18);
            }

            // 全部兜底场景都画数据：回退时宁可给弱图，绝不留空图。
            var fallbackScenes = new List<StorySceneSpec>
            {
                new StorySceneSpec { Kind = "c-wire", Heading = "整体对比", Unit = "%", Caption = "头部和腰部，差得比想象中多", Points = new List<StoryPoint> { new("第一梯队", 32.6), new("第二梯队", 24.1), new("第三梯队", 17.3), new("第四梯队", 11.8), new("第五梯队", 8.4), new("其他", 5.2) } },
                new StorySceneSpec { Kind = "l-mountain", Heading = "七年的走势", Unit = "亿元", Caption = "把时间拉长看，这条线一直在往上走", Years = new List<string> { "2019", "2020", "2021", "2022", "2023", "2024", "2025" }, Series = new List<StorySeries> { new("规模", new double[] { 320, 368, 452, 610, 780, 960, 1180 }) } },
                new StorySceneSpec { Kind = "r-bars", Heading = "环节规模排名", Unit = "家", Caption = "前两个环节，吃掉了一大半", Points = new List<StoryPoint> { new("研发", 86), new("制造", 64), new("渠道", 47), new("服务", 33), new("回收", 18), new("物流", 12) } },
                new StorySceneSpec { Kind = "c-stack", Heading = "构成占比", Unit = "%", Caption = "一根条看清谁在贡献总量", Points = new List<StoryPoint> { new("核心", 42), new("成长", 27), new("新兴", 18), new("其他", 13) } },
                new StorySceneSpec { Kind = "s-funnel", Heading = "转化漏斗", Unit = "万人", Caption = "每一步都在漏，最后剩下的才是生意", Points = new List<StoryPoint> { new("触达", 120), new("到访", 62), new("咨询", 28), new("下单", 14), new("复购", 6) } },
                new StorySceneSpec { Kind = "n-halo", Heading = "全年增速", BigNumber = "68.4%", BigLabel = "同比增长 · 连续三年加速", Caption = "记住一个数就够了" },
                new StorySceneSpec { Kind = "p-arrows", Heading = "从想法到上线", Unit = "周", Caption = "五个环节，最短的一条路", Points = new List<StoryPoint> { new("立项", 2), new("设计", 4), new("开发", 7), new("测试", 3), new("上线", 2) } },
                new StorySceneSpec { Kind = "l-spark", Heading = "两条曲线", Unit = "亿元", Caption = "一起涨，但斜率不一样", Years = new List<string> { "2021", "2022", "2023", "2024", "2025" }, Series = new List<StorySeries> { new("营收", new double[] { 452, 610, 780, 960, 1180 }), new("利润", new double[] { 76, 92, 118, 146, 181 }) } },
                new StorySceneSpec { Kind = "r-progress", Heading = "各区域进度", Unit = "%", Caption = "完成度一目了然", Points = new List<StoryPoint> { new("华东", 92), new("华南", 78), new("华北", 61), new("西南", 44), new("华中", 32) } },
                new StorySceneSpec { Kind = "s-network", Heading = "谁连着谁", Unit = "家", Caption = "中心节点牵着四周", Points = new List<StoryPoint> { new("供应", 72), new("渠道", 58), new("客户", 46), new("资本", 33), new("伙伴", 21) } },
            };

            // The list is rebuilt on each call, so changes Rebalance makes to these scenes never
            // carry over between calls. count runs from 4 to 12, the ten template pages plus
            // opening and closing: 45 s suggests 6 scenes, so four template pages are used, and
            // 300 s suggests 38, cut to 12.
            int count = Math.Clamp(SuggestSceneCount(totalSeconds), 4, fallbackScenes.Count + 2);
            // The subtitle already carries the template and sample-data markers.
            var spec = new StoryboardSpec { Title = title, Subtitle = "本地模板 · 示意数据" };
            spec.Scenes.Add(new StorySceneSpec
            {
                Kind = "t-hero",
                Heading = title,
                Caption = "先看清楚，再下判断",
                Narration = "这一期聊「" + title + "」。数据为示意口径，参考公开资料整理。",
                Sources = new List<string> { "公开资料整理 · 示意口径" },
            });

            // Template pages are taken in list order, so short films always start with the
            // comparison and trend pages.
            for (int i = 0; i < count - 2 && i < fallbackScenes.Count; i++)
            {
                spec.Scenes.Add(fallbackScenes[i]);
            }

            // None of these scenes sets Seconds, so the Rebalance call below assigns every
            // duration against totalSeconds.
            spec.Scenes.Add(new StorySceneSpec
            {
                Kind = "t-quote",
                Heading = "数据不会自己讲故事",
                Caption = "—— 青柠工作室",
                Narration = "数据不会自己讲故事，得有人替它说。",
            });

            Rebalance(spec, totalSeconds);
            return spec;
        }

        private static string Clamp(string text, int max)
        {
            // Blank input returns null, which lets callers supply a default with ??.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // The text is trimmed and its line breaks flattened before the length cut, which
            // counts UTF-16 characters.
            string value = text.Trim().Replace("\r", " ").Replace("\n", " ");
            return value.Length <= max ? value : value.Substring(0, max);
        }

        /// <summary>从界面输入里抽秒数（"45""45s""45 秒"都认）。</summary>
        public static double ParseSeconds(string text, double fallback = 45d)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }

            // Takes the first number anywhere in the text, so '45s', '45 秒' and 'about 45' all
            // read 45. A minus sign is ignored, so '-5' reads 5 and then clamps to 12.
            Match m = Regex.Match(text, @"\d+(\.\d+)?");
            if (!m.Success)
            {
                return fallback;
            }

            double value;
            if (!double.TryParse(m.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return fallback;
            }

            // Uses the same 12..300 range as ComposeAsync; the fallback value itself is returned
            // unclamped.
            return Math.Clamp(value, 12d, 300d);
        }
    }
}
