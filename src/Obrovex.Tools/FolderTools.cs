/*
 * Provides three tools that change the file system, each resolving its paths through PathGuard
 * before touching disk. create_folder reports success whether the folder already existed or was
 * just made. move_file refuses to replace a file with the same name and creates the destination
 * folder only when the move will go ahead. recycle_file refuses to delete any guard root and
 * reports success only when the recycle call succeeds and the path has gone.
 */
using System.Text.Json;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

/// <summary>
/// Creates a folder. Reversible risk.
/// </summary>
public sealed class CreateFolderTool : ITool
{
    private readonly PathGuard guard;

    public ToolSpec Spec { get; }

    public CreateFolderTool(PathGuard guard)
    {
        this.guard = guard;
        Spec = new ToolSpec(
            Name: "create_folder",
            Description: "ينشئ مجلداً جديداً. المسار النسبي يُنشأ داخل مجلد العمل.",
            Risk: RiskLevel.Reversible,
            Schema: Schema.Object(
                [("path", Schema.String("مسار المجلد أو اسمه"))],
                "path"));
    }

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var path = guard.Resolve(ToolArgs.RequiredString(args, "path"));
        // An existing folder counts as success, so repeating the call is harmless.
        if (Directory.Exists(path))
            return Task.FromResult(ToolOutcome.Ok("المجلد موجود من قبل: " + path));

        Directory.CreateDirectory(path);
        return Task.FromResult(ToolOutcome.Ok("انعمل المجلد: " + path));
    }
}

/// <summary>
/// Moves a file into a folder without overwriting anything already there.
/// </summary>
public sealed class MoveFileTool : ITool
{
    private readonly PathGuard guard;

    public ToolSpec Spec { get; }

    public MoveFileTool(PathGuard guard)
    {
        this.guard = guard;
        Spec = new ToolSpec(
            Name: "move_file",
            Description: "ينقل ملفاً إلى مجلد آخر بدون الكتابة فوق ملف موجود. ينشئ المجلد إذا لم يكن موجوداً.",
            Risk: RiskLevel.Reversible,
            Schema: Schema.Object(
                [
                    ("source", Schema.String("المسار الكامل للملف")),
                    ("destination_folder", Schema.String("المجلد الهدف، كامل أو نسبي لمجلد العمل"))
                ],
                "source", "destination_folder"));
    }

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var source = guard.Resolve(ToolArgs.RequiredString(args, "source"));
        var folder = guard.Resolve(ToolArgs.RequiredString(args, "destination_folder"));

        if (!File.Exists(source))
            return Task.FromResult(ToolOutcome.Fail("الملف غير موجود."));

        // The moved file keeps its own name inside the destination folder.
        var destination = Path.Combine(folder, Path.GetFileName(source));
        // This check comes before CreateDirectory, so a refused move does not leave a new empty
        // folder behind.
        if (File.Exists(destination))
            return Task.FromResult(ToolOutcome.Fail("أكو ملف بنفس الاسم بالمجلد الهدف، فما نقلته حتى ما يضيع."));

        Directory.CreateDirectory(folder);
        // The two-argument File.Move does not overwrite; if a file appears at the destination
        // after the check, the call throws instead of replacing it.
        File.Move(source, destination);
        return Task.FromResult(ToolOutcome.Ok("انتقل إلى: " + destination));
    }
}

/// <summary>
/// Deletes by moving to the recycle bin, never permanently. Still Sensitive because the
/// user asked for a deletion.
/// </summary>
public sealed class RecycleFileTool : ITool
{
    private readonly PathGuard guard;

    public ToolSpec Spec { get; }

    public RecycleFileTool(PathGuard guard)
    {
        this.guard = guard;
        Spec = new ToolSpec(
            Name: "recycle_file",
            Description: "يحذف ملفاً أو مجلداً بنقله إلى سلة المحذوفات (يمكن استرجاعه).",
            Risk: RiskLevel.Sensitive,
            Schema: Schema.Object(
                [("path", Schema.String("المسار الكامل"))],
                "path"));
    }

    public string DescribeForConfirmation(JsonElement args)
    {
        // Resolves the path the same way ExecuteAsync does, so the confirmation names the folder
        // and file that will be deleted.
        var path = guard.Resolve(ToolArgs.RequiredString(args, "path"));
        return $"راح أحذف «{Path.GetFileName(path)}» من {Path.GetDirectoryName(path)} وأنقله لسلة المحذوفات.";
    }

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var path = guard.Resolve(ToolArgs.RequiredString(args, "path"));
        // The comparison ignores case, so a root given in different letter case is still refused.
        if (guard.Roots.Contains(path, StringComparer.OrdinalIgnoreCase))
            return Task.FromResult(ToolOutcome.Fail("ما أحذف مجلد رئيسي مثل المستندات أو سطح المكتب."));
        if (!File.Exists(path) && !Directory.Exists(path))
            return Task.FromResult(ToolOutcome.Fail("الملف غير موجود."));

        // Success needs both a true result from the recycle call and the path no longer existing
        // as a file or folder.
        var gone = Native.SendToRecycleBin(path) && !File.Exists(path) && !Directory.Exists(path);
        return Task.FromResult(gone
            ? ToolOutcome.Ok("انتقل «" + Path.GetFileName(path) + "» لسلة المحذوفات.")
            : ToolOutcome.Fail("ويندوز ما قبل الحذف. يمكن الملف مفتوح ببرنامج."));
    }
}
