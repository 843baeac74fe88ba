/*
 * Three agent tools for Word letters. Creating builds a LetterContent from the arguments, the
 * clock's date and the optional profile. It then normalizes terms, runs the colloquial and
 * missing-information checks, and writes the letter to a free file name. Updating releases the
 * file from Word, reads the fields stored inside it, and refuses when the body hash no longer
 * matches. It then merges only the sent fields and replaces the file through a temporary copy
 * after a backup. Formatting adds a border or page numbers to any docx after a backup.
 */
using System.Text.Json;
using Obrovex.Core.Profile;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

public sealed class CreateLetterTool : ITool
{
    private readonly PathGuard guard;
    private readonly TimeProvider clock;
    private readonly ProfileStore? profile;

    /// <summary>
    /// The profile is optional. Without it, the signer and organization come only from the
    /// arguments.
    /// </summary>
    public CreateLetterTool(PathGuard guard, TimeProvider clock, ProfileStore? profile = null)
    {
        this.guard = guard;
        this.clock = clock;
        this.profile = profile;
        Spec = new("word_create_letter", "ينشئ كتاباً رسمياً جديداً بقالب الكتب الرسمية العراقية ويفتحه في Word. التاريخ يُكتب تلقائياً. استعمله فقط لكتاب جديد. لتعديل كتاب موجود استعمل word_update_letter ولا تنشئ كتاباً جديداً. لا تضع أرقاماً أو أسماء أو تواريخ لم يذكرها المستخدم.", RiskLevel.Reversible, Schema.Object([("file_name", Schema.String("اسم الملف، مثل: طلب صرف مواد.docx. يُحفظ في مجلد العمل إذا لم يُذكر مسار")), .. LetterFields.Editable], "file_name", "body"));
    }

    public ToolSpec Spec { get; }

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        // The name gets .docx if it lacks it and is resolved through the guard. FreeName then adds
        // a number suffix, so an existing letter is never overwritten.
        var path = WordPaths.FreeName(guard.Resolve(WordPaths.WithDocx(ToolArgs.RequiredString(args, "file_name"))));
        var letter = new LetterContent(ToolArgs.RequiredString(args, "body"), LetterFields.Today(clock), true, Greeting: LetterFields.DefaultGreeting, Closing: LetterFields.DefaultClosing);
        // ملف الموظف يعبئ اسم الموقّع وعنوانه والجهة تلقائياً.
        var me = profile?.Current;
        if (me is not null)
            letter = letter with { SignerName = me.SignerName, SignerTitle = me.JobTitle, Organization = me.Organization };
        // Profile values are set before the merge, so the merge starts from them. Page options
        // start with border and numbering off.
        var (named, page) = LetterFields.Merge(args, letter, new(false, false));
        var fixedTerms = OfficialTerms.Normalize(named);
        var colloquial = FormalArabic.FindColloquial(fixedTerms.Body);
        // Colloquial text is a failure the model must rephrase, while missing details become a
        // question for the user through Ask. Only the body is scanned for colloquial words.
        if (colloquial is not null)
            return Task.FromResult(ToolOutcome.Fail($"نص الكتاب فيه كلمة عامية «{colloquial}». أعد صياغته بالفصحى ثم أعد الاستدعاء."));
        var missing = LetterChecks.FindMissing(fixedTerms);
        if (missing is not null)
            return Task.FromResult(ToolOutcome.Ask(missing));
        // The folder is created because the resolved name may point into a folder that does not
        // exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The profile's form file is passed only when the profile reports one; otherwise null is
        // passed.
        WordDocuments.CreateLetter(path, fixedTerms, page, profile is { HasForm: true } ? profile.FormPath : null);
        WordWindows.Show(path, null, false);
        return Task.FromResult(ToolOutcome.Ok($"انحفظ وانفتح: {path}"));
    }
}

public sealed class UpdateLetterTool : ITool
{
    private readonly PathGuard guard;
    private readonly string backupFolder;
    private readonly ProfileStore? profile;

    public UpdateLetterTool(PathGuard guard, string backupFolder, ProfileStore? profile = null)
    {
        this.guard = guard;
        this.backupFolder = backupFolder;
        this.profile = profile;
        Spec = new("word_update_letter", "يعدّل كتاباً أنشأه سند سابقاً في نفس الملف ونفس نافذة Word: أرسل فقط الحقول التي تتغير. نص فارغ يحذف الحقل. يحفظ نسخة احتياطية من الأصل قبل التعديل.", RiskLevel.Reversible, Schema.Object([("path", Schema.String("المسار الكامل للكتاب كما رجع عند إنشائه")), .. LetterFields.Editable], "path"));
    }

