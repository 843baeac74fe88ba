/*
 * Runs the Word tools (create letter, update letter, format, edit) against a temporary folder with
 * a profile store and a fixed clock, then reads the .docx files back with the Open XML SDK. It
 * also calls LetterChecks, LetterTables, OfficialTerms and LetterForms directly to pin down their
 * rules for leave details, blanks, table shapes, pipe tables and letterhead forms. Helpers build
 * plain documents, with a single paragraph split over several runs in one of them. They also pull
 * out non-empty paragraph text and the grid of the one table that has a heading row.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Obrovex.Core.Profile;
using Obrovex.Core.Tools;
using Obrovex.Tools;

namespace Obrovex.Tests;

public sealed class LetterTests : IDisposable
{
    private readonly TempFolder ws = new();
    private readonly ProfileStore profiles;
    private readonly IReadOnlyList<ITool> tools;

    public LetterTests()
    {
        profiles = new ProfileStore(ws["profile"]);
        // The fixed clock makes the letter's date line predictable. Backups go to a workspace
        // subfolder that exists only once something is backed up.
        tools = DefaultTools.Create(DefaultTools.UserFolders(ws.Path), new AppCatalog([]),
            new FixedClock(new(2025, 3, 5, 10, 0, 0, TimeSpan.FromHours(3))), ws["backups"], profiles);
    }

    public void Dispose() => ws.Dispose();

    [Fact]
    public async Task CreateLetterWritesTheDocxSignedFromTheProfileAndStoresItsFields()
    {
        // The profile includes a directorate; the stored organization joins it under the ministry
        // with a newline.
        profiles.Save(new EmployeeProfile("أحمد علي", "مدير القسم", "وزارة الصحة", Directorate: "دائرة صحة بغداد"));
        var args = new { file_name = "طلب صرف", subject = "م/ صرف مواد", recipient = "إلى/ قسم المخازن", body = "أرجو صرف مواد القرطاسية." };

        var first = await Run("word_create_letter", args);
        // The same file_name twice: the second letter gets " (2)" before .docx.
        var second = await Run("word_create_letter", args);

        var path = ws["طلب صرف.docx"];
        Assert.True(first.Success, first.Message);
        Assert.Contains(ws["طلب صرف (2).docx"], second.Message);
        Assert.Subset(Paras(path).ToHashSet(), new HashSet<string> { "أرجو صرف مواد القرطاسية.", "م/ صرف مواد", "أحمد علي", "مدير القسم",
            "وزارة الصحة", "دائرة صحة بغداد", "التاريخ: 5/3/2025", "تحية طيبة...", "مع التقدير" });
        // ReadStored returns the fields saved inside the document. Its TextHash equals the current
        // body hash, and that is how later updates detect hand edits.
        var stored = WordDocuments.ReadStored(path)!;
        Assert.Equal(("أحمد علي", "وزارة الصحة\nدائرة صحة بغداد", "م/ صرف مواد", "5/3/2025"),
            (stored.Letter.SignerName, stored.Letter.Organization, stored.Letter.Subject, stored.Letter.Date));
        Assert.Equal(WordDocuments.BodyTextHash(path), stored.TextHash);
    }

    [Theory]
    [InlineData("هسه أرجو صرف المواد.", false)]
    [InlineData("أرجو منحي إجازة اعتيادية.", true)]
    public async Task CreateLetterWritesNothingForAColloquialWordOrAnIncompleteLeave(string body, bool asks)
    {
        // A colloquial word is refused without a question. A leave request without details asks
        // the user. Neither case writes a file.
        var outcome = await Run("word_create_letter", new { file_name = "كتاب", body });

        Assert.False(outcome.Success);
        Assert.Equal(asks, outcome.AsksUser);
        Assert.Empty(Directory.GetFiles(ws.Path, "*.docx"));
    }

    [Theory]
    [InlineData("أرجو منحي إجازة اعتيادية لمدة 3 أيام اعتباراً من 5/10/2025.", null)]
    [InlineData("أرجو منحي إجازة اعتيادية لمدة 3 أيام.", "شكد مدتها")]
    [InlineData("المبلغ ........ دينار.", "فراغات")]
    public void LeaveNeedsDurationAndDateInTheBodyAndBlanksAreRefused(string body, string? question)
    {
        // FindMissing returns null when nothing is missing; otherwise it returns text for the
        // user, such as a question about the leave's duration or a refusal of dotted blanks.
        var missing = LetterChecks.FindMissing(new LetterContent(body, "5/3/2025"));

        if (question is null) Assert.Null(missing);
        else Assert.Contains(question, missing);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LetterTableComesFromTheArgumentOrFromAPipeTableDrawnInTheBody(bool drawn)
    {
        // The same data two ways: a Markdown pipe table with an alignment row drawn in the body,
        // or a table argument. In both, the last row has one cell, and the test expects it padded
        // with "".
        var args = drawn
            ? Json.Args(new { file_name = "مواد", body = "أرجو صرف المواد الآتية:\n| المادة | العدد |\n|---|:--:|\n| ورق | 5 |\n| حبر |" })
            : Json.Args(new { file_name = "مواد", body = "أرجو صرف المواد الآتية:",
                table = new { columns = new[] { "المادة", "العدد" }, rows = new[] { new[] { "ورق", "5" }, new[] { "حبر" } } } });

        var outcome = await Tool("word_create_letter").ExecuteAsync(args, CancellationToken.None);

        var path = ws["مواد.docx"];
        Assert.True(outcome.Success, outcome.Message);
        Assert.Equal([["المادة", "العدد"], ["ورق", "5"], ["حبر", ""]], Grid(path));
        // A drawn table is moved into a real Word table; no pipe characters remain in the
        // paragraphs, and the stored body keeps only the text before it.
        Assert.DoesNotContain(Paras(path), p => p.Contains('|'));
        var letter = WordDocuments.ReadStored(path)!.Letter;
        Assert.Equal("أرجو صرف المواد الآتية:", letter.Body);
        Assert.Equivalent(new LetterTable(["المادة", "العدد"], [["ورق", "5"], ["حبر", ""]]), letter.Table, strict: true);
    }

    [Theory]
    [InlineData("{}", false, null)]
    [InlineData("""{"table":null}""", true, null)]
    [InlineData("""{"table":{"columns":[],"rows":[["x"]]}}""", true, null)]
    [InlineData("""{"table":{"columns":[" أ ","ب"],"rows":[["1"],["1",2,"3"]]}}""", true, "أ,ب;1,;1,2")]
    public void ReadTakesATableOnlyWhenSentAndFitsEachRowToTheColumns(string args, bool sent, string? table)
    {
        // Read returns (sent, table). A missing key is not sent; null or empty columns is sent but
        // gives no table. Each row is fitted to the columns: ["1"] becomes "1","", and ["1",2,"3"]
        // becomes "1","2". The number is turned into text and the header " أ " is trimmed.
        var (has, read) = LetterTables.Read(JsonDocument.Parse(args).RootElement);

        Assert.Equal(sent, has);
        Assert.Equal(table, read is null ? null : string.Join(";", new[] { read.Columns }.Concat(read.Rows).Select(r => string.Join(",", r))));
    }

    [Theory]
    [InlineData("\"جدول\"")]
    [InlineData("""{"columns":"أ"}""")]
    [InlineData("""{"columns":["أ"],"rows":"1"}""")]
    [InlineData("""{"columns":["أ"],"rows":["1"]}""")]
    [InlineData("""{"columns":["أ"],"rows":[[{}]]}""")]
    public void ReadRefusesATableOfTheWrongShape(string table)
    {
        // A string table, non-array columns or rows, a row that is not an array, and an object
        // cell are each refused with a message naming the table.
        var error = Assert.Throws<ToolArgumentException>(() => LetterTables.Read(JsonDocument.Parse($$"""{"table":{{table}}}""").RootElement));

        Assert.Contains("الجدول", error.Message);
    }

    [Theory]
    [InlineData("أرجو الصرف.\n| أ | ب |\n| 1 | 2 |", true)]
    [InlineData("المبلغ 5 | 6 دنانير", false)]
    public void NormalizeLeavesTheBodyWhenTheLetterHasATableOrDrawsNone(string body, bool hasTable)
    {
        // Normalize must leave the body alone when the letter already has a table, and when the
        // pipe is only part of a sentence; the table reference is passed through unchanged.
        var letter = new LetterContent(body, "5/3/2025", Table: hasTable ? new LetterTable(["س"], []) : null);

        var normalized = OfficialTerms.Normalize(letter);

        Assert.Equal(body, normalized.Body);
        Assert.Same(letter.Table, normalized.Table);
    }

    [Fact]
    public async Task UpdateLetterChangesOnlyTheSentFieldsKeepsTheTableAndBacksUp()
    {
        // Created with a number and a table, so the update can show both what changes and what
        // survives.
        await Run("word_create_letter", new { file_name = "مواد", subject = "م/ صرف مواد", number = "12", body = "أرجو صرف المواد الآتية:",
            table = new { columns = new[] { "المادة", "العدد" }, rows = new[] { new[] { "ورق", "5" } } } });
        var path = ws["مواد.docx"];

        // Only subject and number are sent; an empty number clears it to null, while body and
        // table keep their stored values.
        var outcome = await Run("word_update_letter", new { path, subject = "م/ تجهيز مواد", number = "" });

        Assert.True(outcome.Success, outcome.Message);
        var letter = WordDocuments.ReadStored(path)!.Letter;
        Assert.Equal(("م/ تجهيز مواد", null, "أرجو صرف المواد الآتية:"), (letter.Subject, letter.Number, letter.Body));
        Assert.Equal([["المادة", "العدد"], ["ورق", "5"]], Grid(path));
        // The one backup file holds the letter as it was before the update.
        Assert.Contains("م/ صرف مواد", Paras(Directory.GetFiles(ws["backups"]).Single()));
    }

    [Fact]
    public async Task UpdateLetterRefusesALetterEditedByHandOrNotMadeByTheProgram()
    {
        await Run("word_create_letter", new { file_name = "كتاب", body = "أرجو صرف المواد." });
        var path = ws["كتاب.docx"];
        // A hand edit changes the body, so its hash no longer matches the stored one.
        WordEditing.Replace(path, "المواد", "الأجهزة");
        var plain = ws["عادي.docx"];
        Docx(plain, ["نص عادي"]);

        var edited = await Run("word_update_letter", new { path, body = "أرجو صرف الحواسيب." });
        var foreign = await Run("word_update_letter", new { path = plain, body = "أرجو صرف الحواسيب." });

        Assert.Contains("انعدّل باليد", edited.Message);
        Assert.Contains("مو مسوّى بسند", foreign.Message);
        Assert.False(edited.Success || foreign.Success);
        Assert.Contains("أرجو صرف الأجهزة.", Paras(path));
        // Neither refusal creates a backup, not even the backups folder.
        Assert.False(Directory.Exists(ws["backups"]));
    }

    [Fact]
    public async Task OfficeFormNeedsALetterheadAndTheLetterKeepsItWithTheDateFilled()
    {
        var form = ws["نموذج.docx"];
        // A form with a letterhead line above the addressing lines, and a bare one without it.
        // Check accepts the first and names its letterhead; it rejects the second.
        Docx(form, ["وزارة الصحة"], ["العدد:"], ["التاريخ:"], ["إلى/ قسم الموارد"], ["م/ نموذج"], ["نص قديم"], ["مع التقدير"]);
        var bare = ws["بلا ترويسة.docx"];
        Docx(bare, ["إلى/ قسم الموارد"], ["نص قديم"]);

        Assert.Contains("وزارة الصحة", LetterForms.Check(form) is { Usable: true } ok ? ok.Message : "refused");
        Assert.False(LetterForms.Check(bare).Usable);

        profiles.SaveForm(form);
        // With a saved form, a new letter keeps the letterhead, fills the date line and drops the
        // form's old body text.
        var outcome = await Run("word_create_letter", new { file_name = "كتاب", body = "أرجو صرف المواد." });

        Assert.True(outcome.Success, outcome.Message);
        var text = Paras(ws["كتاب.docx"]);
        Assert.Subset(text.ToHashSet(), new HashSet<string> { "وزارة الصحة", "التاريخ: 5/3/2025", "أرجو صرف المواد." });
        Assert.DoesNotContain("نص قديم", text);
    }

    [Fact]
    public async Task WordFormatAddsBorderAndPageNumbersAndRefusesWhenNeitherIsAsked()
    {
        var path = ws["تقرير.docx"];
        Docx(path, ["نص"]);

        // page_border false with no page_numbers asks for nothing, so it is refused and the file
        // stays without either.
        await Assert.ThrowsAsync<ToolArgumentException>(() => Run("word_format", new { path, page_border = false }));
        Assert.False(WordDocuments.HasPageBorder(path) || WordDocuments.HasPageNumbers(path));

        var outcome = await Run("word_format", new { path, page_border = true, page_numbers = true });

        Assert.True(outcome.Success, outcome.Message);
        Assert.True(WordDocuments.HasPageBorder(path) && WordDocuments.HasPageNumbers(path));
        // A successful format backs up the original once.
        Assert.Single(Directory.GetFiles(ws["backups"]));
    }

    [Theory]
    [InlineData("replace", "find", "المواد", "أرجو صرف الأجهزة الآتية|الفقرة الثانية|الفقرة الثالثة")]
    [InlineData("insert_after", "anchor", "الثانية", "أرجو صرف المواد الآتية|الفقرة الثانية|الأجهزة|الفقرة الثالثة")]
    [InlineData("delete_paragraph", "anchor", "الثالثة", "أرجو صرف المواد الآتية|الفقرة الثانية")]
    public async Task WordEditChangesTheTextItIsGiven(string action, string key, string value, string expected)
    {
        // Report splits "المواد" across two runs, so replace must match text across run
        // boundaries.
        var path = Report();

        var outcome = await Run("word_edit", new Dictionary<string, string> { ["path"] = path, ["action"] = action, [key] = value, ["text"] = "الأجهزة" });

        Assert.True(outcome.Success, outcome.Message);
        Assert.Equal(expected.Split('|'), Paras(path));
    }

    [Theory]
    [InlineData("insert_after", "غير موجود")]
    [InlineData("delete_paragraph", "الفقرة")]
    public async Task WordEditFailsOnAMissingOrRepeatedAnchorAndLeavesTheFile(string action, string anchor)
    {
        var path = Report();
        var before = File.ReadAllBytes(path);

        // The anchor "الفقرة" occurs in two paragraphs, and the other anchor occurs in none; both
        // must fail without touching the bytes or writing a backup.
        var outcome = await Run("word_edit", new { path, action, anchor, text = "الأجهزة" });

        Assert.False(outcome.Success);
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.Empty(Directory.GetFiles(ws["backups"]));
    }

    [Fact]
    public async Task WordEditSetsFontAndSizeOnEveryRun()
    {
        var path = Report();

        var outcome = await Run("word_edit", new { path, action = "set_font", font = "Arial", size = 14 });

        Assert.True(outcome.Success, outcome.Message);
        using var doc = WordprocessingDocument.Open(path, false);
        // Size 14 is stored as 28 half-points in the complex-script size, and the font goes in the
        // complex-script slot, on every run.
        Assert.All(doc.MainDocumentPart!.Document!.Body!.Descendants<Run>(), r =>
            Assert.Equal(("Arial", "28"), (r.RunProperties!.RunFonts!.ComplexScript!.Value, r.RunProperties.FontSizeComplexScript!.Val!.Value)));
    }

    private ITool Tool(string name) => tools.Single(t => t.Spec.Name == name);

    private Task<ToolOutcome> Run(string name, object args) => Tool(name).ExecuteAsync(Json.Args(args), CancellationToken.None);

    /// <summary>
    /// Three paragraphs; the first is split into three runs, with the split falling inside a word.
    /// </summary>
    private string Report()
    {
        var path = ws["تقرير.docx"];
        Docx(path, ["أرجو صرف ", "الموا", "د الآتية"], ["الفقرة الثانية"], ["الفقرة الثالثة"]);
        return path;
    }

    /// <summary>A plain .docx: one paragraph per array, one run per string.</summary>
    private static void Docx(string path, params string[][] paragraphs)
    {
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        // Preserve keeps the trailing space of "أرجو صرف ", so the paragraph's joined text reads
        // correctly.
        doc.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(runs =>
            new Paragraph(runs.Select(t => new Run(new Text(t) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }))))));
    }

    private static string[] Paras(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        // Empty paragraphs are dropped, so spacing paragraphs in generated letters do not affect
        // comparisons.
        return doc.MainDocumentPart!.Document!.Body!.Descendants<Paragraph>().Select(p => p.InnerText).Where(t => t.Length > 0).ToArray();
    }

    /// <summary>The rows of the letter's data table (the one with a heading row), or null.</summary>
    private static string[][]? Grid(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        // SingleOrDefault throws if more than one table has a heading row; tables without one,
        // such as a letterhead layout, are ignored.
        return doc.MainDocumentPart!.Document!.Body!.Descendants<Table>().SingleOrDefault(t => t.Descendants<TableHeader>().Any())?
            .Elements<TableRow>().Select(r => r.Elements<TableCell>().Select(c => c.InnerText).ToArray()).ToArray();
    }
}
