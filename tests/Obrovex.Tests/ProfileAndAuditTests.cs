/*
 * Tests for the profile store and the audit log. ProfileStore writes an EmployeeProfile into a
 * folder and a fresh store on that folder reads it back. An incomplete profile is rejected with
 * its first problem, and nothing is kept in memory or on disk. A truncated profile.json reads as
 * no profile. A form document is copied in, replaced by the next one, and removed. The audit tests
 * run the agent against scripted HTTP replies and then read the daily JSONL file it writes, or
 * point the log at a path where no folder can be made.
 */
using System.Text.Json.Nodes;
using Obrovex.Core.Agent;
using Obrovex.Core.Audit;
using Obrovex.Core.Profile;
using Obrovex.Core.Tools;
using Obrovex.Gemini;
using Obrovex.Tools;

namespace Obrovex.Tests;

public sealed class ProfileAndAuditTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, and
    /// Dispose deletes it afterwards.
    /// </summary>
    private readonly TempFolder ws = new();

    public void Dispose() => ws.Dispose();

    [Fact]
    public void SavedProfileLoadsBackInANewStore()
    {
        var profile = new EmployeeProfile("علي حسن", "آمر الفوج", "وزارة الدفاع", Sector.Military, "عقيد", "الفرقة الأولى", "الفوج الأول");

        new ProfileStore(ws["data"]).Save(profile);

        // A second store on the same folder proves the profile reached disk and was not only held
        // in memory; Assert.Equal relies on EmployeeProfile comparing by value.
        Assert.Equal(profile, new ProfileStore(ws["data"]).Current);
    }

    /// <summary>
    /// Each row fails a different check: empty name, a job title padded with spaces given as rank,
    /// missing title, then a whitespace-only ministry. StartsWith is used because the exception
    /// message may carry more text after the problem.
    /// </summary>
    [Theory]
    [InlineData("", "", "", null, "اكتب الاسم الكامل.")]
    [InlineData("علي", "", "", " موظف ", "«موظف» عنوان وظيفي مو رتبة")]
    [InlineData("علي", "", "", null, "اكتب العنوان الوظيفي أو المنصب.")]
    [InlineData("علي", "مدير", " ", "عقيد", "اكتب اسم الوزارة أو الجهة.")]
    public void IncompleteProfileIsRefusedWithItsFirstProblemAndNotStored(string name, string title, string ministry, string? rank, string problem)
    {
        var store = new ProfileStore(ws.Path);

        var ex = Assert.Throws<ArgumentException>(() => store.Save(new EmployeeProfile(name, title, ministry, Rank: rank)));

        Assert.StartsWith(problem, ex.Message);
        // A refused save must leave neither a Current profile nor a profile.json at the store
        // root.
        Assert.Null(store.Current);
        Assert.False(File.Exists(ws["profile.json"]));
    }

    [Fact]
    public void CorruptProfileGivesNoProfile()
    {
        // The JSON is cut off mid-value, so reading it must come back as null instead of throwing.
        File.WriteAllText(ws["profile.json"], """{"FullName": "علي", "Sector": """);

        Assert.Null(new ProfileStore(ws.Path).Current);
    }

    [Fact]
    public void FormIsSavedReplacedAndRemoved()
    {
        var store = new ProfileStore(ws["data"]);
        File.WriteAllText(ws["a.docx"], "a");
        File.WriteAllText(ws["b.docx"], "b");

        // The second SaveForm replaces the first form, and the stored content then reads "b".
        store.SaveForm(ws["a.docx"]);
        store.SaveForm(ws["b.docx"]);
        Assert.Equal("b", File.ReadAllText(store.FormPath));
        store.RemoveForm();
        // A second RemoveForm with nothing stored must not throw.
        store.RemoveForm();

        Assert.False(store.HasForm);
        // The source file survives removal, so the store keeps its own copy.
        Assert.True(File.Exists(ws["b.docx"]));
    }

    [Fact]
    public async Task AgentStepsLandInTheDailyAuditFile()
    {
        // Replies are used in order: first a call to an unknown tool, then get_datetime, then
        // plain text that ends the run.
        var gemini = new FakeHttp().Reply(FakeHttp.Call("no_such_tool", new { }, id: "c1"))
            .Reply(FakeHttp.Call("get_datetime", new { }, id: "c2")).Reply(FakeHttp.Text("الساعة عشرة."));
        var registry = new ToolRegistry(DefaultTools.Create(DefaultTools.UserFolders(ws.Path), new AppCatalog([]),
            new FixedClock(new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.FromHours(3))), ws["backups"]));
        var brain = new GeminiBrainSession(new GeminiClient(new HttpClient(gemini), () => "key"), "m", () => SystemPrompt.For(null, false), registry.Specs);
        var day = DateTime.Now;

        // Refuser answers every confirmation with no.
        await new AgentRunner(brain, registry, new Refuser(), new FileAuditLog(ws["logs"])).RunAsync("شكد الساعة", new Progress<AgentEvent>(), CancellationToken.None);

        var file = Assert.Single(Directory.GetFiles(ws["logs"]));
        Assert.Contains(Path.GetFileName(file), new[] { $"audit-{day:yyyyMMdd}.jsonl", $"audit-{DateTime.Now:yyyyMMdd}.jsonl" });
        var lines = File.ReadAllLines(file).Select(l => JsonNode.Parse(l)!).ToList();
        // Only the two tool steps are logged, in call order; the closing text adds no line.
        Assert.Equal([("no_such_tool", "unknown_tool"), ("get_datetime", "ok")], lines.Select(l => ((string)l["tool"]!, (string)l["status"]!)));
        // DateTimeOffset.Parse throws on a bad time, which fails the test.
        Assert.All(lines, l => DateTimeOffset.Parse((string)l["time"]!));
    }

    [Fact]
    public void AuditWriteFailureNeverStopsTheApp()
    {
        // A file named logs blocks the log folder from being created; Record must swallow the
        // failure and leave that file empty.
        File.WriteAllText(ws["logs"], "");

        new FileAuditLog(ws["logs"]).Record("get_datetime", "ok");

        Assert.Equal("", File.ReadAllText(ws["logs"]));
    }

    private sealed class Refuser : IConfirmer
    {
        public Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken ct) => Task.FromResult(false);
    }
}
