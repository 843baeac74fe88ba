using System.Text;
using System.Text.Json;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

/// <summary>
/// Reads an attached spreadsheet without showing any of it in the conversation. The column
/// names and types alone let the model build an excel_filter call, so a table of staff, members
/// or payroll can be worked on without names reaching the cloud: the data stays in the file.
/// </summary>
public sealed class ExcelDescribeTool : ITool
{
    /// <summary>
    /// The most distinct values a text column may list by name.
    /// </summary>
    private const int MaxListedValues = 12;
    private Attachments attachments;

    public ToolSpec Spec { get; }

    public ExcelDescribeTool(Attachments attachments)
    {
        this.attachments = attachments;
        Spec = new("excel_describe",
            "يصف ملف اكسل مرفقاً: الأوراق والأعمدة ونوع كل عمود (نص، رقم، تاريخ) والمدى والقيم المتكررة. " +
            "استعمله أولاً قبل excel_filter لتعرف أسماء الأعمدة كما هي. لا يُظهر أسماء الأشخاص.",
            RiskLevel.Safe,
            Schema.Object([("path", Schema.String("اسم الملف المرفق أو مساره")),
                           ("sheet", Schema.String("اسم الورقة، إذا لم تكن الأولى"))],
            "path"));
    }

    // A summary of a local file: nothing leaves the machine, so there is nothing to disclose.
    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        // Resolved before loading, so only an attached file is ever read.
        var path = AttachedFile.Resolve(attachments, ToolArgs.RequiredString(args, "path"));
        var table = ExcelData.Load(path, sheetName: ToolArgs.OptionalString(args, "sheet"));

        var sb = new StringBuilder();
        sb.AppendLine($"الملف: {Path.GetFileName(path)} | الورقة: {table.Sheet} | الأوراق: {string.Join("، ", ExcelData.SheetNames(path))}");
        sb.AppendLine($"عدد الصفوف: {table.Rows.Count}");
        sb.AppendLine("الأعمدة:");
        for (var c = 0; c < table.Headers.Count; c++)
            sb.AppendLine("- " + DescribeColumn(table, c));
        // TrimEnd drops the newline left by the last AppendLine.
        return Task.FromResult(ToolOutcome.Content(sb.ToString().TrimEnd()));
    }

    private static string DescribeColumn(SheetTable table, int c)
    {
        var values = table.Rows.Select(r => r[c]).Where(v => v is not null).ToList();
        // Counts null cells, which are treated as blank.
        var empty = table.Rows.Count - values.Count;
        var blank = empty > 0 ? $"، فارغ في {empty} صف" : "";

        switch (table.KindOf(c))
        {
            case ColumnKind.Number:
            {
                var nums = values.Select(ExcelData.AsNumber).OfType<double>().ToList();
                return $"{table.Headers[c]}: رقم (من {ExcelData.Display(nums.Min())} إلى {ExcelData.Display(nums.Max())}){blank}";
            }
            case ColumnKind.Date:
            {
                var dates = values.Select(ExcelData.AsDate).OfType<DateTime>().ToList();
                return $"{table.Headers[c]}: تاريخ (من {ExcelData.Display(dates.Min())} إلى {ExcelData.Display(dates.Max())}){blank}";
            }
            default:
            {
                var distinct = values.Select(ExcelData.Display).Distinct().ToList();
                // Values are listed only when there are few of them and each appears on average at
                // least twice. For example, 20 filled cells with 10 distinct values are listed. A
                // column of mostly unique names gives only a count, so the names never appear.
                var listed = distinct.Count <= MaxListedValues && distinct.Count * 2 <= values.Count
                    ? "، القيم: " + string.Join("، ", distinct)
                    : $"، {distinct.Count} قيمة مختلفة";
                return $"{table.Headers[c]}: نص{listed}{blank}";
            }
        }
    }
}
