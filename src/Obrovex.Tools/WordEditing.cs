/*
 * Performs the four docx edits with the Open XML SDK. Each edit opens the package for writing,
 * changes it, saves it before the using block disposes of it, and returns an EditResult holding a
 * success flag and a message. Replace works across the body, headers and footers, and it matches
 * text even when that text is split over several runs. The paragraph edits search only the body
 * and require the anchor to match exactly one paragraph through SingleParagraph. SetFont rewrites
 * the run properties of every run in the body.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Obrovex.Tools;

public static class WordEditing
{
    public sealed record EditResult(bool Success, string Message);

    /// <summary>
    /// Yields the main document, then each header root, then each footer root, skipping any that
    /// are null, so that Replace can treat them all alike.
    /// </summary>
    private static IEnumerable<OpenXmlPartRootElement> Roots(WordprocessingDocument doc)
    {
        var main = doc.MainDocumentPart;
        if (main?.Document is { } document) yield return document;
        foreach (var header in main?.HeaderParts ?? [])
            if (header.Header is { } h) yield return h;
        foreach (var footer in main?.FooterParts ?? [])
            if (footer.Footer is { } f) yield return f;
    }

    public static EditResult Replace(string path, string find, string replacement)
    {
        // An empty find is refused before the file is opened, because ReplaceInParagraph's search
        // loop would otherwise restart at the same index forever.
        if (find.Length == 0) return new(false, "النص المطلوب تبديله فارغ.");
        using var doc = WordprocessingDocument.Open(path, true);
        var count = 0;
        foreach (var root in Roots(doc))
        {
            foreach (var paragraph in root.Descendants<Paragraph>())
                count += ReplaceInParagraph(paragraph, find, replacement);
            // Each root is saved after its paragraphs are processed; count sums the matches across
            // all roots, so zero means the text was found nowhere.
            root.Save();
        }
        return count == 0
            ? new(false, $"ما لكيت «{find}» بالكتاب. اقرأ الملف وانسخ النص حرفياً.")
            : new(true, $"تبدّل {count} مرة.");
    }

    public static EditResult InsertAfter(string path, string anchorText, string text)
    {
        using var doc = WordprocessingDocument.Open(path, true);
        var (anchor, error) = SingleParagraph(doc, anchorText);
        if (anchor is null) return new(false, error!);

        var paragraph = new Paragraph();
        // The new paragraph copies the anchor's paragraph properties and its first run's
        // formatting. Both are cloned because an Open XML element can have only one parent.
        if (anchor.ParagraphProperties is { } properties)
            paragraph.Append(properties.CloneNode(true));
        var run = new Run();
        if (anchor.Descendants<Run>().FirstOrDefault()?.RunProperties is { } format)
            run.Append(format.CloneNode(true));
        // Preserve stops leading and trailing spaces in the inserted text from being collapsed.
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        paragraph.Append(run);
        anchor.InsertAfterSelf(paragraph);
        // Only the main document part is saved because SingleParagraph searches the body alone.
        doc.MainDocumentPart!.Document!.Save();
        return new(true, "انضافت الفقرة.");
    }

    public static EditResult DeleteParagraph(string path, string containing)
    {
        using var doc = WordprocessingDocument.Open(path, true);
        var (target, error) = SingleParagraph(doc, containing);
        if (target is null) return new(false, error!);

        var cell = target.Parent as TableCell;
        // A table cell must keep at least one paragraph. When the target is the cell's only
        // paragraph, its runs are removed and the paragraph stays; in every other case the whole
        // paragraph is removed.
        if (cell is not null && cell.Elements<Paragraph>().Count() == 1)
        {
            target.RemoveAllChildren<Run>();
        }
        else
        {
            target.Remove();
        }
        doc.MainDocumentPart!.Document!.Save();
        return new(true, "انحذفت الفقرة.");
    }

    public static EditResult SetFont(string path, string? fontName, int? sizePoints)
    {
        if (fontName is null && sizePoints is null)
            return new(false, "حدد الخط أو الحجم.");
        using var doc = WordprocessingDocument.Open(path, true);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body is null) return new(false, "الملف ما بيه محتوى.");
        foreach (var run in body.Descendants<Run>())
        {
            // A run without properties gets a new RunProperties attached, so that every run
            // receives the font and size.
            var properties = run.RunProperties ?? (run.RunProperties = new RunProperties());
            if (fontName is not null)
                properties.RunFonts = new RunFonts { Ascii = fontName, HighAnsi = fontName, ComplexScript = fontName };
            if (sizePoints is { } size)
            {
                // Open XML stores sizes in half-points, so 14 points is written as 28 for both the
                // normal size and the complex-script size.
                properties.FontSize = new FontSize { Val = (size * 2).ToString() };
                properties.FontSizeComplexScript = new FontSizeComplexScript { Val = (size * 2).ToString() };
            }
        }
        doc.MainDocumentPart.Document!.Save();
        return new(true, "تغيّر الخط.");
    }

    /// <summary>
    /// Matches body paragraphs, including those inside table cells, by an ordinal case-sensitive
    /// substring test on their full inner text. Exactly one match is required, and zero or several
    /// matches produce an error that reports the count.
    /// </summary>
    private static (Paragraph? Paragraph, string? Error) SingleParagraph(WordprocessingDocument doc, string containing)
    {
        var matches = doc.MainDocumentPart?.Document?.Body
            ?.Descendants<Paragraph>()
            .Where(p => p.InnerText.Contains(containing, StringComparison.Ordinal))
            .ToList() ?? [];
        return matches.Count switch
        {
            0 => (null, $"ما لكيت فقرة فيها «{containing}». اقرأ الملف وانسخ النص حرفياً."),
            1 => (matches[0], null),
            _ => (null, $"أكو {matches.Count} فقرات فيها «{containing}». اختار نص أطول يميّز الفقرة المقصودة."),
        };
    }

    private static int ReplaceInParagraph(Paragraph paragraph, string find, string replacement)
    {
        // The paragraph's Text elements are concatenated, and starts records where each one begins
        // in the combined string, which lets a match span runs.
        var texts = paragraph.Descendants<Text>().ToList();
        if (texts.Count == 0) return 0;

        var starts = new int[texts.Count];
        var combined = new StringBuilder();
        for (var i = 0; i < texts.Count; i++)
        {
            starts[i] = combined.Length;
            combined.Append(texts[i].Text);
        }

        var positions = new List<int>();
        var whole = combined.ToString();
        // Matches are collected left to right without overlap, resuming at the end of each match;
        // for find "aa" in "aaaa" this gives positions 0 and 2.
        for (var index = whole.IndexOf(find, StringComparison.Ordinal);
             index >= 0;
             index = whole.IndexOf(find, index + find.Length, StringComparison.Ordinal))
            positions.Add(index);

        // Occurrences are applied from last to first, so editing an element never shifts the
        // offsets of earlier matches that are still pending.
        for (var occurrence = positions.Count - 1; occurrence >= 0; occurrence--)
        {
            var start = positions[occurrence];
            var end = start + find.Length;
            // first is the element that holds the match's first character, and last is the element
            // that holds its final character. For texts "ab" and "cd" with find "bc" at 1: first
            // is 0, last is 1, fromFirst is 1 and toLast is 1, giving "a" plus the replacement,
            // then "d".
            var first = Array.FindLastIndex(starts, s => s <= start);
            var last = Array.FindLastIndex(starts, s => s < end);

            var fromFirst = start - starts[first];
            var toLast = end - starts[last];
            // The replacement goes wholly into the first element, the middle elements are blanked,
            // and the last element keeps only its tail, so each run keeps its own formatting on
            // its remaining text.
            if (first == last)
            {
                SetText(texts[first], texts[first].Text[..fromFirst] + replacement + texts[first].Text[toLast..]);
            }
            else
            {
                SetText(texts[first], texts[first].Text[..fromFirst] + replacement);
                for (var index = first + 1; index < last; index++) SetText(texts[index], "");
                SetText(texts[last], texts[last].Text[toLast..]);
            }
        }
        return positions.Count;
    }

    private static void SetText(Text element, string value)
    {
        // Preserve is set on every rewritten element so that spaces at the edges of the new text
        // survive.
        element.Text = value;
        element.Space = SpaceProcessingModeValues.Preserve;
    }
}
