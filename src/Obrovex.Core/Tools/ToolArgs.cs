using System.Text.Json;

namespace Obrovex.Core.Tools
{
    /// <summary>
    /// Readers over a call's arguments. The model may send anything, a non-object included, so a
    /// missing argument reads as absent and a wrong one throws <see cref="ToolArgumentException"/>.
    /// </summary>
    public static class ToolArgs
    {
        public static string RequiredString(JsonElement args, string name)
        {
            var value = OptionalString(args, name);
            if (string.IsNullOrWhiteSpace(value))
                throw new ToolArgumentException($"ناقص «{name}»: لازم ترسله نص مو فارغ.");
            return value;
        }

        /// <summary>Null when absent or null. A number or a true/false is taken as its raw text.</summary>
        public static string? OptionalString(JsonElement args, string name) => Get(args, name) switch
        {
            null => null,
            { ValueKind: JsonValueKind.String } v => v.GetString(),
            { ValueKind: JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False } v => v.GetRawText(),
            _ => throw new ToolArgumentException($"«{name}» لازم يكون نص."),
        };

        public static bool? OptionalBool(JsonElement args, string name) => Get(args, name) switch
        {
            null => null,
            { ValueKind: JsonValueKind.True } => true,
            { ValueKind: JsonValueKind.False } => false,
            _ => throw new ToolArgumentException($"«{name}» لازم يكون true أو false."),
        };

        public static int? OptionalInt(JsonElement args, string name, int min, int max)
        {
            if (Get(args, name) is not { } v) return null;
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n) || n < min || n > max)
                throw new ToolArgumentException($"«{name}» لازم يكون رقم صحيح من {min} إلى {max}.");
            return n;
        }

        /// <summary>The argument, or null when args is not an object, lacks it, or holds JSON null.</summary>
        private static JsonElement? Get(JsonElement args, string name) =>
            args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
                ? v
                : null;
    }
}
