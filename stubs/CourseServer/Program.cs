/*
 * Stands in for the course server that ApiClient talks to, which can't be had here. It answers the
 * same endpoints under /api/app with the same JSON ({"ok": ...}, and an "error" on failure), and
 * holds accounts, tokens, reset codes, progress and sessions in memory; the catalogue is
 * catalog.json beside it. Start it with:
 *   dotnet run --project stubs/CourseServer -- --urls http://127.0.0.1:5080
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

// Every handler takes the one gate lock before it reads or changes users, tokens or a user's reset
// code. Register, login and reset all end in SignIn, which issues a fresh random token and maps it
// to the user. The progress and session endpoints find their user through that map in Authed, and
// nothing removes a token while the process runs.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")))!;
var catalogVersion = (string?)catalog["version"];
var users = new List<User>();
var tokens = new Dictionary<string, User>();
var gate = new object();
var api = app.MapGroup("/api/app");

api.MapPost("/register.php", (RegisterBody b) =>
{
    lock (gate)
    {
        if (users.Any(u => Same(u.Email, b.Email))) return Fail("Bu e-posta ile kayıtlı bir hesap var.");
        if (users.Any(u => Digits(u.Phone) == Digits(b.Phone))) return Fail("Bu telefon ile kayıtlı bir hesap var.");
        var user = new User(b.FullName ?? "", b.Email ?? "", b.Phone ?? "") { Password = b.Password ?? "" };
        users.Add(user);
        return SignIn(user);
    }
});

api.MapPost("/login.php", (LoginBody b) =>
{
    lock (gate)
    {
        var user = Find(b.Login);
        return user != null && user.Password == b.Password ? SignIn(user) : Fail("E-posta/telefon veya şifre hatalı.");
    }
});

api.MapPost("/forgot.php", (LoginBody b) =>
{
    lock (gate)
    {
        var user = Find(b.Login);
        if (user == null) return Fail("Bu bilgilerle kayıtlı bir hesap bulunamadı.");
        user.ResetCode = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        WhatsApp.Send(user.Phone, $"10 Parmak şifre yenileme kodun: {user.ResetCode}");
        return Results.Json(new { ok = true, message = "Kod WhatsApp ile gönderildi." });
    }
});

api.MapPost("/reset.php", (ResetBody b) =>
{
    lock (gate)
    {
        var user = Find(b.Login);
        if (user?.ResetCode == null || user.ResetCode != b.Code) return Fail("Kod hatalı veya kullanılmış.");
        user.ResetCode = null;
        user.Password = b.Password ?? "";
        return SignIn(user);
    }
});

api.MapGet("/catalog.php", (string? version) => version != null && version == catalogVersion
    ? Results.Json(new { ok = true, unchanged = true })
    : Results.Json(new { ok = true, catalog }));

api.MapGet("/progress.php", (HttpRequest r) => Authed(r, user => Results.Json(new
{
    ok = true,
    progress = user.Progress.Values.ToList(),
    sessions = Enumerable.Reverse(user.Sessions).ToList(),
})));

api.MapPost("/progress.php", (HttpRequest r, ProgressBody b) => Authed(r, user =>
{
    foreach (var i in b.Items ?? []) user.Progress[(i.LessonId, i.LevelId, i.Layout)] = i;
    return Results.Json(new { ok = true });
}));

api.MapPost("/session.php", (HttpRequest r, SessionBody b) => Authed(r, user =>
{
    user.Sessions.Add(new SessionRow(b.Mode ?? "", b.Layout ?? "", b.Stats?.Wpm ?? 0, b.Stats?.Accuracy ?? 0,
        DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
    return Results.Json(new { ok = true });
}));

app.Run();

// The login is the email, in any case, or the phone, in any spacing.
User? Find(string? login) => users.FirstOrDefault(u =>
    Same(u.Email, login) || (Digits(login).Length > 0 && Digits(u.Phone) == Digits(login)));

IResult SignIn(User user)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = user;
    return Results.Json(new { ok = true, token, user = new { full_name = user.FullName, email = user.Email, phone = user.Phone } });
}

// The token comes as Authorization: Bearer, or as X-App-Token where a proxy strips that header.
IResult Authed(HttpRequest r, Func<User, IResult> then)
{
    var auth = r.Headers.Authorization.ToString();
    var token = auth.StartsWith("Bearer ") ? auth[7..] : r.Headers["X-App-Token"].ToString();
    lock (gate)
        return tokens.TryGetValue(token, out var user) ? then(user) : Fail("Oturum geçersiz. Yeniden giriş yap.", 401);
}

static IResult Fail(string error, int status = 400) => Results.Json(new { ok = false, error }, statusCode: status);
static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

class User(string fullName, string email, string phone)
{
    public string FullName { get; } = fullName;
    public string Email { get; } = email;
    public string Phone { get; } = phone;
    public string Password { get; set; } = "";
    public string? ResetCode { get; set; }
    public Dictionary<(string, string, string), ProgressRow> Progress { get; } = new();
    public List<SessionRow> Sessions { get; } = [];
}

record RegisterBody([property: JsonPropertyName("full_name")] string? FullName, string? Email, string? Phone, string? Password);
record LoginBody(string? Login, string? Password);
record ResetBody(string? Login, string? Code, string? Password);
record ProgressBody(List<ProgressRow>? Items);
record ProgressRow(
    [property: JsonPropertyName("lesson_id")] string LessonId,
    [property: JsonPropertyName("level_id")] string LevelId,
    string Layout, int Repeats,
    [property: JsonPropertyName("best_accuracy")] double BestAccuracy,
    [property: JsonPropertyName("best_wpm")] double BestWpm,
    int Completed);
record SessionBody(string? Mode, string? Layout, SessionStats? Stats);
record SessionStats(double Wpm, double Accuracy);
record SessionRow(string Mode, string Layout, double Wpm, double Accuracy,
    [property: JsonPropertyName("created_at")] string CreatedAt);
