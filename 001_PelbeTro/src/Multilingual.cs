/*
 * Looks UI text up by key. The studio speaks Chinese only, so the table holds the Chinese text of
 * the keys the code asks for; an unknown key comes back as itself, so a missing entry shows its
 * key instead of failing.
 */
using System.Collections.Generic;

namespace PelbeTro;

/// <summary>界面文案（按 key 取值）。</summary>
public sealed class Multilingual
{
    public static Multilingual Instance { get; } = new();

    private readonly Dictionary<string, string> _values = new()
    {
        ["NewCrossYearData"] = "新建跨年份数据",
        ["EditCrossYearData"] = "编辑跨年份数据",
    };

    public string GetValueByKey(string key) => _values.TryGetValue(key, out var value) ? value : key;
}
