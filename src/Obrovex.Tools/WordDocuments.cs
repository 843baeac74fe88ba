/*
 * Produces right-to-left Word letters with the Open XML SDK and keeps an editable JSON copy of
 * each letter inside the .docx itself. CreateLetter takes one of two paths. It either fills a
 * copied form through LetterForms.Fill and then decorates it with ApplyPageOptions, or builds a
 * whole body from BuildBody, which stacks a two-column header, a rule, the Content blocks and an
 * A4 section. FormContent also returns the Content blocks, so both paths lay out the recipient,
 * subject, body, table and signature under a LetterLook. Store then writes the letter, its page
 * options and a hash of the body text into a custom XML part, which ReadStored reads back.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Text.Json;
using System.Xml.Linq;

namespace Obrovex.Tools;

/// <summary>
/// Builds .docx letters in Simplified Arabic, right to left
/// (body 16pt, bold where the layout uses bold).
/// </summary>
public static class WordDocuments
{
    public const string FontName = "Simplified Arabic";
    internal const int BodySize = 32;   // half-points: 16pt
    internal const int HeadSize = 34;   // 17pt
    internal const int SmallSize = 24;  // 12pt
    /// <summary>
    /// Every paragraph that uses this value also gets BiDi from Para, and BiDi is what turns Left
    /// into the right-hand edge; without it these lines would sit on the left.
    /// </summary>
    private static readonly JustificationValues Start = JustificationValues.Left;  // logical start = right edge in a BiDi document

    /// <summary>
    /// Writes the letter into a copy of the form at <paramref name="formPath"/>,
    /// or to a plain Word document when there is none.
    /// </summary>
    public static void CreateLetter(string path, LetterContent letter,
        PageOptions page, string? formPath = null)
    {
        // With a form, any file already at path is overwritten by the copy. Fill writes the
        // content into it, and ApplyPageOptions adds only the border or footer the form lacks.
        if (formPath is not null)
        {
            File.Copy(formPath, path, overwrite: true);
            LetterForms.Fill(path, letter);
            ApplyPageOptions(path, page);
        }
        else
        {
            // The using declaration disposes the package at the end of this block, before Store
            // and BodyTextHash reopen the same file. The footer is added after the first Save,
            // once the body already holds the SectionProperties that AddPageNumbers attaches its
            // reference to.
            using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
            var main = doc.AddMainDocumentPart();
            main.Document = new Document(BuildBody(letter, page));
            main.Document.Save();
            if (page.PageNumbers)
                AddPageNumbers(main);
        }

        // The editable form rides along inside the letter.
        Store(path, new StoredLetter(letter, page, BodyTextHash(path)));
    }

    /// <summary>
    /// The letter's content for a form, optionally preceded by the
    /// reference lines.
    /// </summary>
    internal static List<OpenXmlElement> FormContent(LetterContent letter, LetterLook look,
        bool withReference)
    {
        // Content returns a new list, so inserting at index 0 puts the reference table above the
        // bismillah. Its right column stays empty and its left column holds the number and date.
        var blocks = Content(letter, look);
        if (withReference)
            blocks.Insert(0, TwoColumns([], ReferenceLines(letter, look)));
        return blocks;
    }

    /// <summary>The editable form stored in a letter, or null.</summary>
    public static StoredLetter? ReadStored(string path)
    {
        // Opened read-only. The first custom XML part whose root is in StoreNamespace wins, and
        // its text is the JSON written by Store. The result is null when there is no main part, no
        // custom XML part, or none in that namespace.
        using var doc = WordprocessingDocument.Open(path, false);
        foreach (var part in doc.MainDocumentPart?.CustomXmlParts
                              ?? Enumerable.Empty<CustomXmlPart>())
        {
            using var stream = part.GetStream();
            var root = XElement.Load(stream);
            if (root.Name.NamespaceName == StoreNamespace)
                return JsonSerializer.Deserialize<StoredLetter>(root.Value);
        }
        return null;
    }

    /// <summary>
    /// A SHA-256 hash of the text of the body's paragraphs.
    /// </summary>
    public static string BodyTextHash(string path)
    {
        // Only paragraph text counts, joined with newlines, so formatting and page borders do not
        // change the hash. Descendants reaches into tables, so cell text does count. Footer text
        // such as the PAGE field lives in a separate part and is left out.
        using var doc = WordprocessingDocument.Open(path, false);
        var paras = doc.MainDocumentPart?.Document?.Body?
            .Descendants<Paragraph>()
            .Select(p => p.InnerText)
            ?? [];
        var text = string.Join("\n", paras);
        // The 32-byte digest becomes 64 upper-case hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    }

    // ---- page decoration -------------------------------------------
    /// <summary>
    /// Adds the double page border and/or the centred page number to a
    /// docx, unless it already has them.
    /// </summary>
    public static void ApplyPageOptions(string path, PageOptions page)
    {
        // Opened for editing. A missing main part and a missing body raise the same
        // InvalidDataException.
        using var doc = WordprocessingDocument.Open(path, true);
        var main = doc.MainDocumentPart
            ?? throw new InvalidDataException("الملف ما بيه محتوى Word.");
        var body = main.Document?.Body
            ?? throw new InvalidDataException("الملف ما بيه محتوى Word.");
        // Only the last body-level SectionProperties is checked. When there is none, a fresh A4
        // section without a border is appended, so the steps below always have one.
        var section = body.Elements<SectionProperties>().LastOrDefault();
        if (section is null)
        {
            section = Section(false);
            body.Append(section);
        }
        // A section that already has PageBorders keeps them untouched.
        if (page.Border && section.GetFirstChild<PageBorders>() is null)
        {
            // PageBorders goes after PageMargin, or else after PageSize, to follow the schema's
            // order for sectPr children. With neither present, it goes first.
            var anchor = section.GetFirstChild<PageMargin>()
                ?? (OpenXmlElement?)section.GetFirstChild<PageSize>();
            if (anchor is not null)
                anchor.InsertAfterSelf(Borders());
            else
                section.PrependChild(Borders());
        }
        // Saved before AddPageNumbers, which adds a part and saves again itself. Any existing
        // FooterReference, even one for a footer without a number, stops a second footer from
        // being added.
        main.Document.Save();
        if (page.PageNumbers && !section.Elements<FooterReference>().Any())
            AddPageNumbers(main);
    }

    /// <summary>
    /// Searches the whole body, so a border on any section counts, not just on the last one.
    /// </summary>
    public static bool HasPageBorder(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return doc.MainDocumentPart?.Document?.Body
            ?.Descendants<PageBorders>().Any() == true;
    }

    /// <summary>
    /// True only when some footer holds a simple field whose instruction contains PAGE. The
    /// substring test also matches instructions such as NUMPAGES, and page numbers built from
    /// complex field runs are not seen.
    /// </summary>
    public static bool HasPageNumbers(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var main = doc.MainDocumentPart;
        return main is not null
            && main.FooterParts.Any(f => f.Footer?.Descendants<SimpleField>()
                .Any(s => s.Instruction?.Value?.Contains("PAGE") == true) == true);
    }

    // ---- body ------------------------------------------------------
    /// <summary>
    /// The header is one borderless RTL table of two columns: the
    /// organization's lines on the right, the letter's number and
    /// date on the left. A rule, the content and the section follow.
    /// </summary>
    private static Body BuildBody(LetterContent l, PageOptions page)
    {
        var body = new Body();

        // Each organization line becomes its own centred bold paragraph at HeadSize with no space
        // after, all stacked in the right column of the header.
        var orgLines = Lines(l.Organization)
            .Select(t => Para(t, JustificationValues.Center,
                HeadSize, FontName, bold: true, after: 0))
            .ToArray();
        body.Append(TwoColumns(orgLines, ReferenceLines(l, LetterLook.Standard)));
        // dividing line under the header
        body.Append(Rule());

        body.Append(Content(l, LetterLook.Standard));

        // The section goes last because Word reads the body-level sectPr as the final section's
        // settings. ApplyPageOptions and AddPageNumbers find it there with Last.
        body.Append(Section(page.Border));
        return body;
    }

    /// <summary>
    /// An empty or whitespace Number prints a row of dots after the label instead. The date is
    /// printed as given.
    /// </summary>
    private static Paragraph[] ReferenceLines(LetterContent l, LetterLook look) =>
    [
        Para("العدد: " + (string.IsNullOrWhiteSpace(l.Number)
            ? "…………" : l.Number), Start,
            look.BodySize, look.Font, bold: true, after: 0),
        Para("التاريخ: " + l.Date, Start,
            look.BodySize, look.Font, bold: true, after: 0)
    ];

    /// <summary>
    /// The letter's content in the given look: the look may override
    /// the bismillah, put its own prefixes in place of "إلى" before
    /// the recipient and "م" before the subject, and sets whether the
    /// body is bold.
    /// </summary>
    private static List<OpenXmlElement> Content(LetterContent l, LetterLook look)
    {
        var blocks = new List<OpenXmlElement>();
        string f = look.Font;
        int body = look.BodySize;
        int head = look.HeadSize;
        int small = look.SmallSize;
        // A look that sets Basmala overrides the letter's own choice; when it is null, the letter
        // decides.
        bool withBismillah = look.Basmala ?? l.Basmala;
        if (withBismillah)
            blocks.Add(Para("بسم الله الرحمن الرحيم",
                JustificationValues.Center, head, f, bold: true, after: 160));

        // Only the first recipient line gets the look's prefix. Only the last line gets 160 twips
        // of space after it, so a one-line recipient gets both.
        var lines = Lines(l.Recipient).ToList();
        if (lines.Count > 0 && look.RecipientPrefix is not null)
            lines[0] = WithPrefix(lines[0], look.RecipientPrefix, "إلى", "الى");
        for (int i = 0; i < lines.Count; i++)
            blocks.Add(Para(lines[i], Start, head, f, bold: true,
                before: 0, after: i == lines.Count - 1 ? 160 : 0));

        if (Has(l.Subject))
        {
            // With a subject prefix, the subject is prefixed and not underlined. Without one, it
            // stays as typed and is underlined.
            string s = look.SubjectPrefix is not null
                ? WithPrefix(l.Subject, look.SubjectPrefix, "م")
                : l.Subject;
            blocks.Add(Para(s, JustificationValues.Center,
                head, f, bold: true, before: 0, after: 200,
                underline: look.SubjectPrefix is null));
        }

        // The greeting and each body line follow the look's BoldBody. Body lines are also
        // justified on both sides with a first-line indent of 720 twips, which is half an inch.
        if (Has(l.Greeting))
            blocks.Add(Para(l.Greeting, Start, body, f, bold: look.BoldBody,
                before: 0, after: 80));

        // body — the letter's own writing, in the form's emphasis
        foreach (var line in Lines(l.Body))
            blocks.Add(Para(line, JustificationValues.Both, body, f,
                bold: look.BoldBody, before: 0, after: 80, firstLineIndent: 720));

        // the data table, followed by an empty paragraph
        if (l.Table is { Columns: { Count: > 0 } } table)
        {
            // This branch needs at least one column, which keeps Grid's per-column width division
            // away from zero. The empty paragraph after the table separates it from the signature
            // table that may follow.
            blocks.Add(Grid(table, look));
            blocks.Add(new Paragraph(new ParagraphProperties(
                new BiDi(), new SpacingBetweenLines { Before = "0", After = "0" })));
        }

        // The closing, signer name, signer title lines and, optionally, the date go into the left
        // column of a borderless two-column table, with the right half empty. The date is added
        // only when there is a signer name. Nothing is added when all of these are empty.
        var pending = new List<Paragraph>();
        if (Has(l.Closing))
            pending.Add(Para(l.Closing, JustificationValues.Center, body, f,
                bold: true, before: 240, after: 720));
        if (Has(l.SignerName))
            pending.Add(Para(l.SignerName, JustificationValues.Center, body, f, bold: true, after: 0));
        pending.AddRange(Lines(l.SignerTitle).Select(t =>
            Para(t, JustificationValues.Center, body, f, bold: true, after: 0)));
        // the date under the signature
        if (look.SignatureDate && Has(l.SignerName))
            pending.Add(Para(l.Date, JustificationValues.Center, body, f, bold: true, after: 0));
        if (pending.Count > 0)
            blocks.Add(TwoColumns([], pending.ToArray()));

        if (Has(l.Attachments))
            blocks.Add(Para("المرفقات: " + l.Attachments, Start, small, f,
                bold: true, before: 360, after: 0));

        // The copies heading gets 120 twips above it when attachments sit right above, and 360
        // when it comes first.
        if (Has(l.CopiesTo))
        {
            blocks.Add(Para(look.CopiesHeading, Start, small, f,
                bold: true, before: Has(l.Attachments) ? 120 : 360, after: 0));
            // Leading dashes and spaces are stripped before the look's bullet is added, so "-
            // Office" and "Office" print the same.
            foreach (var copy in Lines(l.CopiesTo))
                blocks.Add(Para(look.CopiesBullet + copy.TrimStart('-', ' '),
                    Start, small, f, bold: look.BoldBody, after: 0));
        }

        // Form letters carry their own form's line down the bottom.
        if (look.Trailer is { } trailer)
        {
            // Deep-cloned so that the look's paragraph, which may already have a parent, can be
            // added to every letter. Its spacing is replaced wholesale with 360 before, which
            // drops any after or line spacing it had.
            var bottom = (Paragraph)trailer.CloneNode(true);
            // When there is no ParagraphProperties, PrependChild adds one as the paragraph's first
            // child and returns it.
            var bp = bottom.ParagraphProperties ?? bottom.PrependChild(new ParagraphProperties());
            bp.SpacingBetweenLines = new SpacingBetweenLines { Before = "360" };
            blocks.Add(bottom);
        }

        return blocks;
    }

    /// <summary>
    /// When the trimmed line starts with one of the words, optionally followed by spaces, and then
    /// a slash, the word and slash are replaced by the prefix. For example, "إلى / Dept" becomes
    /// prefix + "Dept". Otherwise the prefix goes before the whole line, so "إلى Dept" becomes
    /// prefix + "إلى Dept". Matching is ordinal, which is why both spellings of the recipient word
    /// are passed.
    /// </summary>
    private static string WithPrefix(string line, string prefix, params string[] words)
    {
        string trimmed = line.Trim();
        foreach (var w in words)
            if (trimmed.StartsWith(w, StringComparison.Ordinal)
                && trimmed[w.Length..].TrimStart() is ['/', .. var rest])
                return prefix + rest.TrimStart();
        return prefix + trimmed;
    }

    private static bool Has(string s) => !string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Dropping carriage returns makes CRLF and LF input split the same way. Each line is trimmed
    /// and blank lines are dropped, so "a\r\n\r\n b " yields "a" and "b". Null gives no lines.
    /// </summary>
    private static IEnumerable<string> Lines(string text) =>
        (text ?? "").Replace("\r", "").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0);

    /// <summary>
    /// Every paragraph is marked BiDi and every run RightToLeftText. Bold and size are set in both
    /// their regular and complex-script forms, because Word uses the complex-script ones for
    /// Arabic. Before and after are in twips, and the Auto line rule reads Line in 240ths of a
    /// line.
    /// </summary>
    private static Paragraph Para(string text, JustificationValues align, int size,
        string font, bool bold = false, int before = 0, int after = 120,
        int firstLineIndent = 0, bool underline = false)
    {
        var props = new ParagraphProperties(
            new BiDi(),
            new SpacingBetweenLines
            {
                Before = before.ToString(),
                After = after.ToString(),
                Line = "300",                       // 1.25 lines
                LineRule = LineSpacingRuleValues.Auto
            });
        // The indentation is appended between spacing and justification, keeping the schema order
        // of paragraph properties.
        if (firstLineIndent > 0)
            props.Append(new Indentation
                { FirstLine = firstLineIndent.ToString() });
        props.Append(new Justification { Val = align });

        var run = new Run();
        // The same font is set for ASCII, high-ANSI and complex-script text. A null font leaves
        // run fonts to the document's defaults.
        var rpr = font is not null
            ? new RunProperties(new RunFonts { Ascii = font, HighAnsi = font, ComplexScript = font })
            : new RunProperties();
        if (bold)
        {
            rpr.Append(new Bold());
            rpr.Append(new BoldComplexScript());
        }
        rpr.Append(new FontSize { Val = size.ToString() });
        rpr.Append(new FontSizeComplexScript { Val = size.ToString() });
        if (underline)
            rpr.Append(new Underline { Val = UnderlineValues.Single });
        rpr.Append(new RightToLeftText());
        run.Append(rpr);
        // Preserve keeps leading and trailing spaces, which Word would otherwise drop.
        run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return new Paragraph(props, run);
    }

    // An empty paragraph with a bottom border: the line under the header.
    private static Paragraph Rule() => new(new ParagraphProperties(
        new ParagraphBorders(new BottomBorder
        {
            Val = BorderValues.Single,
            Size = 12,
            Space = 1,
            Color = "000000"
        }),
        new BiDi(),
        new SpacingBetweenLines { Before = "0", After = "240" }));

    /// <summary>
    /// The letter's data table: a right-to-left grid with a heading
    /// row, bordered all round.
    /// </summary>
    private static Table Grid(LetterTable data, LetterLook look)
    {
        // This is the A4 width of 11906 twips less the two 1260-twip margins set in Section. It is
        // split evenly, so four columns get 2346 twips each, with the remainder lost to integer
        // division.
        const int totalWidth = 9386;                    // the A4 text width
        // Table text is capped at 28 half-points (14pt), even when the look's body size is larger.
        int size = Math.Min(look.BodySize, 28);
        string column = (totalWidth / data.Columns.Count).ToString();
        // A width of 5000 in Pct units means 100 percent of the text width. BiDiVisual puts the
        // first column on the right, and the fixed layout keeps the grid widths.
        var grid = new Table(
            new TableProperties(
                new BiDiVisual(),
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 6 },
                    new LeftBorder { Val = BorderValues.Single, Size = 6 },
                    new BottomBorder { Val = BorderValues.Single, Size = 6 },
                    new RightBorder { Val = BorderValues.Single, Size = 6 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 6 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 6 }),
                new TableLayout { Type = TableLayoutValues.Fixed }),
            new TableGrid(data.Columns.Select(b =>
                new GridColumn { Width = column })));

        // Header cells get a light grey fill and are always bold, while data cells follow
        // BoldBody. Each cell holds one centred paragraph.
        TableCell Cell(string text, bool header)
        {
            var props = new TableCellProperties(
                new TableCellWidth { Width = column, Type = TableWidthUnitValues.Dxa });
            if (header)
                props.Append(new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Color = "auto",
                    Fill = "E7E6E6"         // light grey
                });
            props.Append(new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });
            return new TableCell(
                props,
                Para(text, JustificationValues.Center,
                    size, look.Font, bold: header || look.BoldBody, after: 0));
        }

        // TableHeader makes the heading row repeat on every page the table spans. A data row whose
        // cells are all empty gets a height of at least 450 twips, so it does not collapse.
        TableRow Row(IEnumerable<string> cells, bool header)
        {
            var props = new TableRowProperties();
            if (header) props.Append(new TableHeader());
            else if (cells.All(c => c.Length == 0)) props.Append(
                new TableRowHeight { Val = 450u, HeightType = HeightRuleValues.AtLeast });
            var row = new TableRow(props);
            row.Append(cells.Select(c => Cell(c, header)));
            return row;
        }

        // Rows are added as given: a row with more or fewer values than Columns is neither padded
        // nor cut.
        grid.Append(Row(data.Columns, header: true));
        foreach (var row in data.Rows)
            grid.Append(Row(row, header: false));
        return grid;
    }

    /// <summary>
    /// Two equal columns, no visible border: <paramref name="right"/>
    /// stays in the right column, <paramref name="left"/> in the left.
    /// </summary>
    private static Table TwoColumns(Paragraph[] right, Paragraph[] left) => new(
        new TableProperties(
            new BiDiVisual(),
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
            new TableBorders(
                new TopBorder { Val = BorderValues.None },
                new LeftBorder { Val = BorderValues.None },
                new BottomBorder { Val = BorderValues.None },
                new RightBorder { Val = BorderValues.None },
                new InsideHorizontalBorder { Val = BorderValues.None },
                new InsideVerticalBorder { Val = BorderValues.None }),
            new TableLayout { Type = TableLayoutValues.Fixed }),
        new TableGrid(new GridColumn { Width = "4693" },
            new GridColumn { Width = "4693" }),
        new TableRow(BuildContentCell(right), BuildContentCell(left)));

    /// <summary>
    /// A half-width cell holding the given paragraphs, or one empty
    /// RTL paragraph when there are none.
    /// </summary>
    internal static TableCell BuildContentCell(Paragraph[] content)
    {
        // 4693 twips is half of the 9386-twip text width. A Word table cell must hold at least one
        // paragraph, which is why empty input gets the single BiDi paragraph.
        var cell = new TableCell(
            new TableCellProperties(
                new TableCellWidth { Width = "4693", Type = TableWidthUnitValues.Dxa }));
        cell.Append(content.Length > 0 ? content :
            new[] { new Paragraph(new ParagraphProperties(new BiDi())) });
        return cell;
    }

    private static SectionProperties Section(bool border)
    {
        // 11906 by 16838 twips is 210 by 297 mm. The top and bottom margins of 1134 twips are 2
        // cm, and header and footer sit 567 twips (1 cm) from the edge. The border goes between
        // the margin and BiDi, the same schema order ApplyPageOptions keeps.
        var props = new SectionProperties(
            new PageSize { Width = 11906, Height = 16838 },   // A4
            new PageMargin {
                Top = 1134, Bottom = 1134, Left = 1260, Right = 1260,
                Header = 567, Footer = 567, Gutter = 0 });
        if (border)
            props.Append(Borders());
        props.Append(new BiDi());
        return props;
    }

    private static PageBorders Borders()
    {
        const int w = 12;  // eighths of a point (1.5pt)
        // Page-border spacing is in points, so with OffsetFrom set to Page each double line sits
        // 24pt in from the paper's edge.
        return new PageBorders(
            new TopBorder { Val = BorderValues.Double, Size = w,
                Space = 24, Color = "000000" },
            new LeftBorder { Val = BorderValues.Double, Size = w,
                Space = 24, Color = "000000" },
            new BottomBorder { Val = BorderValues.Double, Size = w,
                Space = 24, Color = "000000" },
            new RightBorder { Val = BorderValues.Double, Size = w,
                Space = 24, Color = "000000" })
        {
            OffsetFrom = PageBorderOffsetValues.Page
        };
    }

    // A centred footer holding a PAGE field, referenced from the last
    // section.
    private static void AddPageNumbers(MainDocumentPart main)
    {
        // Each call adds a new footer part. ApplyPageOptions calls it only when the last section
        // has no FooterReference, and the plain-document path calls it on a fresh body. The cached
        // "1" shows until Word updates the PAGE field.
        var footerPart = main.AddNewPart<FooterPart>();
        footerPart.Footer = new Footer(
            new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = JustificationValues.Center }),
                new SimpleField(
                    new Run(new Text("1")))
                {
                    Instruction = " PAGE "
                }));
        footerPart.Footer.Save();
        // Prepended because footer references come first among section properties. The
        // relationship Id ties this reference to the new part.
        main.Document.Body!.Elements<SectionProperties>().Last()
            .PrependChild(new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = main.GetIdOfPart(footerPart)
            });
        main.Document.Save();
    }

    // ---- the editable form, carried inside the letter ---------------
    // Stored as JSON inside a custom XML part of the document.
    private const string StoreNamespace = "urn:obrovex:letter";

    /// <summary>
    /// Parts that are not well-formed XML count as not being the store, so they do not stop Store.
    /// </summary>
    private static bool IsStore(CustomXmlPart part)
    {
        using var stream = part.GetStream();
        try { return XElement.Load(stream).Name.NamespaceName == StoreNamespace; }
        catch (System.Xml.XmlException) { return false; }
    }

    private static void Store(string path, StoredLetter stored)
    {
        // ToList gathers the matching parts before any is deleted, so the collection is not
        // changed while it is being enumerated. The letter ends up with at most one store part.
        using var doc = WordprocessingDocument.Open(path, true);
        // Replacing the form replaces its stored copy.
        foreach (var old in doc.MainDocumentPart!.CustomXmlParts
                     .Where(IsStore).ToList())
            doc.MainDocumentPart.DeletePart(old);
        var part = doc.MainDocumentPart.AddCustomXmlPart(
            CustomXmlPartType.CustomXml);
        // The JSON is the text of a single "letter" element in StoreNamespace, with XML escaping
        // applied on save. ReadStored reads it back through root.Value.
        var xml = new XElement(XName.Get("letter", StoreNamespace),
            JsonSerializer.Serialize(stored));
        // FileMode.Create starts the new part's stream empty before the XML is written.
        using var stream = part.GetStream(FileMode.Create);
        xml.Save(stream);
    }
}
