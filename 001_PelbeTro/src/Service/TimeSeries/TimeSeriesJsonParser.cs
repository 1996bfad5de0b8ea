/*
 * Turns free-form model replies into yearly ranking frames or into candidate name lists. Parse
 * trims the reply and rejects text that looks like an error. It then cuts out the JSON span with
 * ExtractJson and parses it, falling back to RepairTruncatedJson and then to regex salvage.
 * CollectFrames walks the parsed tree and hands each recognised year object to TryReadFrame and
 * ReadPointsFromArray; Parse then merges duplicate years and filters them against the requested
 * list. Every numeric string passes through ParseNumeric, which scales by the magnitude words in
 * Magnitudes and, only when such a word is present, divides by the dataset unit's factor from
 * UnitMultiplierOf, so values share the dataset's scale. ParseNameList reuses the same extraction and CleanName to build a deduplicated
 * name list with title, unit and up to three sources; the class keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using PelbeTro.Models.TimeSeries;

namespace PelbeTro.Service.TimeSeries;

/// <summary>
/// 解析数据 Tab 返回的各年排名 JSON。
/// 输出约定：{"frames":[{"year":1998,"items":[{"name":"美国","value":100.5,"estimated":false}]}]}
/// </summary>
public static class TimeSeriesJsonParser
{
    /// <summary>把单位文本换算成折算系数（亿元 → 1e8；个/名/"" → 1）。</summary>
    public static double GetUnitMagnitudeMultiplier(string unit) => UnitMultiplierOf(unit);

    /// <summary>
    /// Every recoverable problem comes back as a failed result instead of an exception. An
    /// expectedYears list with exactly one year turns on the single-year fallbacks. rangeStartYear
    /// and rangeEndYear only matter when expectedYears is non-empty, start is above 0 and end is
    /// not below start.
    /// </summary>
    public static TimeSeriesParseResult Parse(
        string response,
        IReadOnlyList<int>? expectedYears,
        string? datasetUnit,
        int topN,
        int rangeStartYear = 0,
        int rangeEndYear = 0)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return TimeSeriesParseResult.Fail("模型返回空内容");
        }

        var raw = response.Trim();
        // Replies that begin with these markers are treated as request or model errors, and their
        // first 120 characters become the failure message instead of being parsed.
        if (raw.StartsWith("请求失败", StringComparison.Ordinal)
            || raw.StartsWith("错误", StringComparison.Ordinal)
            || raw.StartsWith("error", StringComparison.OrdinalIgnoreCase))
        {
            return TimeSeriesParseResult.Fail(raw.Length > 120 ? raw[..120] : raw);
        }

        var json = ExtractJson(raw);
        if (string.IsNullOrWhiteSpace(json))
        {
            return TimeSeriesParseResult.Fail("响应里找不到 JSON 结构");
        }

        // --- 解析系数：把返回数值折算到与源头档位自洽的内部分值 ---
        var unitMultiplier = UnitMultiplierOf(datasetUnit);

        JToken root;
        try
        {
            root = JToken.Parse(json);
        }
        catch (Exception ex)
        {
            // 短输出被 max_tokens 截断会生成残缺 JSON，先尝试修补再解析。
            try
            {
                // The repair only strips a dangling tail and appends closers, so a reply cut as
                // ...{"name":"美国", becomes ...{"name":"美国"}]}]} and parses; the last item has no
                // value and is dropped later by ReadPointsFromArray.
                root = JToken.Parse(RepairTruncatedJson(json));
            }
            catch
            {
                // 修补也救不回来时退一步：逐个提取 {"name":..,"value":..} 对，
                // 至少能拿回已经写完的那部分点位（指定年份场景）。
                if (expectedYears is { Count: 1 })
                {
                    // Salvage is limited to the single-year case because the regex matches carry
                    // no year, so every recovered point is assigned to expectedYears[0].
                    var salvaged = SalvagePoints(json, unitMultiplier);
                    if (salvaged.Count > 0)
                    {
                        // Same reduction as TryReadFrame: duplicate names keep their highest
                        // value, then the list is sorted descending and cut to topN clamped to
                        // 3..30. For example, topN 50 keeps 30 items and topN 1 keeps 3.
                        var frame = new TimeSeriesFrame
                        {
                            Year = expectedYears[0],
                            Items = salvaged
                                .GroupBy(p => p.Name, StringComparer.Ordinal)
                                .Select(g => g.OrderByDescending(p => p.Value).First())
                                .OrderByDescending(p => p.Value)
                                .Take(Math.Clamp(topN, 3, 30))
                                .ToList()
                        };
                        return new TimeSeriesParseResult
                        {
                            Success = true,
                            Frames = [frame]
                        };
                    }
                }

                // The message reports the error from the first parse attempt, not the error from
                // the repaired text.
                return TimeSeriesParseResult.Fail("JSON 解析失败: " + ex.Message);
            }
        }

        var frames = new List<TimeSeriesFrame>();
        try
        {
            // yearHint lets CollectFrames attach year-less arrays or name-keyed objects to the one
            // requested year; with zero or several requested years it is 0, and those shapes
            // produce no frame.
            CollectFrames(root, frames, unitMultiplier, topN,
                yearHint: expectedYears is { Count: 1 } ? expectedYears[0] : 0);
        }
        catch (Exception ex)
        {
            return TimeSeriesParseResult.Fail("结构解析失败: " + ex.Message);
        }

        // 某个字段误映射可能把整段 words 拆成一年帧；同年出现多帧时只保留最完整的一帧。
        if (frames.Count > 1)
        {
            // Example: two frames for 2001 with 8 and 1 items collapse to the 8-item one. Years
            // stay in the order they first appear, and on equal counts the earlier frame wins
            // because OrderByDescending is stable.
            frames = frames
                .GroupBy(f => f.Year)
                .Select(g => g.OrderByDescending(f => f.Items.Count).First())
                .ToList();
        }

        // 兜底：根本没识别出帧，但指定了年份 → 把顶层数组整体当成该年数据。
        if (frames.Count == 0 && expectedYears is { Count: 1 })
        {
            // Runs only when CollectFrames found nothing; TryReadSingleYearFrame itself declines a
            // top-level array whose first element carries a year.
            var fallback = TryReadSingleYearFrame(root, expectedYears[0], unitMultiplier, topN);
            if (fallback != null)
            {
                frames.Add(fallback);
            }
        }

        // --- 过滤：只保留请求范围内的年份 ---
        if (expectedYears is { Count: > 0 })
        {
            // Example: expectedYears [2000, 2005], range 2000..2010 and parsed years 2000, 2003,
            // 2005, 2020 give the order 2000, 2005 from the first pass and then 2003; 2020 is
            // dropped.
            var allowed = new HashSet<int>(expectedYears);
            var kept = frames.Where(f => allowed.Contains(f.Year)).ToList();

            // 不在请求列表里、但落在规划范围内的年份也保留，排在请求年份之后。
            if (rangeStartYear > 0 && rangeEndYear >= rangeStartYear)
            {
                // Unrequested years survive only when a valid range is supplied; without it every
                // year outside expectedYears is discarded.
                kept.AddRange(frames.Where(f => !allowed.Contains(f.Year)
                    && f.Year >= rangeStartYear && f.Year <= rangeEndYear));
            }

            frames = kept;
        }

        // 过滤掉条目为空的年份帧（例如该年无数据）
        frames = frames.Where(f => f.Items.Count > 0).ToList();
        // Fails when nothing is left after the year filter and after dropping frames with no
        // items.
        if (frames.Count == 0)
        {
            return TimeSeriesParseResult.Fail("没有解析出任何年份的数据");
        }

        return new TimeSeriesParseResult
        {
            Success = true,
            Frames = frames
        };
    }

    /// <summary>
    /// 解析"候选名目录"返回：{"names":["印度","中国",...]} 或直接是字符串数组。
    /// 自动去掉国旗、emoji、括号注释、重复名称；cap &gt; 0 时截断到该条数。
    /// </summary>
    public static TimeSeriesNameListResult ParseNameList(string response, int cap = 0)
    {
        // Same empty-input and error-marker checks as Parse, but malformed JSON fails at once,
        // with no repair or salvage step.
        if (string.IsNullOrWhiteSpace(response))
        {
            return TimeSeriesNameListResult.Fail("模型返回空内容");
        }

        var raw = response.Trim();
        if (raw.StartsWith("请求失败", StringComparison.Ordinal)
            || raw.StartsWith("错误", StringComparison.Ordinal)
            || raw.StartsWith("error", StringComparison.OrdinalIgnoreCase))
        {
            return TimeSeriesNameListResult.Fail(raw.Length > 120 ? raw[..120] : raw);
        }

        var json = ExtractJson(raw);
        if (string.IsNullOrWhiteSpace(json))
        {
            return TimeSeriesNameListResult.Fail("响应里找不到 JSON 结构");
        }

        JToken root;
        try
        {
            root = JToken.Parse(json);
        }
        catch (Exception ex)
        {
            return TimeSeriesNameListResult.Fail("JSON 解析失败: " + ex.Message);
        }

        // The list may sit under names, items or list in a root object, or be the root itself; any
        // other shape leaves arr null or not an array and ends in the no-names failure.
        var arr = root is JObject o ? (o["names"] ?? o["items"] ?? o["list"]) : root;

        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // firstYears is keyed by the normalized key, not by the display name, so callers must
        // normalise a name the same way to look its year up.
        var firstYears = new Dictionary<string, int>(StringComparer.Ordinal);
        if (arr is JArray jarr)
        {
            foreach (var item in jarr)
            {
                int? firstYear = null;
                string r;
                if (item is JObject itemObj)
                {
                    // Object entries take their name from name, title or item, in that order; an
                    // entry with none of these becomes an empty string and is skipped after
                    // cleaning.
                    r = (itemObj["name"] ?? itemObj["title"] ?? itemObj["item"])?.ToString() ?? string.Empty;
                    var fyToken = itemObj["firstYear"] ?? itemObj["year"] ?? itemObj["startYear"];
                    // Non-integer text such as "1998年" and years outside 1900..2100 are ignored,
                    // and the name is kept without a first year.
                    if (fyToken != null && int.TryParse(fyToken.ToString(), out var fy)
                        && fy >= 1900 && fy <= 2100)
                    {
                        firstYear = fy;
                    }
                }
                else if (item.Type == JTokenType.Array && item.First() != null)
                {
                    // For nested arrays such as ["印度", 1400], only the first element is used as
                    // the name.
                    r = item.First()!.ToString();
                }
                else
                {
                    r = item.ToString();
                }

                var clean = CleanName(r);
                if (string.IsNullOrWhiteSpace(clean))
                {
                    continue;
                }

                // Duplicates are found on the normalized key, but the first cleaned spelling is
                // the one kept; a later duplicate's firstYear is dropped even when the first entry
                // had none.
                var key = TimeSeriesGapFiller.NormalizeKey(clean);
                if (seen.Add(key))
                {
                    names.Add(clean);
                    if (firstYear.HasValue)
                    {
                        firstYears[key] = firstYear.Value;
                    }
                }
            }
        }
        else if (arr != null && arr.Type == JTokenType.String)
        {
            // 模型把数组写成 "a、b、c" 字符串的兜底
            foreach (var item in arr.ToString()
                         .Split(['、', ',', '，', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                var clean = CleanName(item);
                if (string.IsNullOrWhiteSpace(clean))
                {
                    continue;
                }

                var key = TimeSeriesGapFiller.NormalizeKey(clean);
                if (seen.Add(key))
                {
                    names.Add(clean);
                }
            }
        }

        // The cap applies after deduplication, so cap 5 over seven entries with two duplicates
        // keeps the first five distinct names.
        if (cap > 0 && names.Count > cap)
        {
            names = names.Take(cap).ToList();
        }

        if (names.Count == 0)
        {
            return TimeSeriesNameListResult.Fail("没有解析出任何条目名");
        }

        // 数据集级别字段（模型给了就采纳，没给就空，由调用方兜底）
        var sources = new List<string>();
        var title = string.Empty;
        var unit = string.Empty;
        if (root is JObject recordObj)
        {
            // The title is read only when the field is a string; whitespace, straight and curly
            // quotes, book-title marks and corner brackets are trimmed from both ends.
            var titleToken = recordObj["title"] ?? recordObj["mainTitle"] ?? recordObj["videoTitle"];
            if (titleToken != null && titleToken.Type == JTokenType.String)
            {
                title = titleToken.ToString().Trim().Trim('"', '“', '”', '《', '》', '「', '」');
            }

            // 单位：短（≤16 字）且不是"根据检索"这类话才算有效
            var unitToken = recordObj["unit"] ?? recordObj["Unit"];
            if (unitToken != null && unitToken.Type == JTokenType.String)
            {
                var u = unitToken.ToString().Trim();
                // The institution check is delegated to TimeSeriesNameGuard; a rejected unit
                // leaves Unit empty rather than failing the whole result.
                if (u.Length > 0 && u.Length <= 16
                    && !u.Contains("检索", StringComparison.Ordinal)
                    && !u.Contains("来源", StringComparison.Ordinal)
                    && !u.Contains("公开数据", StringComparison.Ordinal)
                    && !TimeSeriesNameGuard.LooksLikeInstitution(u))
                {
                    unit = u;
                }
            }

            var sourcesToken = recordObj["sources"] ?? recordObj["source"];
            if (sourcesToken is JArray sourceArr)
            {
                foreach (var s in sourceArr)
                {
                    var v = s?.ToString()?.Trim();
                    // Entries containing 公开数据 are dropped, and exact duplicates of trimmed text
                    // are skipped using ordinal comparison.
                    if (!string.IsNullOrWhiteSpace(v) && !v.Contains("公开数据") && !sources.Contains(v))
                    {
                        sources.Add(v);
                    }
                }
            }
            else if (sourcesToken != null && sourcesToken.Type == JTokenType.String)
            {
                // A single source string is split on slashes, commas, enumeration commas,
                // semicolons and newlines, so "A / B、C" yields the three sources A, B and C.
                foreach (var v in sourcesToken.ToString()
                             .Split(['/', '、', ',', '，', ';', '；', '\n'], StringSplitOptions.RemoveEmptyEntries))
                {
                    var clean = v.Trim();
                    if (!string.IsNullOrWhiteSpace(clean)
                        && !clean.Contains("公开数据")
                        && !sources.Contains(clean))
                    {
                        sources.Add(clean);
                    }
                }
            }
        }

        // Names keep reply order, and only the first three distinct sources are returned.
        return new TimeSeriesNameListResult
        {
            Success = true,
            Names = names,
            FirstYears = firstYears,
            Sources = sources.Take(3).ToList(),
            Title = title,
            Unit = unit
        };
    }

    /// <summary>
    /// Recursively searches a parsed reply for yearly frames and appends them to the caller's list.
    /// Depth is capped at 5, so deeply nested input stops quietly instead of recursing without
    /// bound.
    /// </summary>
    private static void CollectFrames(
        JToken? token,
        List<TimeSeriesFrame> frames,
        double unitMultiplier,
        int topN,
        int yearHint = 0,
        int depth = 0)
    {
        if (token == null || depth > 5)
        {
            return;
        }

        switch (token.Type)
        {
            case JTokenType.Array:
            {
                // 数组直接就是逐年帧，每个元素是 {year,items}；
                // 元素不带年份时再按下面的方式处理，多出来的外层会被解包成逐个元素。
                var matched = false;
                foreach (var child in token.Children())
                {
                    // Only object children with a readable year count here; a child that has a
                    // year but no items-like array, or no usable points, leaves matched unchanged.
                    if (child is JObject cObj && ReadYear(cObj) > 0)
                    {
                        var frame = TryReadFrame(cObj, unitMultiplier, topN);
                        if (frame != null)
                        {
                            frames.Add(frame);
                            matched = true;
                        }
                    }
                }

                // Once any child yields a frame, the array is not searched for the other shapes.
                if (matched)
                {
                    return;
                }

                // 指定年份的简化返回：顶层直接就是 items 数组；或者数组里只有数值没有年份。
                // 以上两种都挂到指定年下，避免解析出 0 帧后落入静默降级重试。
                if (yearHint > 0)
                {
                    // The whole array becomes the items of the hinted year, so a bare
                    // [{"name":"美国","value":1}] turns into one frame for that year; DeepClone
                    // gives the wrapper its own copy of the array.
                    var hinted = TryReadFrame(new JObject { ["year"] = yearHint, ["items"] = token.DeepClone() }, unitMultiplier, topN);
                    if (hinted != null)
                    {
                        frames.Add(hinted);
                        return;
                    }
                }

                // Otherwise each element is searched one level deeper, which unwraps shapes such
                // as [[{year,items}]] or [{"data":[...]}].
                foreach (var child in token.Children())
                {
                    CollectFrames(child, frames, unitMultiplier, topN, yearHint, depth + 1);
                }
                break;
            }
            case JTokenType.Object:
            {
                var obj = (JObject)token;

                // An object that itself has a year and an items-like array is taken as one frame,
                // and nothing inside it is searched further.
                var direct = TryReadFrame(obj, unitMultiplier, topN);
                if (direct != null)
                {
                    frames.Add(direct);
                    return;
                }

                // 两种"年份作对象键"的返回：
                //   {"1998": [{name,value}, ...]}          — 值就是条目数组
                //   {"1998": {"items": [...] 或 "rows": [...] 或 "list": [...]}}
                // 只认 1900~2100 之间的键，其余键跳过。
                var matched = false;
                foreach (var prop in obj.Properties())
                {
                    // Keys such as "1998" or " 1998年" qualify, because whitespace and a trailing 年
                    // are removed before parsing.
                    if (!int.TryParse(prop.Name.Trim().TrimEnd('年'), out var year) || year < 1900 || year > 2100)
                    {
                        continue;
                    }

                    JArray? arr = prop.Value as JArray;
                    if (arr == null && prop.Value is JObject propObj)
                    {
                        // The first of these keys holding an array wins, so an object with both
                        // items and data uses items.
                        foreach (var key in new[] { "items", "data", "values", "rows", "list" })
                        {
                            if (propObj[key] is JArray inner)
                            {
                                arr = inner;
                                break;
                            }
                        }
                    }

                    if (arr != null)
                    {
                        var frame = TryReadFrame(new JObject
                        {
                            ["year"] = year,
                            ["items"] = arr.DeepClone()
                        }, unitMultiplier, topN);
                        if (frame != null)
                        {
                            frames.Add(frame);
                            matched = true;
                        }
                    }
                }

                if (matched)
                {
                    return;
                }

                // 指定年份的"名称作键"变体：{"美国": 100, "中国": 90, ...}。
                // 键是地区/词条名不是年份，必须等前面的模式都挂不上才走到这里。
                if (yearHint > 0)
                {
                    // Each property value goes through ParseNumeric, so "3.2亿" is scaled. Zero,
                    // negative and non-numeric values are skipped, and so are cleaned names longer
                    // than 40 characters.
                    var points = new List<TimeSeriesPoint>();
                    foreach (var prop in obj.Properties())
                    {
                        var v = ParseNumeric(prop.Value.ToString(), unitMultiplier);
                        if (double.IsNaN(v) || v <= 0)
                        {
                            continue;
                        }

                        var name = CleanName(prop.Name);
                        if (!string.IsNullOrWhiteSpace(name) && name.Length <= 40)
                        {
                            points.Add(new TimeSeriesPoint { Name = name, Value = v });
                        }
                    }

                    // At least three valid pairs are needed, so an object with only one or two
                    // numeric fields produces no frame and the search moves on to the wrapper
                    // keys.
                    if (points.Count >= 3)
                    {
                        frames.Add(new TimeSeriesFrame
                        {
                            Year = yearHint,
                            Items = points.OrderByDescending(p => p.Value).Take(Math.Clamp(topN, 3, 30)).ToList()
                        });
                        return;
                    }
                }

                // 包装对象：{"data":[...]} {"years":[...]} {"result":{...}} {"items":{...}}
                foreach (var key in new[] { "years", "data", "items", "result", "list", "rows", "values", "records" })
                {
                    // Wrapper keys are tried in this order, and the search stops at the first one
                    // after which the shared frames list is non-empty.
                    if (obj[key] != null)
                    {
                        CollectFrames(obj[key], frames, unitMultiplier, topN, yearHint, depth + 1);
                        if (frames.Count > 0)
                        {
                            return;
                        }
                    }
                }
                break;
            }
        }
    }

    /// <summary>尝试把一个 JSON 对象读成一年的排名帧；不是就返回 null。</summary>
    private static TimeSeriesFrame? TryReadFrame(JToken? token, double unitMultiplier, int topN)
    {
        if (token is not JObject obj)
        {
            return null;
        }

        // A missing or unreadable year rejects the object even when it holds a valid items array;
        // callers that know the year wrap the array with a synthetic year first.
        var year = ReadYear(obj);
        if (year <= 0)
        {
            return null;
        }

        JArray? items = null;
        foreach (var key in new[] { "items", "data", "values", "list", "rows" })
        {
            if (obj[key] is JArray arr)
            {
                items = arr;
                break;
            }
        }

        if (items == null)
        {
            return null;
        }

        // Returns null when no point survives, so an items array of only malformed entries never
        // becomes an empty frame.
        var points = ReadPointsFromArray(items, unitMultiplier);
        if (points.Count == 0)
        {
            return null;
        }

        // 同名条目只保留数值最大的一条，再按数值降序截取前 topN（3~30）条。
        var ordered = points
            .GroupBy(p => p.Name, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(p => p.Value).First())
            .OrderByDescending(p => p.Value)
            .Take(Math.Clamp(topN, 3, 30))
            .ToList();

        return new TimeSeriesFrame
        {
            Year = year,
            Source = ReadSource(obj),
            Items = ordered
        };
    }

    /// <summary>
    /// Returns the first source field with content, checking keys in this order. An array is joined
    /// with " / " from at most three non-blank entries, and an array of blanks falls through to the
    /// next key.
    /// </summary>
    private static string ReadSource(JObject obj)
    {
        foreach (var key in new[] { "source", "Source", "来源", "数据来源", "sources" })
        {
            if (obj[key] == null)
            {
                continue;
            }

            // 本年出处可能写成数组（一个年份可能 2~3 家机构），合并成一段文本。
            if (obj[key] is JArray arr)
            {
                var joined = arr
                    .Select(t => t?.ToString()?.Trim())
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Take(3)
                    .ToList();
                if (joined.Count > 0)
                {
                    return string.Join(" / ", joined);
                }
            }
            else
            {
                var value = obj[key]!.ToString().Trim();
                if (value.Length > 0)
                {
                    return value;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts two element shapes: objects with name and value fields, and pairs such as ["中国",
    /// "1.2万"]; bare numbers, strings and other shapes are skipped. Object entries may carry a
    /// candidates list whose median replaces the value.
    /// </summary>
    private static List<TimeSeriesPoint> ReadPointsFromArray(JArray items, double unitMultiplier)
    {
        var points = new List<TimeSeriesPoint>();
        foreach (var item in items)
        {
            if (item is JObject itemObj)
            {
                var name = ReadName(itemObj);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var value = ReadValue(itemObj, unitMultiplier);
                // An item without a readable value is dropped here, which is how a repaired
                // trailing object that lost its value disappears.
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    continue;
                }

                var estimated = ReadEstimated(itemObj);
                var candidates = ReadCandidateValues(itemObj, unitMultiplier);
                if (candidates.Count >= 2)
                {
                    candidates.Sort();
                    // Example: candidates 3, 9, 5 sort to 3, 5, 9 and give 5; candidates 2, 4, 6,
                    // 8 give the middle-pair mean 5. Fewer than two positive candidates leave the
                    // value as read.
                    value = candidates.Count % 2 == 1
                        ? candidates[candidates.Count / 2]
                        : (candidates[candidates.Count / 2 - 1] + candidates[candidates.Count / 2]) / 2;
                    // When the largest candidate exceeds the smallest by more than 25%, the point
                    // is marked estimated even if the item said otherwise; in the 2..8 example,
                    // 8/2 = 4 sets the flag.
                    if (candidates[0] > 0 && candidates[^1] / candidates[0] > 1.25)
                    {
                        estimated = true;
                    }
                }

                points.Add(new TimeSeriesPoint { Name = name, Value = value, Estimated = estimated });
            }
            else if (item is JArray pairArr && pairArr.Count >= 2)
            {
                // Pair entries never carry an estimated flag, and their value always goes through
                // ParseNumeric, even when it is a JSON number.
                var name = pairArr[0]?.ToString()?.Trim() ?? string.Empty;
                var value = ParseNumeric(pairArr[1]?.ToString(), unitMultiplier);
                if (!string.IsNullOrWhiteSpace(name) && !double.IsNaN(value))
                {
                    points.Add(new TimeSeriesPoint { Name = name, Value = value });
                }
            }
        }

        return points;
    }

    /// <summary>
    /// 指定年份的兜底：顶层直接就是条目数组（[{name,value},...]）或一个裸对象时，
    /// 把它整体当成该年的条目列表读出来。条目里带年份的按普通帧处理。
    /// </summary>
    private static TimeSeriesFrame? TryReadSingleYearFrame(
        JToken root, int year, double unitMultiplier, int topN)
    {
        JArray? items = null;

        if (root is JArray arr)
        {
            // 顶层数组元素带年份 → 不是"指定年份的单帧"，别误判
            if (arr.Count > 0 && arr[0] is JObject first && ReadYear(first) > 0)
            {
                items = null;
            }
            else
            {
                items = arr;
            }
        }
        else if (root is JObject obj)
        {
            foreach (var key in new[] { "items", "data", "rows", "values", "list" })
            {
                if (obj[key] is JArray inner)
                {
                    items = inner;
                    break;
                }
            }
        }

        if (items == null)
        {
            return null;
        }

        // Unlike TryReadFrame, this frame gets no Source, and null means no usable point was
        // found.
        var points = ReadPointsFromArray(items, unitMultiplier);
        var ordered = points
            .GroupBy(p => p.Name, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(p => p.Value).First())
            .OrderByDescending(p => p.Value)
            .Take(Math.Clamp(topN, 3, 30))
            .ToList();

        return ordered.Count == 0 ? null : new TimeSeriesFrame { Year = year, Items = ordered };
    }

    /// <summary>
    /// 从被截断的 JSON 里逐个提取 {"name":..,"value":..} 对（兜底用）。
    /// 只认带 value 字段的对象，不会把 metadata 的 {"name":..} 当成数据点。
    /// </summary>
    private static List<TimeSeriesPoint> SalvagePoints(string text, double unitMultiplier)
    {
        var list = new List<TimeSeriesPoint>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return list;
        }

        // The pattern needs the name field directly before the value field inside the same brace,
        // with a plain unquoted number. Entries written value-first, with quoted numbers or with
        // unit words, are not recovered, and names are limited to 1..60 non-quote characters.
        const string namedPointPattern = @"\{\s*""(?:name|Name|类目|item)""\s*:\s*""(?<n>[^""]{1,60})""\s*,\s*""(?:value|Value|数值|amount)""\s*:\s*(?<v>-?[0-9]+(?:\.[0-9]+)?)";
        foreach (Match m in Regex.Matches(text, namedPointPattern))
        {
            var name = CleanName(m.Groups["n"].Value);
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // Values are parsed with the invariant culture, and zero or negative values are
            // dropped.
            if (double.TryParse(m.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0)
            {
                list.Add(new TimeSeriesPoint { Name = name, Value = v });
            }
        }

        return list;
    }

    /// <summary>
    /// 把被 max_tokens 截断的 JSON 补成可解析的形态：去掉末尾残缺片段后补齐缺失的 ] }。
    /// 只在常规解析失败时调用。
    /// </summary>
    private static string RepairTruncatedJson(string json)
    {
        var sb = new StringBuilder(json.TrimEnd());

        // 去掉末尾的逗号、冒号、空白（例如 ..., 或 {"name":"美国",）
        while (sb.Length > 0 && (sb[^1] == ',' || sb[^1] == ':' || char.IsWhiteSpace(sb[^1])))
        {
            sb.Length--;
        }

        // 剥离尾部标点（，、。；：！？.…），否则下面补的 ]} 会失去附着对象而解析失败。
        const string tailPunct = "。，、；：！？.…";
        while (sb.Length > 0 && tailPunct.IndexOf(sb[^1]) >= 0)
        {
            sb.Length--;
        }

        // Like ExtractJson, the scan ignores brackets inside strings and escaped quotes. The stack
        // holds the still-open brackets, so popping it gives the closers in reverse. Example:
        // {"frames":[{"year":1998,"items":[{"name":"美 leaves { [ { [ { open inside a string, and
        // the result ends with "}]}]}.
        var stack = new Stack<char>();
        var inString = false;
        var escape = false;
        for (var i = 0; i < sb.Length; i++)
        {
            var c = sb[i];
            if (inString)
            {
                if (escape)
                {
                    escape = false;
                    continue;
                }

                if (c == '\\')
                {
                    escape = true;
                    continue;
                }

                if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (c == '"')
            {
                inString = true;
                continue;
            }

            if (c == '{' || c == '[')
            {
                stack.Push(c);
                continue;
            }

            if (c == '}' || c == ']')
            {
                // A stray closer with nothing open is ignored, and a closer is not checked against
                // the kind of bracket it pops.
                if (stack.Count > 0)
                {
                    stack.Pop();
                }
            }
        }

        // A string cut mid-value is closed first, so the appended brackets land outside it.
        if (inString)
        {
            sb.Append('"');
        }

        while (stack.Count > 0)
        {
            var open = stack.Pop();
            sb.Append(open == '{' ? '}' : ']');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns 0 when no year key holds a usable year, and callers treat 0 as "not a frame". Plain
    /// integers are taken as written, so "98" gives 98; other text falls back to the first
    /// four-digit match in 1600..2199, so "1998年" gives 1998.
    /// </summary>
    private static int ReadYear(JObject obj)
    {
        foreach (var key in new[] { "year", "Year", "年份", "yr" })
        {
            if (obj[key] != null)
            {
                if (int.TryParse(obj[key]!.ToString().Trim(), out var y))
                {
                    return y;
                }

                var m = Regex.Match(obj[key]!.ToString(), @"(1[6-9]\d{2}|20\d{2}|21\d{2})");
                if (m.Success && int.TryParse(m.Value, out y))
                {
                    return y;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Keys are tried in order, and the first non-blank one is cleaned. Cleaning can still return
    /// empty, for example for a placeholder, and ReadPointsFromArray then skips the item.
    /// </summary>
    private static string ReadName(JObject obj)
    {
        foreach (var key in new[] { "name", "Name", "类目", "country", "region", "item" })
        {
            var value = obj[key]?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return CleanName(value);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// bool.TryParse accepts true and false in any case, which covers JSON booleans rendered as
    /// "True". Otherwise only "1" or "是" count as true; any other value falls through to the next
    /// key and finally to false.
    /// </summary>
    private static bool ReadEstimated(JObject obj)
    {
        foreach (var key in new[] { "estimated", "isEstimated", "估算" })
        {
            if (obj[key] != null)
            {
                var raw = obj[key]!.ToString();
                if (bool.TryParse(raw, out var b))
                {
                    return b;
                }

                var text = raw.Trim();
                if (text == "1" || text == "是" || text == "true")
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// JSON numbers are returned exactly as written and never pass through ParseNumeric, so neither
    /// magnitude words nor unitMultiplier apply to them, while strings such as "3.5亿" are scaled. A
    /// key whose value does not parse moves on to the next key, and NaN means none worked.
    /// </summary>
    private static double ReadValue(JObject obj, double unitMultiplier)
    {
        foreach (var key in new[] { "value", "Value", "数值", "amount", "count" })
        {
            if (obj[key] != null)
            {
                var token = obj[key]!;
                if (token.Type is JTokenType.Float or JTokenType.Integer)
                {
                    return token.Value<double>();
                }

                var parsed = ParseNumeric(token.ToString(), unitMultiplier);
                if (!double.IsNaN(parsed))
                {
                    return parsed;
                }
            }
        }

        return double.NaN;
    }

    /// <summary>
    /// Candidates may be plain numbers, numeric strings or objects with a value field, and only
    /// finite positive results are kept.
    /// </summary>
    private static List<double> ReadCandidateValues(JObject obj, double unitMultiplier)
    {
        var results = new List<double>();
        if (obj["candidates"] is not JArray candidates)
        {
            return results;
        }

        foreach (var candidate in candidates)
        {
            var parsed = candidate is JObject candidateObj
                ? ReadValue(candidateObj, unitMultiplier)
                : ParseNumeric(candidate?.ToString(), unitMultiplier);
            if (!double.IsNaN(parsed) && !double.IsInfinity(parsed) && parsed > 0)
            {
                results.Add(parsed);
            }
        }

        return results;
    }

    /// <summary>
    /// ASCII and full-width commas and spaces are removed first, so "1,234.5 万" becomes "1234.5万";
    /// the first signed decimal is taken and any magnitude word after it scales it. Example with
    /// dataset unit 亿元 (multiplier 1e8): "35000万" gives 35000 × 1e4 / 1e8 = 3.5. Returns NaN when
    /// no number is found.
    /// </summary>
    private static double ParseNumeric(string? raw, double unitMultiplier)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return double.NaN;
        }

        var text = raw.Trim().Replace(",", string.Empty).Replace("，", string.Empty).Replace(" ", string.Empty);
        if (text.Length == 0)
        {
            return double.NaN;
        }

        var match = Regex.Match(text, @"-?\d+(\.\d+)?");
        if (!match.Success)
        {
            return double.NaN;
        }

        if (!double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return double.NaN;
        }

        // 识别数字后面的单位量级
        var magnitude = 1d;
        // Only text after the number is searched, so a magnitude word before it is ignored; the
        // first table entry found anywhere in the suffix wins.
        var suffix = text[(match.Index + match.Length)..];
        foreach (var (unitText, mult) in Magnitudes)
        {
            if (suffix.Contains(unitText, StringComparison.Ordinal))
            {
                magnitude = mult;
                break;
            }
        }

        var raw01 = number * magnitude;
        // A non-positive multiplier, or a number without a magnitude word, leaves the value as it is.
        return unitMultiplier > 0 && magnitude != 1d ? raw01 / unitMultiplier : raw01;
    }

    /// <summary>
    /// Longer words come before the shorter words they contain, so "万亿" is checked before "亿" and
    /// "万", and "千万" before "万". In another order, "2万亿" would scale by 1e8 or 1e4 instead of 1e12.
    /// </summary>
    private static readonly (string unit, double mult)[] Magnitudes =
    [
        ("万亿", 1e12), ("千亿", 1e11), ("百亿", 1e10), ("十亿", 1e9),
        ("亿", 1e8),
        ("千万", 1e7), ("百万", 1e6), ("十万", 1e5),
        ("万", 1e4), ("千", 1e3), ("百", 1e2)
    ];

    /// <summary>
    /// Uses a prefix match, so "亿元" gives 1e8 and "万亿美元" gives 1e12, while units such as "个" or
    /// "美元" and blank input give 1.
    /// </summary>
    private static double UnitMultiplierOf(string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
        {
            return 1;
        }

        var text = unit.Trim();
        foreach (var (u, m) in Magnitudes)
        {
            if (text.StartsWith(u, StringComparison.Ordinal))
            {
                return m;
            }
        }

        return 1;
    }

    /// <summary>
    /// Returns an empty string for placeholders flagged by TimeSeriesNameGuard. Otherwise it strips
    /// surrogate halves, control characters and U+FFFD anywhere in the text, removes bracketed
    /// notes, trims stray punctuation and cuts the result to 24 characters.
    /// </summary>
    private static string CleanName(string raw)
    {
        var text = raw.Trim();
        if (TimeSeriesNameGuard.IsPlaceholder(text))
        {
            return string.Empty;
        }

        // 去掉所有代理项字符（四字节 emoji 等）、控制字符和替换符 U+FFFD。纯 Trim emoji 只会挡住头尾；
        // 它如果留在“地区”两个字当中，落库后显示就是空白或问号。
        text = new string(text.Where(c =>
            !char.IsHighSurrogate(c) && !char.IsLowSurrogate(c)
            && !char.IsControl(c)
            && c != '\uFFFD').ToArray());

        // 去掉括号注释，如"韩国（南韩）"只保留主名
        text = Regex.Replace(text, @"[（(【\[].*?[）)】\]]", string.Empty).Trim();
        // Runs after the bracket removal, so "- 韩国（南韩）：" first becomes "- 韩国：" and then "韩国".
        text = text.Trim(' ', '-', '—', '、', '：', ':', '"', '\'');

        // 极端长名按 24 字截断
        return text.Length <= 24 ? text : text[..24];
    }

    /// <summary>
    /// 从模型响应里摘出最可能是 JSON 的那段。先尝试 ``` 围栏，再按括号配对。
    /// </summary>
    private static string ExtractJson(string text)
    {
        // A non-empty fenced block, with or without a json tag, is searched instead of the whole
        // reply; an empty fence falls back to the full text.
        var fenced = Regex.Match(text, @"```(?:json)?\s*([\s\S]*?)```", RegexOptions.IgnoreCase);
        var candidate = fenced.Success && fenced.Groups[1].Value.Trim().Length > 0
            ? fenced.Groups[1].Value
            : text;

        var start = candidate.IndexOf('{');
        var arrayStart = candidate.IndexOf('[');
        // Whichever of { or [ appears first starts the span, so prose before the JSON is skipped.
        var begin = start < 0 ? arrayStart : (arrayStart < 0 ? start : Math.Min(start, arrayStart));
        if (begin < 0)
        {
            return string.Empty;
        }

        var open = candidate[begin];
        var close = open == '{' ? '}' : ']';

        // 括号配对（忽略字符串内部的括号）
        var depth = 0;
        var inString = false;
        var escape = false;
        for (var i = begin; i < candidate.Length; i++)
        {
            var c = candidate[i];
            if (inString)
            {
                if (escape)
                {
                    escape = false;
                    continue;
                }

                if (c == '\\')
                {
                    escape = true;
                    continue;
                }

                if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (c == '"')
            {
                inString = true;
                continue;
            }

            // Only the bracket kind that opened the span is counted, and the other kind is
            // ignored. For 结果：{"a":[1]} 完 the span {"a":[1]} is returned when depth returns to 0.
            if (c == open)
            {
                depth++;
            }
            else if (c == close)
            {
                depth--;
                if (depth == 0)
                {
                    return candidate[begin..(i + 1)].Trim();
                }
            }
        }

        // An unbalanced span, such as a cut-off reply, runs to the end of the text so that Parse
        // can still try RepairTruncatedJson on it.
        return candidate[begin..].Trim(); // 没配平也尝试交给解析器
    }
}
