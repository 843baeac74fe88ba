using System.Text.Json.Nodes;

namespace Obrovex.Core.Tools
{
    /// <summary>Builds the JSON schema of a tool's arguments, as Gemini's functionDeclarations take it.</summary>
    public static class Schema
    {
        /// <summary>
        /// Each property is added as a copy: a JsonObject can have only one parent, and the same
        /// property objects are shared by more than one tool.
        /// </summary>
        public static JsonObject Object((string, JsonObject)[] properties, params string[] required)
        {
            var props = new JsonObject();
            foreach (var (name, schema) in properties)
                props[name] = schema.DeepClone();
            return new JsonObject
            {
                ["type"] = "object",
                ["properties"] = props,
                ["required"] = new JsonArray(required.Select(r => (JsonNode?)r).ToArray()),
            };
        }

        /// <summary>Values, when given, are the only ones allowed.</summary>
        public static JsonObject String(string description, params string[] values)
        {
            var schema = Simple("string", description);
            if (values.Length > 0)
                schema["enum"] = new JsonArray(values.Select(v => (JsonNode?)v).ToArray());
            return schema;
        }

        public static JsonObject Array(string description, JsonObject items)
        {
            var schema = Simple("array", description);
            schema["items"] = items;
            return schema;
        }

        public static JsonObject Boolean(string description) => Simple("boolean", description);

        public static JsonObject Integer(string description) => Simple("integer", description);

        public static JsonObject Empty() => new() { ["type"] = "object", ["properties"] = new JsonObject() };

        private static JsonObject Simple(string type, string description) =>
            new() { ["type"] = type, ["description"] = description };
    }
}
