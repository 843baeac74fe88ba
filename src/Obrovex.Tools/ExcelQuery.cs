using ClosedXML.Excel;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

/// <summary>
/// Each Matches row holds the table's columns followed by one value per ExtraHeaders entry, in the
/// same order. Skipped counts rows where some condition could not be decided.
/// </summary>
public sealed record QueryResult(SheetTable Table, IReadOnlyList<object?[]> Matches, int Skipped, IReadOnlyList<string> ExtraHeaders);

/// <summary>
/// The deterministic part of "show me all employees with N years' service or less": apply the
/// conditions, then add a column with each matched row's years of service.
/// </summary>
public static class ExcelQuery
{
    /// <summary>
    /// Evaluate matches these names exactly. Any other name falls through to the ordered
    /// comparison, whose last arm answers as at_most.
    /// </summary>
    public static readonly string[] Ops =
        ["equals", "not_equals", "contains", "not_contains", "greater_than", "less_than", "at_least", "at_most",
         "empty", "not_empty", "years_since_at_least", "years_since_less_than"];

    /// <summary>A condition with its column and its value already understood.</summary>
    private sealed record Bound(int Column, ColumnKind Kind, string Op, string Value);

    public static QueryResult Run(SheetTable table, IReadOnlyList<Condition> conditions, bool matchAny,
        string? sortBy, bool descending, DateTime today)
    {
        // Conditions are bound once, before the row loop, so each row only evaluates.
        var bound = conditions.Select(c => Bind(table, c)).ToList();

        // Each date column compared by years gets one added column of years since that date.
        var yearsColumns = bound.Where(b => b.Op.StartsWith("years_since", StringComparison.Ordinal))
                                .Select(b => b.Column).Distinct().ToList();

        var all = new List<object?[]>();
        var skipped = 0;
        foreach (var row in table.Rows)
        {
            // Every condition is evaluated for every row, with no early exit, so that a null
            // outcome can still be told apart from false.
            var outcomes = bound.Select(b => Evaluate(b, row[b.Column], today)).ToList();

            // Null means a cell could not be compared; such rows are counted as skipped.
            bool? decision = matchAny
                ? (outcomes.Any(r => r == true) ? true : outcomes.Any(r => r is null) ? null : false)
                : (outcomes.Any(r => r == false) ? false : outcomes.Any(r => r is null) ? null : true);
            // With matchAny, one true wins over any nulls. Otherwise one false wins over them. For
            // example, [null, false] under matchAny gives null, and the row is skipped rather than
            // dropped.
            if (decision is not true)
            {
                if (decision is null) skipped++;
                continue;
            }

            // The appended years values follow yearsColumns' order, which is the order of the
            // headers built below. The two must stay aligned.
            all.Add(row.Concat(yearsColumns.Select(c => (object?)YearsSince(row[c], today))).ToArray());
        }

        if (sortBy is not null)
        {
            var c = table.Find(sortBy) ?? throw Unknown(table, sortBy);
            var kind = table.KindOf(c);
            // A blank sorts last whichever way the number runs, never among the top of the list.
            IComparable? Key(object?[] r) => SortKey(r[c], kind);
            // Rows whose key is null, whether blank or not readable as the column's kind, keep
            // their original order after the sorted rows.
            var keyed = all.Where(r => Key(r) is not null);
            all = (descending ? keyed.OrderByDescending(Key) : keyed.OrderBy(Key))
                .Concat(all.Where(r => Key(r) is null))
                .ToList();
        }

        // Built from the same yearsColumns list as the values appended to each row.
        var headers = yearsColumns.Select(c => $"سنوات منذ {table.Headers[c]}").ToList();
        return new QueryResult(table, all, skipped, headers);
    }

    public static void Save(QueryResult result, string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("النتيجة");
        ws.RightToLeft = true;
        var headers = result.Table.Headers.Concat(result.ExtraHeaders).ToList();

        // Cells are 1-based: headers go in row 1 and matches start at row 2.
        for (var c = 0; c < headers.Count; c++)
            ws.Cell(1, c + 1).Value = headers[c];
        for (var r = 0; r < result.Matches.Count; r++)
            for (var c = 0; c < headers.Count; c++)
            {
                var cell = ws.Cell(r + 2, c + 1);
                var v = result.Matches[r][c];
                switch (v)
                {
                    // A null value leaves the cell blank, as YearsSince does for a cell that is
                    // not a date.
                    case null: break;
                    case DateTime d: cell.Value = d; cell.Style.DateFormat.Format = "d/m/yyyy"; break;
                    case double n: cell.Value = n; break;
                    default: cell.Value = v.ToString(); break;
                }
            }

        var head = ws.Range(1, 1, 1, headers.Count);
        head.Style.Font.Bold = true;
        head.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDE6F0");
        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }

