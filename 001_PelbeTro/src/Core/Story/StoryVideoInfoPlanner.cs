/*
 * Produces the publishing details for a rendered data-story short (title, unit, source,
 * description and category), either from an AI reply or from local defaults built out of the
 * storyboard. ResolveAsync drives the flow. It loads and flattens the category list, builds a
 * prompt from the storyboard and sends it. It then hands the reply to ApplyAiJson, which takes the
 * last JSON object carrying MainTitle, screens each field with LooksLikeLabel, and normalizes or
 * replaces it. A missing category triggers a second, name-only question, while an unusable reply
 * or any exception ends in BuildFallback. The storyboard is also flattened into a text corpus,
 * against which category names and claimed data sources are checked.
 */
using Newtonsoft.Json.Linq;
using PelbeTro.Models;
using PelbeTro.Service.AI;
using PelbeTro.Service.GetClassify;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PelbeTro.Core.Story
{
    /// <summary>
    /// AI 短视频的视频信息规划：让 AI 依据「已经渲染完成的成片内容」挑出播放端真正会显示的字段
    /// ——主标题 / 副标题1 / 副标题2(数据来源) / 简介 / 分区。
    ///
    /// 和「视频剪辑」页面的思路一致：先把视频文件渲染出来，再用 AI 看成片内容来填写视频信息。
    /// 但数据叙事短片的"源文案"就是它自己的分镜剧本（StoryboardSpec），所以这里以分镜剧本为依据。
    ///
    /// 本类只做「规划」这一步的纯逻辑（拼提示词、解析 AI 返回、给出兜底值），不碰网络发布，
    /// 也不依赖任何 UI 控件，方便单独调用与单元测试。
    /// </summary>
    public static class StoryVideoInfoPlanner
    {
        /// <summary>主标题允许的最大长度。用户要求 10～16 个字，这里按 16 卡上不会被「剪辑」那套 20 字规则带偏。</summary>
        public const int TitleMaxChars = 16;

        /// <summary>数据没有明确出处时，数据来源只会是这句话——它一定是真的。</summary>
        public const string FallbackSource = "AI 生成的示意数据";

        /// <summary>
        /// AI 规划视频信息。失败时任何环节都不会让发布流程中断，而是退回到本地兜底值。
        /// </summary>
        public static async Task<StoryVideoInfo> ResolveAsync(IAIChatService ai, StoryboardSpec spec, Action<string>? log = null)
        {
            // The category list is loaded before the AI check because both the prompt and the
            // fallback need it; an empty list is a valid result and makes MatchClassify keep the
            // AI's free-text category name with id 0.
            var classifies = await LoadClassifiesAsync(log).ConfigureAwait(false);

            // With no AI service, control goes straight to BuildFallback.
            if (ai != null)
            {
                try
                {
                    log?.Invoke("AI 正在根据成片内容填写视频信息...");

                    var prompt = BuildPrompt(spec, classifies);

                    // Global prompts are skipped so only this prompt's JSON-only instructions
                    // apply; the 2400-token cap leaves room for any text the model writes before
                    // the final JSON, which ExtractJsonObjects skips past.
                    var aiText = await ai.StreamSendMessageAsync(
                        prompt,
                        temperature: null,
                        maxTokens: 2400,
                        skipGlobalPrompts: true).ConfigureAwait(false);

                    // Null means nothing in the reply could be used; a non-null result can still
                    // carry ClassifyId 0 when neither the id, the name nor the corpus matched a
                    // listed category.
                    var info = ApplyAiJson(aiText, spec, classifies);
                    if (info != null)
                    {
                        // A second question is asked only when a list exists; with an empty list
                        // the AI's own recommended name stays and the id stays 0.
                        if (info.ClassifyId <= 0 && classifies.Count > 0)
                        {
                            // A failed second question returns id 0 and leaves the first answer's
                            // category fields untouched, so the info is still returned.
                            var pick = await PickClassifyAsync(ai, spec, classifies, log).ConfigureAwait(false);
                            if (pick.Id > 0)
                            {
                                info.ClassifyId = pick.Id;
                                info.ClassifyTitle = pick.Title;
                            }
                        }
                        log?.Invoke($"AI 已填写：{info}");
                        return info;
                    }

                    log?.Invoke("AI 返回的视频信息不可用，改用本地信息");
                }
                catch (Exception ex)
                {
                    // Any exception from the AI call or the parsing is logged and falls through to
                    // the local defaults, so publishing never stops here.
                    log?.Invoke($"AI 填写视频信息失败，改用本地信息：{ex.Message}");
                }
            }

            // Reached when there is no AI service, the reply was unusable, or the call threw.
            var fallback = BuildFallback(spec, classifies);
            log?.Invoke($"本地信息：{fallback}");
            return fallback;
        }

        /// <summary>
        /// Asks only for a category name and maps it back onto the list; any failure returns (0,
        /// empty), so the caller detects a miss by Id &lt;= 0.
        /// </summary>
        static async Task<(long Id, string Title)> PickClassifyAsync(IAIChatService ai, StoryboardSpec spec, IReadOnlyList<ClassifyModel> classifies, Action<string>? log)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("给下面这条数据短视频从分区列表里挑一个最合适的分区。");
                sb.AppendLine("只回答分区名称（必须原样照抄列表里的名称），不要解释、不要标点、不要引号。");
                sb.AppendLine();
                sb.AppendLine("分区列表：" + string.Join("、", classifies.Select(c => c.Title)));
                sb.AppendLine();
                sb.AppendLine("片子标题：" + (spec.Title ?? string.Empty));
                // Only the first six scene headings are appended, on the same line as the title
                // and each preceded by a full-width bar.
                foreach (var scene in spec.Scenes.Take(6))
                {
                    if (!string.IsNullOrWhiteSpace(scene.Heading)) sb.Append("｜").Append(scene.Heading.Trim());
                }
                sb.AppendLine();
                sb.AppendLine("片子时长：" + spec.TotalSeconds.ToString("0.#") + " 秒");

                var answer = await ai.StreamSendMessageAsync(sb.ToString(), temperature: null, maxTokens: 800, skipGlobalPrompts: true).ConfigureAwait(false);

                // Quotes, full stops and colons are stripped from both ends because a one-word
                // answer may still come wrapped or punctuated.
                var wanted = (answer ?? string.Empty).Trim().Trim('"', '“', '”', '。', '：', ':');
                // Matching runs in three passes of falling strictness: exact ordinal equality,
                // then a list name containing the answer, then list names occurring inside the
                // answer.
                var picked = classifies.FirstOrDefault(c => string.Equals(c.Title, wanted, StringComparison.Ordinal));
                if (picked == null && wanted.Length > 0)
                {
                    // Covers a shortened answer; the first name in list order that contains it
                    // wins.
                    picked = classifies.FirstOrDefault(c => c.Title.Contains(wanted));
                }
                if (picked == null && wanted.Length > 0)
                {
                    // Covers a longer answer: every list name found in it is ranked by the
                    // position of its last occurrence, and the latest wins, e.g. names found at
                    // indexes 2 and 9 yield the one at 9.
                    picked = classifies
                        .Select(c => (c, hit: wanted.LastIndexOf(c.Title, StringComparison.Ordinal)))
                        .Where(x => x.hit >= 0)
                        .OrderByDescending(x => x.hit)
                        .Select(x => x.c)
                        .FirstOrDefault();
                }
                if (picked != null)
                {
                    log?.Invoke($"再次询问分区：{picked.Title}");
                    return (picked.Id, picked.Title);
                }

                log?.Invoke($"再次询问分区也没得到列表内的名称：{wanted}");
            }
            catch (Exception ex)
            {
                log?.Invoke($"再次询问分区失败：{ex.Message}");
            }

            return (0, string.Empty);
        }

        /// <summary>拉取并铺平分区列表。失败时返回空列表，调用方会让 AI 自己给推荐名称。</summary>
        public static async Task<List<ClassifyModel>> LoadClassifiesAsync(Action<string>? log = null)
        {
            try
            {
                // Only a response with code 200 and non-null data is used; anything else, or a
                // flattened list with no titled entries, yields the empty list below.
                var response = await new GetClassify().ClassifyFromWeb().ConfigureAwait(false);
                if (response != null && response.Code == 200 && response.Data != null)
                {
                    var flat = Flatten(response.Data);
                    if (flat.Count > 0)
                    {
                        return flat;
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"分区列表拉取失败：{ex.Message}");
            }
            // Always a new, non-null list, so callers can test Count without a null check.
            return new List<ClassifyModel>();
        }

        /// <summary>分区列表里可能带子分区，平铺成一维，顺序与接口原本一致。</summary>
        public static List<ClassifyModel> Flatten(IEnumerable<ClassifyModel> items)
        {
            var flat = new List<ClassifyModel>();
            // Depth-first with each parent before its children, so parents keep their source order
            // and their children follow directly after them.
            void Walk(IEnumerable<ClassifyModel>? source)
            {
                if (source == null) return;
                foreach (var item in source)
                {
                    // An entry with no usable title is dropped together with its whole subtree,
                    // because the recursion into ChildList happens only after this check.
                    if (item == null || string.IsNullOrWhiteSpace(item.Title)) continue;
                    flat.Add(item);
                    Walk(item.ChildList);
                }
            }
            Walk(items);
            return flat;
        }

        // ------------------------------------------------------------------
        // 提示词
        // ------------------------------------------------------------------

        /// <summary>
        /// 给 AI 的提示词依据的是「分镜剧本」而不是原始 Markdown——成片内容就是按剧本做出来的，
        /// 剧本里有什么数字、什么单位、什么名称，成片就有什么。
        /// </summary>
        public static string BuildPrompt(StoryboardSpec spec, IReadOnlyList<ClassifyModel> classifies)
        {
            var sb = new StringBuilder();
            sb.AppendLine("你是数据短视频的运营编辑。下面是一条已经渲染完成的数据叙事短片的分镜脚本，");
            sb.AppendLine("请只根据脚本内容，为它填写发布到视频平台所需的全部信息。");
            sb.AppendLine();
            sb.AppendLine("【分镜脚本】");
            // The scene description is the only content given, so every number, unit and name the
            // model can cite comes from DescribeSpec.
            sb.Append(DescribeSpec(spec));
            sb.AppendLine();
            sb.AppendLine("【字段要求】");
            sb.AppendLine("1. MainTitle：视频标题，必须 10-16 个字（按中文字符计，不含标点）。按抖音 / B 站爆款短视频的取标题手法，一眼抓住人眼球：");
            sb.AppendLine("   · 制造悬念或好奇缺口：用「竟然」「没想到」「原来」「真相是」等词勾住点击");
            sb.AppendLine("   · 制造反差与冲突：用「第一」「垫底」「反超」「断层」「暴涨」「暴跌」等强对比词");
            sb.AppendLine("   · 直给最炸的结果：把片子里最反常识、最意外的信息直接摆进标题");
            sb.AppendLine("   · 带情绪与口语感：像真人说话，可用「杀疯了」「太离谱」「破防」「炸了」等网络化表达");
            sb.AppendLine("   · 可用数字强化冲击力（如「3倍」「第一」），但总字数仍须控制在 10-16 字");
            sb.AppendLine("   · 严禁平铺直叙（例如「XX数据排行」「XX情况统计」这类），必须是能上热门的写法");
            sb.AppendLine("   · 不要出现引号、书名号等多余符号，不要输出任何解释文字");
            sb.AppendLine("2. SubTitle1：这条片子的数据单位（如「%」「亿元」「万人」）；多个单位时取最能代表全片的一个。");
            // FallbackSource has the same wording as this instruction, and SanitizeSource enforces
            // the rule in code by rejecting listed institutions absent from the storyboard.
            sb.AppendLine("3. SubTitle2：数据来源。只有脚本里明确写了来源时才照抄；脚本里的数字是 AI 生成的示意数据时，");
            sb.AppendLine("   就原样写「AI 生成的示意数据」，严禁编造任何机构名称。");
            sb.AppendLine("4. Description：20-50 字的简介，说清这条片子讲了什么，不要重复标题。");
            sb.AppendLine("5. ClassifyId / ClassifyTitle：从下面的分区列表里选最贴合这条片子的一个，");
            sb.AppendLine("   ID 与名称必须原样照抄列表，禁止自创，禁止给列表以外的 ID。");
            sb.AppendLine("6. 所有字段用中文填写。禁止英文句子、拼音、解释性文字（例如 script subtitle says、");
            sb.AppendLine("   根据脚本可知 这类），也不要出现引号、花括号或换行。");
            sb.AppendLine("7. 字段值必须是最终可以直接展示的文案，不是对字段的描述。");
            sb.AppendLine();
            sb.AppendLine("【可选分区列表】");
            // Each category is printed with id and name so both can be copied; with an empty list
            // the model is told to return id 0 and its own name, which MatchClassify then passes
            // through.
            if (classifies.Count > 0)
            {
                foreach (var c in classifies)
                    sb.AppendLine(FormatClassify(c));
            }
            else
            {
                sb.AppendLine("（列表暂不可用：ClassifyId 填 0，ClassifyTitle 填你最推荐的分区名）");
            }
            sb.AppendLine();
            sb.AppendLine("只输出一个 JSON 对象，不要解释、不要代码块、不要输出思考过程，JSON 之后不要再写任何文字：");
            // The template names the exact keys ApplyAiJson reads; a key renamed here without
            // changing the parser leaves that field empty, and it is then replaced by a local
            // value.
            sb.AppendLine("{\"MainTitle\":\"10-16字爆款标题\",\"SubTitle1\":\"单位\",\"SubTitle2\":\"来源\",\"Description\":\"一句话简介\",\"ClassifyId\":1,\"ClassifyTitle\":\"分区名\"}");
            return sb.ToString();
        }

        static string DescribeSpec(StoryboardSpec spec)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"片名：{spec.Title}");
            if (!string.IsNullOrWhiteSpace(spec.Subtitle)) sb.AppendLine($"副标题：{spec.Subtitle}");
            // TotalSeconds is shown with at most one decimal, e.g. 42.36 becomes 42.4.
            sb.AppendLine($"场数：{spec.Scenes.Count}，总时长约 {spec.TotalSeconds:0.#} 秒");
            sb.AppendLine();
            for (int i = 0; i < spec.Scenes.Count; i++)
            {
                var scene = spec.Scenes[i];
                // Each scene is labelled with its style name and style category from
                // SceneStyleCatalog, giving the model the kind of visual the numbers appear in.
                var style = SceneStyleCatalog.Get(scene.Kind);
                sb.AppendLine($"第 {i + 1} 场｜{style.Name}（{SceneStyleCatalog.CategoryNameOf(style.Id)}）");
                if (!string.IsNullOrWhiteSpace(scene.Heading)) sb.AppendLine("  画面标题：" + scene.Heading.Trim());
                if (!string.IsNullOrWhiteSpace(scene.Caption)) sb.AppendLine("  画面字幕：" + scene.Caption.Trim());
                if (!string.IsNullOrWhiteSpace(scene.Narration)) sb.AppendLine("  旁白：" + scene.Narration.Trim());
                if (!string.IsNullOrWhiteSpace(scene.Unit)) sb.AppendLine("  单位：" + scene.Unit.Trim());
                if (!string.IsNullOrWhiteSpace(scene.BigNumber))
                    sb.AppendLine(("  大数字：" + scene.BigNumber.Trim() + " " + scene.BigLabel.Trim()).TrimEnd());
                // Data are truncated to keep the prompt bounded: at most six points, ten years,
                // two series and ten values per series.
                if (scene.Points.Count > 0)
                    sb.AppendLine("  类目数据：" + string.Join("、", scene.Points.Take(6).Select(p => p.Name + " " + Num(p.Value))));
                if (scene.Years.Count > 0 && scene.Series.Count > 0)
                {
                    sb.AppendLine("  年份：" + string.Join("、", scene.Years.Take(10)));
                    foreach (var series in scene.Series.Take(2))
                        sb.AppendLine($"  序列「{series.Name}」：" + string.Join("、", series.Values.Take(10).Select(v => Num(v))));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal point on any locale; up to three decimals
        /// without trailing zeros, e.g. 1234.5678 gives 1234.568 and 3.0 gives 3.
        /// </summary>
        static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        // ------------------------------------------------------------------
        // 落实：解析 AI 返回 + 兜底
        // ------------------------------------------------------------------

        /// <summary>
        /// 把 AI 的回答落实成可用的视频信息。返回 null 表示回答本身不可用
        /// （缺字段、是对字段的解释、或者全是占位），交给调用方走兜底。
        /// </summary>
        public static StoryVideoInfo? ApplyAiJson(string? aiText, StoryboardSpec spec, IReadOnlyList<ClassifyModel> classifies)
        {
            if (string.IsNullOrWhiteSpace(aiText)) return null;

            // 从最后一个 { 往回扫：AI 常在思考过程里先写一个示例 JSON，真正的答案在末尾。
            var jsonString = ExtractLastJsonObject(aiText, "MainTitle");
            // A reply with no balanced object containing MainTitle is unusable as a whole.
            if (jsonString == null) return null;

            string? title, unit, source, description, classifyTitle;
            long classifyId = 0;
            try
            {
                var json = JObject.Parse(jsonString);
                title = json.Value<string>("MainTitle");
                unit = json.Value<string>("SubTitle1");
                source = json.Value<string>("SubTitle2");
                description = json.Value<string>("Description");
                classifyTitle = json.Value<string>("ClassifyTitle");
                // ClassifyId may arrive as a JSON number or as a quoted string such as "12";
                // anything unparsable leaves it 0, which MatchClassify treats as no id.
                var idToken = json["ClassifyId"];
                if (idToken != null)
                {
                    if (idToken.Type == JTokenType.Integer || idToken.Type == JTokenType.Float)
                        classifyId = idToken.Value<long>();
                    else if (long.TryParse(idToken.ToString(), out var parsed))
                        classifyId = parsed;
                }
            }
            catch
            {
                // A parse failure rejects the whole reply rather than a single field.
                return null;
            }

            // The storyboard corpus is the reference for both source checking and category lookup.
            var corpus = BuildCorpus(spec);

            // 字段说明被原样返回时该字段视为不可用；所有字段都不可用且没有分区时整体退回兜底。
            var hasTitle = LooksLikeLabel(title, 40);
            // Screening limits are looser than the final caps (title 16, unit 12, source 30,
            // description 120), so a slightly long but genuine value is accepted and then
            // shortened rather than discarded.
            var hasUnit = LooksLikeLabel(unit, 14);
            var hasSource = LooksLikeLabel(source, 34);
            var hasDesc = LooksLikeLabel(description, 140);
            // One passing text field makes the reply usable; each failing field is filled locally,
            // and the source then becomes FallbackSource, never the AI's text.
            var usable = hasTitle || hasUnit || hasSource || hasDesc;

            var info = new StoryVideoInfo
            {
                MainTitle = hasTitle ? NormalizeTitle(title, spec) : NormalizeTitle(null, spec),
                SubTitle1 = hasUnit ? NormalizeUnit(unit, spec) : NormalizeUnit(null, spec),
                SubTitle2 = hasSource ? SanitizeSource(source, corpus) : FallbackSource,
                Description = hasDesc ? NormalizeDescription(description, spec) : NormalizeDescription(null, spec)
            };
            // Matching runs even when no text field passed, because a valid category alone is
            // enough to return the info.
            var (matchedId, matchedTitle) = MatchClassify(classifyId, classifyTitle, classifies, corpus);
            info.ClassifyId = matchedId;
            info.ClassifyTitle = matchedTitle;
            // The first flattened category is stored in separate fallback fields and never
            // overwrites ClassifyId, even when it is 0.
            ApplyFallbackClassify(info, classifies);

            // E.g. all four fields rejected and no category matched returns null, sending
            // ResolveAsync to BuildFallback.
            if (!usable && matchedId <= 0) return null;

            // Any info reaching here has a usable field or a matched category, so FromAi is always
            // true on this path.
            info.FromAi = usable || matchedId > 0;
            return info;
        }

        static void ApplyFallbackClassify(StoryVideoInfo info, IReadOnlyList<ClassifyModel> classifies)
        {
            // With an empty list the fallback fields keep whatever StoryVideoInfo initialised them
            // to.
            if (classifies.Count == 0) return;
            info.FallbackClassifyId = classifies[0].Id;
            info.FallbackClassifyTitle = classifies[0].Title;
        }

        /// <summary>判断一个字段是否是可直接展示的文案——空、过长、含花括号、英文说明句子都算不可用。</summary>
        public static bool LooksLikeLabel(string? value, int maxLen)
        {
            // Null is treated as empty, so null and blank both fail.
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0) return false;
            if (text.Length > maxLen) return false;
            // Braces, brackets, quotes, backslashes, sentence stops, semicolons and line breaks
            // mark JSON fragments or explanatory sentences rather than display text.
            if (text.IndexOfAny(new[] { '{', '}', '[', ']', '"', '\\', '。', '；', ';', '\r', '\n' }) >= 0) return false;
            // English runs of three or more letters are counted: two or more always fail, e.g.
            // "script subtitle says".
            var latinRuns = System.Text.RegularExpressions.Regex.Matches(text, "[A-Za-z]{3,}");
            if (latinRuns.Count >= 2) return false;
            // A single run fails only in text longer than 12 characters that also shows two
            // English words separated by whitespace; a short value with one acronym still passes.
            if (latinRuns.Count == 1 && text.Length > 12 && System.Text.RegularExpressions.Regex.IsMatch(text, "[A-Za-z]{3,}\\s+[A-Za-z]{2,}")) return false;
            return true;
        }

        /// <summary>回答里可能先写一个例子再写真正的答案，所以从最后一个 { 往回找。</summary>
        public static string? ExtractLastJsonObject(string? text, string marker = "MainTitle")
        {
            // 向后兼容：从最后一个含 marker 的 { 开始（供其他视图/复用）。
            var all = ExtractJsonObjects(text, marker);
            // The first element is the candidate that starts latest in the text, i.e. the object
            // nearest the end.
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>从最后一个 { 往回，收集后续含 <paramref name="marker"/> 的平衡 JSON（第一个=文档末尾附近）。</summary>
        public static List<string> ExtractJsonObjects(string? text, string marker = "MainTitle")
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            // searchEnd moves left past each visited '{', so every opening brace is tried once,
            // from the end of the text backwards.
            int searchEnd = text.Length;
            while (searchEnd > 0)
            {
                var start = text.LastIndexOf('{', searchEnd - 1);
                if (start < 0) break;
                // An unbalanced candidate, such as a reply cut off mid-object, gives -1 and is
                // skipped.
                var end = FindMatchingBrace(text, start);
                if (end > start)
                {
                    var candidate = text.Substring(start, end - start + 1);
                    // E.g. a reply with an example object and then the answer object: both contain
                    // the marker, and the answer comes first in the list.
                    if (candidate.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Add(candidate);
                    }
                }
                searchEnd = start;
            }
            return result;
        }

        static int FindMatchingBrace(string text, int start)
        {
            // Counts brace depth while skipping the contents of double-quoted strings, so braces
            // inside values do not end the object; a backslash in a string escapes the next
            // character, so \" does not close it.
            int depth = 0;
            bool inString = false, escape = false;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    if (escape) { escape = false; continue; }
                    if (c == '\\') escape = true;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            // -1 means the text ended before depth returned to zero.
            return -1;
        }

        /// <summary>按 id 或名称在分区列表里找真分区；都不中时在语料里找出现过的分区名。</summary>
        public static (long Id, string Title) MatchClassify(long id, string? title, IReadOnlyList<ClassifyModel> classifies, string corpus)
        {
            // With no list to check against, the AI's name passes through trimmed with id 0,
            // matching what the prompt asks for in that case.
            if (classifies.Count == 0)
            {
                return (0, (title ?? string.Empty).Trim());
            }

            // An id is accepted only if it exists in the list; an invented id falls through to
            // name matching.
            if (id > 0)
            {
                var byId = classifies.FirstOrDefault(c => c.Id == id);
                if (byId != null) return (byId.Id, byId.Title);
            }

            var wanted = (title ?? string.Empty).Trim();
            if (wanted.Length > 0)
            {
                // Name matching goes from case-insensitive equality to containment in either
                // direction; for containment, the first category in list order wins.
                var exact = classifies.FirstOrDefault(c => string.Equals(c.Title, wanted, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return (exact.Id, exact.Title);

                var contains = classifies.FirstOrDefault(c =>
                    c.Title.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    wanted.IndexOf(c.Title, StringComparison.OrdinalIgnoreCase) >= 0);
                if (contains != null) return (contains.Id, contains.Title);
            }

            // AI 没给出列表里的分区：按语料里出现的分区名找一次（长名优先，避免「动漫」先于「动漫杂谈」）。
            foreach (var candidate in classifies.OrderByDescending(c => c.Title?.Length ?? 0))
            {
                // In BuildFallback, which passes no id or title, this pass alone decides the
                // category.
                if (corpus.IndexOf(candidate.Title, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return (candidate.Id, candidate.Title);
                }
            }

            return (0, string.Empty);
        }

        /// <summary>
        /// AI 不可用时的本地兜底。数据来源只有在能从标题 / 脚本里确认出处时才写；
        /// 真正由本程序生成的示意数据，出处一律就是「AI 生成的示意数据」。
        /// </summary>
        public static StoryVideoInfo BuildFallback(StoryboardSpec spec, IReadOnlyList<ClassifyModel> classifies)
        {
            // All fields come from the storyboard: title from spec.Title, unit from the most
            // common scene unit, description from the subtitle or captions; the source is always
            // FallbackSource because no claimed source exists to verify.
            var corpus = BuildCorpus(spec);
            var info = new StoryVideoInfo
            {
                MainTitle = NormalizeTitle(spec.Title, spec),
                SubTitle1 = NormalizeUnit(null, spec),
                SubTitle2 = FallbackSource,
                Description = NormalizeDescription(spec.Subtitle, spec),
                FromAi = false
            };
            var (matchedId, matchedTitle) = MatchClassify(0, null, classifies, corpus);
            info.ClassifyId = matchedId;
            info.ClassifyTitle = matchedTitle;
            ApplyFallbackClassify(info, classifies);
            return info;
        }

        /// <summary>标题：去掉引号、书名号与空白，最多 16 字；为空时用片名。</summary>
        public static string NormalizeTitle(string? raw, StoryboardSpec spec)
        {
            // Quotes and title marks are trimmed only at the ends, then all whitespace, including
            // inner spaces, is removed, e.g. 《GDP 增长》 becomes GDP增长.
            var text = (raw ?? string.Empty).Trim().Trim('"', '\'', '“', '”', '「', '」', '《', '》').Trim();
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", string.Empty);
            if (text.Length == 0) text = (spec.Title ?? string.Empty).Trim();
            if (text.Length == 0) text = "数据叙事短片";
            // The cut comes after every fallback, so even spec.Title is held to 16 characters.
            if (text.Length > TitleMaxChars) text = SafeCut(text, TitleMaxChars);
            return text;
        }

        static string NormalizeUnit(string? raw, StoryboardSpec spec)
        {
            var text = (raw ?? string.Empty).Trim().Trim('"', '“', '”');
            // An AI unit is kept up to 12 characters; otherwise the most frequent non-empty scene
            // unit wins, and ties go to the earliest because grouping keeps first-appearance order
            // and the descending sort is stable.
            if (text.Length > 0) return text.Length <= 12 ? text : text.Substring(0, 12);
            var unit = spec.Scenes.Select(s => (s.Unit ?? string.Empty).Trim())
                .Where(u => u.Length > 0)
                .GroupBy(u => u)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault()?.Key;
            return unit ?? "数值";
        }

        static string NormalizeDescription(string? raw, StoryboardSpec spec)
        {
            var text = (raw ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                // Empty input falls back to the first two non-empty captions joined by a space,
                // then the subtitle, then a fixed sentence; the result is capped at 120
                // characters.
                var captions = spec.Scenes.Select(s => (s.Caption ?? string.Empty).Trim()).Where(c => c.Length > 0).Take(2);
                text = string.Join(" ", captions);
            }
            if (text.Length == 0) text = (spec.Subtitle ?? string.Empty).Trim();
            if (text.Length == 0) text = "AI 生成的数据叙事短片";
            return text.Length > 120 ? SafeCut(text, 120) : text;
        }

        /// <summary>
        /// 数据来源必须是真的：AI 把字段说明原样返回、或者声称了一个语料里没有的机构时，
        /// 一律改成 <see cref="FallbackSource"/>。
        /// </summary>
        static string SanitizeSource(string? raw, string corpus)
        {
            var text = (raw ?? string.Empty).Trim().Trim('"', '“', '”');
            // Only the first matching label prefix is removed, e.g. 来源：国家统计局 becomes 国家统计局.
            foreach (var prefix in new[] { "数据来源：", "数据来源:", "数据源：", "数据源:", "来源：" })
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(prefix.Length).Trim();
                    break;
                }
            }
            if (text.Length == 0) return FallbackSource;
            if (text.Length > 30) text = SafeCut(text, 30);

            // A source naming a listed institution is kept only if the corpus also mentions it;
            // otherwise it becomes FallbackSource, while a name not on the list is kept as
            // written.
            foreach (var institution in Institutions)
            {
                if (text.IndexOf(institution, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    corpus.IndexOf(institution, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return FallbackSource;
                }
            }
            return text;
        }

        /// <summary>
        /// Entries are matched as case-insensitive substrings, so a shorter entry also catches
        /// longer names containing it.
        /// </summary>
        static readonly string[] Institutions =
        {
            "世界银行", "国际货币基金", "IMF", "国家统计局", "统计局", "海关总署", "人民银行", "联合国",
            "OECD", "世界卫生组织", "WHO", "教育部", "工信部", "财政部", "国家能源局", "央行",
            "华尔街日报", "彭博", "路透"
        };

        static string BuildCorpus(StoryboardSpec spec)
        {
            var sb = new StringBuilder();
            // Null fields append nothing, and the separating spaces keep adjacent fields apart for
            // substring searches.
            sb.Append(spec.Title).Append(' ').Append(spec.Subtitle).Append(' ');
            foreach (var scene in spec.Scenes)
            {
                sb.Append(scene.Heading).Append(' ').Append(scene.Caption).Append(' ').Append(scene.Narration)
                  .Append(' ').Append(scene.Unit).Append(' ').Append(scene.Topic).Append(' ');
                foreach (var p in scene.Points) sb.Append(p.Name).Append(' ');
                foreach (var s in scene.Series) sb.Append(s.Name).Append(' ');
            }
            return sb.ToString();
        }

        /// <summary>按长度截取，避免把代理对（emoji、生僻字）劈开后出现乱码。</summary>
        static string SafeCut(string text, int max)
        {
            if (text.Length <= max) return text;
            var len = max;
            // If the last kept char is the first half of a surrogate pair it is dropped too, e.g.
            // max 16 with an emoji starting at index 15 yields 15 characters.
            if (char.IsHighSurrogate(text[len - 1])) len--;
            return text.Substring(0, Math.Max(1, len));
        }

        /// <summary>
        /// One prompt line per category, giving the id and name the model must copy.
        /// </summary>
        static string FormatClassify(ClassifyModel c) => $"ID: {c.Id}, 名称: {c.Title}";
    }
}
