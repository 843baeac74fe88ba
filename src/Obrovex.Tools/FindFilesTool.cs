/*
 * Provides three tools that resolve every location through PathGuard. find_files walks each
 * existing root recursively with a wildcard pattern built from the query and stops after
 * MaxResults entries. It then lists those entries newest first. open_file resolves a path and
 * hands it to the shell unless its extension is in a fixed list of program and script types.
 * read_file returns text from a few plain-text extensions or from the paragraphs of a .docx, cut
 * to MaxChars characters.
 */
using System.Globalization;
using System.Text.Json;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

/// <summary>
/// Searches for a file or folder by part of its name inside the guard's roots.
/// </summary>
public sealed class FindFilesTool : ITool
{
    private readonly PathGuard guard;
    /// <summary>
    /// The cap applies to all roots combined, not to each root separately.
    /// </summary>
    public const int MaxResults = 20;

    public ToolSpec Spec { get; }

    public FindFilesTool(PathGuard guard)
    {
        this.guard = guard;
        Spec = new ToolSpec(
            Name: "find_files",
            Description:
                "يبحث عن ملفات أو مجلدات بجزء من الاسم داخل سطح المكتب والمستندات والتنزيلات ومجلد العمل. يرجع المسارات الكاملة.",
            Risk: RiskLevel.Safe,
            Schema: Schema.Object(
                [("query", Schema.String("جزء من اسم الملف، مثل: وارد أو تقرير.xlsx"))],
                "query"));
    }

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var query = ToolArgs.RequiredString(args, "query");

        // Skipping inaccessible entries keeps a permission error from ending the whole search; the
        // walk goes at most six levels deep, and name matching ignores case.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MaxRecursionDepth = 6,
            MatchCasing = MatchCasing.CaseInsensitive,
        };

        var found = new List<FileSystemInfo>();
        // Roots that do not exist are skipped, and the order of Roots decides which entries are
        // kept once the cap is reached.
        foreach (var root in guard.Roots.Where(Directory.Exists))
        {
            // The query is wrapped as "*query*", so "report" matches "Q1 report.xlsx"; a * or ?
            // typed in the query also acts as a wildcard.
            foreach (var entry in Directory.EnumerateFileSystemEntries(root, "*" + query + "*", options))
            {
                // Cancellation is checked for each entry, so a long walk stops promptly.
                ct.ThrowIfCancellationRequested();
                // An entry that is not an existing file is treated as a folder.
                found.Add(File.Exists(entry) ? new FileInfo(entry) : new DirectoryInfo(entry));
                // This break leaves only the current root's loop; the check after the loop stops
                // the remaining roots.
                if (found.Count >= MaxResults) break;
            }
            if (found.Count >= MaxResults) break;
        }

        if (found.Count == 0)
            return Task.FromResult(ToolOutcome.Fail($"ما لقيت شي اسمه يحتوي «{query}»."));

        // Sorting happens after the cap, so the list shows the newest of the entries collected,
        // which need not be the newest on disk.
        var body = found.OrderByDescending(f => f.LastWriteTime)
            .Select(f => $"{f.FullName} | {(f is DirectoryInfo ? "مجلد" : "ملف")} | {f.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}");
        return Task.FromResult(ToolOutcome.Ok(string.Join("\n", body)));
    }
}

/// <summary>
/// Opens a file or folder with the OS default application. Safe: nothing changes on disk. A program
/// or script file is refused, because it would run rather than open.
/// </summary>
public sealed class OpenFileTool : ITool
{
    private readonly PathGuard guard;

    public ToolSpec Spec { get; }

