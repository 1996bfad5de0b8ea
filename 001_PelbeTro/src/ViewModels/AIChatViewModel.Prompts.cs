/*
 * Builds the prompt text for three AI requests: a ranking from a topic, a ranking from a free chat
 * message, and a set of scrolling cards. Each method first fetches the video categories from the
 * classify service and renders them as ID/name lines for the model to pick from. When
 * BuildAttachmentDataBlock returns a block, the ranking and card methods switch to a local-data
 * prompt, while the chat method appends the block to the message. Every prompt ends by asking for
 * a JSON block with a title, two subtitles and a chosen category.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using PelbeTro.Models;
using PelbeTro.Service.GetClassify;

namespace PelbeTro.ViewModels
{
    public partial class AIChatViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Only builds and returns the prompt text. Both branches ask for the same five JSON fields
        /// and differ in their instructions and example values.
        /// </summary>
        private async Task<string> BuildTrendingTopicPrompt(string topic)
        {
            var classifyList = new List<ClassifyModel>();
            try
            {
                // A null service leaves the category list empty rather than failing.
                var classifyService = DependencyService.Get<IGetClassify>(DependencyFetchTarget.GlobalInstance);
                if (classifyService != null)
                {
                    var result = await classifyService.ClassifyFromWeb();
                    // Only a 200 code with non-null Data replaces the empty list. Any other
                    // response, or an exception, leaves the prompt with the no-categories text.
                    if (result != null && result.Code == 200 && result.Data != null)
                    {
                        classifyList = result.Data;
                    }
                }
            }
            catch (Exception)
            {
                // 分类获取失败时使用空列表
            }
            // Two categories with Id 2 and Id 5 give two "ID: n, 名称: ..." lines joined by a
            // newline. An empty list gives fixed text, so the category section is never blank.
            var classifyListText = classifyList.Count > 0
                ? string.Join("\n", classifyList.Select(c => $"ID: {c.Id}, 名称: {c.Title}"))
                : "无可用分类";
            // Taken from the local clock to demand current-year data; the local-data prompt below
            // does not use it.
            var nowYear = DateTime.Now.Year;

            // 用户上传的本地文件：走「上传数据」分支，AI 从数据里选类目比对，不再联网采集
            var dataBlock = BuildAttachmentDataBlock();
            // A non-null block sends the request down the upload path and returns early, so the
            // web-search and current-year rules never reach uploaded data.
            if (dataBlock != null)
            {
                // 加密开启时，AI 只能看到密文
                var topicForAi = _uploadedFile != null && _isEncryptEnabled
                    ? _uploadedFile.Transform.EncodeTextIn(topic)
                    : topic;
                // In this verbatim interpolated string, {{ and }} emit literal braces for the JSON
                // example and "" emits a quote; single braces are substitutions.
                var dataPrompt = $@"你现在是数据整理助手。请把用户上传的本地文件数据整理成榜单数据。

{AttachmentRules}

{dataBlock}

【整理要求】
- 用户补充说明：{topicForAi}（用户点名要比对的类目必须优先纳入）。
- 对比的「数据名」必须取类目维度列的值（如 商品类型/名称 列）；折扣率、数量这类数值列是指标，绝不能当成数据名。
- 用户指定了指标就用指定列；没指定时选最能代表销量/规模的数值列。
- 从中选出数值最大的 6~15 条（不足 6 条就有多少给多少），从大到小排列。
- 【纯数字硬规则】数据值必须是纯数字：带「万/亿」后缀的先换算（2.68万→26800），带百分号/千分位逗号的一律去掉。

先输出：
榜单维度: （用表头或数据含义概括，如「年度营收」）
数据单位: （表头里的单位；没有就写「无」）

再逐条输出（数据名与数据值必须与本地数据一致，不得改动）：
数据名: xxx, 数据值: xxx, 数据单位: xxx

最后在回答的最末尾输出一个 JSON 格式的视频信息：
{VideoTitleRule}
   - SubTitle1: 数据单位。
   - SubTitle2: 本地文件整理。
   - ClassifyId: 从以下分类列表中选择最合适的一个分类的ID。
   - ClassifyTitle: 所选分类的名称。

可选分类列表：
{classifyListText}

返回格式示例：
{{
  ""MainTitle"": ""这份本地数据第一名太意外"",
  ""SubTitle1"": ""单位"",
  ""SubTitle2"": ""本地文件整理"",
  ""ClassifyId"": 2,
  ""ClassifyTitle"": ""科普博物""
}}";
                return dataPrompt;
            }

            // The topic goes in unchanged with SelectedCategory, and the model must search for
            // nowYear figures, return 6 to 15 rows in descending order, and name sources.
            var prompt = $@"你现在是数据采集助手。围绕主题【{topic}】（分类：{SelectedCategory}）输出榜单数据。

严格规则如下：

0）【强制要求】请务必通过联网搜索获取当前年份（{nowYear}年）的最新真实统计数据来构建榜单，严禁编造或使用过时历史数据！所有数据值必须来源于当前年份的真实数据！

1）只选择并使用一个榜单维度（例如：人数）。

2）先输出：

榜单维度: xxx

数据单位: xxx

3）再输出至少6条数据最多15条数据，从大到小。

4）每条格式：

数据名: xxx, 数据值: xxx, 数据单位: xxx

5）单位必须统一。

6）需要解释、需要数据来源和依据。数据来源必须真实有效且为当前年份的数据，且**必须切合本主题所属领域**——写你实际参考的机构/平台名，严禁填与本主题无关的机构（如娱乐主题填世界银行、IMF）。

7）在回答的最末尾，请输出一个 JSON 格式的视频信息，包含以下字段：
{VideoTitleRule}
   - SubTitle1: 数据单位。
   - SubTitle2: 数据来源。
   - ClassifyId: 从以下分类列表中选择最合适的一个分类的ID。
   - ClassifyTitle: 所选分类的名称。

可选分类列表：
{classifyListText}

返回格式示例：
{{
  ""MainTitle"": ""杀疯了！这个榜单第一名太意外"",
  ""SubTitle1"": ""单位"",
  ""SubTitle2"": ""来源"",
  ""ClassifyId"": 2,
  ""ClassifyTitle"": ""科普博物""
}}";

            return prompt;
        }

        /// <summary>
        /// Takes a free-form message, so there is no separate upload path: any attachment is placed
        /// after the message, and the current-year web-search rule still applies.
        /// </summary>
        private async Task<string> BuildNormalMessagePromptAsync(string userMessage)
        {
            var classifyList = new List<ClassifyModel>();
            try
            {
                var classifyService = DependencyService.Get<IGetClassify>(DependencyFetchTarget.GlobalInstance);
                if (classifyService != null)
                {
                    var result = await classifyService.ClassifyFromWeb();
                    if (result != null && result.Code == 200 && result.Data != null)
                    {
                        classifyList = result.Data;
                    }
                }
            }
            catch (Exception)
            {
                // 分类获取失败时使用空列表
            }
            var classifyListText = classifyList.Count > 0
                ? string.Join("\n", classifyList.Select(c => $"ID: {c.Id}, 名称: {c.Title}"))
                : "无可用分类";
            var nowYear = DateTime.Now.Year;

            // 有上传的本地文件时附上其数据
            var attachBlock = BuildAttachmentDataBlock();
            // With no upload this is empty, leaving only a blank line after the message.
            var attachSection = attachBlock == null ? string.Empty : $"\n{attachBlock}\n{AttachmentRules}\n";
            // 加密开启时，AI 只能看到密文
            var messageForAi = attachBlock != null && _uploadedFile != null && _isEncryptEnabled
                ? _uploadedFile.Transform.EncodeTextIn(userMessage)
                : userMessage;

            // The number rules ask for plain digits such as 18000 with no thousands separators.
            var prompt = $@"{messageForAi}
{attachSection}
重要规则：
1. 输出数字时，不要使用千分位分隔符
2. 数字必须直接输出，例如：18000
3. 保持数字的完整性和精确性
4. 如果数据过长，也要完整输出原始数字

格式规则：
1. 如果有数据排行，请按照以下格式输出：
   榜单维度: xxx
   数据单位: xxx
   数据名: xxx, 数据值: xxx, 数据单位: xxx
2. 每条数据单独一行，使用序号标注
3. 需要解释、需要数据来源和依据。请务必联网搜索当前年份（{nowYear}年）的最新统计数据来构建榜单，严禁编造或使用过时历史数据！

在回答的最末尾，请输出一个 JSON 格式的视频信息，包含以下字段：
{VideoTitleRule}
   - SubTitle1: 数据单位。
   - SubTitle2: 数据来源。
   - ClassifyId: 从以下分类列表中选择最合适的一个分类的ID。
   - ClassifyTitle: 所选分类的名称。

可选分类列表：
{classifyListText}

返回格式示例：
{{
  ""MainTitle"": ""杀疯了！这个榜单第一名太意外"",
  ""SubTitle1"": ""单位"",
  ""SubTitle2"": ""来源"",
  ""ClassifyId"": 2,
  ""ClassifyTitle"": ""科普博物""
}}";

            return prompt;
        }

        /// <summary>
        /// Uses the same category fetch and branch order as BuildTrendingTopicPrompt, but asks for cards
        /// of five fixed lines each instead of ranked rows.
        /// </summary>
        private async Task<string> BuildCardGenerationPromptAsync(string topic)
        {
            var classifyList = new List<ClassifyModel>();
            try
            {
                var classifyService = DependencyService.Get<IGetClassify>(DependencyFetchTarget.GlobalInstance);
                if (classifyService != null)
                {
                    var result = await classifyService.ClassifyFromWeb();
                    if (result != null && result.Code == 200 && result.Data != null)
                    {
                        classifyList = result.Data;
                    }
                }
            }
            catch (Exception)
            {
                // 分类获取失败时使用空列表
            }
            var classifyListText = classifyList.Count > 0
                ? string.Join("\n", classifyList.Select(c => $"ID: {c.Id}, 名称: {c.Title}"))
                : "无可用分类";
            var nowYear = DateTime.Now.Year;

            // 用户上传的本地文件：走「上传数据」分支，AI 基于数据逐行生成卡片
            var dataBlock = BuildAttachmentDataBlock();
            // The upload path caps output at 10 cards and fixes every image line to none; the
            // online path asks for 6 to 10 cards with image links.
            if (dataBlock != null)
            {
                // 加密开启时，AI 只能看到密文
                var topicForAi = _uploadedFile != null && _isEncryptEnabled
                    ? _uploadedFile.Transform.EncodeTextIn(topic)
                    : topic;
                var dataPrompt = $@"你现在是专业短视频卡片内容策划专家。请把用户上传的本地文件数据整理成「从右向左滚动卡片视频」的素材卡片。

{AttachmentRules}

{dataBlock}

【整理要求】
- 用户补充说明：{topicForAi}（用户点名的类目行必须优先纳入）。
- 卡片标题取类目维度列的值（如 商品类型/名称 列）；数值列是指标，不能当成卡片标题。

【输出格式规范】
- 本地数据的每一行整理成一张卡片（最多 10 张，选信息量最大的行），按数据强度从高到低排列。
- 每张卡片严格按以下 5 行输出，顺序严禁调换，各卡片之间空一行：
卡片标题: （该行数据名，12字以内）
核心文案: （该行最硬核的数值/事实，20字以内，数值必须与本地数据一致）
描述: （基于该行数据的补充说明，30字以内）
播报: （生动口语化的短视频配音文案，25字以内）
图片: 无
（图片一律写「无」，导入时 App 会自动为本地上传的数据另行配图，严禁编造图片链接）

在回答的最末尾，请务必输出一个 JSON 格式的视频发布信息，严禁遗漏：
{VideoTitleRule}
   - SubTitle1: 本地数据精选。
   - SubTitle2: 本地文件整理。
   - ClassifyId: 从以下分类列表中选择最匹配的一个分类ID。
   - ClassifyTitle: 所选分类的名称。

可选分类列表：
{classifyListText}

末尾返回格式示例：
{{
  ""MainTitle"": ""这份本地数据实在太震撼了"",
  ""SubTitle1"": ""本地数据精选"",
  ""SubTitle2"": ""本地文件整理"",
  ""ClassifyId"": 2,
  ""ClassifyTitle"": ""科普博物""
}}";
                return dataPrompt;
            }

            // The topic is inserted several times, including as the SubTitle1 example value, so
            // the JSON sample shows the topic as the expected tag.
            var prompt = $@"你现在是专业短视频卡片内容策划专家。请严格、紧密围绕核心主题【{topic}】联网搜索最新真实一手资料，生成 6~10 张用于「从右向左滚动卡片视频」的高质量素材卡片。

【核心原则：内容高度相关与垂直聚焦】
1. 绝对专注：每一张卡片必须 100% 紧扣主题【{topic}】，严禁脱离主题、东拼西凑或输出泛泛而谈的常识！
2. 标题与文案强绑定：
   - 卡片标题：必须是【{topic}】下的具体代表对象、关键项目、硬核案例或排名主体，直奔核心（12字以内）。
   - 核心文案：必须是针对该卡片标题的最硬核数据、惊人事实或颠覆性结论（20字以内，如：年度营收达2800亿元、核心指标全球断层第一）。
   - 描述：紧密补充该卡片标题的核心逻辑，阐明为什么它在这个位置（30字以内）。
   - 播报：生动口语化的短视频配音文案，有悬念感和冲击力（25字以内）。
   - 图片：必须是该卡片标题主体的真实配图直链（http开头，找不到直链写「图片: 无」）。

【输出格式规范】
每张卡片必须严格按以下 5 行输出，顺序严禁调换，各卡片之间空一行：
卡片标题: xxx
核心文案: xxx
描述: xxx
播报: xxx
图片: xxx

【质量要求】
1. 卡片之间要有逻辑递进（如按实力强弱、反差大小、时间线演进），第一张必须是最抓眼球、最具冲击力的王牌内容。
2. 所有数据与事实必须来源于当前年份（{nowYear}年）公开可查证的真实资料，严禁凭空捏造。

在回答的最末尾，请务必输出一个 JSON 格式的视频发布信息，严禁遗漏：
{VideoTitleRule}
   - SubTitle1: 主题核心标签（如：{topic}精选）。
   - SubTitle2: 数据来源。
   - ClassifyId: 从以下分类列表中选择最匹配的一个分类ID。
   - ClassifyTitle: 所选分类的名称。

可选分类列表：
{classifyListText}

末尾返回格式示例：
{{
  ""MainTitle"": ""竟然是它！这个数据实在太震撼了"",
  ""SubTitle1"": ""{topic}"",
  ""SubTitle2"": ""网络公开数据统计"",
  ""ClassifyId"": 2,
  ""ClassifyTitle"": ""科普博物""
}}";

            return prompt;
        }
    }
}
