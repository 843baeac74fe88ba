/*
 * AgentRunner reads Spec.Risk and calls DescribeForConfirmation only for Sensitive tools, before
 * ExecuteAsync.
 */
using System.Text.Json;

namespace Obrovex.Core.Tools
{
    public interface ITool
    {
        ToolSpec Spec { get; }
        string DescribeForConfirmation(JsonElement args);
        Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct);
    }
}
