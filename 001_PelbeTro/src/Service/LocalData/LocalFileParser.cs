/*
 * Turns an uploaded file's bytes into one or more tables of raw text cells, picking a parser from
 * the file extension. CSV and TXT go through a quote-aware character scanner, and TXT first
 * guesses its delimiter. XLSX is opened as a zip of XML parts: shared strings, date styles and
 * sheet locations are loaded first, then each sheet's rows are read. PDF text is pulled from
 * deflate-compressed content streams and split into cells on runs of whitespace. Every path ends
 * in NormalizeRows, which caps the size, drops empty rows and columns, and may promote the first
 * row to headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PelbeTro.Service.LocalData;

/// <summary>
/// 把用户导入/上传的 xlsx / csv / txt / pdf 文件直接解析成表格（本地解析器）：
/// 原样摆出原表字段 + 原始值，不识别 SKU、不猜品类，完全按原表。
/// 纯 .NET 实现，零 NuGet 依赖：xlsx 是 zip + xml（ZipArchive / XDocument）。
/// 设计口径：把读到的非空单元格保存下来（原样的列名和原始值，xlsx 日期转成可读时间），行数和列数有上限。
/// </summary>
public static class LocalFileParser
{
    /// <summary>
    /// Both caps are applied while reading, to stop early, and again in NormalizeRows, so every
    /// table holds at most 500 rows of at most 40 columns.
    /// </summary>
    private const int MaxRows = 500;
    private const int MaxColumns = 40;
    // PDF 解压上限：单个内容流最多解出这么多字节，抽出的文本累计到这么长就停，压缩炸弹撑不爆内存
    private const int MaxPdfContentLength = 16 * 1024 * 1024;

    /// <summary>
    /// Dispatches on the extension and throws InvalidOperationException with a user-facing message
    /// for empty input, unsupported types, or a result whose HasData is false.
    /// </summary>
    public static ParsedWorkbook Parse(string fileName, byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0)
            throw new InvalidOperationException("文件内容为空");

        // A null file name becomes an empty extension, which falls to the default arm and throws.
        var ext = Path.GetExtension(fileName ?? string.Empty)?.ToLowerInvariant() ?? string.Empty;
        var workbook = ext switch
        {
            ".xlsx" => ParseXlsx(fileName, bytes),
            ".xls" => throw new InvalidOperationException("暂不支持旧版 .xls 文件，请在表格软件里另存为 .xlsx 后再上传"),
            ".csv" => Wrap(fileName, "csv", ParseDelimited(bytes, ',', string.Empty)),
            ".txt" => Wrap(fileName, "txt", ParseDelimited(bytes, DetectTxtDelimiter(bytes), string.Empty)),
            ".pdf" => Wrap(fileName, "pdf", ParsePdf(bytes)),
            _ => throw new InvalidOperationException($"暂不支持 {ext} 文件，请上传 xlsx / csv / txt / pdf")
        };
        if (!workbook.HasData)
            throw new InvalidOperationException("没有从文件里解析出任何数据行");
        return workbook;
    }

    /// <summary>
    /// Gives single-table formats (csv, txt, pdf) the same workbook shape as xlsx, copying the file
    /// name and kind onto the table as well.
    /// </summary>
    private static ParsedWorkbook Wrap(string fileName, string kind, ParsedTable table)
    {
        table.FileName = fileName;
        table.SourceKind = kind;
        return new ParsedWorkbook { FileName = fileName, SourceKind = kind, Sheets = { table } };
    }

    // ------------------------------------------------------------------ txt

    private static char DetectTxtDelimiter(byte[] bytes)
    {
        // Samples at most the first 4096 decoded characters and 20 lines, so a large file costs
        // little to classify.
        var text = ReadText(bytes, 4096);
        var lines = text.Split('\n').Take(20).ToArray();
        int tabs = 0, commas = 0, semis = 0;
        foreach (var line in lines)
        {
            tabs += CountChar(line, '\t');
            commas += CountChar(line, ',');
            semis += CountChar(line, ';');
        }
        // A winner must strictly beat both other counts, so ties fall to comma: 10 tabs, 10 commas
        // and 0 semicolons give ','.
        if (tabs > commas && tabs > semis) return '\t';
        if (semis > commas && semis > tabs) return ';';
        return ',';
    }

    private static int CountChar(string s, char c)
    {
        int n = 0;
        foreach (var ch in s) if (ch == c) n++;
        return n;
    }

    // ------------------------------------------------------------------ csv/txt

    private static ParsedTable ParseDelimited(byte[] bytes, char delimiter, string sheetName)
    {
        // A single pass with one flag for quoted mode; the cell buffer and the current row persist
        // across characters, so a newline inside quotes stays part of the cell.
        var text = ReadText(bytes, int.MaxValue);
        var rows = new List<List<string>>();
        var current = new List<string>();
        var cell = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes a doubled quote ("") is an escaped literal quote; a single
                    // quote ends quoted mode.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else inQuotes = false;
                }
                else cell.Append(c);
                continue;
            }

            // A quote outside quoted mode is not stored, and it switches on quoted mode wherever
            // it appears in the cell.
            if (c == '"') { inQuotes = true; continue; }
            if (c == delimiter) { current.Add(cell.ToString()); cell.Clear(); continue; }
            // Dropping '\r' lets CRLF and LF files split the same way; it also removes any stray
            // '\r' in an unquoted cell.
            if (c == '\r') continue;
            if (c == '\n')
            {
                current.Add(cell.ToString()); cell.Clear();
                // Rows whose cells are all blank or whitespace are discarded, so blank lines don't
                // count toward MaxRows.
                if (current.Any(x => !string.IsNullOrWhiteSpace(x))) rows.Add(current);
                current = new List<string>();
                // Reading stops once 500 non-blank rows are kept; the rest of the text is ignored.
                if (rows.Count >= MaxRows) break;
                continue;
            }
            cell.Append(c);
        }
        // Flushes the last line when the text does not end with a newline.
        if (cell.Length > 0 || current.Count > 0)
        {
            current.Add(cell.ToString());
            if (current.Any(x => !string.IsNullOrWhiteSpace(x))) rows.Add(current);
        }
        return NormalizeRows(rows, string.Empty, sheetName);
    }

    // ------------------------------------------------------------------ xlsx

    private static ParsedWorkbook ParseXlsx(string fileName, byte[] bytes)
    {
        // The zip is opened over the in-memory bytes, and every XML part is read through ReadEntry
        // before the archive is disposed.
        using var stream = new MemoryStream(bytes);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);

        var sharedStrings = new List<string>();
        var sstEntry = zip.GetEntry("xl/sharedStrings.xml");
        if (sstEntry is not null)
        {
            var doc = XElement.Load(ReadEntry(sstEntry));
            var ns = doc.Name.Namespace;
            // Each si entry becomes one string, either plain t text or the joined t of its
            // rich-text runs, and list position matches the index that cells of type "s" refer to.
            foreach (var si in doc.Elements(ns + "si"))
            {
                var sb = new StringBuilder();
                var t = si.Element(ns + "t");
                if (t is not null) sb.Append(t.Value);
                foreach (var r in si.Elements(ns + "r"))
                {
                    var rt = r.Element(ns + "t");
                    if (rt is not null) sb.Append(rt.Value);
                }
                sharedStrings.Add(sb.ToString());
            }
        }

        // 哪些 cellXfs 索引是日期格式（Excel 把 2026/7/1 存成了数字序列号）
        var dateXfIndexes = LoadDateXfIndexes(zip);

        var targets = ResolveSheetTargets(zip);
        var workbook = new ParsedWorkbook { FileName = fileName, SourceKind = "xlsx" };
        // Sheets are visited in workbook order; a missing part or a sheet with no non-blank rows
        // is skipped rather than failing the whole file.
        foreach (var (name, target) in targets)
        {
            var entry = zip.GetEntry(target);
            if (entry is null) continue;
            var rows = ParseSheetRows(entry, sharedStrings, dateXfIndexes);
            if (rows.Count == 0) continue;
            var table = NormalizeRows(rows, fileName, name);
            table.SourceKind = "xlsx";
            workbook.Sheets.Add(table);
        }
        if (!workbook.HasData)
            throw new InvalidOperationException("xlsx 里没有可读的数据表（文件可能已损坏）");
        return workbook;
    }

    /// <summary>
    /// Copies the entry into a rewound MemoryStream so the zip stream can be closed at once and
    /// XElement.Load reads from the start.
    /// </summary>
    private static Stream ReadEntry(ZipArchiveEntry entry)
    {
        using var s = entry.Open();
        var ms = new MemoryStream();
        s.CopyTo(ms);
        ms.Position = 0;
        return ms;
    }

    /// <summary>从 styles.xml 里找出"日期格式"的 cellXfs 索引（内置 14-22 + 自定义日期格式）。</summary>
    private static HashSet<int> LoadDateXfIndexes(ZipArchive zip)
    {
        var indexes = new HashSet<int>();
        try
        {
            var entry = zip.GetEntry("xl/styles.xml");
            if (entry is null) return indexes;
            var doc = XElement.Load(ReadEntry(entry));
            var ns = doc.Name.Namespace;
            // Built-in date and time number format ids; custom formats found below are added to
            // this set.
            var dateNumFmtIds = new HashSet<int> { 14, 15, 16, 17, 18, 19, 20, 21, 22, 45, 46, 47 };
            var numFmts = doc.Element(ns + "numFmts");
            if (numFmts is not null)
            {
                foreach (var nf in numFmts.Elements(ns + "numFmt"))
                {
                    var id = (int?)nf.Attribute("numFmtId");
                    var code = (string?)nf.Attribute("formatCode") ?? string.Empty;
                    // Bracketed sections such as colours or locale tags are removed first, so
                    // their letters can't trigger the date pattern.
                    var bare = Regex.Replace(code, @"\[[^\]]*\]", string.Empty);
                    // A custom format counts as a date when it has year letters, a month before
                    // '/' or '月', day letters, or an hour followed by ':'.
                    if (id is not null && Regex.IsMatch(bare, "[yY]{2,}|[mM]{1,2}[/月]|d{1,2}[日]?|[hH]{1,2}:"))
                        dateNumFmtIds.Add(id.Value);
                }
            }
            var cellXfs = doc.Element(ns + "cellXfs");
            if (cellXfs is null) return indexes;
            int i = 0;
            // A cell's s attribute is a zero-based position in cellXfs, so the counter i, not any
            // attribute, is what gets recorded.
            foreach (var xf in cellXfs.Elements(ns + "xf"))
            {
                var numFmtId = (int?)xf.Attribute("numFmtId");
                if (numFmtId is not null && dateNumFmtIds.Contains(numFmtId.Value)) indexes.Add(i);
                i++;
            }
        }
        catch
        {
            // styles 结构异常就忽略，不当日期格式处理（保留原值）
        }
        return indexes;
    }

    /// <summary>
    /// Maps each sheet's relationship id to its part path through the workbook relationships; any
    /// failure clears the list and uses the fallback below.
    /// </summary>
    private static List<(string Name, string Target)> ResolveSheetTargets(ZipArchive zip)
    {
        var list = new List<(string, string)>();
        try
        {
            var wbEntry = zip.GetEntry("xl/workbook.xml");
            var relsEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");
            if (wbEntry is null || relsEntry is null) throw new InvalidOperationException("no workbook");

            var wb = XElement.Load(ReadEntry(wbEntry));
            var rels = XElement.Load(ReadEntry(relsEntry));
            var ns = wb.Name.Namespace;
            var rNs = XName.Get("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            var relMap = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var rel in rels.Descendants())
            {
                var id = (string?)rel.Attribute("Id");
                var target = (string?)rel.Attribute("Target");
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(target)) continue;
                target = target.TrimStart('/');
                // Relationship targets are usually relative to xl/, so "worksheets/sheet1.xml" and
                // "/xl/worksheets/sheet1.xml" both become "xl/worksheets/sheet1.xml".
                if (!target.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)) target = "xl/" + target;
                relMap[id] = target;
            }
            foreach (var sheet in wb.Descendants(ns + "sheet"))
            {
                var name = (string?)sheet.Attribute("name") ?? string.Empty;
                var rcId = (string?)sheet.Attribute(rNs);
                if (rcId is not null && relMap.TryGetValue(rcId, out var target))
                    list.Add((name, target));
            }
        }
        catch
        {
            list.Clear();
        }
        if (list.Count == 0)
        {
            // Fallback probes sheet1.xml upward and stops at the first missing number, so a gap in
            // the numbering hides later sheets; names are generated from the number.
            for (int i = 1; i <= 64; i++)
            {
                var p = $"xl/worksheets/sheet{i}.xml";
                if (zip.GetEntry(p) is null) break;
                list.Add(($"工作表{i}", p));
            }
        }
        return list;
    }

    /// <summary>
    /// Builds each row as a list indexed by column, padding skipped columns with empty strings so
    /// values stay under their letters.
    /// </summary>
    private static List<List<string>> ParseSheetRows(ZipArchiveEntry entry, List<string> shared, HashSet<int> dateXfIndexes)
    {
        var result = new List<List<string>>();
        var doc = XElement.Load(ReadEntry(entry));
        var ns = doc.Name.Namespace;
        var sheetData = doc.Element(ns + "sheetData");
        if (sheetData is null) return result;

        foreach (var row in sheetData.Elements(ns + "row"))
        {
            var cells = new List<string>();
            foreach (var c in row.Elements(ns + "c"))
            {
                var refAttr = (string?)c.Attribute("r") ?? string.Empty;
                var colLetters = ExtractColumnLetters(refAttr);
                // A cell without an r attribute maps to index 0, so padding adds nothing and the
                // value is appended after the previous cell.
                int colIndex = ColumnLetterToIndex(colLetters);
                // Columns at index 40 or beyond end the row, because cells appear in column order.
                if (colIndex >= MaxColumns) break;
                while (cells.Count < colIndex) cells.Add(string.Empty);

                var type = (string?)c.Attribute("t");
                var styleIndex = (int?)c.Attribute("s");
                var vElement = c.Element(ns + "v");
                var isTextElement = c.Element(ns + "is")?.Element(ns + "t");

                string value;
                // Shared-string, inline-string and formula-string cells return text; other cells
                // with a v element are numbers, converted to dates only when their style index is
                // a date style.
                if (type == "s" && vElement is not null && int.TryParse(vElement.Value, out int sharedIdx)
                    && sharedIdx >= 0 && sharedIdx < shared.Count)
                    value = shared[sharedIdx];
                else if (type == "inlineStr" && isTextElement is not null)
                    value = isTextElement.Value;
                else if (type == "str" && vElement is not null)
                    value = vElement.Value;
                else if (vElement is not null)
                    value = styleIndex is not null && dateXfIndexes.Contains(styleIndex.Value)
                        ? SerialToDateString(vElement.Value)
                        : vElement.Value;
                else
                    value = string.Empty;
                cells.Add(value);
                if (cells.Count >= MaxColumns) break;
            }
            // Only rows with some non-blank cell are kept, and reading stops at MaxRows kept rows.
            if (cells.Any(x => !string.IsNullOrWhiteSpace(x))) result.Add(cells);
            if (result.Count >= MaxRows) break;
        }
        return result;
    }

    private static string SerialToDateString(string raw)
    {
        // Text that is not a number in invariant culture is returned unchanged.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial)) return raw;
        // 1 到 80000 约对应 1900-2119；之外大概率不是日期
        if (serial < 1 || serial > 80000) return raw;
        try
        {
            // Uses the usual spreadsheet day-count base, so the fraction of the serial becomes the
            // time of day.
            var dt = new DateTime(1899, 12, 30).AddDays(serial);
            // Under 30 seconds past midnight prints date only: 45000.0001 adds about 8.6 s and
            // gets yyyy-MM-dd, while 45000.5 adds 12 hours and gets "yyyy-MM-dd 12:00".
            return dt.TimeOfDay < TimeSpan.FromSeconds(30)
                ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : dt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
        catch
        {
            return raw;
        }
    }

    /// <summary>引用格式 "B12" / "AA3" → 取字母部分 "B" / "AA"。</summary>
    private static string ExtractColumnLetters(string cellRef)
    {
        var letters = new StringBuilder();
        foreach (var ch in cellRef)
        {
            if (ch >= 'A' && ch <= 'Z') letters.Append(ch);
            else if (ch >= 'a' && ch <= 'z') letters.Append(char.ToUpperInvariant(ch));
            else break;
        }
        return letters.ToString();
    }

    /// <summary>"A"→0、"B"→1、…、"Z"→25、"AA"→26，按 A-Z 的字母序号转成 0 基索引。</summary>
    private static int ColumnLetterToIndex(string letters)
    {
        if (string.IsNullOrEmpty(letters)) return 0;
        int n = 0;
        // Base-26 with A=1: "AB" gives 1 then 1*26+2 = 28, minus 1 = index 27.
        foreach (var ch in letters) n = n * 26 + (ch - 'A' + 1);
        return n - 1;
    }

    // ------------------------------------------------------------------ pdf

    private static ParsedTable ParsePdf(byte[] bytes)
    {
        // Each text line becomes a candidate row; a lone cell is kept only if it looks numeric,
        // which drops most title and paragraph lines.
        var text = ExtractPdfText(bytes);
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("没有从 PDF 里抽取出文本（扫描版或图片型 PDF 不支持），请改用 xlsx / csv");

        var rows = new List<List<string>>();
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;
            // Cells are split on a tab, two or more whitespace characters, or a pipe with its
            // surrounding spaces, so "Total  1,200" gives two cells and "Total 1,200" stays one.
            var cells = Regex.Split(line, @"\t|\s{2,}|\s*\|\s*")
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
            if (cells.Count == 0) continue;
            if (cells.Count >= 2 || IsNumericish(cells[0]))
                rows.Add(cells);
            if (rows.Count >= MaxRows) break;
        }
        return NormalizeRows(rows, string.Empty, string.Empty);
    }

    /// <summary>
    /// Accepts digits with commas and periods (ASCII or '。'), an optional sign and one trailing %
    /// or unit character: "1,234.5万" matches, "12a" does not.
    /// </summary>
    private static bool IsNumericish(string s) =>
        !string.IsNullOrEmpty(s) && Regex.IsMatch(s, @"^[-+]?[\d,.。]+[%万千亿]?$");

    /// <summary>
    /// 纯 .NET 的 PDF 文本抽取：按字节扫流(stream...endstream)，FlateDecode 压缩的内容流
    /// 用 DeflateStream 解压，再从内容流里捞文本操作符的字符串参数(Tj / TJ)。
    /// 覆盖电子版/文字版 PDF；纯图片扫描版会返回空（调用方会抛可读异常）。
    /// </summary>
    private static string ExtractPdfText(byte[] bytes)
    {
        // ISO-8859-1 maps each byte to one char, so string offsets equal byte offsets and
        // TryInflate can turn a slice back into the exact bytes.
        var latin1 = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
        var sb = new StringBuilder();
        var streamRegex = new Regex(@"stream\r?\n", RegexOptions.Compiled);
        foreach (Match m in streamRegex.Matches(latin1))
        {
            // Once the collected text reaches MaxPdfContentLength, later streams are not examined.
            if (sb.Length >= MaxPdfContentLength) break;
            var start = m.Index + m.Length;
            var end = latin1.IndexOf("endstream", start, StringComparison.Ordinal);
            if (end < 0) continue;

            // 判断本流是否 FlateDecode：看流前 300 字符里有没有 FlateDecode
            var dictWindow = latin1.Substring(Math.Max(0, m.Index - 300), m.Index - Math.Max(0, m.Index - 300));
            // The stream's dictionary is looked for only in the 300 characters before the stream
            // keyword; streams without /FlateDecode there, such as images or uncompressed content,
            // are skipped.
            if (!dictWindow.Contains("/FlateDecode")) continue;

            var chunk = latin1.Substring(start, end - start);
            string? inflated = TryInflate(chunk);
            if (inflated is null) continue;
            ExtractTextOperators(inflated, sb);
        }
        return sb.ToString();
    }

    private static string? TryInflate(string latin1Chunk)
    {
        try
        {
            // Reversing the ISO-8859-1 decode recovers the original bytes of the stream.
            var raw = Encoding.GetEncoding("ISO-8859-1").GetBytes(latin1Chunk);
            // 跳过 zlib 头两字节，DeflateStream 解的是裸 deflate
            using var src = new MemoryStream(raw, 2, raw.Length - 2);
            // A chunk shorter than two bytes, or data that isn't valid deflate, throws and yields
            // null, so that stream is simply skipped.
            using var ds = new DeflateStream(src, CompressionMode.Decompress);
            using var outMs = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            // The length check runs before each read, so the output can exceed the cap by at most
            // one 80 KB buffer.
            while (outMs.Length < MaxPdfContentLength && (read = ds.Read(buffer, 0, buffer.Length)) > 0)
                outMs.Write(buffer, 0, read);
            return Encoding.GetEncoding("ISO-8859-1").GetString(outMs.ToArray());
        }
        catch
        {
            return null;
        }
    }

    private static void ExtractTextOperators(string content, StringBuilder sb)
    {
        // 行移动 Td/TD/T*：视为换行；Tj: (str) Tj；TJ: [(a) -50 (b)] TJ
        var tokenRegex = new Regex(@"\((?<str>(?:\\.|[^\\()])*)\)\s*Tj|\[(?<arr>(?:\((?:\\.|[^\\()])*\)|[^\]])*)\]\s*TJ|(?<td>Td|TD|T\*)", RegexOptions.Compiled);
        // Matches come in content order, so strings from Tj and TJ are appended in drawing order
        // and line moves insert newlines between them.
        foreach (Match tm in tokenRegex.Matches(content))
        {
            if (tm.Groups["td"].Success)
            {
                if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n');   // 行移动才是换行
                continue;
            }
            if (tm.Groups["str"].Success)
            {
                sb.Append(UnescapePdfString(tm.Groups["str"].Value));
                continue;
            }
            // In a TJ array only the parenthesised strings are kept; the numbers between them are
            // spacing adjustments and are dropped.
            var strRegex = new Regex(@"\((?<s>(?:\\.|[^\\()])*)\)");
            foreach (Match mm in strRegex.Matches(tm.Groups["arr"].Value))
                sb.Append(UnescapePdfString(mm.Groups["s"].Value));
        }
    }

    private static string UnescapePdfString(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c != '\\') { sb.Append(c); continue; }
            i++;
            if (i >= s.Length) break;
            var n = s[i];
            switch (n)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b':/* 退格直接丢弃 */ break;
                case 'f': /* 换页直接丢弃 */ break;
                case '(' or ')' or '\\': sb.Append(n); break;
                default:
                    // An octal escape is used only with exactly three digits, as in "\101" giving
                    // 'A'; shorter digit runs fall through and append the digit itself.
                    if (char.IsDigit(n) && i + 2 < s.Length && char.IsDigit(s[i + 1]) && char.IsDigit(s[i + 2]))
                    {
                        var oct = s.Substring(i, 3);
                        try
                        {
                            // If the three characters aren't valid octal, Convert throws and only
                            // the first digit is appended; in both cases the next two digits are
                            // consumed.
                            sb.Append((char)Convert.ToInt32(oct, 8));
                        }
                        catch
                        {
                            sb.Append(n);
                        }
                        i += 2;
                        break;
                    }
                    sb.Append(n);
                    break;
            }
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------ shared

    private static string ReadText(byte[] bytes, int maxChars)
    {
        // csv/txt 优先按 UTF-8 解码，解不开再按 GB18030，避免中文乱码
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        string text;
        try
        {
            // The strict decoder throws on any invalid byte sequence, which is how non-UTF-8 files
            // are detected.
            text = utf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            text = TryDecodeGb(bytes);
        }
        // maxChars only trims the decoded text; the whole byte array is still decoded first.
        return maxChars < text.Length ? text[..maxChars] : text;
    }

    private static string TryDecodeGb(byte[] bytes)
    {
        // .NET Core 默认没带 GBK/GB18030，需要注册 CodePagesEncodingProvider
        try
        {
            // Registering the provider more than once is harmless, so this can run on every
            // fallback.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding("GB18030").GetString(bytes);
        }
        catch
        {
            // If GB18030 is unavailable, lenient UTF-8 replaces bad bytes instead of failing.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false).GetString(bytes);
        }
    }

    /// <summary>
    /// 通用归一化：截到 MaxColumns 列、去掉空行空列、第一行有表头语义就当表头。
    /// 不做 SKU 识别、不猜品类 —— 完全按原表，把原始列原样摆出来。
    /// </summary>
    private static ParsedTable NormalizeRows(List<List<string>> rows, string fileName, string sheetName)
    {
        // Trims every cell, cuts each row to 40 columns, drops rows left empty and caps the count
        // at 500.
        rows = rows
            .Select(r => r.Take(MaxColumns).Select(x => (x ?? string.Empty).Trim()).ToList())
            .Where(r => r.Any(x => x.Length > 0))
            .Take(MaxRows)
            .ToList();
        if (rows.Count == 0)
            return new ParsedTable { FileName = fileName, SheetName = sheetName };

        // 剔除全空的列
        var widest = rows.Max(r => r.Count);
        var keepCols = new List<int>();
        for (int c = 0; c < widest; c++)
        {
            // A column survives if at least one row has a non-empty value there; short rows count
            // as empty past their end.
            bool any = rows.Any(r => c < r.Count && r[c].Length > 0);
            if (any) keepCols.Add(c);
        }
        // Rows are rebuilt with only kept columns, and short rows are padded, so every row ends up
        // the same width.
        rows = rows.Select(r => keepCols.Select(c => c < r.Count ? r[c] : string.Empty).ToList()).ToList();

        // 第一行只要有非数字内容就当表头（即使含数字也行 —— 原样摆出来）
        var headers = new List<string>();
        // A single row is never treated as a header, so a one-line file keeps its line as data.
        if (rows.Count > 1)
        {
            // The first row becomes headers if any non-empty cell is not numeric-looking; a first
            // row of only numbers stays as data.
            if (rows[0].Any(x => x.Length > 0 && !IsNumericish(x)))
            {
                headers = rows[0];
                rows = rows.Skip(1).ToList();
            }
        }
        return new ParsedTable { FileName = fileName, SheetName = sheetName, Headers = headers, Rows = rows };
    }
}
