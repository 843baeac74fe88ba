using System.Text.Json;
using Obrovex.Core.Agent;
using Obrovex.Core.Audit;
using Obrovex.Core.Brain;
using Obrovex.Core.Tools;
using Obrovex.Gemini;
using Obrovex.Tools;

namespace Obrovex.Tests;

public sealed class AgentTests : IDisposable
{
    private readonly TempFolder ws = new();
    private readonly Audit audit = new();
    private readonly Steps steps = new();
    private readonly ToolRegistry registry;

    public AgentTests()
    {
        registry = new ToolRegistry(DefaultTools.Create(DefaultTools.UserFolders(ws.Path), new AppCatalog([]),
            TimeProvider.System, ws["backups"]));
    }

    public void Dispose() => ws.Dispose();

    [Fact]
    public async Task ChatRequestRunsTheToolGeminiPicksAndReturnsItsAnswer()
    {
        var gemini = new FakeHttp()
            .Reply(FakeHttp.Call("create_folder", new { path = "تقارير" }, id: "c1"))
            .Reply(FakeHttp.Text("سويت مجلد التقارير."));
        var client = new GeminiClient(new HttpClient(gemini), () => "key");
        var brain = new GeminiBrainSession(client, "model", () => SystemPrompt.For(null, false), registry.Specs);
        var runner = new AgentRunner(brain, registry, new Confirmer(true), audit);

        var result = await runner.RunAsync("سوّي مجلد تقارير", steps, CancellationToken.None);

        Assert.Equal("سويت مجلد التقارير.", result.Reply);
        Assert.True(Directory.Exists(ws["تقارير"]));
        Assert.Contains(gemini.Sent(0)["tools"]![0]!["functionDeclarations"]!.AsArray(), f => (string?)f!["name"] == "create_folder");
        var answer = gemini.Sent(1)["contents"]!.AsArray().Last()!["parts"]![0]!["functionResponse"]!;
        Assert.Equal("create_folder", (string?)answer["name"]);
        Assert.Equal("c1", (string?)answer["id"]);
        Assert.True((bool)answer["response"]!["success"]!);
        Assert.Equal([AgentEventKind.ToolStarted, AgentEventKind.ToolSucceeded], steps.Kinds);
        Assert.Equal(("create_folder", "ok"), audit.Lines.Single());
    }

    [Fact]
    public async Task RefusedSensitiveToolNeverRuns()
    {
        File.WriteAllText(ws["old.txt"], "x");
        var confirmer = new Confirmer(false);
        var brain = new ScriptedBrain(Call("recycle_file", new { path = ws["old.txt"] }), Reply("ما حذفته."));

        await new AgentRunner(brain, registry, confirmer, audit).RunAsync("احذف", steps, CancellationToken.None);

        Assert.True(File.Exists(ws["old.txt"]));
        Assert.Equal(1, confirmer.Asked);
        Assert.Equal([AgentEventKind.ToolRejected], steps.Kinds);
        Assert.Equal(("recycle_file", "rejected"), audit.Lines.Single());
        Assert.False(brain.Sent.Single().Outcome.Success);
    }

    [Fact]
    public async Task BadArgumentsFailBeforeTheEmployeeIsAsked()
    {
        var confirmer = new Confirmer(true);
        var brain = new ScriptedBrain(Call("recycle_file", new { path = "/etc/passwd" }), Reply("ما اكدر."));

        await new AgentRunner(brain, registry, confirmer, audit).RunAsync("احذف", steps, CancellationToken.None);

        Assert.Equal(0, confirmer.Asked);
        Assert.Equal(("recycle_file", "bad_arguments"), audit.Lines.Single());
        Assert.Contains("سند ما يلمس أي شي بره", brain.Sent.Single().Outcome.Message);
    }

    [Fact]
    public async Task ToolQuestionEndsTheRunAsTheReply()
    {
        var brain = new ScriptedBrain(Call("word_create_letter", new { file_name = "اجازة", body = "أرجو منحي إجازة اعتيادية." }));

        var result = await new AgentRunner(brain, registry, new Confirmer(true), audit).RunAsync("اكتب طلب اجازة", steps, CancellationToken.None);

        Assert.Equal("حتى أكتب كتاب الإجازة: شكد مدتها، ومن أي تاريخ تبدي؟", result.Reply);
        Assert.Equal(result.Reply, brain.Recorded);
        Assert.Empty(brain.Sent);
        Assert.Empty(Directory.GetFiles(ws.Path));
    }

    [Fact]
    public async Task StepLimitAndUnknownToolEndWithoutAnswer()
    {
        var brain = new ScriptedBrain(Call("no_such_tool", new { }), Call("get_datetime", new { }), Call("get_datetime", new { }));

        var result = await new AgentRunner(brain, registry, new Confirmer(true), audit, maxSteps: 2).RunAsync("x", steps, CancellationToken.None);

        Assert.Equal(AgentRunner.StepLimitReply, result.Reply);
        Assert.True(result.HitStepLimit);
        Assert.Equal([("no_such_tool", "unknown_tool"), ("get_datetime", "ok")], audit.Lines);
        Assert.Contains("لا توجد أداة باسم no_such_tool", brain.Sent[0].Outcome.Message);
    }

    [Fact]
    public async Task AnswerAfterTheLastAllowedStepIsTheReply()
    {
        var brain = new ScriptedBrain(Call("get_datetime", new { }), Call("get_datetime", new { }), Reply("الساعة عشرة."));

        var result = await new AgentRunner(brain, registry, new Confirmer(true), audit, maxSteps: 2).RunAsync("x", steps, CancellationToken.None);

        Assert.Equal(("الساعة عشرة.", false), (result.Reply, result.HitStepLimit));
    }

    private static BrainReply Reply(string text) => new(text, []);

    private static BrainReply Call(string name, object args) =>
        new("", [new ToolCall("id-" + name, name, Json.Args(args))]);

    private sealed class ScriptedBrain(params BrainReply[] replies) : IBrainSession
    {
        private readonly Queue<BrainReply> replies = new(replies);
        public List<ToolResultMessage> Sent { get; } = [];
        public string? Recorded { get; private set; }

        public Task<BrainReply> SendUserTextAsync(string text, CancellationToken ct) => Task.FromResult(replies.Dequeue());

        public Task<BrainReply> SendToolResultsAsync(IReadOnlyList<ToolResultMessage> results, CancellationToken ct)
        {
            Sent.AddRange(results);
            return Task.FromResult(replies.Dequeue());
        }

        public void RecordToolResults(IReadOnlyList<ToolResultMessage> results, string reply) => Recorded = reply;
        public void Reset() { }
    }

    private sealed class Confirmer(bool answer) : IConfirmer
    {
        public int Asked { get; private set; }

        public Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken ct)
        {
            Asked++;
            return Task.FromResult(answer);
        }
    }

    private sealed class Audit : IAuditLog
    {
        public List<(string, string)> Lines { get; } = [];
        public void Record(string toolName, string status) => Lines.Add((toolName, status));
    }

    private sealed class Steps : IProgress<AgentEvent>
    {
        public List<AgentEventKind> Kinds { get; } = [];
        public void Report(AgentEvent value) => Kinds.Add(value.Kind);
    }
}
