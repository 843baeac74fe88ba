namespace Obrovex.Core.Tools
{
    /// <summary>
    /// What a tool hands back to the model. AsksUser ends the request with Message as the
    /// question; IsUntrustedContent marks Message as outside text (a file, a screen), which is
    /// sent to the model as data only and never shown as a step.
    /// </summary>
    public sealed record ToolOutcome(bool Success, string Message, bool AsksUser = false, bool IsUntrustedContent = false)
    {
        public static ToolOutcome Ok(string message) => new(true, message);
        public static ToolOutcome Fail(string message) => new(false, message);
        /// <summary>Nothing was done: the employee has to answer first.</summary>
        public static ToolOutcome Ask(string question) => new(false, question, AsksUser: true);
        public static ToolOutcome Content(string text) => new(true, text, IsUntrustedContent: true);
    }
}
