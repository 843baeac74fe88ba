/*
 * Builds a small staff workbook in a temporary folder, registers it as an attachment, and drives
 * the excel_describe and excel_filter tools from the default tool set. The tests check the Arabic
 * summary and filter messages, refusals for bad input, and the sorted result workbook the filter
 * writes next to the source. The tools get a fixed clock, so "years since" values and the matches
 * that depend on them stay the same on every run. Each test instance owns its folder, and Dispose
 * deletes it.
 */
using ClosedXML.Excel;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;
using Obrovex.Tools;

namespace Obrovex.Tests;

public sealed class ExcelTests : IDisposable
{
    /// <summary>
    /// Per-test workspace; its indexer turns a file name into a path inside the folder, and the
    /// tools see this folder as the user's files.
    /// </summary>
    private readonly TempFolder ws = new();
    /// <summary>
    /// The tools accept only files added here: the describe refusal test writes an .xlsx without
    /// adding it and expects the attach-a-file message.
    /// </summary>
    private readonly Attachments attachments = new();
    private readonly IReadOnlyList<ITool> tools;

    public ExcelTests()
    {
        // Fixed instant at UTC+3, so the tool's "years since" arithmetic in the filter tests gives
        // fixed decimals such as 9.2 and 15.1.
        var clock = new FixedClock(new DateTimeOffset(2025, 6, 1, 10, 0, 0, TimeSpan.FromHours(3)));
        // The backups folder sits inside the workspace. The same Attachments instance goes both
        // into the user folders and into the tool set, so adding a file later is visible to the
        // tools.
        tools = DefaultTools.Create(DefaultTools.UserFolders(ws.Path, attachments), new AppCatalog([]), clock,
            ws["backups"], null, attachments);
        // Disposed at the end of the constructor; it only needs to live until SaveAs has written
        // the file.
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("الموظفين");
        // An empty second sheet, so describe has two sheet names to list in order.
        book.AddWorksheet("ملاحظات");
        // A title above the header row; the describe test still expects four data rows, so the
        // title and header are not counted as data.
        sheet.Cell(1, 1).Value = "كشف الموظفين";
        // Salaries are mixed on purpose: Arabic-Indic digit strings, a Latin digit string and a
        // real double. The describe test expects the range 800 to 1500, so all of them must be
        // read as numbers. The last row has no hire date, which gives the blank-cell and
        // skipped-row cases.
        object?[][] rows =
        [
            ["الاسم", "الراتب", "تاريخ التعيين", "القسم"],
            ["أحمد", "١٢٠٠", new DateTime(2010, 5, 1), "المالية"],
            ["علي", "٨٠٠", new DateTime(2020, 6, 1), "المالية"],
            ["زينب", "1500", new DateTime(2016, 3, 10), "الإدارة"],
            ["سارة", 1100.0, null, "الإدارة"],
        ];
        // Data goes from row 2, column A. Null entries are skipped, so the missing date stays a
        // truly empty cell rather than an empty string.
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < 4; c++)
                if (rows[r][c] is { } v) sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(v);
        book.SaveAs(ws["staff.xlsx"]);
        attachments.Add(ws["staff.xlsx"]);
    }

    public void Dispose() => ws.Dispose();

    [Fact]
    public async Task DescribeGivesSheetsKindsAndRangesWithoutNames()
    {
        // Arguments are serialized through Json.Args exactly as a model call would send them.
        var outcome = await Run("excel_describe", new { path = "staff.xlsx" });

        // Workbook text counts as untrusted content, so the result is marked as data and not as
        // instructions.
        Assert.True(outcome.Success && outcome.IsUntrustedContent);
        Assert.Contains("الأوراق: الموظفين، ملاحظات", outcome.Message);
        Assert.Contains("عدد الصفوف: 4", outcome.Message);
        // The name column is summarized only by a count of distinct values.
        Assert.Contains("- الاسم: نص، 4 قيمة مختلفة", outcome.Message);
        Assert.Contains("- الراتب: رقم (من 800 إلى 1500)", outcome.Message);
        // The date range skips the empty cell and reports it separately as one blank row.
        Assert.Contains("- تاريخ التعيين: تاريخ (من 1/5/2010 إلى 1/6/2020)، فارغ في 1 صف", outcome.Message);
        Assert.Contains("- القسم: نص، القيم: المالية، الإدارة", outcome.Message);
        // No name value may appear in the summary.
        Assert.DoesNotContain("أحمد", outcome.Message);
    }

    [Theory]
    [InlineData("other.xlsx", "أرفق ملف")]
    [InlineData("old.xls", "xls القديمة")]
    public async Task DescribeRefusesUnattachedAndXls(string name, string expected)
    {
        // Both files hold junk text. Only the .xls is attached, so the .xlsx case fails the
        // attachment check and the .xls case gets past it to the old-format refusal.
        File.WriteAllText(ws[name], "x");
        if (name.EndsWith(".xls")) attachments.Add(ws[name]);

        var error = await Assert.ThrowsAsync<ToolArgumentException>(() => Run("excel_describe", new { path = name }));

        Assert.Contains(expected, error.Message);
    }

    [Fact]
    public async Task FilterWritesSortedMatchesWithYearsAndReportsOnlyTheCount()
    {
        // "any" with hire years ≥ 10 or salary ≥ 1000. Rows with salary 1200, 1500 and 1100 match
        // through salary; the 800 row hired under five years ago fails both. That gives 3 of 4,
        // and no warning because the row with the blank date still matched on salary.
        var outcome = await Filter("any", "مستحقون", sortBy: "تاريخ التعيين",
            ("تاريخ التعيين", "years_since_at_least", "10"), ("الراتب", "at_least", "1000"));

        // Output name is a fixed Arabic prefix, " - ", and the result_name; it lands in the
        // workspace.
        var output = ws["نتيجة - مستحقون.xlsx"];
        Assert.True(outcome.Success);
        Assert.Contains("لكيت 3 من أصل 4 صف.", outcome.Message);
        Assert.Contains(output, outcome.Message);
        Assert.DoesNotContain("تنبيه", outcome.Message);
        // The message reports only the count and the path, never row values.
        Assert.DoesNotContain("زينب", outcome.Message);
        using var book = new XLWorkbook(output);
        var sheet = book.Worksheet(1);
        Assert.Equal("سنوات منذ تاريخ التعيين", sheet.Cell(1, 5).GetString());
        // Sorted by hire date descending (the helper always sends descending = true): the
        // later-hired 1500 row comes first, then the 1200 row, and the row without a date goes
        // last.
        Assert.Equal(["زينب", "أحمد", "سارة"], [.. Enumerable.Range(2, 3).Select(r => sheet.Cell(r, 1).GetString())]);
        // Column 5 is added by the years_since condition and holds years rounded to one decimal.
        Assert.Equal([9.2, 15.1], [sheet.Cell(2, 5).GetDouble(), sheet.Cell(3, 5).GetDouble()]);
        // The dateless row gets an empty years cell, and nothing is written past the three
        // matches.
        Assert.True(sheet.Cell(4, 5).IsEmpty() && sheet.Cell(5, 1).IsEmpty());
    }

    [Fact]
    public async Task SameResultNameTwiceKeepsTheXlsxExtension()
    {
        // Identical calls write the same target name; the second must get " (2)" inserted before
        // ".xlsx", not after it.
        await Filter("all", "قائمة", null, ("الاسم", "not_empty", null));
        var outcome = await Filter("all", "قائمة", null, ("الاسم", "not_empty", null));

        Assert.Contains(ws["نتيجة - قائمة (2).xlsx"], outcome.Message);
        Assert.True(File.Exists(ws["نتيجة - قائمة (2).xlsx"]));
    }

    /// <summary>
    /// Traces with the fixed clock. Row 1: "all" with years ≥ 5 matches three rows, and the
    /// dateless row is skipped. Row 3: "any" with years ≥ 10 or salary &lt; 1000 matches the 1200
    /// and 800 rows; the dateless row, whose salary condition fails, is skipped. Row 5: equals
    /// "٨٠٠" matches the 800 row by number. Row 6: the department spelled without hamza still
    /// matches both rows that have it.
    /// </summary>
    [Theory]
    [InlineData("all", 3, 1, "تاريخ التعيين", "years_since_at_least", "5")]
    [InlineData("all", 1, 1, "تاريخ التعيين", "years_since_at_least", "10", "الراتب", "at_least", "1000")]
    [InlineData("any", 2, 1, "تاريخ التعيين", "years_since_at_least", "10", "الراتب", "less_than", "1000")]
    [InlineData("all", 1, 1, "تاريخ التعيين", "less_than", "1/1/2015")]
    [InlineData("all", 1, 0, "الراتب", "equals", "٨٠٠")]
    [InlineData("all", 2, 0, "القسم", "equals", "الادارة")]
    [InlineData("all", 1, 0, "تاريخ التعيين", "empty", null)]
    [InlineData("all", 1, 0, "الراتب", "other_op", "1000")]
    public async Task FilterCountsMatchesAndSkippedRows(string match, int matched, int skipped, params string?[] rules)
    {
        // Chunk(3) turns the flat params into (column, op, value) triples; the value slot may be
        // null for ops such as "empty".
        var conditions = rules.Chunk(3).Select(r => (r[0]!, r[1]!, r[2])).ToArray();

        var outcome = await Filter(match, "r", null, conditions);

        Assert.Contains($"لكيت {matched} من أصل 4 صف.", outcome.Message);
        // The skipped count appears in a warning only when rows were actually skipped.
        if (skipped > 0) Assert.Contains($"تنبيه: {skipped} صف", outcome.Message);
        else Assert.DoesNotContain("تنبيه", outcome.Message);
    }

    /// <summary>
    /// An unknown column is answered with the list of real column names. A value that does not
    /// parse for the column's kind (date, number, year count) names both the value and the kind it
    /// needed.
    /// </summary>
    [Theory]
    [InlineData("العمر", "equals", "5", "ما لكيت عمود «العمر». الأعمدة: الاسم، الراتب، تاريخ التعيين، القسم")]
    [InlineData("تاريخ التعيين", "less_than", "امس", "«امس» ما تنفع لعمود «تاريخ التعيين»: لازم تكون تاريخ")]
    [InlineData("الراتب", "at_least", "كثير", "«كثير» ما تنفع لعمود «الراتب»: لازم تكون رقم")]
    [InlineData("تاريخ التعيين", "years_since_at_least", "خمس", "لازم تكون عدد سنوات")]
    public async Task FilterRefusesUnknownColumnAndBadValue(string column, string op, string value, string expected)
    {
        var error = await Assert.ThrowsAsync<ToolArgumentException>(() => Filter("all", "x", null, (column, op, value)));

        Assert.Contains(expected, error.Message);
        // A refused filter must not leave a result workbook behind.
        Assert.False(File.Exists(ws["نتيجة - x.xlsx"]));
    }

    /// <summary>
    /// Single throws if no tool, or more than one, has that name, so a renamed tool breaks loudly.
    /// </summary>
    private Task<ToolOutcome> Run(string tool, object args) =>
        tools.Single(t => t.Spec.Name == tool).ExecuteAsync(Json.Args(args), CancellationToken.None);

    /// <summary>
    /// Always targets staff.xlsx, descending. A null value omits the "value" key entirely rather
    /// than sending JSON null.
    /// </summary>
    private Task<ToolOutcome> Filter(string match, string name, string? sortBy, params (string Column, string Op, string? Value)[] rules) =>
        Run("excel_filter", new
        {
            path = "staff.xlsx",
            match,
            sort_by = sortBy,
            descending = true,
            result_name = name,
            conditions = rules.Select(r => r.Value is null
                ? new Dictionary<string, string> { ["column"] = r.Column, ["op"] = r.Op }
                : new Dictionary<string, string> { ["column"] = r.Column, ["op"] = r.Op, ["value"] = r.Value }),
        });
}
