using System.Globalization;
using ClosedXML.Excel;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

/// <summary>
/// What an Excel sheet IS — its headers and its rows — read from a copy of the bytes ClosedXML
/// parses from memory, so a file that is open elsewhere can still be read.
/// The workbook is only read; the XLSX itself is never written back.
/// </summary>
public sealed record SheetTable(string Sheet, IReadOnlyList<string> Headers, IReadOnlyList<object[]> Rows)
{
    /// <summary>Column whose header matches what the user says — exact first, then the one header that contains it.</summary>
    public int? Find(string name)
    {
        var wanted = ArabicText.Normalize(name);

        var exact = Headers.ToList().FindIndex(h => ArabicText.Normalize(h) == wanted);
        if (exact >= 0)
        {
            return exact;
        }

        var loose = Headers.Select((h, i) => (h, i))
            .Where(x => ArabicText.Normalize(x.h).Contains(wanted)).ToList();
        // Two or more headers containing the word give null rather than a guess. An empty word is
        // contained in every header, so it only resolves when there is one header.
        return loose.Count == 1 ? loose[0].i : null;
    }

    /// <summary>What a column holds — inferred from its cells, because a sheet declares nothing.</summary>
    public ColumnKind KindOf(int column)
    {
        // Every row built by Load has one entry per header, so any header index is in range.
        var cells = Rows.Select(r => r[column]).Where(v => v != null).ToList();
        if (cells.Count == 0)
        {
            return ColumnKind.Text;
        }
        // More than half is needed. With 10 filled cells, 6 dates make the column Date and 5 do
        // not. Dates are tested before numbers.
        if (cells.Count(v => ExcelData.AsDate(v) is not null && v is not double) * 2 > cells.Count)
        {
            return ColumnKind.Date;
        }
        // Text cells count here too, so digits typed as text, Arabic-Indic included, still make a
        // Number column.
        if (cells.Count(v => ExcelData.AsNumber(v) is not null) * 2 > cells.Count)
        {
            return ColumnKind.Number;
        }
        return ColumnKind.Text;
    }
}

public static class ExcelData
{
    /// <summary>Sheet names, in workbook order.</summary>
    public static IReadOnlyList<string> SheetNames(string path)
    {
        using var book = Open(path);
        return book.Worksheets.Select(w => w.Name).ToList();
    }

    /// <summary>
    /// The headers and rows of one sheet (the first, when none is asked for). Blank rows drop;
    /// a row is kept if any of its cells has a value.
    /// </summary>
    public static SheetTable Load(string path, string? sheetName = null)
    {
        using var book = Open(path);
        var sheet = sheetName is null
            ? book.Worksheets.First()
            : book.Worksheets.FirstOrDefault(w => ArabicText.Normalize(w.Name) == ArabicText.Normalize(sheetName))
              ?? throw new ToolArgumentException(
                  $"ما لكيت ورقة باسم «{sheetName}». الأوراق: " +
                  string.Join("، ", book.Worksheets.Select(w => w.Name)));

        var used = sheet.RangeUsed();
        if (used is null)
        {
            // An empty sheet gives no headers and no rows.
            return new SheetTable(sheet.Name, [], []);
        }

        var firstRow = used.FirstRow().RowNumber();
        var lastRow = used.LastRow().RowNumber();
        var lastColumn = used.LastColumn().ColumnNumber();

        // The header row is the first one where at least two cells read as TEXT — a sheet's body
        // is numbers, dates and formulas, so a single stray note above it can't fool this.
        var headerRow = Enumerable.Range(firstRow, Math.Min(10, lastRow - firstRow + 1))
            .FirstOrDefault(r => Enumerable.Range(1, lastColumn).Count(c => sheet.Cell(r, c).Value.IsText) >= 2, firstRow);

        // A column with a blank header is dropped with all its cells. Headers and row cells share
        // this index.
        var cols = Enumerable.Range(1, lastColumn).Where(c => !sheet.Cell(headerRow, c).Value.IsBlank).ToList();
        var headers = cols.Select(c => sheet.Cell(headerRow, c).GetFormattedString().Trim()).ToList();

        var rows = new List<object[]>();
        // Rows above the header row, such as titles and notes, are never read.
        for (var r = headerRow + 1; r <= lastRow; r++)
        {
            var row = cols.Select(c => Value(sheet.Cell(r, c))).ToArray();
            if (row.Any(v => v != null))
            {
                rows.Add(row);
            }
        }
        return new SheetTable(sheet.Name, headers, rows);
    }

