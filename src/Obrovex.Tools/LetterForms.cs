/*
 * Checks and fills Word letter forms that keep an office's letterhead. Check opens the .docx
 * read-only and accepts it only when header parts or body paragraphs above the letter's first line
 * hold text. Fill opens it writable and finds that first line with LetterStart. It then learns the
 * old letter's look, deletes the old letter, writes the date and number after their labels in the
 * letterhead, and inserts new content built by WordDocuments.FormContent. OwnRuns and OwnText are
 * shared by every step: they skip picture runs and runs that belong to nested paragraphs.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Obrovex.Tools;

/// <summary>نماذج الكتب: الدائرة ترفع الوورد اللي تعرفه وحدها ونحط فيها نص الكاتب
/// ونرجع الملف أصلاً وورد بنفس الترويسة.</summary>
public static partial class LetterForms
{
    public sealed record FormCheck(bool Usable, string Message);

    /// <summary>هل هذا الملف ينفع يتعبّى؟ — الجواب عند الاختيار، تحت اسم الملف (بدل رسالة خطأ بعد الإنشاء).
    /// وهي الترويسة: واحد من أوائل كتابها لازم يكون بالملف — إذاً الكتاب اللي مشّاه بيه الدائرة، مو استمارة مجرّدة.</summary>
    public static FormCheck Check(string path)
    {
        // Only the file extension is tested, so a .doc file is rejected before any attempt to open
        // it.
        if (!path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            return new FormCheck(false, "اختار ملف وورد بصيغة docx. إذا الفورما .doc افتحها بالوورد واحفظها docx.");
        try
        {
            using var doc = WordprocessingDocument.Open(path, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return new FormCheck(false, "الملف ما بيه محتوى.");
            var oldBlocks = Blocks(body);
            // Header-part paragraphs come first, then body paragraphs above the letter start;
            // Distinct drops identical texts, such as the same line repeated in several header
            // parts.
            var letterhead = LetterheadParagraphs(doc, oldBlocks.Take(LetterStart(oldBlocks)))
                .Select(p => OwnText(p).Trim()).Where(t => t.Length > 0).Distinct().ToList();
            if (letterhead.Count == 0)
                return new FormCheck(false, "ما لكيت ترويسة بهذا الملف. اختار كتاب من دائرتك بيه اسم الوزارة أو الدائرة فوك.");
            var joined = string.Join("  ·  ", letterhead);
            // Longer summaries are cut to their first 220 characters plus an ellipsis.
            return new FormCheck(true, joined.Length > 220 ? joined[..220] + "…" : joined);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Xml.XmlException or OpenXmlPackageException or FormatException)
        {
            // Only the exception types in the filter land here; any other exception reaches the
            // caller.
            return new FormCheck(false, "ما كدرت أفتح الملف. تأكد إنه ملف وورد سليم ومسكّر بالوورد.");
        }
    }

    /// <summary>يرجع ملف الفورما نفسه وبيه النص.</summary>
    internal static void Fill(string path, LetterContent letter)
    {
        using var doc = WordprocessingDocument.Open(path, true);
        var body = doc.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("الفورما ما بيها محتوى.");

        var oldBlocks = Blocks(body);
        var keepHead = LetterStart(oldBlocks);
        // Learn must read the old letter before it is removed below; when it holds no text, the
        // standard look is used with the letterhead's most common complex-script font, else
        // WordDocuments.FontName.
        var look = Learn(oldBlocks.Skip(keepHead).ToList(), letter.Date) ?? (LetterLook.Standard with
        {
            Font = MostUsedFont(oldBlocks.Take(keepHead)) ?? WordDocuments.FontName,
        });
        // Safe after Learn because the learned date paragraph is a deep clone, not a node of the
        // removed blocks.
        foreach (var e in oldBlocks.Skip(keepHead)) e.Remove();

        var head = oldBlocks.Take(keepHead).ToList();
        var headerParagraphs = LetterheadParagraphs(doc, head).ToList();
        // The label after the date stops the rewrite so that label survives; when no date label
        // exists, FormContent is asked to write the date itself.
        var dateFilled = FillLine(headerParagraphs, "التاريخ", letter.Date, "العدد");
        FillLine(headerParagraphs, "Date", letter.Date, "No");
        if (!string.IsNullOrWhiteSpace(letter.Number))
            FillLine(headerParagraphs, "العدد", letter.Number, "التاريخ");
        // Header paragraphs live in their own parts, so those parts are saved separately from the
        // main document.
        foreach (var part in doc.MainDocumentPart.HeaderParts)
            part.Header?.Save();

        // New blocks go before the final section properties so that element stays the body's last
        // child.
        var sectPr = body.Elements<SectionProperties>().LastOrDefault();
        foreach (var e in WordDocuments.FormContent(letter, look, !dateFilled))
        {
            if (sectPr != null) sectPr.InsertBeforeSelf(e);
            else body.Append(e);
        }
        doc.MainDocumentPart.Document!.Save();
    }

    private static List<OpenXmlElement> Blocks(Body body) =>
        body.ChildElements.Where(e => e is not SectionProperties).ToList();

    private static readonly string[] LetterStarts = ["بسم الله", "إلى", "الى", "م/", "م /", "الموضوع", "تحية", "السيد", "السادة"];

    /// <summary>أول فقرة نص تبدأ الكتاب — الجداول ما تنحسب، لأن الجدول ممكن يسبقها.</summary>
    private static int LetterStart(List<OpenXmlElement> blocks)
    {
        // Tables are skipped because one may sit above the opening line; with no match the whole
        // body counts as letterhead and nothing is removed.
        var i = blocks.FindIndex(b => b is Paragraph p && LetterStarts.Any(s => p.InnerText.TrimStart().StartsWith(s, StringComparison.Ordinal)));
        return i >= 0 ? i : blocks.Count;
    }

    [GeneratedRegex(@"\d{1,2}\s*/\s*\d{1,2}\s*/\s*\d{2,4}")]
    private static partial Regex DatePattern();
    [GeneratedRegex(@"^[\d\s/]+$")]
    private static partial Regex OnlyDate();

    /// <summary>يتعلّم كتاب الفورما: الخط وحجمه والتغميق، وبادئة سطر الجهة وسطر الموضوع، وسطر النسخة وشارته،
    /// وهل بيه سطر تاريخ وحده أو بسملة، وسطر التاريخ بآخر الكتاب يصير بتاريخ اليوم. يرجع null إذا ما بيه نص.</summary>
    internal static LetterLook? Learn(IReadOnlyList<OpenXmlElement> oldLetter, string date)
    {
        // Paragraphs inside tables are included.
        var all = oldLetter.SelectMany(b => b is Paragraph p ? [p] : b.Descendants<Paragraph>()).ToList();
        // The tatweel character is stripped so stretched words still match the plain phrases
        // below.
        var lines = all.Select(p => (p, t: OwnText(p).Replace("ـ", "").Trim())).Where(x => x.t.Length > 0).ToList();
        if (lines.Count == 0) return null;
        // Each run is weighted by its non-space characters, so long runs decide the dominant font
        // and size.
        var runs = all.SelectMany(OwnRuns).Select(r => (r, n: r.InnerText.Count(ch => !char.IsWhiteSpace(ch)))).Where(x => x.n > 0).ToList();
        var font = Dominant(runs, r => r.RunProperties?.RunFonts?.ComplexScript?.Value);
        // Sizes are half-points, so the fallback body size is 16 pt.
        var size = int.TryParse(Dominant(runs, r => r.RunProperties?.FontSizeComplexScript?.Val?.Value ?? r.RunProperties?.FontSize?.Val?.Value), out var s) ? s : WordDocuments.BodySize;
        // Bold when bold runs hold at least half the non-space characters, for example 50 of 100.
        // A bold switched off (w:val="false") is not bold.
        var bold = runs.Where(x => (x.r.RunProperties?.Bold?.Val?.Value ?? x.r.RunProperties?.Bold != null)
                                   || (x.r.RunProperties?.BoldComplexScript?.Val?.Value ?? x.r.RunProperties?.BoldComplexScript != null)).Sum(x => x.n) * 2
                    >= runs.Sum(x => x.n);
        var copiesLine = lines.FindIndex(x => x.t.Contains("صورة عن") || x.t.Contains("نسخة من"));
        // A following line "- x" gives "- ", a line "-x" gives "-", and no dashed line falls back
        // to "- ".
        var copiesBullet = copiesLine >= 0 && copiesLine + 1 < lines.Count && lines[copiesLine + 1].t.StartsWith('-')
            ? (lines[copiesLine + 1].t.Length > 1 && lines[copiesLine + 1].t[1] == ' ' ? "- " : "-") : "- ";
        Paragraph? datePara = null;
        var tail = lines[^1];
        // The last line is the closing date only if it holds a d/m/y date with other text, is not
        // a dash item, and comes after any copies line.
        if (DatePattern().IsMatch(tail.t) && !OnlyDate().IsMatch(tail.t) && !tail.t.StartsWith('-') && (copiesLine < 0 || lines.Count - 1 > copiesLine))
        {
            datePara = (Paragraph)tail.p.CloneNode(true);
            // Only a Text element holding the whole date is replaced; a date split across several
            // Text elements leaves no match, and the closing line is dropped.
            var t = OwnRuns(datePara).SelectMany(r => r.Elements<Text>()).FirstOrDefault(t => DatePattern().IsMatch(t.Text));
            if (t == null) datePara = null;
            else t.Text = DatePattern().Replace(t.Text, date, 1);
        }
        // The same learned size is passed for all three size slots.
        return new LetterLook(font, size, size, size, bold,
            Prefix(lines.Select(x => x.t), "الى", "إلى"),
            Prefix(lines.Select(x => x.t), "م"),
            copiesLine >= 0 ? OwnText(lines[copiesLine].p).Trim() : "نسخة منه إلى:",
            copiesBullet,
            lines.Any(x => OnlyDate().IsMatch(x.t) && DatePattern().IsMatch(x.t)),
            lines.Any(x => x.t.Contains("بسم الله")),
            datePara);
    }

    /// <summary>بادئة السطر: الكلمة اللي يبدأه منها والفاصل اللي يليها.</summary>
    private static string? Prefix(IEnumerable<string> lines, params string[] words)
    {
        foreach (var t in lines)
            foreach (var w in words)
                if (t.StartsWith(w, StringComparison.Ordinal))
                {
                    // Only whitespace may lie between the word and the first slash; e.g. "م /
                    // الموضوع" gives slash 2, t[1..2] is blank, and the result is "م / " because a
                    // space follows.
                    var slash = t.IndexOf('/');
                    if (slash >= 0 && t[w.Length..slash].Trim().Length == 0)
                        return t[..(slash + 1)] + (slash + 1 < t.Length && t[slash + 1] == ' ' ? " " : "");
                }
        return null;
    }

    /// <summary>
    /// Header parts are listed before body paragraphs, so FillLine edits header labels first.
    /// </summary>
    private static IEnumerable<Paragraph> LetterheadParagraphs(WordprocessingDocument doc, IEnumerable<OpenXmlElement> bodyHead) =>
        doc.MainDocumentPart!.HeaderParts.SelectMany(h => h.Header?.Descendants<Paragraph>() ?? [])
            .Concat(bodyHead.SelectMany(h => h is Paragraph p ? [p] : h.Descendants<Paragraph>()));

    /// <summary>يلاقي سطر العنوان بأي فقرة من الترويسة ويكتب القيمة بعده. يرجع صحيح إذا لكى فقرة بيها العنوان.</summary>
    private static bool FillLine(List<Paragraph> paragraphs, string label, string value, string other)
    {
        // Every paragraph holding the label is rewritten, not only the first.
        var done = false;
        foreach (var p in paragraphs)
        {
            var text = OwnText(p).Replace("ـ", "");
            var at = text.IndexOf(label, StringComparison.Ordinal);
            if (at < 0) continue;
            // E.g. "العدد: 12      التاريخ: " with label التاريخ: before is "العدد: 12", after is
            // empty, and the result is "العدد: 12      التاريخ: value"; any old text between the
            // label and the next label is dropped.
            var gap = text.IndexOf(other, at + label.Length, StringComparison.Ordinal);
            var before = text[..at].TrimEnd();
            var after = gap >= 0 ? text[gap..] : "";
            var line = (before.Length > 0 ? before + "      " : "") + $"{label}: {value}" + (after.Length > 0 ? "      " + after : "");
            // All own runs become one run styled like the first non-empty run, so mixed formatting
            // in the line is lost while picture runs stay.
            var properties = OwnRuns(p).FirstOrDefault(r => r.InnerText.Length > 0)?.RunProperties?.CloneNode(true);
            foreach (var r in OwnRuns(p).ToList()) r.Remove();
            var run = new Run();
            if (properties != null) run.Append(properties);
            run.Append(new Text(line) { Space = SpaceProcessingModeValues.Preserve });
            p.Append(run);
            done = true;
        }
        return done;
    }

    /// <summary>
    /// A run counts only when its nearest enclosing paragraph is p, which keeps text of paragraphs
    /// nested inside p out.
    /// </summary>
    private static IEnumerable<Run> OwnRuns(Paragraph p) =>
        p.Descendants<Run>().Where(r => ReferenceEquals(r.Ancestors<Paragraph>().First(), p) && !HasPicture(r));

    private static string OwnText(Paragraph p) => string.Concat(OwnRuns(p).Select(r => r.InnerText));

    /// <summary>
    /// Any AlternateContent is treated as a picture, whatever it holds.
    /// </summary>
    private static bool HasPicture(Run run) =>
        run.Descendants<Drawing>().Any() || run.Descendants<Picture>().Any() || run.Descendants<AlternateContent>().Any();

    /// <summary>
    /// Runs are counted here, not weighted by character count as in Dominant.
    /// </summary>
    private static string? MostUsedFont(IEnumerable<OpenXmlElement> elements) =>
        elements.SelectMany(e => e.Descendants<Run>()).Where(r => r.InnerText.Trim().Length > 0)
            .Select(r => r.RunProperties?.RunFonts?.ComplexScript?.Value)
            .Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f!)
            .GroupBy(f => f).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

    /// <summary>أكثر قيمة تتكرر بين الجسم حسب كمية النص.</summary>
    private static string? Dominant(List<(Run r, int n)> runs, Func<Run, string?> pick)
    {
        // Runs with no value group under the empty key; when that group carries the most text,
        // null is returned.
        var key = runs.GroupBy(x => pick(x.r) ?? "").OrderByDescending(g => g.Sum(x => x.n)).First().Key;
        return key.Length > 0 ? key : null;
    }
}
