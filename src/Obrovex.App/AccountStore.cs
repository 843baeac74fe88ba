/*
 * Keeps this device's sign-in as an email and token pair, encrypted with Windows data protection
 * for the current user in account.bin inside the given folder. The pair is read from disk lazily
 * on first use and cached in `_saved`, with `_loaded` recording that the read already happened.
 * SignInAsync stores a new pair, DescribeAsync and SignOutAsync send the token as a Bearer header,
 * and Forget clears both the cache and the file. When an HttpRequestException occurs, these
 * methods return a fixed Arabic message instead of throwing, and the server's own `message` field
 * is preferred when it has one.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obrovex.App;

/// The licence and the account.
///
/// The token is kept on this device, encrypted for the current user. Signing
/// this device out forgets this device. The password is verified by the server
/// and never stored.
public sealed class AccountStore(string folder, Uri server, HttpClient http)
{
    private readonly string _path = Path.Combine(folder, "account.bin");
    /// <summary>
    /// `_loaded` tells "not read yet" apart from "read and nothing there", so a missing or
    /// unreadable file is read only once rather than on every property access.
    /// </summary>
    private Saved? _saved;
    private bool _loaded;

    public Uri Server => server;
    public string? Email => Load()?.Email;
    public string? Token() => Load()?.Token;
    /// <summary>
    /// This only says a token is stored locally; whether the server still accepts it is learned
    /// from DescribeAsync.
    /// </summary>
    public bool SignedIn => Load() is not null;

    /// Null on success, otherwise what to say in Arabic.
    public async Task<string?> SignInAsync(string email, string password, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(
                new Uri(server, "api/device/login"),
                new { email, password },
                ct);
        }
        catch (HttpRequestException)
        {
            return "ما أكدر أوصل لسيرفر سند. تأكد من الإنترنت.";
        }

        using (response)
        {
            var body = await ReadJsonAsync(response, ct);
            // A failed response shows the server's `message` when the body is JSON and has that
            // field, and a fixed Arabic fallback otherwise.
            if (!response.IsSuccessStatusCode)
                return body?["message"]?.GetValue<string>() ?? "ما كدرت أدخل. حاول مرة ثانية.";

            var token = body?["token"]?.GetValue<string>();
            if (string.IsNullOrEmpty(token))
                return "رد غير متوقع من السيرفر.";

            // Only the email and token reach disk, and only after a non-empty token has arrived.
            Save(new Saved(email, token));
            return null;
        }
    }

    /// A sentence, in Arabic, describing the state of the account.
    public async Task<string?> DescribeAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(server, "api/device/me"));
        // With no saved token, this still sends the request with an empty Bearer value and lets
        // the server's reply decide the message.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token() ?? "");

        try
        {
            using var response = await http.SendAsync(request, ct);
            var me = await ReadJsonAsync(response, ct);
            if (!response.IsSuccessStatusCode || me is null)
                return me?["message"]?.GetValue<string>() ?? "ما كدرت أجيب معلومات الحساب.";

            // The two counts are inserted as the JSON nodes' text, so usedToday 3 and
            // dailyRequests 50 produce a sentence with 3 and 50 in it.
            var used = $"استعملت {me["usedToday"]} من {me["dailyRequests"]} طلب اليوم.";
            // Any status other than paid, trial or disabled falls to the default expired message.
            return me["status"]!.GetValue<string>() switch
            {
                "paid" => $"مشترك بباقة «{me["plan"]}» لحد {Date(me, "paidUntilUtc")}. {used}",
                "trial" => $"تجربة مجانية لحد {Date(me, "trialEndsUtc")}. {used}",
                "disabled" => "حسابك موقوف. راسل إدارة سند.",
                _ => "انتهت التجربة أو الاشتراك. جدده من موقع سند.",
            };
        }
        catch (HttpRequestException)
        {
            return "ما أكدر أوصل لسيرفر سند. تأكد من الإنترنت.";
        }
    }

    /// Tell the server this device is done first — while the token still works.
    /// Lost connection or expired token: forget locally anyway.
    public async Task SignOutAsync()
    {
        var token = Token();
        if (token is not null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(server, "api/device/logout"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The response is disposed unread, and only HttpRequestException is swallowed.
            try { using (await http.SendAsync(request)) { } }
            catch (HttpRequestException) { }
        }

        // Runs whether the server call succeeded, failed, or was skipped for lack of a token.
        Forget();
    }

    public void Forget()
    {
        _saved = null;
        _loaded = true;
        if (File.Exists(_path)) File.Delete(_path);
    }

    private Saved? Load()
    {
        if (_loaded) return _saved;
        _loaded = true;

        try
        {
            if (File.Exists(_path))
            {
                // CurrentUser scope means only the same Windows user can decrypt the file.
                var raw = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
                _saved = JsonSerializer.Deserialize<Saved>(Encoding.UTF8.GetString(raw));
            }
        }
        catch (Exception e) when (e is CryptographicException or JsonException or IOException)
        {
            _saved = null;
        }

        return _saved;
    }

    private void Save(Saved saved)
    {
        Directory.CreateDirectory(folder);
        var json = JsonSerializer.Serialize(saved);
        File.WriteAllBytes(_path, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
        _saved = saved;
        _loaded = true;
    }

    /// The body, or null when there is none or it is not JSON.
    private static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // An empty body also makes Parse throw JsonException, so it yields null.
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Date(JsonNode me, string field)
    {
        var node = me[field];
        // A missing field gives an empty string; otherwise the value is converted to local time
        // and formatted as year/month/day.
        return node is null ? "" : node.GetValue<DateTime>().ToLocalTime().ToString("yyyy/MM/dd");
    }

    private sealed record Saved(string Email, string Token);
}