    private static XLWorkbook Open(string path)
    {
        // .xls is refused before opening, because ClosedXML reads only the xlsx format.
        if (path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
        {
            throw new ToolArgumentException(
                "ملفات .xls القديمة ما أكدر أقراها. افتحه بالاكسل واحفظه بصيغة xlsx وأرفقه مرة ثانية.");
        }
        // The file is copied and closed before parsing. FileShare.ReadWrite lets this open a file
        // another program holds open for writing.
        var copy = new MemoryStream();
        using (var live = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            live.CopyTo(copy);
        }
        // The copy must be rewound, or the workbook would be read from its end.
        copy.Position = 0;
        return new XLWorkbook(copy);
    }

    /// <summary>A cell as data: real types stay real, everything else is its text — trimmed, never empty.</summary>
    private static object? Value(IXLCell cell)
    {
        var v = cell.Value;
        if (v.IsBlank)
        {
            return null;
        }
        if (v.IsDateTime)
        {
            return v.GetDateTime();
        }
        if (v.IsNumber)
        {
            return v.GetNumber();
        }
        if (v.IsBoolean)
        {
            // Booleans become text, so a yes/no column counts as Text in KindOf.
            return v.GetBoolean() ? "نعم" : "لا";
        }
        var text = cell.GetFormattedString().Trim();
        // A cell of only spaces counts as blank, so a row of them is dropped.
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// A date the user typed or the sheet holds; null when it isn't a date.
    /// </summary>
    public static DateTime? AsDate(object? value)
    {
        switch (value)
        {
            case DateTime d:
                return d;
            case string s:
                // Parsing is exact and culture-free, so "5/3/2024" is always 5 March, whatever the
                // machine's settings.
                var digits = Digits(s);
                if (DateTime.TryParseExact(digits, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                {
                    return parsed;
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// A number out of a cell or the user's words — Arabic-Indic digits included.
    /// </summary>
    public static double? AsNumber(object? value)
    {
        switch (value)
        {
            case double n:
                return n;
            case string s:
                // The Arabic decimal separator becomes a dot, so "١٢٫٥" reads as 12.5.
                var digits = Digits(s).Replace("٫", ".");
                // Float allows a sign, a point and an exponent but no thousands separator, so
                // "1,000" is not a number.
                if (double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// Both Arabic-Indic digit sets map to ASCII by offset from their zero, so '٣' becomes '3'.
    /// </summary>
    private static string Digits(string s) => new(s.Trim().Select(ch => ch switch
    {
        >= '٠' and <= '٩' => (char)('0' + (ch - '٠')),
        >= '۰' and <= '۹' => (char)('0' + (ch - '۰')),
        _ => ch,
    }).ToArray());

    /// <summary>What a cell reads as, independent of the machine's culture.</summary>
    public static string Display(object? value) => value switch
    {
        null => "",
        DateTime d => d.ToString("d/M/yyyy", CultureInfo.InvariantCulture),
        double n => n.ToString("0.##", CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// Slash, dash and dot forms are read day-first; year-first forms need a four-digit year at the
    /// start.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "d/M/yyyy", "d/M/yy", "d-M-yyyy", "yyyy/M/d", "yyyy-M-d", "d.M.yyyy", "yyyy-MM-ddTHH:mm:ss",
    ];
}

public sealed record Condition(string Column, string Op, string Value);
