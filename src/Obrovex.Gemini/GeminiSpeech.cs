/*
 * Provides speech-to-text and text-to-speech through GeminiClient.GenerateAsync, and both classes
 * keep the client and model given at construction. Transcription sends the WAV as base64 inline
 * data after a fixed Arabic instruction at temperature 0, then joins the non-thought text parts of
 * the first candidate. Synthesis asks for an AUDIO response with a prebuilt voice and returns the
 * first inline data part as bytes. Its sample rate is read from the part's mime type.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Obrovex.Core.Brain;
using Obrovex.Core.Speech;
namespace Obrovex.Gemini;
public sealed class GeminiSpeechToText : ISpeechToText
{
    private GeminiClient client;
    private string model;
    /// <summary>
    /// Sent as the first part, ahead of the audio, in every transcription request.
    /// </summary>
    private const string Prompt = "فرّغ هذا التسجيل الصوتي حرفياً كما قيل، باللهجة العراقية أو أي لهجة عربية، بدون تصحيح أو ترجمة أو شرح. اكتب أسماء البرامج والملفات الأجنبية كما تُلفظ أو بحروفها الإنكليزية. أعد النص فقط. إذا لم يكن في التسجيل كلام واضح فأعد نصاً فارغاً.";
    public GeminiSpeechToText(GeminiClient client, string model)
    {
        this.client = client;
        this.model = model;
    }
    public async Task<string> TranscribeWavAsync(byte[] wav, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["contents"] = new JsonArray(new JsonObject
            {
                ["role"] = "user",
                ["parts"] = new JsonArray(
                    new JsonObject { ["text"] = Prompt },
                    new JsonObject
                    {
                        ["inlineData"] = new JsonObject
                        {
                            ["mimeType"] = "audio/wav",
                            ["data"] = Convert.ToBase64String(wav)
                        }
                    })
            }),
            ["generationConfig"] = new JsonObject { ["temperature"] = 0 }
        };
        // Errors surface as the BrainException that GenerateAsync throws; nothing is caught here.
        var root = await client.GenerateAsync(model, body, ct);
        // Only the first candidate is read; a missing path yields an empty array, so the method
        // returns "".
        var parts =
            root["candidates"]?[0]?["content"]?["parts"]?.AsArray()
            ?? [];
        // Parts flagged thought:true are skipped. Whitespace is trimmed, then any run of straight
        // quotes or guillemets, then whitespace again, so ` "open notes" ` becomes `open notes`.
        return string.Concat(parts
            .Where(p => p?["thought"]?.GetValue<bool>() != true)
            .Select(p => p?["text"]?.GetValue<string>() ?? "")).Trim().Trim('"', '«', '»')
            .Trim();
    }
}
public sealed partial class GeminiTextToSpeech : ITextToSpeech
{
    private GeminiClient client;
    private string model;
    private string voice;
    /// <summary>
    /// Raw PCM16 mono — Gemini's default rate when a response omits one from its mime type.
    /// </summary>
    public const int DefaultSampleRate = 24000;
    public GeminiTextToSpeech(GeminiClient client, string model, string voice)
    {
        this.client = client;
        this.model = model;
        this.voice = voice;
    }
    public async Task<SpeechAudio> SynthesizeAsync(string text, CancellationToken ct)
    {
        // The text goes as a single user part; responseModalities AUDIO asks for audio, spoken in
        // the configured voice.
        var body = new JsonObject
        {
            ["contents"] = new JsonArray(new JsonObject
            {
                ["role"] = "user",
                ["parts"] = new JsonArray(new JsonObject { ["text"] = text })
            }),
            ["generationConfig"] = new JsonObject
            {
                ["responseModalities"] = new JsonArray("AUDIO"),
                ["speechConfig"] = new JsonObject
                {
                    ["voiceConfig"] = new JsonObject
                    {
                        ["prebuiltVoiceConfig"] = new JsonObject { ["voiceName"] = voice }
                    }
                }
            }
        };
        var root = await client.GenerateAsync(model, body, ct);
        // The first part carrying inlineData is taken; if there are no parts or none has
        // inlineData, the result is null and the next check throws.
        var audio =
            root["candidates"]?[0]?["content"]?["parts"]?.AsArray()
            .Select(p => p?["inlineData"])
            .FirstOrDefault(d => d != null);
        if(audio is null)
        {
            throw new BrainException("ما وصل صوت من خدمة النطق.");
        }
        var mime = audio["mimeType"]?.GetValue<string>() ?? "";
        // A part without data throws the same message as a missing part.
        var data = audio["data"]?.GetValue<string>()
                    ?? throw new BrainException("ما وصل صوت من خدمة النطق.");
        // The decoded bytes are returned as-is, paired with the rate parsed from the mime type.
        return new SpeechAudio(Convert.FromBase64String(data), ParseRate(mime));
    }

    // Gemini reports the raw PCM format as e.g. audio/L16;codec=pcm;rate=24000.
    // Guessing the rate makes the voice slow or fast, so trust the header when present.
    internal static int ParseRate(string mime)
    {
        // "audio/L16;codec=pcm;rate=24000" gives 24000. An empty mime, one without rate=, or
        // digits too large for int such as rate=99999999999 all give DefaultSampleRate.
        var m = RateRegex().Match(mime);
        return !m.Success || !int.TryParse(m.Groups[1].Value, out var rate) ? DefaultSampleRate : rate;
    }

    /// <summary>
    /// Only the first match is used, and group 1 holds its digits.
    /// </summary>
    [GeneratedRegex("rate=(\\d+)")]
    private static partial Regex RateRegex();
}
