/*
 * Holds the shared state of one gathering run: the request and profile it serves, the accepted
 * records, source attempts, the last validation report and a finalized flag. AddRecords filters,
 * normalizes and deduplicates incoming records under a lock. The Records and Count getters read
 * under the same lock, and Records hands back a copy. Gaps checks the stored records against the
 * trimmed roster for every year in the requested range, and BuildGapSummary and BuildRecordSample
 * turn the gaps and the first records into short text.
 */
using System.Text;
using Microsoft.Extensions.AI;
using DorriTro.DataAgent.Io;
using DorriTro.DataAgent.Models;
using DorriTro.DataAgent.Providers;
using DorriTro.DataAgent.Validation;

namespace DorriTro.DataAgent.Tools;

public sealed class DataAgentRunContext
{
    public AgentFetchRequest Request { get; init; } = new();

    public TopicProfile Profile { get; init; } = new();

    public CancellationToken Ct { get; init; }

    /// <summary>
    /// _gate guards only _records; Attempts, LastReport and Finalized are not covered by it.
    /// </summary>
    private readonly object _gate = new();

    private readonly List<AgentDataRecord> _records = [];

    public IReadOnlyList<AgentDataRecord> Records
    {
        get
        {
            lock (_gate)
            {
                // Returns a snapshot, so callers can enumerate it while other threads keep adding.
                return _records.ToList();
            }
        }
    }

    public List<AgentSourceAttempt> Attempts { get; } = new();

    public ValidationReport? LastReport { get; set; }

    public bool Finalized { get; set; }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _records.Count;
            }
        }
    }

    /// <summary>
    /// Returns how many records were stored. Kept records are changed in place: entity, source and
    /// URL are trimmed, and blank source and URL take the defaults.
    /// </summary>
    public int AddRecords(IEnumerable<AgentDataRecord> records, string defaultSource = "", string defaultUrl = "")
    {
        var added = 0;
        lock (_gate)
        {
            foreach (var record in records ?? Enumerable.Empty<AgentDataRecord>())
            {
                // The year bounds use Min and Max, so a reversed range such as 2023 to 2020 still
                // accepts 2020 through 2023.
                if (record == null
                    || string.IsNullOrWhiteSpace(record.Entity)
                    || record.Year < Math.Min(Request.StartYear, Request.EndYear)
                    || record.Year > Math.Max(Request.StartYear, Request.EndYear)
                    || double.IsNaN(record.Value)
                    || double.IsInfinity(record.Value)
                    || record.Value < 0)
                {
                    continue;
                }

                record.Entity = record.Entity.Trim();
                record.Source = string.IsNullOrWhiteSpace(record.Source) ? defaultSource : record.Source.Trim();
                record.SourceUrl = string.IsNullOrWhiteSpace(record.SourceUrl) ? defaultUrl : record.SourceUrl.Trim();
                if (string.IsNullOrWhiteSpace(record.Unit))
                {
                    record.Unit = Request.Unit;
                }

                if (string.IsNullOrWhiteSpace(record.Tier))
                {
                    record.Tier = "C";
                }

                // When both units are set, a record is kept only if TryAlignValue succeeds and
                // reports it aligned; record.Value itself is not changed here.
                if (!string.IsNullOrWhiteSpace(Request.Unit)
                    && !string.IsNullOrWhiteSpace(record.Unit)
                    && !(CrossValidationEngine.TryAlignValue(record.Value, record.Unit, Request.Unit, out _, out var aligned) && aligned))
                {
                    continue;
                }

                // A duplicate matches on entity key, year, source (case-insensitive) and a value
                // within 1e-9. The same figure from a different source is still kept.
                if (_records.Any(r =>
                        string.Equals(CrossValidationEngine.EntityKey(r.Entity), CrossValidationEngine.EntityKey(record.Entity), StringComparison.Ordinal)
                        && r.Year == record.Year
                        && string.Equals((r.Source ?? string.Empty).Trim(), (record.Source ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                        && Math.Abs(r.Value - record.Value) < 1e-9))
                {
                    continue;
                }

                _records.Add(record);
                added++;
                // Once 6000 records are stored, the rest of the batch is ignored.
                if (_records.Count >= 6000)
                {
                    break;
                }
            }
        }

        return added;
    }

    /// <summary>
    /// Yields one pair per missing year and roster name, in year order, then roster order; an empty
    /// roster yields none. Example: roster A,B over 2020-2021 with only A stored for 2020 gives
    /// (2020,B), (2021,A), (2021,B).
    /// </summary>
    public List<(int Year, string Entity)> Gaps()
    {
        var roster = (Request.Roster ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (roster.Count == 0)
        {
            return [];
        }

        var have = Records
            .GroupBy(r => r.Year)
            .ToDictionary(g => g.Key, g => g.Select(r => CrossValidationEngine.EntityKey(r.Entity)).ToHashSet(StringComparer.Ordinal));
        var missing = new List<(int Year, string Entity)>();
        for (var year = Math.Min(Request.StartYear, Request.EndYear);
             year <= Math.Max(Request.StartYear, Request.EndYear);
             year++)
        {
            // A year with no records leaves set null, so every roster name counts as missing.
            have.TryGetValue(year, out var set);
            foreach (var name in roster)
            {
                if (set == null || !set.Contains(CrossValidationEngine.EntityKey(name)))
                {
                    missing.Add((year, name));
                }
            }
        }

        return missing;
    }

    /// <summary>
    /// max is not used. Output covers at most 8 years and 10 names per year, while each year's
    /// count still shows its full total.
    /// </summary>
    public string BuildGapSummary(int max = 40)
    {
        var gaps = Gaps();
        if (gaps.Count == 0)
        {
            return "无缺口（名册内所有年份均已有记录）";
        }

        var grouped = gaps.GroupBy(g => g.Year).OrderBy(g => g.Key).ToList();
        var sb = new StringBuilder();
        sb.Append("缺口共 ").Append(gaps.Count).Append(" 个（年×条目）。");
        foreach (var g in grouped.Take(8))
        {
            sb.Append("\n  ")
                .Append(g.Key)
                .Append(" 年缺 ")
                .Append(g.Count())
                .Append(" 项：")
                .Append(string.Join("、", g.Select(x => x.Entity).Take(10)));
        }

        if (grouped.Count > 8)
        {
            sb.Append("\n  …");
        }

        return sb.ToString();
    }

    public string BuildRecordSample(int max = 40)
    {
        // Rows are sorted by year, then by ordinal entity, and capped at max. G6 with the
        // invariant culture prints values the same way on any machine.
        var rows = Records
            .OrderBy(r => r.Year)
            .ThenBy(r => r.Entity, StringComparer.Ordinal)
            .Take(max)
            .ToList();
        if (rows.Count == 0)
        {
            return "暂无记录";
        }

        return string.Join(
            "\n",
            rows.Select(r => $"{r.Entity} | {r.Year} | {r.Value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)} {r.Unit} | {r.Source} | tier={r.Tier} | estimated={r.Estimated}"));
    }
}
