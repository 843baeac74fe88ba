/*
 * Holds the model conversation: user text or tool results go in, replies with tool calls come out.
 */
namespace Obrovex.Core.Brain
{
    public interface IBrainSession
    {
        Task<BrainReply> SendUserTextAsync(string text, CancellationToken ct);
        Task<BrainReply> SendToolResultsAsync(IReadOnlyList<ToolResultMessage> results, CancellationToken ct);
        /// <summary>
        /// Stores results and the questions text without another model round trip.
        /// </summary>
        void RecordToolResults(IReadOnlyList<ToolResultMessage> results, string reply);
        void Reset();
    }
}
