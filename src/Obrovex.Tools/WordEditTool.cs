/*
 * Exposes a tool that edits an existing docx in place with one of four actions and delegates the
 * document work to WordEditing. ExecuteAsync resolves the path through the PathGuard and rejects
 * legacy .doc files and missing files. It then builds the chosen edit as a deferred delegate, so
 * argument errors surface before anything on disk is touched. Next it asks WordWindows to release
 * the file, copies it to backupFolder, runs the edit, and shows the document in Word again. The
 * backup is kept only when the edit succeeds, and its location is reported back.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

public sealed class WordEditTool(PathGuard guard, string backupFolder) : ITool
{
    /// <summary>
    /// The schema requires only path and action; the factory methods below check the remaining
    /// fields for each action.
    /// </summary>
    public ToolSpec Spec { get; } = new(
        Name: "word_edit",
        Description:
            "يعدّل داخل أي ملف Word (docx) موجود، حتى لو لم يُنشئه سند، مع الحفاظ على تنسيقه ونسخة احتياطية قبل التعديل. اقرأ الملف أولاً بـ read_file وانسخ النص المطلوب حرفياً في find أو anchor. " +
            "replace: يبدّل find بـ text في كل مكان. " +
            "insert_after: يضيف فقرة text بعد الفقرة التي فيها anchor. " +
            "delete_paragraph: يحذف الفقرة التي فيها anchor. " +
            "set_font: يغيّر الخط و/أو الحجم لكل الكتاب.",
        Risk: RiskLevel.Sensitive,
        Schema: Schema.Object([
            ("path", Schema.String("المسار الكامل لملف docx")),
            ("action", Schema.String("نوع التعديل", "replace", "insert_after", "delete_paragraph", "set_font")),
            ("find", Schema.String("النص الموجود حرفياً (لـ replace)")),
            ("anchor", Schema.String("نص يميّز الفقرة المقصودة حرفياً (لـ insert_after وdelete_paragraph)")),
            ("text", Schema.String("النص الجديد (لـ replace وinsert_after). في الكتب الرسمية بالفصحى")),
            ("font", Schema.String("اسم الخط (لـ set_font)، مثل Simplified Arabic")),
            ("size", Schema.Integer("حجم الخط بالنقاط (لـ set_font)"))],
            "path", "action"));

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var path = guard.Resolve(ToolArgs.RequiredString(args, "path"));
        // The .doc test runs first so the legacy format gets its own message rather than the
        // generic not-found message from the next check.
        if (path.EndsWith(".doc", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(ToolOutcome.Fail(
                "ملفات .doc القديمة ما أكدر أعدّلها. احفظه بالوورد بصيغة docx وعيد الطلب."));
        if (!File.Exists(path) || !path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(ToolOutcome.Fail("ملف docx غير موجود."));

        var action = ToolArgs.RequiredString(args, "action");
        // Each branch only reads and validates its arguments and returns a delegate. A missing
        // required argument or an unknown action throws ToolArgumentException here, before the
        // file is released or backed up.
        var edit = action switch
        {
            "replace" => Replace(args, path),
            "insert_after" => InsertAfter(args, path),
            "delete_paragraph" => Delete(args, path),
            "set_font" => SetFont(args, path),
            _ => throw new ToolArgumentException("نوع التعديل لازم يكون replace أو insert_after أو delete_paragraph أو set_font."),
        };

        // Release runs before the backup and the edit; when it reports an error, the tool fails
        // with that message and the file is neither copied nor edited.
        var open = WordWindows.Release(path);
        if (open.Error is not null) return Task.FromResult(ToolOutcome.Fail(open.Error));

        var backup = Backup.Copy(path, backupFolder);
        WordEditing.EditResult result;
        try
        {
            result = edit();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or System.Xml.XmlException
            or OpenXmlPackageException or FormatException)
        {
            // Only file, package, XML and format failures are caught, and the file is overwritten
            // with the backup copy. Any other exception propagates, leaves the backup in place and
            // skips showing Word again.
            File.Copy(backup, path, overwrite: true);
            result = new(false, "ما كدرت أعدّل الملف، ورجّعته مثل ما كان.");
        }
        if (!result.Success)
        {
            // On failure the backup is deleted and Word is shown the file again before the failure
            // message is returned.
            File.Delete(backup);
            WordWindows.Show(path, open.WordApp);
            return Task.FromResult(ToolOutcome.Fail(result.Message));
        }
        WordWindows.Show(path, open.WordApp);
        return Task.FromResult(ToolOutcome.Ok($"{result.Message} النسخة الأصلية محفوظة في: {backup}"));
    }

    private static Func<WordEditing.EditResult> Replace(JsonElement args, string path)
    {
        var find = ToolArgs.RequiredString(args, "find");
        // A missing text deletes each match, because the match is replaced with an empty string.
        var text = ToolArgs.OptionalString(args, "text") ?? "";
        return () => WordEditing.Replace(path, find, text);
    }

    private static Func<WordEditing.EditResult> InsertAfter(JsonElement args, string path)
    {
        var anchor = ToolArgs.RequiredString(args, "anchor");
        var text = ToolArgs.RequiredString(args, "text");
        return () => WordEditing.InsertAfter(path, anchor, text);
    }

    private static Func<WordEditing.EditResult> Delete(JsonElement args, string path)
    {
        var anchor = ToolArgs.RequiredString(args, "anchor");
        return () => WordEditing.DeleteParagraph(path, anchor);
    }

    private static Func<WordEditing.EditResult> SetFont(JsonElement args, string path)
    {
        var font = ToolArgs.OptionalString(args, "font");
        // size is optional and is passed the bounds 8 and 72; WordEditing.SetFont refuses a call
        // that has neither a font nor a size.
        var size = ToolArgs.OptionalInt(args, "size", 8, 72);
        return () => WordEditing.SetFont(path, font, size);
    }
}
