/*
 * The plain-text form of a scene's data as the storyboard's data box shows it. Point-shaped
 * styles use one "名称,数值" line per item. Series-shaped styles use a header line
 * "年份,序列名…" followed by one "年份,数值…" line per year. Format writes that text from a scene,
 * TryParse reads it back into the scene and leaves the scene untouched when any line is malformed,
 * and Hint describes the format for a style id.
 */
using System.Globalization;
using System.Text;

namespace PelbeTro.Core.Story;

/// <summary>场景数据 ↔ 数据框文本。</summary>
public static class StoryDataText
{
    private static readonly char[] Separators = [',', '，', '\t'];

    public static string Hint(string kind)
    {
        return SceneStyleCatalog.ShapeOf(kind) switch
        {
            SceneDataShape.Points => $"每行一项：名称,数值（最多 {SceneStyleCatalog.MaxPointsOf(kind)} 项），例如「华东,32.6」",
            SceneDataShape.Series => "首行：年份,序列名（1~2 个）；之后每行：年份,数值…，例如「2024,960,146」",
            _ => string.Empty
        };
    }

    public static string Format(StorySceneSpec scene)
    {
        var sb = new StringBuilder();
        switch (SceneStyleCatalog.ShapeOf(scene.Kind))
        {
            case SceneDataShape.Points:
                foreach (var p in scene.Points)
                    sb.Append(p.Name).Append(',').AppendLine(Number(p.Value));
                break;
            case SceneDataShape.Series:
                sb.Append("年份");
                foreach (var s in scene.Series)
                    sb.Append(',').Append(s.Name);
                sb.AppendLine();
                for (int i = 0; i < scene.Years.Count; i++)
                {
                    sb.Append(scene.Years[i]);
                    foreach (var s in scene.Series)
                        sb.Append(',').Append(i < s.Values.Count ? Number(s.Values[i]) : string.Empty);
                    sb.AppendLine();
                }
                break;
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>解析成功才写回场景；任一行格式不对返回 false，场景不变。</summary>
    public static bool TryParse(StorySceneSpec scene, string? text)
    {
        var rows = (text ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split(Separators).Select(c => c.Trim()).ToArray())
            .Where(cells => cells.Any(c => c.Length > 0))
            .ToList();
        if (rows.Count == 0) return false;

        switch (SceneStyleCatalog.ShapeOf(scene.Kind))
        {
            case SceneDataShape.Points:
            {
                var points = new List<StoryPoint>();
                foreach (var cells in rows)
                {
                    if (cells.Length != 2 || cells[0].Length == 0 || !TryNumber(cells[1], out var v)) return false;
                    points.Add(new StoryPoint(cells[0], v));
                }
                scene.Points = points;
                return true;
            }
            case SceneDataShape.Series:
            {
                // The header is the first row when its cells after the year column are not all
                // numbers; without one the scene's current series names are kept.
                string[]? header = rows[0].Skip(1).All(c => TryNumber(c, out _)) ? null : rows[0];
                var data = header == null ? rows : rows.Skip(1).ToList();
                int columns = header?.Length - 1 ?? data[0].Length - 1;
                if (data.Count == 0 || columns < 1) return false;

                var years = new List<string>();
                var values = Enumerable.Range(0, columns).Select(_ => new List<double>()).ToList();
                foreach (var cells in data)
                {
                    if (cells.Length != columns + 1 || cells[0].Length == 0) return false;
                    years.Add(cells[0]);
                    for (int c = 0; c < columns; c++)
                    {
                        if (!TryNumber(cells[c + 1], out var v)) return false;
                        values[c].Add(v);
                    }
                }

                var series = new List<StorySeries>();
                for (int c = 0; c < columns; c++)
                {
                    string name = header != null && header[c + 1].Length > 0 ? header[c + 1]
                        : c < scene.Series.Count ? scene.Series[c].Name : "数值";
                    series.Add(new StorySeries(name, values[c]));
                }
                scene.Years = years;
                scene.Series = series;
                return true;
            }
            default:
                return false;
        }
    }

    private static string Number(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    private static bool TryNumber(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
