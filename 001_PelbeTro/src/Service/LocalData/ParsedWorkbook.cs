/*
 * Holds parsed spreadsheet content: a ParsedTable is one sheet with headers and rows of strings,
 * and a ParsedWorkbook groups the sheets of one file.
 */
using System.IO.Compression;

namespace PelbeTro.Service.LocalData;

public sealed class ParsedTable
{
    public string SheetName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string SourceKind { get; set; } = string.Empty;
    public List<string> Headers { get; set; } = [];
    public List<List<string>> Rows { get; set; } = [];

    public int RowCount => Rows.Count;
    /// <summary>
    /// Without headers, the width of the first row is used; a table with no headers and no rows has
    /// 0 columns.
    /// </summary>
    public int ColumnCount => Headers.Count > 0 ? Headers.Count : (Rows.Count > 0 ? Rows[0].Count : 0);
    public bool HasData => Rows.Count > 0;
}

public sealed class ParsedWorkbook
{
    public string FileName { get; init; } = string.Empty;
    public string SourceKind { get; init; } = string.Empty;
    public List<ParsedTable> Sheets { get; init; } = [];

    /// <summary>
    /// The first sheet that has rows, or null when no sheet has any.
    /// </summary>
    public ParsedTable? Primary => Sheets.FirstOrDefault(s => s.HasData);
    public bool HasData => Sheets.Any(s => s.HasData);
}
