/*
 * Messages exchanged with the model: a reply holds text and requested tool calls, and each result
 * pairs a call with its outcome.
 */
using System.Text.Json;
using Obrovex.Core.Tools;

namespace Obrovex.Core.Brain;

public record ToolCall(string Id, string Name, JsonElement Args);
public record ToolResultMessage(ToolCall Call, ToolOutcome Outcome);
public record BrainReply(string Text, IReadOnlyList<ToolCall> Calls);

public sealed class BrainException : Exception
{
    public bool SignInRequired { get; }

    /// <summary>
    /// The message is meant for the user, and signInRequired separates authentication failures from
    /// other errors.
    /// </summary>
    public BrainException(string userMessage, Exception? inner = null, bool signInRequired = false)
        : base(userMessage, inner)
    {
        SignInRequired = signInRequired;
    }
}
