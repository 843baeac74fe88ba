using System.IO;
using System.Text.Json;

namespace Obrovex.App;

/// <summary>إعدادات سند. ما تحتوي المفتاح أبداً — المفتاح متغير بيئة بس.</summary>
public sealed record ObrovexSettings(
    string AgentModel = "gemini-flash-lite-latest",
    string SpeechModel = "gemini-flash-lite-latest",
    string TtsModel = "gemini-3.8-flash-lite-tts",
    string TtsVoice = "Kore",
    bool SpeakReplies = true,
    /// <summary>مجلد الشغل. فارغ = المستندات\سند.</summary>
    string? Workspace = null,
    /// <summary>عنوان خادم سند. المستخدم العادي ما يحتاج يعرف هالشي.</summary>
    string? ServerUrl = null)
{
    /// <summary>العنوان الافتراضي لخدمة سند.</summary>
    public const string DefaultServer = "https://service.example/";

    /// <summary>عنوان الخدمة. OBROVEX_SERVER بيه للي يريد خادم مختلف أو خادمه الخاص.</summary>
    public Uri Server
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("OBROVEX_SERVER") ?? ServerUrl ?? DefaultServer;
            return new Uri(raw.EndsWith('/') ? raw : raw + "/");
        }
    }

    /// <summary>وضع المطور: يكالم جيمني بالمفتاح بدون المرور بالخادم.
    /// يشتغل بس إذا OBROVEX_DIRECT=1 والمفتاح موجود.</summary>
    public static bool Direct =>
        Environment.GetEnvironmentVariable("OBROVEX_DIRECT") == "1" && ReadApiKey() is not null;

    /// <summary>متغير بيئة يحمل مفتاح جيمني. ما يُحفظ بملف.</summary>
    public const string KeyVariable = "GEMINI_API_KEY";

    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrovex");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string ResolvedWorkspace => Workspace
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "سند");

    /// <summary>يقرا الإعدادات من الملف، وإذا ما موجود يكتب الافتراضي.</summary>
    public static ObrovexSettings LoadOrCreate()
    {
        var path = Path.Combine(DataFolder, "settings.json");
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<ObrovexSettings>(File.ReadAllText(path)) ?? new ObrovexSettings();
            Directory.CreateDirectory(DataFolder);
            var defaults = new ObrovexSettings();
            File.WriteAllText(path, JsonSerializer.Serialize(defaults, Options));
            return defaults;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning("Settings not loaded, using defaults: " + ex.Message);
            return new ObrovexSettings();
        }
    }

    /// <summary>مفتاح جيمني من متغير البيئة.</summary>
    public static string? ReadApiKey() =>
        Environment.GetEnvironmentVariable(KeyVariable)
        ?? Environment.GetEnvironmentVariable(KeyVariable, EnvironmentVariableTarget.User);
}
