/*
 * Sends Gemini generateContent and model-list requests, either straight to Google's API with an
 * API key header or, when built through ViaServer, to a relay server with a bearer token and a
 * turn id header. One Func<string> supplies the key or the session token, depending on which
 * constructor built the instance, and a null `server` selects the direct path everywhere.
 * GenerateAsync retries once on a transient status and then turns the failure into a
 * BrainException with an Arabic message, built by ServerError for the relay or MessageFor for the
 * direct path. TurnId only changes when NewTurn is called, so callers call it at the start of each
 * reasoning pass.
 */
namespace Obrovex.Gemini;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Obrovex.Core.Brain;
/// <summary>A direct client for the Gemini developer API, or a relay through the Obrovex server.</summary>
public sealed class GeminiClient
  {
    public const string BaseUrl = "https://generativelanguage.googleapis.com/v1beta/";
    private readonly HttpClient http;
    private readonly Func<string> apiKeyProvider;
    /// <summary>When set, requests go to the Obrovex server instead of Google — no key on this machine.</summary>
    private readonly Uri? server;
    /// <summary>Stays the same across one reasoning pass so the server's spend ceiling counts it once.</summary>
    public string TurnId { get; private set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// This constructor leaves `server` null, so the instance talks directly to Google and the
    /// provider must return an API key.
    /// </summary>
    public GeminiClient(HttpClient http, Func<string> apiKeyProvider)
      {
        this.http = http;
        this.apiKeyProvider = apiKeyProvider;
      }
    /// <summary>Route requests through the Obrovex server. <paramref name="tokenProvider"/> is the session token.</summary>
    private GeminiClient(HttpClient http, Uri server, Func<string> tokenProvider)
      {
        this.http = http;
        this.server = server;
        // The session token provider is stored in the API key field, so RequireToken and
        // RequireKey both read it, and HasKey reports whether a token is present on this path.
        this.apiKeyProvider = tokenProvider;
      }
    public static GeminiClient ViaServer(HttpClient http, Uri server, Func<string> tokenProvider) =>
      new(http, server, tokenProvider);
    public bool ThroughServer => server is not null;
    /// <summary>
    /// The provider is called on every read, so the result follows the current key or token rather
    /// than the one present at construction.
    /// </summary>
    public bool HasKey => !string.IsNullOrWhiteSpace(apiKeyProvider());
    /// <summary>Call once per reasoning pass. Tool-call rounds within the pass count as one request.</summary>
    public void NewTurn() => TurnId = Guid.NewGuid().ToString();
    public async Task<JsonNode> GenerateAsync(string model, JsonObject body, CancellationToken ct)
      {
        var url = server is null
          ? BaseUrl + "models/" + Uri.EscapeDataString(model) + ":generateContent"
          : new Uri(server, "api/model/generate").ToString();
        // The loop has no exit test and ends only by return or throw; retrying requires attempt ==
        // 1, so at most two requests are sent.
        for(var attempt = 1; ; attempt++)
          {
            // A fresh request is built each attempt because HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = server is null
              ? JsonContent.Create(body)
              : JsonContent.Create(new JsonObject { ["model"] = model, ["request"] = body.DeepClone() });
            if(server is null)
              request.Headers.Add("x-goog-api-key", RequireKey());
            else
              {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireToken());
                request.Headers.Add("X-Obrovex-Turn", TurnId);
              }
            HttpResponseMessage response;
            try
              {
                // Only HttpRequestException becomes a connection BrainException; cancellation
                // exceptions pass through unchanged.
                response = await http.SendAsync(request, ct);
              }
            catch(HttpRequestException ex)
              {
                throw new BrainException("ما أكدر أوصل للإنترنت. تأكد من الاتصال.", ex);
              }
            // The response is disposed on every path, including before a retry.
            using(response)
              {
                if(response.IsSuccessStatusCode)
                  {
                    // A body that is the JSON literal null also becomes a BrainException.
                    return await response.Content.ReadFromJsonAsync<JsonNode>(ct)
                      ?? throw new BrainException("وصل رد فارغ من الخدمة.");
                  }
                // One quick retry for momentary rate limits or server hiccups.
                // The obrovex endpoint answers 429 only with its own per-account cap, which a retry won't clear.
                if(attempt == 1 && IsTransient(response.StatusCode)
                   && (server is null || response.StatusCode != HttpStatusCode.TooManyRequests))
                  {
                    // Example: a direct 429 on the first attempt waits 1.5 s and sends again, and
                    // a second 429 falls through to MessageFor; through the server a 503 is
                    // retried but a 429 is not. Cancelling during the wait throws from Task.Delay.
                    await Task.Delay(RetryDelay, ct);
                    continue;
                  }
                // The error body is read as text so that either error mapper can inspect it.
                var detail = await response.Content.ReadAsStringAsync(ct);
                if(server is not null)
                  {
                    // Relay errors use the server's JSON shape rather than Gemini's status
                    // mapping.
                    throw ServerError(response.StatusCode, detail);
                  }
                // MessageFor matches arms top-down: a 400 whose body mentions "API key" gets the
                // bad-key message, other 400s fall to the generic text with the numeric code, and
                // any status of 500 or above gets the service-down text.
                throw new BrainException(MessageFor(response.StatusCode, detail));
              }
          }
      }
    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct)
      {
        if(server is not null)
          {
            throw new InvalidOperationException("Listing models needs a direct key.");
          }
        // One GET with pageSize=200; only that response is read.
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "models?pageSize=200");
        request.Headers.Add("x-goog-api-key", RequireKey());
        using var response = await http.SendAsync(request, ct);
        if(!response.IsSuccessStatusCode)
          {
            var detail = await response.Content.ReadAsStringAsync(ct);
            throw new BrainException(MessageFor(response.StatusCode, detail));
          }
        var root = await response.Content.ReadFromJsonAsync<JsonNode>(ct);
        // Each name loses its "models/" prefix, so "models/gemini-x" becomes "gemini-x". Entries
        // without a name become "" and are dropped, and a missing models array gives an empty
        // list.
        return root?["models"]?.AsArray()
                  .Select(m => m?["name"]?.GetValue<string>()?.Replace("models/", "") ?? "")
                  .Where(n => n.Length > 0)
                  .ToList()
               ?? [];
      }
    private string RequireToken()
      {
        var token = apiKeyProvider();
        if(string.IsNullOrWhiteSpace(token))
          {
            // signInRequired marks this as a login problem rather than a settings one.
            throw new BrainException("سجّل دخولك بحساب سند حتى أشتغل.", signInRequired: true);
          }
        return token.Trim();
      }
    /// <summary>
    /// The single pause before the one retry in GenerateAsync.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1.5);
    /// <summary>The obrovex server speaks its own error shape — {"message":"…","retryAfterSeconds":N}.</summary>
    private static BrainException ServerError(HttpStatusCode code, string detail)
      {
        // A body that is not valid JSON is swallowed, leaving message null. The fallback then
        // depends on status: 500 or above gives the server-down text, anything else the generic
        // text with the code, for example 403. Only a 401 sets signInRequired.
        string? message = null;
        try
          {
            message = JsonNode.Parse(detail)?["message"]?.GetValue<string>();
          }
        catch(System.Text.Json.JsonException)
          {
          }
        // A 401 here means the sign-in itself is gone — offer to open the login window again.
        return new BrainException(
          message ?? (code is >= HttpStatusCode.InternalServerError
            ? "سيرفر سند بيه مشكلة هسه. حاول بعد شوية."
            : $"صار خطأ من سيرفر سند ({(int)code})."),
          signInRequired: code == HttpStatusCode.Unauthorized);
      }
    private string RequireKey()
      {
        var key = apiKeyProvider();
        if(string.IsNullOrWhiteSpace(key))
          {
            // Blank or whitespace-only keys count as missing, and a present key is trimmed before
            // it goes into the header.
            throw new BrainException(
              "مفتاح Gemini غير موجود بعد. ضعه في متغير البيئة GEMINI_API_KEY ثم أعد تشغيل سند.");
          }
        return key.Trim();
      }
    /// <summary>
    /// Retryable statuses are 429, 500, 502, 503 and 504; other failures such as 400 or 404 fail on
    /// the first attempt.
    /// </summary>
    private static bool IsTransient(HttpStatusCode code) =>
      code is HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway
        or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;
    /// <summary>Plain Arabic for each failure, so a settings problem never reads as data.</summary>
    internal static string MessageFor(HttpStatusCode code, string detail) => code switch
      {
        HttpStatusCode.BadRequest when detail.Contains("API key", StringComparison.OrdinalIgnoreCase) =>
          "مفتاح Gemini غير صحيح. تأكد منه.",
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "مفتاح Gemini مرفوض أو ما عنده صلاحية.",
        HttpStatusCode.NotFound => "اسم النموذج غير موجود. راجع الإعدادات.",
        HttpStatusCode.TooManyRequests => "وصلت لحد الاستخدام أو خلص الرصيد. انتظر شوية أو اشحن الرصيد.",
        HttpStatusCode.PaymentRequired => $"صار خطأ من الخدمة ({(int)code}).",
        _ when code >= HttpStatusCode.InternalServerError => "خدمة Gemini بيها مشكلة هسه. حاول بعد شوية.",
        _ => $"صار خطأ من الخدمة ({(int)code})."
      };
  }
