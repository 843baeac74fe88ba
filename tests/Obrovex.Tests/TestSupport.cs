/*
 * Shared helpers for the tests. A module initializer turns off WordWindows before any test runs.
 * FakeHttp answers requests from a queue of replies, records each request, and builds Gemini reply
 * JSON. FixedClock pins the time and the local offset. TempFolder gives each test its own folder,
 * and Json turns anonymous objects into tool arguments.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obrovex.Tools;

namespace Obrovex.Tests;

static class TestSetup
{
    /// <summary>Nothing can open Word or a file's program here.</summary>
    [ModuleInitializer]
    internal static void NoWindows() => WordWindows.ShowEnabled = false;
}

/// <summary>Plays Gemini or the account server: answers the queued replies in order and keeps every request.</summary>
sealed class FakeHttp : HttpMessageHandler
{
    /// <summary>
    /// Dequeue throws InvalidOperationException when more requests arrive than replies were queued,
    /// which fails the test.
    /// </summary>
    private readonly Queue<(HttpStatusCode Code, string Body)> replies = new();

    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    public FakeHttp Reply(string body, HttpStatusCode code = HttpStatusCode.OK)
    {
        replies.Enqueue((code, body));
        return this;
    }

    /// <summary>
    /// Parses the recorded body of the request at that index; it throws if that body is not JSON,
    /// for example an empty body.
    /// </summary>
    public JsonNode Sent(int index) => JsonNode.Parse(Requests[index].Body)!;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The request is recorded before the reply is taken, so even an unscripted request shows
        // up in Requests; a request with no content is stored as "".
        Requests.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        var (code, body) = replies.Dequeue();
        return new HttpResponseMessage(code) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    /// <summary>A Gemini reply holding these parts.</summary>
    public static string Parts(params JsonNode[] parts) => new JsonObject
    {
        ["candidates"] = new JsonArray(new JsonObject
        {
            ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(parts) }
        })
    }.ToJsonString();

    public static string Text(string text) => Parts(new JsonObject { ["text"] = text });

    public static string Call(string name, object args, string? id = null)
    {
        // The args are serialized to JSON, so new { } becomes {}; when id is null, no id key is
        // written.
        var call = new JsonObject { ["name"] = name, ["args"] = JsonSerializer.SerializeToNode(args) };
        if (id is not null) call["id"] = id;
        return Parts(new JsonObject { ["functionCall"] = call });
    }
}

sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Always returns the same instant, so time never advances during a test.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => now.ToUniversalTime();
    /// <summary>
    /// A custom zone with the given offset makes local time match it: 10:00 at +03:00 reads as
    /// 10:00 on any machine.
    /// </summary>
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.CreateCustomTimeZone("fixed", now.Offset, "fixed", "fixed");
}

/// <summary>A fresh folder under the system temp folder, deleted afterwards.</summary>
sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The folder is created when the object is constructed, under a unique name with this prefix.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("obrovex-").FullName;

    /// <summary>
    /// Only joins the name to the folder path; nothing is created.
    /// </summary>
    public string this[string name] => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

static class Json
{
    /// <summary>
    /// Gives a JsonElement shaped like tool arguments from any anonymous object.
    /// </summary>
    public static JsonElement Args(object args) => JsonSerializer.SerializeToElement(args);
}