    public OpenFileTool(PathGuard guard)
    {
        this.guard = guard;
        Spec = new ToolSpec(
            Name: "open_file",
            Description: "يفتح ملفاً أو مجلداً بالبرنامج الافتراضي في ويندوز.",
            Risk: RiskLevel.Safe,
            Schema: Schema.Object(
                [("path", Schema.String("المسار الكامل كما رجع من find_files"))],
                "path"));
    }

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var path = guard.Resolve(ToolArgs.RequiredString(args, "path"));
        if (!File.Exists(path) && !Directory.Exists(path))
            return Task.FromResult(ToolOutcome.Fail("الملف غير موجود."));
        // The extension is lowercased first, so "SETUP.EXE" is refused as well; a path with no
        // extension gives "", which is not in the list.
        if (Programs.Contains(Path.GetExtension(path).ToLowerInvariant()))
            return Task.FromResult(ToolOutcome.Fail($"«{Path.GetFileName(path)}» ملف تشغيل، وما أشغّل ملفات التشغيل. إذا تريد برنامج كلّي اسمه."));

        // UseShellExecute lets the OS pick the associated application; Start can return null when
        // no new process is started, and Dispose only releases the handle without waiting for the
        // process.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        return Task.FromResult(ToolOutcome.Ok("انفتح " + Path.GetFileName(path) + "."));
    }

    /// <summary>
    /// Extensions in this list are refused by open_file before anything is launched.
    /// </summary>
    private static readonly string[] Programs = [".exe", ".com", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".msi", ".msc", ".scr", ".pif", ".hta", ".cpl", ".reg"];
}

/// <summary>
/// Reads a file's text so the model can summarise or act on it. Only plain text formats and
/// .docx are accepted; the text is cut off after <see cref="MaxChars"/> characters.
/// </summary>
public sealed class ReadFileTool : ITool
{
    private readonly PathGuard guard;
    /// <summary>
    /// Limit on the returned text; longer text is cut and a marker is appended.
    /// </summary>
    public const int MaxChars = 20_000;

    public ToolSpec Spec { get; }

    public ReadFileTool(PathGuard guard)
    {
        this.guard = guard;
        Spec = new ToolSpec(
            Name: "read_file",
            Description:
                "يقرأ نص ملف (txt أو csv أو docx) ليُلخَّص أو يُقرأ للمستخدم.",
            Risk: RiskLevel.Safe,
            Schema: Schema.Object(
                [("path", Schema.String("المسار الكامل للملف"))],
                "path"));
    }

    public string DescribeForConfirmation(JsonElement args) => "";

    public async Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var path = guard.Resolve(ToolArgs.RequiredString(args, "path"));
        if (!File.Exists(path))
            return ToolOutcome.Fail("الملف غير موجود.");

        var extension = Path.GetExtension(path).ToLowerInvariant();
        string text;

        if (PlainText.Contains(extension))
        {
            // Read with File.ReadAllTextAsync's default encoding handling, and the token cancels
            // the read.
            text = await File.ReadAllTextAsync(path, ct);
        }
        else if (extension == ".docx")
        {
            text = ReadDocx(path);
        }
        else
        {
            return ToolOutcome.Fail($"قراءة ملفات {extension} غير مدعومة بعد.");
        }

        // Whitespace-only text counts as empty, including a .docx with no body, for which ReadDocx
        // returns "".
        if (string.IsNullOrWhiteSpace(text))
            return ToolOutcome.Fail("الملف فارغ.");

        // For example, 25,000 characters become the first 20,000 followed by the cut-off marker.
        return ToolOutcome.Content(
            text.Length > MaxChars ? text[..MaxChars] + "\n[…بقية النص مقطوعة]" : text);
    }

    // Reads the paragraphs with DocumentFormat.OpenXml, so Word need not be installed.
    private static string ReadDocx(string path)
    {
        // The second argument opens the package read-only, so the .docx is not modified.
        using var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart?.Document?.Body;
        if (body is null) return "";

        var builder = new System.Text.StringBuilder();
        // Descendants also reaches paragraphs nested in tables, and each paragraph becomes one
        // line.
        foreach (var paragraph in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            builder.AppendLine(paragraph.InnerText);
        return builder.ToString();
    }

    /// <summary>
    /// Extensions read as plain text; .docx is handled separately, and every other extension fails.
    /// </summary>
    private static readonly string[] PlainText = [".txt", ".md", ".csv", ".log", ".json"];
}
