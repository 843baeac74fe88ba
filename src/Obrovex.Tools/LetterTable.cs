using System.Text.Json;
using System.Text.Json.Nodes;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

/// <summary>The letter's data table: the headings, then each row's cells in column order.</summary>
public sealed record LetterTable(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>The letter's "table" argument: its schema, reading it, and rescuing a table drawn in the body.</summary>
public static class LetterTables
{
    public static JsonObject Schema()
    {
        var table = Obrovex.Core.Tools.Schema.Object(
            [
                ("columns", Obrovex.Core.Tools.Schema.Array("عناوين الأعمدة بالترتيب", Obrovex.Core.Tools.Schema.String("عنوان العمود"))),
                ("rows", Obrovex.Core.Tools.Schema.Array("الصفوف، كل صف خاناته بترتيب الأعمدة",
                    Obrovex.Core.Tools.Schema.Array("صف", Obrovex.Core.Tools.Schema.String("خانة"))))
            ],
            "columns", "rows");
        table["description"] = "جدول بيانات الكتاب (مواد، كميات، أسماء). null يحذف الجدول";
        return table;
    }

    /// <summary>
    /// (false, null) when args carry no table; (true, null) when it is null or has no columns;
    /// otherwise the table, each row padded or cut to the number of columns.
    /// </summary>
    public static (bool, LetterTable?) Read(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("table", out var table)) return (false, null);
        if (table.ValueKind == JsonValueKind.Null) return (true, null);
        if (table.ValueKind != JsonValueKind.Object) throw WrongShape();

        var columns = table.TryGetProperty("columns", out var c) && c.ValueKind != JsonValueKind.Null ? Cells(c) : [];
        if (columns.Count == 0) return (true, null);

        var rows = new List<IReadOnlyList<string>>();
        if (table.TryGetProperty("rows", out var r) && r.ValueKind != JsonValueKind.Null)
        {
            if (r.ValueKind != JsonValueKind.Array) throw WrongShape();
            rows.AddRange(r.EnumerateArray().Select(row => Fit(Cells(row), columns.Count)));
        }
        return (true, new LetterTable(columns, rows));
    }

    /// <summary>
    /// A letter without a table whose body draws one with '|' lines: those lines leave the body
    /// and become the table, the first the columns and the rest the rows. Separator lines of
    /// '-', ':' and '|' are dropped. Any other letter comes back as it is.
    /// </summary>
    public static LetterContent Rescue(LetterContent letter)
    {
        if (letter.Table is not null) return letter;
        var lines = letter.Body.Replace("\r", "").Split('\n');
        var cells = lines.Where(IsPipeLine)
            .Where(l => !l.All(ch => ch is '-' or ':' or '|' || char.IsWhiteSpace(ch)))
            .Select(l => l.Trim().Trim('|').Split('|').Select(cell => cell.Trim()).ToList())
            .ToList();
        if (cells.Count == 0) return letter;
        return letter with
        {
            Body = string.Join("\n", lines.Where(l => !IsPipeLine(l))),
            Table = new LetterTable(cells[0], cells.Skip(1).Select(row => Fit(row, cells[0].Count)).ToList()),
        };
    }

    private static bool IsPipeLine(string line) =>
        line.Trim() is { Length: > 1 } t && t.StartsWith('|') && t.EndsWith('|');

    private static List<string> Cells(JsonElement list) => list.ValueKind == JsonValueKind.Array
        ? list.EnumerateArray().Select(cell => cell.ValueKind switch
        {
            JsonValueKind.String => cell.GetString()!.Trim(),
            JsonValueKind.Number => cell.GetRawText(),
            JsonValueKind.Null => "",
            _ => throw WrongShape(),
        }).ToList()
        : throw WrongShape();

    private static IReadOnlyList<string> Fit(List<string> row, int count) =>
        [.. row.Take(count), .. Enumerable.Repeat("", Math.Max(0, count - row.Count))];

    private static ToolArgumentException WrongShape() =>
        new("الجدول لازم يكون columns قائمة عناوين وrows قائمة صفوف، وكل صف قائمة خانات نصية.");
}
