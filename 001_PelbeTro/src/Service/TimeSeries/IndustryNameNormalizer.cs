/*
 * Rewrites industry labels in a time-series dataset onto canonical names through a fixed alias
 * table, then collapses duplicate sectors within each frame. Normalize trims a name, swaps a known
 * alias for its canonical name, and passes anything else through unchanged. NormalizeDataset
 * applies Normalize to the roster and to every frame item. Colliding items are merged into freshly
 * built points, and each frame's item list is replaced with them.
 */
using PelbeTro.Models.TimeSeries;

namespace PelbeTro.Service.TimeSeries;

/// <summary>
/// Canonicalises industry names onto the unified roster. Different data sources label the
/// same industry differently (e.g. "金融保险业" vs "金融业"); without this mapper a single
/// dataset could carry both labels for the same point in time and downstream charts would
/// disagree about per-industry attribution. Pure string + dictionary — no I/O.
/// </summary>
public static class IndustryNameNormalizer
{
    /// <summary>Maps known alias / variant strings to the canonical roster name. Unknown names pass through.</summary>
    private static readonly Dictionary<string, string> AliasMap = new(StringComparer.Ordinal)
    {
        // full financial-and-insurance label
        ["金融保险业"]                       = "金融业",
        // legacy 采掘业 (extraction and exploration) — modern equivalent is 采矿业 (mining)
        ["采掘业"]                           = "采矿业",
        // older variants
        ["信息传输、计算机服务和软件业"]      = "信息传输、软件和信息技术服务业",
        ["电力、煤气及水的生产和供应业"]      = "电力、热力、燃气及水生产和供应业",
        ["电力、燃气及水的生产和供应业"]      = "电力、热力、燃气及水生产和供应业",
        ["科学研究和综合技术服务业"]          = "科学研究和技术服务业",
        ["科学研究、技术服务和地质勘查业"]    = "科学研究和技术服务业",
        ["卫生、体育和社会福利业"]            = "卫生和社会工作",
        ["卫生、社会保障和社会福利业"]        = "卫生和社会工作",
        ["交通运输、仓储及邮电通信业"]        = "交通运输、仓储和邮政业",
        ["国家机关、政党机关和社会团体"]      = "公共管理、社会保障和社会组织",
        ["公共管理和社会组织"]                = "公共管理、社会保障和社会组织",
    };

    /// <summary>
    /// Returns the canonical name for any known alias; trims whitespace otherwise. Idempotent —
    /// canonical names map to themselves so callers can normalise unconditionally.
    /// </summary>
    public static string Normalize(string? name) =>
        (name ?? string.Empty).Trim() is var n && AliasMap.TryGetValue(n, out var canon) ? canon : n;

    /// <summary>
    /// Walks every frame in a dataset and rewrites industry Name entries to their canonical
    /// form. Also de-duplicates frame items: if two aliases (e.g. "金融业" + "金融保险业")
    /// landed in the same frame after normalisation, keep the higher value together with its
    /// source details and merge the Estimated flag — avoids double-counted bars.
    /// </summary>
    public static void NormalizeDataset(TimeSeriesDataset dataset)
    {
        // A null dataset is a no-op rather than an error.
        if (dataset == null) return;

        var roster = dataset.Roster;
        // A null or empty roster is left untouched. Otherwise null or blank entries normalise to
        // an empty string and are dropped, and aliases that collapse onto one canonical name leave
        // a single entry.
        if (roster != null && roster.Count > 0)
            dataset.Roster = roster.Select(Normalize).Where(n => n.Length > 0).Distinct().ToList();

        // The roster has already been normalised by this point, even when the dataset has no
        // frames.
        if (dataset.Frames == null) return;
        foreach (var f in dataset.Frames)
        {
            if (f.Items == null || f.Items.Count == 0) continue;
            var merged = new List<TimeSeriesPoint>(f.Items.Count);
            foreach (var p in f.Items)
            {
                // Null points are dropped from the rebuilt list.
                if (p == null) continue;
                var canonical = Normalize(p.Name);
                // Matching is ordinal and compares against names that are already canonical, so an
                // alias and its canonical form meet here.
                var existing = merged.FirstOrDefault(x => string.Equals(x.Name, canonical, StringComparison.Ordinal));
                if (existing != null)
                {
                    // The comparison is strict, so on a tie the first point's source details stay.
                    // For example, 金融业 = 10 followed by 金融保险业 = 12 leaves one 金融业 point with value
                    // 12 and the second point's source fields.
                    if (p.Value > existing.Value)
                    {
                        existing.Value = p.Value;
                        existing.Source = p.Source;
                        existing.SourceUrl = p.SourceUrl;
                        existing.SourceTier = p.SourceTier;
                        existing.Confidence = p.Confidence;
                        existing.Verification = p.Verification;
                    }
                    // Estimated is ORed, so the merged point is flagged if either input was
                    // estimated.
                    existing.Estimated = existing.Estimated || p.Estimated;
                }
                else
                {
                    // Copying into a new point leaves the caller's original point objects
                    // unmodified when later duplicates are merged into it.
                    merged.Add(new TimeSeriesPoint
                    {
                        Name = canonical,
                        Value = p.Value,
                        Estimated = p.Estimated,
                        Source = p.Source,
                        SourceUrl = p.SourceUrl,
                        SourceTier = p.SourceTier,
                        Confidence = p.Confidence,
                        Verification = p.Verification,
                    });
                }
            }
            f.Items = merged;
        }
    }
}
