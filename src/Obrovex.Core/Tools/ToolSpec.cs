using System.Text.Json.Nodes;

namespace Obrovex.Core.Tools
{
    /// <summary>
    /// What the model is told about a tool: its name, what it does, the JSON schema of its
    /// arguments (sent as <see cref="Parameters"/>), and how risky it is to run.
    /// </summary>
    public sealed class ToolSpec(string Name, string Description, RiskLevel Risk, JsonObject Schema)
    {
        public string Name { get; } = Name;
        public string Description { get; } = Description;
        public RiskLevel Risk { get; } = Risk;
        public JsonObject Parameters { get; } = Schema;
    }
}
