/*
 * Resolves an attached spreadsheet, reads up to ten filter conditions from the JSON arguments,
 * runs them through ExcelQuery against the loaded table and saves the result as a new workbook in
 * the guard's workspace, which is then opened for the user. The text returned to the caller holds
 * only the match count, the total row count, an optional note about rows that could not be
 * evaluated, and the output path. Conditions are read and checked before the spreadsheet is
 * loaded, so a malformed condition list fails before any file is read.
 */
using System.Text.Json;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

/// <summary>
/// Filters a spreadsheet with exact operators, reporting only how many rows matched.
/// The file can hold personal data: matching rows are never returned to the caller.
/// The filtered copy is written into the agent's workspace and opened for the user.
/// </summary>
public sealed class ExcelFilterTool : ITool
{
    /// <summary>
    /// Maps the caller's path argument to an attached file through AttachedFile.Resolve.
    /// </summary>
    private readonly Attachments attachments;
    /// <summary>
    /// Supplies the Workspace folder where the result workbook is written.
    /// </summary>
    private readonly PathGuard guard;
    /// <summary>
    /// Gives ExecuteAsync its "today" through the TimeProvider instead of reading the system clock
    /// directly.
    /// </summary>
    private readonly TimeProvider clock;
    /// <summary>
    /// Upper bound enforced in ReadConditions: a list of 11 conditions is rejected, and a list of
    /// 10 is accepted.
    /// </summary>
    private const int MaxConditions = 10;

    public ToolSpec Spec { get; }

    public ExcelFilterTool(Attachments attachments, PathGuard guard, TimeProvider clock)
    {
        this.attachments = attachments;
        this.guard = guard;
        this.clock = clock;

        // The schema requires path, conditions and result_name; each condition requires column and
        // op, while value is optional and op is limited to ExcelQuery.Ops.
        Spec = new ToolSpec(
            Name: "excel_filter",
            Description: "يبحث في ملف اكسل مرفق عن الصفوف التي تحقق شروطاً، ويحسبها البرنامج بدقة على جهاز الموظف، ثم يحفظ النتيجة بملف اكسل جديد ويفتحه للموظف. الملف الأصلي لا يتغير. يرجع لك العدد فقط وليس الأسماء. اكتب أسماء الأعمدة كما رجعت من excel_describe. years_since_at_least: مضى على التاريخ عدد سنوات (value) أو أكثر، مثل الاستحقاق بعد مدة من آخر ترقية.",
            Risk: RiskLevel.Reversible,
            Schema: Schema.Object(
                [
                    ("path", Schema.String("اسم الملف المرفق أو مساره")),
                    ("sheet", Schema.String("اسم الورقة، إذا لم تكن الأولى")),
                    ("conditions", Schema.Array("الشروط",
                        Schema.Object(
                            [
                                ("column", Schema.String("اسم العمود كما هو")),
                                ("op", Schema.String("نوع الشرط", ExcelQuery.Ops)),
                                ("value", Schema.String("القيمة: نص أو رقم أو تاريخ مثل 1/1/2020 أو عدد سنوات"))
                            ],
                            "column", "op"))),
                    ("match", Schema.String("all: كل الشروط (الافتراضي)، any: أي شرط منها", ["all", "any"])),
                    ("sort_by", Schema.String("عمود الترتيب")),
                    ("descending", Schema.Boolean("ترتيب تنازلي")),
                    ("result_name", Schema.String("اسم قصير لملف النتيجة، مثل: المستحقون للترقية"))
                ],
                "path", "conditions", "result_name"));
    }

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var path = AttachedFile.Resolve(attachments, ToolArgs.RequiredString(args, "path"));
        // Parsed before ExcelData.Load, so an empty or oversized condition list throws before the
        // spreadsheet is read.
        var conditions = ReadConditions(args);

        var table = ExcelData.Load(path, ToolArgs.OptionalString(args, "sheet"));
        // matchAny is true only for the exact string "any", so "all", any other text or a missing
        // value all mean every condition must hold; descending defaults to false when absent.
        var result = ExcelQuery.Run(
            table,
            conditions,
            matchAny: ToolArgs.OptionalString(args, "match") == "any",
            sortBy: ToolArgs.OptionalString(args, "sort_by"),
            descending: ToolArgs.OptionalBool(args, "descending") ?? false,
            today: clock.GetLocalNow().DateTime
        );

        // Into the agent's own folder, never next to the source, named from the user's own words.
        var baseName = string.Concat(ToolArgs.RequiredString(args, "result_name").Split(Path.GetInvalidFileNameChars()));
        var output = WordPaths.FreeName(Path.Combine(guard.Workspace, "نتيجة - " + baseName + ".xlsx"));
        // Creates the workspace if it does not exist yet, so the Save call that follows has a
        // folder to write into.
        Directory.CreateDirectory(guard.Workspace);
        ExcelQuery.Save(result, output);
        WordWindows.OpenFile(output);

        // The warning is added only when at least one row was skipped; otherwise the message
        // carries no note.
        var skippedNote = result.Skipped > 0
            ? $" تنبيه: {result.Skipped} صف ما انحسب لأن الخانة المطلوبة فارغة أو مو مفهومة، فلازم الموظف يراجعها بالملف الأصلي."
            : "";
        // Only the two counts and the path reach the caller; the matching rows themselves stay in
        // the saved file.
        return Task.FromResult(ToolOutcome.Ok(
            $"لكيت {result.Matches.Count} من أصل {table.Rows.Count} صف.{skippedNote} " +
            $"النتيجة انحفظت وانفتحت للموظف على جهازه: {output}. الأسماء ما ترجع لك حفاظاً على خصوصية الموظفين."));
    }

    private static List<Condition> ReadConditions(JsonElement args)
    {
        // One check covers a non-object args value, a missing conditions property, a non-array
        // value and an empty array.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("conditions", out var list)
            || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0)
            throw new ToolArgumentException("حدد شرط واحد على الأقل.");
        // The length was checked as non-zero above, so any count from 1 to MaxConditions passes.
        if (list.GetArrayLength() > MaxConditions)
            throw new ToolArgumentException($"الشروط كثيرة، الحد {MaxConditions}.");

        // The agent writes value as a number or a string; a string is taken as its text,
        // anything else as its raw token.
        return [.. list.EnumerateArray().Select(c => new Condition(
            ToolArgs.RequiredString(c, "column"),
            ToolArgs.RequiredString(c, "op"),
            c.TryGetProperty("value", out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null))];
    }
}