    /// <summary>
    /// Finds the condition's column and checks its value against the op once, so the row loop
    /// can read it as a number or a date without failing.
    /// </summary>
    private static Bound Bind(SheetTable table, Condition condition)
    {
        var column = table.Find(condition.Column) ?? throw Unknown(table, condition.Column);
        var kind = table.KindOf(column);
        // empty and not_empty need no value.
        var value = condition.Value ?? "";
        var wanted = condition.Op switch
        {
            "equals" or "not_equals" or "contains" or "not_contains" or "empty" or "not_empty" => null,
            "years_since_at_least" or "years_since_less_than" => ExcelData.AsNumber(value) is null ? "عدد سنوات" : null,
            _ when kind == ColumnKind.Date => ExcelData.AsDate(value) is null ? "تاريخ مثل 1/1/2020" : null,
            _ => ExcelData.AsNumber(value) is null ? "رقم" : null,
        };
        if (wanted is not null)
            throw new ToolArgumentException($"القيمة «{value}» ما تنفع لعمود «{table.Headers[column]}»: لازم تكون {wanted}.");
        return new Bound(column, kind, condition.Op, value);
    }

    private static ToolArgumentException Unknown(SheetTable table, string name) =>
        new($"ما لكيت عمود «{name}». الأعمدة: " + string.Join("، ", table.Headers));

    /// <summary>
    /// True or false, or null when the cell cannot be compared: an empty cell answers nothing
    /// rather than as though the cell held the condition's own value.
    /// </summary>
    private static bool? Evaluate(Bound b, object? cell, DateTime today) => b.Op switch
    {
        "empty" => cell is null,
        "not_empty" => cell is not null,
        _ when cell is null => null,
        "contains" => ArabicText.Normalize(ExcelData.Display(cell)).Contains(ArabicText.Normalize(b.Value)),
        "not_contains" => !ArabicText.Normalize(ExcelData.Display(cell)).Contains(ArabicText.Normalize(b.Value)),

        "equals" or "not_equals" => Same(b.Kind, cell, b.Value) is { } same
            ? (b.Op == "equals" ? same : !same)
            : null,

        "years_since_at_least" or "years_since_less_than"
            when ExcelData.AsDate(cell) is { } hired =>
                ((int)Math.Round(ExcelData.AsNumber(b.Value)!.Value * 12) is var months
                 && hired.Date.AddMonths(months) <= today.Date)
                switch
                {
                    var serves => b.Op == "years_since_at_least" ? serves : !serves,
                },
        "years_since_at_least" or "years_since_less_than" => null,

        _ => (b.Kind == ColumnKind.Date
                ? (ExcelData.AsDate(cell) is { } date ? date.Date.CompareTo(ExcelData.AsDate(b.Value)!.Value.Date) : (int?)null)
                : (ExcelData.AsNumber(cell) is { } number ? number.CompareTo(ExcelData.AsNumber(b.Value)!.Value) : (int?)null)) is { } cmp
            ? b.Op switch
              {
                  "greater_than" => cmp > 0,
                  "less_than" => cmp < 0,
                  "at_least" => cmp >= 0,
                  _ => cmp <= 0,
              }
            : null,
    };

    /// <summary>Null when the value is a date or number but the cell is not: that is a mismatch, never a date or a number matching a blank.</summary>
    private static bool? Same(ColumnKind kind, object? cell, string value)
    {
        // Dates compare by day only, and numbers within 1e-9. A value that does not parse as the
        // column's kind falls back to normalized text.
        if (kind == ColumnKind.Date && ExcelData.AsDate(value) is { } d) return ExcelData.AsDate(cell) is { } c ? c.Date == d.Date : null;
        if (kind == ColumnKind.Number && ExcelData.AsNumber(value) is { } n) return ExcelData.AsNumber(cell) is { } x ? Math.Abs(x - n) < 1e-9 : null;
        return ArabicText.Normalize(ExcelData.Display(cell)) == ArabicText.Normalize(value);
    }

    /// <summary>
    /// For example, 3652 days / 365.2425 = 9.9988, which rounds to 10.0.
    /// </summary>
    private static double? YearsSince(object? cell, DateTime today) =>
        ExcelData.AsDate(cell) is { } d ? Math.Round((today.Date - d.Date).TotalDays / 365.2425, 1) : (double?)null;

    /// <summary>
    /// A Number or Date cell that does not convert gives a null key, so it sorts with the blanks.
    /// </summary>
    private static IComparable? SortKey(object? value, ColumnKind kind) => kind switch
    {
        ColumnKind.Number => ExcelData.AsNumber(value),
        ColumnKind.Date => ExcelData.AsDate(value),
        _ => value is null ? null : ExcelData.Display(value)
    };
}