    public ToolSpec Spec { get; }

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        // The path must already exist, because the letter is rewritten in place.
        var path = guard.Resolve(ToolArgs.RequiredString(args, "path"));
        if (!File.Exists(path))
            return Task.FromResult(ToolOutcome.Fail("الكتاب غير موجود."));
        // The file is released from Word before it is read or replaced. An error here stops the
        // update with nothing changed, and the returned WordApp is reused to reopen the window.
        var opened = WordWindows.Release(path);
        if (opened.Error is not null)
            return Task.FromResult(ToolOutcome.Fail(opened.Error));
        // الحقول تُقرأ مما خزّنه سند داخل الكتاب، أما الكتاب الذي عُدّل باليد بعد إنشائه فيُرفض ويُفتح من جديد.
        var stored = WordDocuments.ReadStored(path);
        if (stored is null)
        {
            WordWindows.Show(path, opened.WordApp, true);
            return Task.FromResult(ToolOutcome.Fail("هذا الكتاب مو مسوّى بسند: اقرأه بـ read_file ثم عدّله بـ word_edit، وللإطار والترقيم استعمل word_format."));
        }
        // The stored hash is compared with a hash of the current body text, so any edit made since
        // the last write blocks a rebuild.
        if (WordDocuments.BodyTextHash(path) != stored.TextHash)
        {
            WordWindows.Show(path, opened.WordApp, true);
            return Task.FromResult(ToolOutcome.Fail("الكتاب انعدّل باليد بعد ما سويته، فما أعيد بناءه حتى ما تضيع التعديلات: اقرأه بـ read_file ثم عدّله بـ word_edit."));
        }
        // Merging onto the stored letter and page options means fields that are not sent keep
        // their stored values.
        var (letter, page) = LetterFields.Merge(args, stored.Letter, stored.Page);
        var terms = OfficialTerms.Normalize(letter);
        var colloquial = FormalArabic.FindColloquial(terms.Body);
        if (colloquial is not null)
        {
            // The document is reopened even on rejection, so the user gets the window back.
            WordWindows.Show(path, opened.WordApp, false);
            return Task.FromResult(ToolOutcome.Fail($"النص فيه كلمة عامية «{colloquial}». أعد صياغته بالفصحى."));
        }
        // The backup is taken before anything is written. The new letter is built at path.new and
        // then moved over the original, so the original is replaced only after the new file
        // exists.
        var backup = Backup.Copy(path, backupFolder);
        var temp = path + ".new";
        WordDocuments.CreateLetter(temp, terms, page, profile is { HasForm: true } ? profile.FormPath : null);
        File.Move(temp, path, overwrite: true);
        WordWindows.Show(path, opened.WordApp, false);
        return Task.FromResult(ToolOutcome.Ok($"تعدّل نفس الكتاب: {path}. النسخة السابقة محفوظة في: {backup}"));
    }
}

public sealed class FormatWordTool : ITool
{
    private readonly PathGuard guard;
    private readonly string backupFolder;

    public FormatWordTool(PathGuard guard, string backupFolder)
    {
        this.guard = guard;
        this.backupFolder = backupFolder;
        Spec = new("word_format", "يضيف إطاراً أو ترقيم صفحات إلى أي ملف Word موجود، حتى لو لم يُنشئه سند. يحفظ نسخة احتياطية قبل التعديل.", RiskLevel.Reversible, Schema.Object([("path", Schema.String("المسار الكامل لملف docx")), ("page_border", Schema.Boolean("true لإضافة إطار")), ("page_numbers", Schema.Boolean("true لترقيم الصفحات"))], "path"));
    }

    public ToolSpec Spec { get; }

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var path = guard.Resolve(ToolArgs.RequiredString(args, "path"));
        // A missing flag counts as false.
        var page = new PageOptions(ToolArgs.OptionalBool(args, "page_border") == true, ToolArgs.OptionalBool(args, "page_numbers") == true);
        // Asking for neither option is an argument error, raised before the file is even checked.
        if (!page.Border && !page.PageNumbers)
            throw new ToolArgumentException("حدد إطار أو ترقيم.");
        // Only existing files ending in .docx, in any letter case, are formatted.
        if (!File.Exists(path) || !path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(ToolOutcome.Fail("ملف docx غير موجود."));
        var opened = WordWindows.Release(path);
        if (opened.Error is not null)
            return Task.FromResult(ToolOutcome.Fail(opened.Error));
        var backup = Backup.Copy(path, backupFolder);
        WordDocuments.ApplyPageOptions(path, page);
        // Word is reopened only if it had the file open when it was released.
        if (opened.WordApp is not null)
            WordWindows.Show(path, opened.WordApp);
        return Task.FromResult(ToolOutcome.Ok($"تم التعديل. النسخة الأصلية محفوظة في: {backup}"));
    }
}

static class Backup
{
    /// <summary>
    /// Copies the file into the folder under a local-time prefix down to milliseconds, giving names
    /// shaped like yyyyMMdd-HHmmss-fff-letter.docx. Returns the copy's path for the result message.
    /// </summary>
    public static string Copy(string path, string folder)
    {
        Directory.CreateDirectory(folder);
        var stamped = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Path.GetFileName(path)}");
        File.Copy(path, stamped);
        return stamped;
    }
}

static class WordPaths
{
    /// <summary>
    /// The check ignores case, so letter.DOCX is kept as is and letter becomes letter.docx.
    /// </summary>
    public static string WithDocx(string name) => name.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) ? name : name + ".docx";

    /// <summary>
    /// Returns the path unchanged when it is free. Otherwise it tries letter (2).docx, then letter
    /// (3).docx and so on, keeping the folder and extension, until a name is unused.
    /// </summary>
    public static string FreeName(string path)
    {
        if (!File.Exists(path))
            return path;
        var folder = Path.GetDirectoryName(path)!;
        var baseName = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var number = 2; ; number++)
        {
            var candidate = Path.Combine(folder, $"{baseName} ({number}){extension}");
            if (!File.Exists(candidate))
                return candidate;
        }
    }
}
