namespace Obrovex.Core.Tools
{
    /// <summary>
    /// Bad or missing arguments. The message is Arabic and goes back to the model as the failure.
    /// </summary>
    public sealed class ToolArgumentException(string message) : Exception(message);
}
