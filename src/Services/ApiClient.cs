/*
 * Talks to the course server's JSON endpoints for sign-up, login, WhatsApp code reset, catalogue
 * and progress. Req builds each request with the current Token attached. SendAsync sends it
 * through one shared HttpClient and folds every outcome into a parsed body, an error message and
 * an offline flag. The public methods read the server's "ok" field, and catalogue and progress
 * replies are also written through Store.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorneNex.Models;

namespace TorneNex.Services;

public class ApiClient
{
    /// <summary>
    /// Every endpoint path is appended directly to this string, so paths must start with a slash.
    /// The environment variable TORNENEX_API_URL, when set, takes the place of the written address.
    /// </summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("TORNENEX_API_URL") is { Length: > 0 } url
            ? url
            : "https://www.ornekakademi.example/api/app";

    // Tek paylaşılan istemci — bağlantı havuzu (keep-alive) ile her istek hızlı.
    private static readonly HttpClient Http = CreateHttp();

    /// <summary>
    /// Responses in any supported compression are decoded automatically, no cookies are kept, and
    /// pooled connections are renewed every two minutes.
    /// </summary>
    private static HttpClient CreateHttp()
    {
        var h = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            UseCookies = false,
            AllowAutoRedirect = true,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        })
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
        // RequestVersionOrLower with 1.1 never upgrades to a newer HTTP version, and Expect:
        // 100-continue is off so a POST body is sent at once without waiting for an interim reply.
        h.DefaultRequestVersion = System.Net.HttpVersion.Version11;
        h.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        h.DefaultRequestHeaders.UserAgent.ParseAdd("TorneNex/1.3.0 (Windows NT 10.0; Ornek Akademi)");
        h.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        h.DefaultRequestHeaders.ExpectContinue = false;
        return h;
    }
    private static readonly JsonSerializerOptions JsonOpt = JsonUtil.Options();

    /// <summary>
    /// When this is empty, Req adds no auth headers at all.
    /// </summary>
    public string Token { get; set; } = "";

    /// <summary>
    /// The body uses default serializer settings, not JsonOpt, so anonymous property names such as
    /// full_name are sent exactly as written.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, BaseUrl + path);
        if (!string.IsNullOrEmpty(Token))
        {
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            // Bazı PHP yapılandırmaları Authorization üstbilgisini sıyırır — yedek üstbilgi.
            req.Headers.TryAddWithoutValidation("X-App-Token", Token);
        }
        if (body != null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>
    /// offline is true only when no response arrived. An empty or non-JSON reply gives offline
    /// false and a message with the HTTP status. json is non-null only when the body parsed.
    /// </summary>
    private async Task<(JsonElement? json, string? transport, bool offline)> SendAsync(HttpRequestMessage req)
    {
        try
        {
            // This 12-second limit covers sending and reading the body and expires before the
            // client's 15-second Timeout; either way the cancellation is reported as a timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var raw = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw))
                return (null, $"Sunucu boş yanıt verdi (HTTP {(int)res.StatusCode}).", false);
            try
            {
                // Any HTTP status is accepted here; an error status with a JSON body still parses,
                // and the caller decides from its "ok" field.
                return (JsonSerializer.Deserialize<JsonElement>(raw, JsonOpt), null, false);
            }
            catch
            {
                return (null, $"Sunucu beklenmeyen yanıt verdi (HTTP {(int)res.StatusCode}).", false);
            }
        }
        catch (TaskCanceledException)
        {
            return (null, "Bağlantı zaman aşımına uğradı. İnterneti kontrol et.", true);
        }
        catch (HttpRequestException)
        {
            return (null, "Siteye ulaşılamadı. İnternet veya güvenlik duvarını kontrol et.", true);
        }
        catch (Exception ex)
        {
            return (null, ex.Message, true);
        }
    }

    /// <summary>
    /// Returns the server's "error" string if the body has one, otherwise the fallback; a null body
    /// also gives the fallback.
    /// </summary>
    private static string Err(JsonElement? el, string fallback) =>
        el is { } e && e.TryGetProperty("error", out var x) ? x.GetString() ?? fallback : fallback;

    public async Task<ApiResult<AuthState>> RegisterAsync(string name, string email, string phone, string password)
    {
        // The machine name is sent as device with every registration and login.
        var req = Req(HttpMethod.Post, "/register.php", new
        {
            full_name = name, email, phone, password,
            device = Environment.MachineName,
        });
        var (json, err, offline) = await SendAsync(req);
        if (json == null) return new() { Ok = false, Offline = offline, Error = err ?? "Kayıt için siteye ulaşılamadı." };
        // A missing "ok" field counts as failure, and Offline stays false because the server did
        // answer.
        if (!json.Value.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return new() { Ok = false, Error = Err(json, "Kayıt başarısız.") };
        return new() { Ok = true, Data = ParseAuth(json.Value) };
    }

    public async Task<ApiResult<AuthState>> LoginAsync(string login, string password)
    {
        var req = Req(HttpMethod.Post, "/login.php", new { login, password, device = Environment.MachineName });
        var (json, err, offline) = await SendAsync(req);
        if (json == null) return new() { Ok = false, Offline = offline, Error = err ?? "Giriş için siteye ulaşılamadı." };
        if (!json.Value.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return new() { Ok = false, Error = Err(json, "Giriş başarısız.") };
        return new() { Ok = true, Data = ParseAuth(json.Value) };
    }

    public async Task<ApiResult<string>> ForgotAsync(string login)
    {
        var req = Req(HttpMethod.Post, "/forgot.php", new { login });
        var (json, err, offline) = await SendAsync(req);
        if (json == null) return new() { Ok = false, Offline = offline, Error = err ?? "WhatsApp kodu için siteye ulaşılamadı." };
        if (!json.Value.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return new() { Ok = false, Error = Err(json, "Kod gönderilemedi.") };
        // A success without "message" returns the default text.
        var msg = json.Value.TryGetProperty("message", out var m) ? m.GetString() : "Kod gönderildi.";
        return new() { Ok = true, Data = msg };
    }

    public async Task<ApiResult<AuthState>> ResetAsync(string login, string code, string password)
    {
        var req = Req(HttpMethod.Post, "/reset.php", new { login, code, password });
        var (json, err, offline) = await SendAsync(req);
        if (json == null) return new() { Ok = false, Offline = offline, Error = err ?? "Siteye ulaşılamadı." };
        if (!json.Value.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return new() { Ok = false, Error = Err(json, "Şifre güncellenemedi.") };
        return new() { Ok = true, Data = ParseAuth(json.Value) };
    }

    /// <summary>
    /// Sends the cached version so the server can answer "unchanged". Every path that yields no new
    /// catalogue returns the cached copy, which is null before the first successful sync.
    /// </summary>
    public async Task<Catalog?> SyncCatalogAsync()
    {
        var local = Store.Catalog;
        var v = local != null ? $"?version={Uri.EscapeDataString(local.Version)}" : "";
        var (json, _, _) = await SendAsync(Req(HttpMethod.Get, "/catalog.php" + v));
        if (json == null) return local;
        if (json.Value.TryGetProperty("unchanged", out var u) && u.GetBoolean()) return local;
        if (json.Value.TryGetProperty("catalog", out var c))
        {
            var cat = JsonSerializer.Deserialize<Catalog>(c.GetRawText(), JsonOpt);
            // Only a catalogue that deserialized replaces catalog.json.
            if (cat != null) Store.SaveCatalog(cat);
            return cat ?? local;
        }
        return local;
    }

    public async Task<(List<ProgressItem> progress, List<SessionRow> sessions)?> PullProgressAsync()
    {
        var (json, _, _) = await SendAsync(Req(HttpMethod.Get, "/progress.php"));
        // Unless the reply has ok true, this returns null and leaves the local files untouched.
        if (json == null || !json.Value.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return null;

        var pr = new List<ProgressItem>();
        var ss = new List<SessionRow>();
        // Each section is parsed on its own. A missing or malformed section becomes an empty list,
        // which still overwrites its local file below.
        try
        {
            if (json.Value.TryGetProperty("progress", out var p))
                pr = JsonSerializer.Deserialize<List<ProgressItem>>(p.GetRawText(), JsonOpt) ?? new();
        }
        catch { }
        try
        {
            if (json.Value.TryGetProperty("sessions", out var s))
                ss = JsonSerializer.Deserialize<List<SessionRow>>(s.GetRawText(), JsonOpt) ?? new();
        }
        catch { }

        // The server copy replaces local progress wholesale, with no merge.
        Store.Progress = pr;
        Store.Write("sessions.json", ss);
        return (pr, ss);
    }

    /// <summary>
    /// The SendAsync result is discarded, so a failed push is not reported to the caller.
    /// PushSessionAsync does the same with its payload.
    /// </summary>
    public async Task PushProgressAsync(IEnumerable<ProgressItem> items)
    {
        var req = Req(HttpMethod.Post, "/progress.php", new { items });
        await SendAsync(req);
    }

    public async Task PushSessionAsync(object payload)
    {
        var req = Req(HttpMethod.Post, "/session.php", payload);
        await SendAsync(req);
    }

    /// <summary>
    /// A missing token gives an empty string and a missing user gives null.
    /// </summary>
    private static AuthState ParseAuth(JsonElement el)
    {
        var token = el.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
        AppUser? user = null;
        if (el.TryGetProperty("user", out var u))
            user = JsonSerializer.Deserialize<AppUser>(u.GetRawText(), JsonOpt);
        return new AuthState { Token = token, User = user };
    }
}
