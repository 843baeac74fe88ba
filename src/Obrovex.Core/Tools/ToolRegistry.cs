namespace Obrovex.Core.Tools
{
    /// <summary>The tools the agent may call, in the order they are declared to the model.</summary>
    public sealed class ToolRegistry
    {
        private readonly IReadOnlyList<ITool> tools;

        public ToolRegistry(IReadOnlyList<ITool> tools)
        {
            this.tools = tools;
        }

        public IReadOnlyList<ToolSpec> Specs => tools.Select(t => t.Spec).ToList();

        /// <summary>The tool with this exact name, or null.</summary>
        public ITool? Find(string name) => tools.FirstOrDefault(t => t.Spec.Name == name);
    }
}
