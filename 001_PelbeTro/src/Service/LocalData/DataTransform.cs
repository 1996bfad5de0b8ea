/*
 * Disguises a table before it is shown to an AI, and restores the real values in the AI's reply.
 * Numbers go through a random linear map y = a·x + b that is fixed for each instance. Non-numeric
 * cells are replaced by generated category codes kept in two dictionaries, so only the instance
 * that encoded a table can decode it. BuildPromptTable does the encoding, and DecodeChartRowsText,
 * DecodeTextIn and DecodeFormattedNumber undo it.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PelbeTro.Service.LocalData;

public sealed class DataTransform
{
    private readonly double _a;
    private readonly double _b;
    private readonly Dictionary<string, string> _codedToOriginal = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _originalToCoded = new(StringComparer.Ordinal);

    public DataTransform(int? seed = null)
    {
        var rng = seed.HasValue ? new Random(seed.Value) : new Random();
        // a falls in [1.37, 2.71) and b in [11, 97); passing a seed makes both, and so every
        // encoded number, reproducible.
        _a = 1.37 + rng.NextDouble() * 1.34;
        _b = 11 + rng.NextDouble() * 86;
    }

    public bool HasNameMap => _codedToOriginal.Count > 0;

    /// <summary>
    /// With a = 2 and b = 20, 100 encodes to 220, and DecodeValue(220) gives (220 - 20) / 2 = 100;
    /// rounding in both directions makes decoded values approximate.
    /// </summary>
    public double EncodeValue(double x) => Math.Round(_a * x + _b, 2);

    public string EncodeText(string original)
    {
        var key = (original ?? string.Empty).Trim();
        if (key.Length == 0) return string.Empty;
        // A repeated text, compared after trimming, reuses its first code, so equal cells stay
        // equal after masking.
        if (_originalToCoded.TryGetValue(key, out var coded)) return coded;
        var n = _originalToCoded.Count;
        // The first 26 distinct texts get 类目A to 类目Z; after that a number is added, so n = 26
        // gives 类目A2 and n = 52 gives 类目A3.
        var suffix = n >= 26 ? (n / 26 + 1).ToString() : string.Empty;
        coded = $"类目{((char)('A' + (n % 26)))}{suffix}";
        _originalToCoded[key] = coded;
        _codedToOriginal[coded] = key;
        return coded;
    }

    public double DecodeValue(double y) => Math.Round((y - _b) / _a, 4);

    public string DecodeText(string coded) =>
        _codedToOriginal.TryGetValue((coded ?? string.Empty).Trim(), out var original) ? original : coded ?? string.Empty;

    public string DecodeTextIn(string content)
    {
        if (string.IsNullOrEmpty(content) || _codedToOriginal.Count == 0) return content ?? string.Empty;
        var result = content;
        foreach (var kv in _codedToOriginal.OrderByDescending(k => k.Key.Length))
        {
            if (result.Contains(kv.Key, StringComparison.Ordinal))
                result = result.Replace(kv.Key, kv.Value, StringComparison.Ordinal);
        }
        return result;
    }

    private static readonly Regex NumericCell = new(@"^[-+]?\d{1,3}(,\d{3})*(\.\d+)?$|^[-+]?\d+(\.\d+)?$|^\d+(\.\d+)?%$|^[-+]?\d+(\.\d+)?[万亿千百]$", RegexOptions.Compiled);
    private static readonly Regex YearCell = new(@"^(19|20)\d{2}年?$", RegexOptions.Compiled);
    private static readonly Regex DateCell = new(@"^(19|20)\d{2}[-/.年]\d{1,2}([-/.月]\d{1,2}日?)?([ T]\d{1,2}:\d{2}(:\d{2})?)?$", RegexOptions.Compiled);

    public static bool TryParseNumeric(string cell, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(cell)) return false;
        var s = cell.Trim();
        var multiplier = 1.0;
        // 万亿 is tested before 亿 because it also ends with 亿; otherwise only 亿 would be stripped
        // and the leftover 万 would make parsing fail. For example, "12%" gives 0.12, "1.5万" gives
        // 15000 and "1,234" gives 1234.
        if (s.EndsWith("%")) { multiplier = 0.01; s = s[..^1]; }
        else if (s.EndsWith("万亿")) { multiplier = 1e12; s = s[..^2]; }
        else if (s.EndsWith("亿")) { multiplier = 1e8; s = s[..^1]; }
        else if (s.EndsWith("万")) { multiplier = 1e4; s = s[..^1]; }
        else if (s.EndsWith("千") || s.EndsWith("百")) { multiplier = s.EndsWith("千") ? 1e3 : 1e2; s = s[..^1]; }
        s = s.Replace(",", "").Replace("，", "");
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var num))
            return false;
        value = num * multiplier;
        return true;
    }

    public string EncodeTextIn(string content)
    {
        if (string.IsNullOrEmpty(content) || _originalToCoded.Count == 0) return content ?? string.Empty;
        var result = content;
        // Longer originals are replaced first, so a name that contains a shorter name is not split
        // by the shorter name's replacement.
        foreach (var kv in _originalToCoded.OrderByDescending(k => k.Key.Length))
        {
            if (result.Contains(kv.Key, StringComparison.Ordinal))
                result = result.Replace(kv.Key, kv.Value, StringComparison.Ordinal);
        }
        return result;
    }

    public string BuildPromptTable(ParsedTable table, bool encrypt)
    {
        if (table == null || !table.HasData) return string.Empty;
        var sb = new StringBuilder();
        if (table.Headers.Count > 0)
            sb.AppendLine(string.Join(" | ", table.Headers.Select(h => (h ?? string.Empty).Trim())));
        foreach (var row in table.Rows)
        {
            var cells = new List<string>();
            foreach (var raw in row)
            {
                var cell = (raw ?? string.Empty).Trim();
                if (cell.Length == 0) { cells.Add(string.Empty); continue; }
                // Dates and years are checked before numbers, so a cell like 2023 stays as it is
                // instead of being encoded as a value.
                if (DateCell.IsMatch(cell) || YearCell.IsMatch(cell)) { cells.Add(cell); continue; }
                if (TryParseNumeric(cell, out var num))
                    cells.Add(encrypt ? FormatValue(EncodeValue(num)) : cell);
                else
                    cells.Add(encrypt ? EncodeText(cell) : cell);
            }
            sb.AppendLine(string.Join(" | ", cells));
        }
        return sb.ToString().TrimEnd('\r', '\n');
    }

    private static string FormatValue(double v)
    {
        // Large values get unit suffixes that TryParseNumeric reads back; for example, 123456
        // becomes 12.35万, which parses to 123500.
        if (Math.Abs(v) >= 1e8) return $"{v / 1e8:0.##}亿";
        if (Math.Abs(v) >= 1e4) return $"{v / 1e4:0.##}万";
        return v.ToString("0.##");
    }

    public string DecodeChartRowsText(string aiContent)
    {
        if (string.IsNullOrEmpty(aiContent)) return aiContent;
        var sb = new StringBuilder();
        foreach (var line in aiContent.Split('\n'))
        {
            // Matches lines like 数据名: 类目A, 数据值: 220. The name ends at the first ASCII or
            // full-width comma, and the value ends at whitespace or a comma; lines that don't
            // match are decoded only by substring replacement.
            var m = Regex.Match(line, @"(数据名\s*[:：]\s*)(?<name>[^,，]+)(,\s*数据值\s*[:：]\s*)(?<value>[^\s,，]+)(?<rest>.*)");
            if (!m.Success) { sb.AppendLine(DecodeTextIn(line)); continue; }
            var name = DecodeText(m.Groups["name"].Value.Trim());
            var value = DecodeFormattedNumber(m.Groups["value"].Value.Trim());
            sb.AppendLine($"{m.Groups[1].Value}{name}{m.Groups[2].Value}{value}{DecodeTextIn(m.Groups["rest"].Value)}");
        }
        return sb.ToString().TrimEnd('\n');
    }

    public string DecodeFormattedNumber(string formatted)
    {
        // Text that is not a number is returned unchanged; a number is unmapped and then formatted
        // again with the same 亿/万 rule as FormatValue.
        if (!TryParseNumeric(formatted, out var v)) return formatted;
        var d = DecodeValue(v);
        if (Math.Abs(d) >= 1e8) return $"{d / 1e8:0.##}亿";
        if (Math.Abs(d) >= 1e4) return $"{d / 1e4:0.##}万";
        return d.ToString("0.##");
    }
}
