using Obrovex.Core.Audit;
using Obrovex.Core.Brain;
using Obrovex.Core.Tools;

namespace Obrovex.Core.Agent;

/// <summary>يوافق المستخدم صراحة على عمل حسّاس قبل تنفيذه.</summary>
public interface IConfirmer
{
    /// <summary>
    /// يعيد true فقط إذا وافق المستخدم صراحة. أي فشل أو إلغاء أو تجاهل يجب أن يعيد false
    /// — لا تنفيذ صامت أبداً (مبدأ "المستخدم يبقى في القيادة").
    /// </summary>
    Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken ct);
}

/// <summary>
/// حلقة الوكيل: الدماغ يقرر الأداة، هذه الحلقة تنفّذها — الأدوات الحساسة بعد موافقة المستخدم.
/// • الحلقة تنتهي عند حد خطوات بجواب موحّد.
/// • إن احتاجت أداة كلام المستخدم يُنهى الطلب وتُعاد أسئلتها.
/// </summary>
public sealed class AgentRunner
{
    private IBrainSession brain;
    private ToolRegistry registry;
    private IConfirmer confirmer;
    private IAuditLog audit;
    private int maxSteps;

    /// <summary>الجواب الموحّد عند بلوغ حد الخطوات.</summary>
    public const string StepLimitReply = "وقفت لأن الطلب احتاج خطوات أكثر من المسموح. قسّمه لطلبات أصغر.";

    public AgentRunner(IBrainSession brain, ToolRegistry registry, IConfirmer confirmer, IAuditLog audit, int maxSteps = 8)
    {
        this.brain = brain;
        this.registry = registry;
        this.confirmer = confirmer;
        this.audit = audit;
        this.maxSteps = maxSteps;
    }

    public async Task<AgentResult> RunAsync(string userText, IProgress<AgentEvent> progress, CancellationToken ct)
    {
        BrainReply reply = await brain.SendUserTextAsync(userText, ct);
        // Each pass runs one reply's tool calls. If maxSteps is zero or less, the loop never runs.
        for (int step = 0; step < maxSteps; step++)
        {
            // No tool calls means the model answered. The trimmed text ends the run, and the
            // result is not flagged as the step limit.
            if (reply.Calls.Count == 0)
            {
                return new AgentResult(reply.Text.Trim(), false);
            }

            List<ToolResultMessage> results = new List<ToolResultMessage>(reply.Calls.Count);
            foreach (ToolCall call in reply.Calls)
            {
                // This check runs before each call, so later calls in the same reply never start
                // once cancelled.
                ct.ThrowIfCancellationRequested();
                ToolOutcome outcome = await RunToolAsync(call, progress, ct);
                results.Add(new ToolResultMessage(call, outcome));
            }

            // أداة احتاجت كلام المستخدم: يُنهى الطلب هنا وتُعاد أسئلتها بلا تكرار.
            List<string> questions = results
                .Where(r => r.Outcome.AsksUser)
                .Select(r => r.Outcome.Message)
                .Distinct()
                .ToList();
            if (questions.Count > 0)
            {
                string ask = string.Join(" ", questions);
                // The results are recorded rather than sent, so the brain gives no further reply,
                // and the joined questions become the answer.
                brain.RecordToolResults(results, ask);
                return new AgentResult(ask, false);
            }

            reply = await brain.SendToolResultsAsync(results, ct);
        }

        // The reply after the last allowed step is still the answer when it has no calls.
        return reply.Calls.Count == 0 ? new AgentResult(reply.Text.Trim(), false) : new AgentResult(StepLimitReply, true);
    }

    private async Task<ToolOutcome> RunToolAsync(ToolCall call, IProgress<AgentEvent> progress, CancellationToken ct)
    {
        ITool? tool = registry.Find(call.Name);
        if (tool is null)
        {
            audit.Record(call.Name, "unknown_tool");
            return ToolOutcome.Fail("لا توجد أداة باسم " + call.Name + ".");
        }

        // Only Sensitive tools are confirmed. The arguments are described first, so bad arguments
        // fail before the user is asked.
        if (tool.Spec.Risk == RiskLevel.Sensitive)
        {
            string details;
            try
            {
                details = tool.DescribeForConfirmation(call.Args);
            }
            catch (ToolArgumentException ex)
            {
                audit.Record(call.Name, "bad_arguments");
                return ToolOutcome.Fail(ex.Message);
            }

            // A rejected tool reports ToolRejected and never reports ToolStarted or ToolFailed.
            if (!await confirmer.ConfirmAsync(new ConfirmationRequest(call.Name, details), ct))
            {
                audit.Record(call.Name, "rejected");
                progress?.Report(new AgentEvent(AgentEventKind.ToolRejected, call.Name, details));
                return ToolOutcome.Fail("المستخدم لم يوافق، فلم يُنفَّذ شيء. لا تعِد المحاولة إلا إذا طلب ذلك.");
            }
        }

        progress?.Report(new AgentEvent(AgentEventKind.ToolStarted, call.Name, ""));

        ToolOutcome result;
        try
        {
            result = await tool.ExecuteAsync(call.Args, ct);
        }
        catch (ToolArgumentException ex)
        {
            result = ToolOutcome.Fail(ex.Message);
        }
        catch (OperationCanceledException)
        {
            audit.Record(call.Name, "cancelled");
            throw;
        }
        catch (Exception ex)
        {
            result = ToolOutcome.Fail("تعذّر التنفيذ: " + ex.Message);
        }

        audit.Record(call.Name, result.Success ? "ok" : "failed");
        AgentEventKind kind = result.Success ? AgentEventKind.ToolSucceeded : AgentEventKind.ToolFailed;
        // Untrusted content is kept out of the progress event, but the model still receives the
        // full message through the result.
        progress?.Report(new AgentEvent(kind, call.Name, result.IsUntrustedContent ? "" : result.Message));
        return result;
    }
}
