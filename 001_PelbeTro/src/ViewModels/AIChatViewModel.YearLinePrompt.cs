/*
 * Builds the instruction text for the AI assistant: it fetches the category list from the web,
 * then picks one of two templates. When BuildAttachmentDataBlock returns a block, the prompt asks
 * the assistant to tidy the uploaded file's data; otherwise it asks for web-searched data on the
 * topic. Both templates demand one JSON object of yearly numeric series plus videoInfo, and embed
 * the same category list so the returned ClassifyId can be matched against it.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using PelbeTro.Models;
using PelbeTro.Service.GetClassify;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PelbeTro.ViewModels;

public partial class AIChatViewModel : INotifyPropertyChanged
{
    private async Task<string> BuildYearLinePromptAsync(string topic, (int Start, int End)? yearRange)
    {
        // Starts empty, so a missing service, a failed request, a non-200 code or null Data all
        // lead to the "no categories" placeholder instead of an exception.
        var itemList = new List<ClassifyModel>();
        try
        {
            // When nothing is registered for IGetClassify, the null check skips the fetch.
            var getClassify = DependencyService.Get<IGetClassify>();
            if (getClassify != null)
            {
                var data = await getClassify.ClassifyFromWeb();
                if (data != null && data.Code == 200 && data.Data != null)
                {
                    itemList = data.Data;
                }
            }
        }
        catch (Exception)
        {
        }

        // Each category becomes one "ID, name" line, so the assistant can copy a listed ClassifyId
        // and ClassifyTitle.
        string catListStr = itemList.Count > 0
            ? string.Join("\n", itemList.Select(c => $"ID: {c.Id}, 名称: {c.Title}"))
            : "无可用分类";

        var todayForPrompt = DateTime.Now;
        int thisYear = todayForPrompt.Year;

        // A non-null block means a file was uploaded, which selects the file-tidying template over
        // the web-search one.
        var attachData = BuildAttachmentDataBlock();
        if (attachData != null)
        {
            // Only this branch passes the topic through EncodeTextIn, and only when
            // _isEncryptEnabled is set; the web-search template embeds the raw topic.
            var topicForAi = _isEncryptEnabled ? _uploadedFile.Transform.EncodeTextIn(topic) : topic;
            // With $$$, only {{{...}}} is an interpolation hole, so the single and double braces
            // of the sample JSON stay literal.
            return
$$$"""
你现在是数据整理助手。请把用户上传的本地文件数据整理成「跨年份线形对比」数据。

{{{AttachmentRules}}}

{{{attachData}}}

【第一步：先看懂表结构（必须先做）】
- 类目维度列：表头形如 商品类型/类目/名称/地区 的文本列 —— 它的值（类目A、类目B…）才是要对比的「线条」；折扣率、数量、价格这类数值列是指标，绝不能当成对比类目！
- 年份列：表头是年份数字（2015、2020…）或名为 年份/日期 的列。
- 数值指标列：用户要对比什么指标就用哪列（用户没指定时选最能代表销量/规模的列）。

{{{(yearRange != null ? $"【年份范围（用户指定）】只使用本地数据中 {yearRange.Value.Start} 至 {yearRange.Value.End} 年的数据，范围外一律不要。" : string.Empty)}}}
【第二步：按用户要求选类目】
- 用户输入：{{{topicForAi}}}
- 用户点名要对比的类目（如「类目A、类目B」）必须全部纳入；用户没点名时选数值最大的 1~10 个类目，最多 10 个。

【第三步：逐年取值】
- 优先直接引用「自动年度汇总」表：合计列对应数量/金额类指标，平均列对应折扣率/均价类指标，不要再自己聚合。
- 只有在没有汇总可用时才对明细聚合：同一类目同一年份多行时，数量/金额取合计，折扣率/均价取平均。
- 【纯数字硬规则】values 里必须是纯数字：带「万/亿」后缀的先换算（2.68万→26800），带百分号/千分位逗号的一律去掉；严禁输出带后缀的字符串。
- 某年缺数据用相邻年份的值补上，不允许 null；确系估算把该系列 estimated 设为 true。
- 只输出一个 JSON 对象，绝对不要输出解释、寒暄、markdown 代码块或```符号。

【输出格式（严格照此结构，series 数量 = 你选的类目数，values 数量 = endYear-startYear+1）】
{"topic":"本地数据跨年对比","unit":"数值单位（表头单位，没有写无）","source":"本地文件整理","startYear":{{{(yearRange?.Start ?? 2000)}}},"endYear":{{{(yearRange?.End ?? thisYear)}}},（示例中的年份仅为格式示意：实际必须用本地数据里的真实年份范围，用户指定范围时严格用指定值）
"series":[{"name":"类目A","estimated":false,"values":[120,140,160]}],
"videoInfo":{"MainTitle":"10-16字爆款标题","SubTitle1":"单位","SubTitle2":"本地文件整理","ClassifyId":2,"ClassifyTitle":"分类名"}}

其中 videoInfo 各字段要求：
{{{VideoTitleRule}}}
   - SubTitle1: 数据单位。
   - SubTitle2: 本地文件整理。
   - ClassifyId: 从以下分类列表中选择最合适的一个分类的ID。
   - ClassifyTitle: 所选分类的名称。

可选分类列表：
{{{catListStr}}}

现在开始整理本地数据，直接输出 JSON。
""";
        }

        // Without a year range, the sample runs from thisYear - 15 to thisYear, which is 16 yearly
        // values; with a range, the count is End - Start + 1.
        return
$$$"""
你现在是严谨的数据采集助手。围绕主题【{{{topic}}}】（分类：{{{SelectedCategory}}}）联网检索公开权威数据，整理一份「跨年份线形对比」数据。

严格规则如下：

1）【强制】必须联网检索真实公开数据，严禁编造。数据来源必须**切合本主题所属领域**：从该领域真实公开的数据渠道取数（平台公开数据、行业报告、官方公告、权威媒体报道等，以本主题领域为准）。来源写你**实际参考的机构/平台名**，严禁填与本主题无关的机构（如给娱乐/行业类主题填世界银行、IMF 这类纯宏观经济指标库）。

2）【类目数量】选择 1~10 个对比类目（最少 1 个，最多 10 个，不要超过 10 个！），必须是同维度、可直接对比的对象（如：中国/美国/日本；微信/抖音/微博）。

3）【年份跨度】{{{(yearRange != null ? $"必须严格使用 {yearRange.Value.Start} 年至 {yearRange.Value.End} 年（共 {yearRange.Value.End - yearRange.Value.Start + 1} 年），逐年连续给值，一年都不能少，范围外的年份一律不要" : $"从 startYear 到 endYear 逐年连续给值，一年都不能少；跨度默认 12~16 年（默认从 {thisYear - 15} 年到 {thisYear} 年），用户明确要求更长跨度时最多可到 100 年")}}}。
※【类目数量随跨度自适应】跨度超过 40 年时类目控制在 5 个以内，超过 80 年时控制在 3 个以内（保证数值完整输出不截断）。

4）【数值】纯数字，不带单位、不带千分位逗号、不带「约」等字；所有类目必须同一单位且跨年可比。

5）某年确实查不到时，用最接近年份的值合理推算补上，不允许留空、不允许 null。

6）整体系估算（非权威统计）时把该系列的 estimated 设为 true；有真实公开数据则设为 false。

7）同一个类目各年份用完全相同的名称（否则无法连成一条线）。

8）只输出一个 JSON 对象，绝对不要输出解释、寒暄、markdown 代码块或```符号。

【输出格式（严格照此结构，series 数量 = 你选的类目数，values 数量 = endYear-startYear+1）】
{"topic":"{{{topic}}}","unit":"数值单位","source":"数据来源","startYear":{{{yearRange?.Start ?? (thisYear - 15)}}},"endYear":{{{yearRange?.End ?? thisYear}}},
"series":[{"name":"类目A","estimated":false,"values":[1.2,1.4,1.6]},{"name":"类目B","estimated":false,"values":[0.8,0.9,1.1]}],
"videoInfo":{"MainTitle":"10-16字爆款标题","SubTitle1":"单位","SubTitle2":"来源","ClassifyId":2,"ClassifyTitle":"分类名"}}

其中 videoInfo 各字段要求：
{{{VideoTitleRule}}}
   - SubTitle1: 数据单位。
   - SubTitle2: 数据来源。
   - ClassifyId: 从以下分类列表中选择最合适的一个分类的ID。
   - ClassifyTitle: 所选分类的名称。

可选分类列表：
{{{catListStr}}}

现在开始联网检索，直接输出 JSON。
""";
    }
}
