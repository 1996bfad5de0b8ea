/*
 * Stand-in for the outside web sources of DorriTro.DataAgent's HttpSourceFetchers: the World Bank
 * open data API (v2), EastMoney's security suggest and K-line APIs, and a Bing-style web search
 * page. Every reply is built from a data folder (setting DataDir, default data/ beside the program):
 *   worldbank.csv  indicator,iso3,iso2,country,year,value
 *   stocks.csv     code,market,name,date(yyyy-MM-dd),open,close,high,low,volume   (daily rows)
 *   pages/*.html   pages the search indexes; a page's address is its <link rel="canonical">,
 *                  else /pages/{file} on this server.
 * CSV fields are plain (no quoting). Start: dotnet run --project stubs/WebSources -- --urls http://127.0.0.1:5090 --DataDir <dir>
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace WebSources;

public static class WebSourcesApp
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var dataDir = app.Configuration["DataDir"] ?? Path.Combine(AppContext.BaseDirectory, "data");

        // ---- World Bank: /v2/country/{codes}/indicator/{id}?format=json&date=a:b&per_page=&page= ----
        app.MapGet("/v2/country/{codes}/indicator/{indicator}", (string codes, string indicator, string? date, int? per_page, int? page) =>
        {
            var all = ReadCsv(Path.Combine(dataDir, "worldbank.csv"));
            if (!all.Any(r => Eq(r[0], indicator)))
            {
                return Results.Json(new object[] { new { message = new[] { new { id = "175", key = "Invalid format", value = "The indicator was not found. It may have been deleted or archived." } } } });
            }

            var wanted = codes.Split(';', StringSplitOptions.RemoveEmptyEntries);
            int from = int.MinValue, to = int.MaxValue;
            if (!string.IsNullOrEmpty(date))
            {
                var span = date.Split(':');
                from = int.Parse(span[0], CultureInfo.InvariantCulture);
                to = int.Parse(span[^1], CultureInfo.InvariantCulture);
            }

            var rows = all
                .Where(r => Eq(r[0], indicator) && (codes.Equals("all", StringComparison.OrdinalIgnoreCase) || wanted.Any(c => Eq(c, r[1]) || Eq(c, r[2]))))
                .Select(r => (Row: r, Year: int.Parse(r[4], CultureInfo.InvariantCulture)))
                .Where(x => x.Year >= from && x.Year <= to)
                .OrderBy(x => x.Row[3], StringComparer.Ordinal).ThenByDescending(x => x.Year)
                .ToList();
            var size = Math.Max(1, per_page ?? 50);
            var number = Math.Max(1, page ?? 1);
            // The header's lastupdated is the current UTC date on every call, whereas the real
            // World Bank API reports when the indicator's data was last updated; sourceid is also
            // fixed here.
            var head = new { page = number, pages = (rows.Count + size - 1) / size, per_page = size, total = rows.Count, sourceid = "2", lastupdated = DateTime.UtcNow.ToString("yyyy-MM-dd") };
            var items = rows.Skip((number - 1) * size).Take(size).Select(x => new
            {
                indicator = new { id = x.Row[0], value = x.Row[0] },
                country = new { id = x.Row[2], value = x.Row[3] },
                countryiso3code = x.Row[1],
                date = x.Row[4],
                value = string.IsNullOrWhiteSpace(x.Row[5]) ? (double?)null : double.Parse(x.Row[5], CultureInfo.InvariantCulture),
                unit = "",
                obs_status = "",
                @decimal = 0
            }).ToList();
            return Results.Json(new object?[] { head, items.Count == 0 ? null : items });
        });

        // ---- EastMoney suggest: /api/suggest/get?input=&type=14&count= ----
        app.MapGet("/api/suggest/get", (string? input, int? count) =>
        {
            var q = (input ?? string.Empty).Trim();
            var data = ReadCsv(Path.Combine(dataDir, "stocks.csv"))
                .Where(r => q.Length > 0 && (r[2].Contains(q, StringComparison.OrdinalIgnoreCase) || r[0].StartsWith(q, StringComparison.Ordinal)))
                .Select(r => (Code: r[0], Market: r[1], Name: r[2]))
                .Distinct()
                .Take(Math.Max(1, count ?? 5))
                .Select(s => new
                {
                    Code = s.Code, Name = s.Name, MktNum = s.Market, QuoteID = s.Market + "." + s.Code, UnifiedCode = s.Code,
                    Classify = "AStock", SecurityTypeName = s.Market == "1" ? "沪A" : "深A"
                })
                .ToList();
            // EastMoney spells its names in PascalCase, so no camelCase policy here.
            return Results.Json(new { QuotationCodeTable = new { Data = data.Count == 0 ? null : data, Status = 0, Message = "成功", TotalCount = data.Count } }, new System.Text.Json.JsonSerializerOptions());
        });

        // ---- EastMoney K-line: /api/qt/stock/kline/get?secid=1.600519&klt=101|103|106&beg=yyyyMMdd&end=yyyyMMdd ----
        app.MapGet("/api/qt/stock/kline/get", (string? secid, int? klt, string? beg, string? end) =>
        {
            var id = (secid ?? string.Empty).Split('.');
            var rows = id.Length == 2
                ? ReadCsv(Path.Combine(dataDir, "stocks.csv")).Where(r => r[1] == id[0] && r[0] == id[1]).ToList()
                : [];
            // Only klt 101, 103 and 106 produce K-lines in this stub. Any other period, such as
            // the weekly 102 that EastMoney's K-line API also serves, returns data null, the same
            // reply as an unknown security.
            Func<string, string>? period = klt switch { 101 => d => d, 103 => d => d[..7], 106 => d => d[..4], _ => null };
            if (rows.Count == 0 || period is null)
            {
                return Results.Json(new { rc = 0, data = (object?)null });
            }

            var lo = string.IsNullOrEmpty(beg) ? "0000-00-00" : $"{beg[..4]}-{beg[4..6]}-{beg[6..8]}";
            var hi = string.IsNullOrEmpty(end) ? "9999-99-99" : $"{end[..4]}-{end[4..6]}-{end[6..8]}";
            // One K-line per period: date of its last day, first open, last close, highest high, lowest low, summed volume.
            var klines = rows
                .Where(r => string.CompareOrdinal(r[3], lo) >= 0 && string.CompareOrdinal(r[3], hi) <= 0)
                .OrderBy(r => r[3], StringComparer.Ordinal)
                .GroupBy(r => period(r[3]))
                .Select(g => string.Join(",",
                    g.Last()[3], g.First()[4], g.Last()[5],
                    g.Max(r => Num(r[6])).ToString(CultureInfo.InvariantCulture),
                    g.Min(r => Num(r[7])).ToString(CultureInfo.InvariantCulture),
                    g.Sum(r => Num(r[8])).ToString(CultureInfo.InvariantCulture)))
                .ToList();
            return Results.Json(new { rc = 0, data = new { code = id[1], market = int.Parse(id[0], CultureInfo.InvariantCulture), name = rows[0][2], @decimal = 2, dktotal = klines.Count, klines } });
        });

        // ---- Web search (Bing-style result page): /search?q=&count= ----
        app.MapGet("/search", (HttpRequest request, string? q, int? count) =>
        {
            var terms = (q ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var sites = terms.Where(t => t.StartsWith("site:", StringComparison.OrdinalIgnoreCase)).Select(t => t[5..].ToLowerInvariant()).ToList();
            var words = terms.Where(t => !t.StartsWith("site:", StringComparison.OrdinalIgnoreCase)).ToList();
            var own = $"{request.Scheme}://{request.Host}/pages/";
            // Results are ranked only by how many query words occur as case-insensitive substrings
            // of a page's title and text, with ties broken by address. Bing uses its own relevance
            // ranking instead. Here a site: filter matches only that host or its subdomains.
            var hits = ReadPages(dataDir, own)
                .Where(p => sites.Count == 0 || sites.Any(s => p.Host == s || p.Host.EndsWith("." + s, StringComparison.Ordinal)))
                .Select(p => (Page: p, Score: words.Count(w => (p.Title + " " + p.Text).Contains(w, StringComparison.OrdinalIgnoreCase))))
                .Where(x => words.Count == 0 || x.Score > 0)
                .OrderByDescending(x => x.Score).ThenBy(x => x.Page.Url, StringComparer.Ordinal)
                .Take(Math.Max(1, count ?? 10))
                .ToList();
            var html = new StringBuilder("<!DOCTYPE html><html><head><title>")
                .Append(WebUtility.HtmlEncode(q ?? string.Empty)).Append(" - 搜索</title></head><body><ol id=\"b_results\">");
            foreach (var (page, _) in hits)
            {
                html.Append("<li class=\"b_algo\"><h2><a href=\"").Append(WebUtility.HtmlEncode(page.Url)).Append("\">")
                    .Append(WebUtility.HtmlEncode(page.Title)).Append("</a></h2><div class=\"b_caption\"><p>")
                    .Append(WebUtility.HtmlEncode(Snippet(page.Text, words))).Append("</p></div></li>");
            }

            html.Append("</ol></body></html>");
            return Results.Content(html.ToString(), "text/html; charset=utf-8");
        });

        app.MapGet("/pages/{name}", (string name) =>
        {
            var path = Path.Combine(dataDir, "pages", Path.GetFileName(name));
            return File.Exists(path) ? Results.Content(File.ReadAllText(path), "text/html; charset=utf-8") : Results.NotFound();
        });

        return app;
    }

    private static bool Eq(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>Data rows of a CSV file after its header line; a missing file has none.</summary>
    private static List<string[]> ReadCsv(string path)
        => File.Exists(path)
            ? File.ReadAllLines(path).Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Split(',').Select(f => f.Trim()).ToArray()).ToList()
            : [];

    private sealed record Page(string Url, string Host, string Title, string Text);

    private static List<Page> ReadPages(string dataDir, string own)
    {
        var dir = Path.Combine(dataDir, "pages");
        if (!Directory.Exists(dir))
        {
            return [];
        }

        return Directory.GetFiles(dir, "*.htm*").OrderBy(f => f, StringComparer.Ordinal).Select(file =>
        {
            var html = File.ReadAllText(file);
            var canonical = Regex.Match(html, @"<link[^>]+rel=""canonical""[^>]+href=""([^""]+)""", RegexOptions.IgnoreCase);
            var url = canonical.Success ? canonical.Groups[1].Value : own + Path.GetFileName(file);
            var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var body = Regex.Replace(Regex.Replace(html, @"<(head|script|style)\b.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline), "<[^>]*>", " ");
            var text = Regex.Replace(WebUtility.HtmlDecode(body), @"\s+", " ").Trim();
            return new Page(url, new Uri(url).Host.ToLowerInvariant(), title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : Path.GetFileName(file), text);
        }).ToList();
    }

    /// <summary>About 160 characters of the page text around the first query word it contains.</summary>
    private static string Snippet(string text, List<string> words)
    {
        var at = words.Select(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
        var start = Math.Max(0, at - 40);
        return text.Substring(start, Math.Min(160, text.Length - start));
    }
}
