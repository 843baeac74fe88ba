/*
 * Data shapes for an agent run: progress events tagged by kind, confirmation requests, and a final
 * reply that flags a step-limit stop.
 */
namespace Obrovex.Core.Agent;

public record ConfirmationRequest(string ToolName, string Details);
public record AgentEvent(AgentEventKind Kind, string? ToolName, string Text);

public enum AgentEventKind
{
    Thinking,
    ToolStarted,
    ToolFinished,
    NeedConfirmation,
    ToolSucceeded,
    ToolFailed,
    ToolRejected,
}

public record AgentResult(string Reply, bool HitStepLimit);
