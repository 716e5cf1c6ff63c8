/*
 * Runs ApiClient and Store against a live course server process that every test of the class
 * shares. The fixture starts the server once, waits for its listening line and then passes its URL
 * on through the environment. Each test that needs an account signs up a fresh user with its own
 * email and phone, because the server keeps every account for its whole run and refuses
 * duplicates. The WhatsApp reset code is read back from the server's console output, which the
 * fixture collects line by line.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using TorneNex.Models;
using TorneNex.Services;
using Xunit;

namespace TorneNex.Tests;

/// <summary>
/// Starts the course server stand-in on a free loopback port, points TORNENEX_API_URL at it and
/// moves Store's ApplicationData folder to a temporary one, so no test touches the user's files.
/// </summary>
public sealed class CourseServerFixture : IDisposable
{
    private readonly Process _server;
    private readonly List<string> _output = [];
    /// <summary>
    /// This folder is set as XDG_CONFIG_HOME, which .NET on Unix reads for the ApplicationData
    /// folder, and Dispose deletes it with all its contents.
    /// </summary>
    private readonly string _appData = Directory.CreateTempSubdirectory("tornenex-").FullName;

    public CourseServerFixture()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        int port = FreePort();
        // The server's built dll path comes from an AssemblyMetadata item keyed CourseServer on
        // this test assembly; Single throws if there is none or more than one.
        var dll = typeof(CourseServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "CourseServer").Value!;
        var ready = new TaskCompletionSource();
        // When the server is run as dotnet followed by a dll path, AppContext.BaseDirectory is the
        // dll's folder, which is where the server looks for catalog.json.
        _server = new Process { StartInfo = new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}"])
            { RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(dll) } };
        // Output lines arrive on a background thread, so _output is only touched under its own
        // lock, here and in WaitForOutput; a null line marks the end of the stream.
        _server.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_output) _output.Add(e.Data);
            // The hosting lifetime logger writes this line once the server is bound, and the
            // server's Warning filter covers only the Microsoft.AspNetCore category, so the line
            // still appears.
            if (e.Data.Contains("Now listening on")) ready.TrySetResult();
        };
        _server.Start();
        _server.BeginOutputReadLine();
        // The constructor blocks here, and the URL is published only after the server listens, so
        // no client is pointed at a port that isn't accepting connections yet.
        if (!ready.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The course server did not start.");
        Environment.SetEnvironmentVariable("TORNENEX_API_URL", $"http://127.0.0.1:{port}/api/app");
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener is stopped at once so the port
        // can be handed to the server or, in the offline test, left with nothing on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Waits for a line of the server's console output that matches the pattern.</summary>
    public Match WaitForOutput(string pattern)
    {
        // Polls every 50 ms for up to 10 seconds, rescanning every line collected so far and
        // returning the earliest match, so a pattern must single out the one message wanted.
        for (var end = DateTime.Now.AddSeconds(10); ; Thread.Sleep(50))
        {
            lock (_output)
                if (_output.Select(l => Regex.Match(l, pattern)).FirstOrDefault(m => m.Success) is { } m) return m;
            if (DateTime.Now > end) throw new TimeoutException("No output matched " + pattern);
        }
    }

    public void Dispose()
    {
        // entireProcessTree kills the dotnet host together with its child processes; after that
        // the temporary folder and any files Store wrote there are removed.
        _server.Kill(entireProcessTree: true);
        _server.Dispose();
        Directory.Delete(_appData, recursive: true);
    }
}

public class CourseServerTests(CourseServerFixture server) : IClassFixture<CourseServerFixture>
{
    private static int _next;

    /// <summary>Signs a new user up and returns a client holding its token, as HandleAuth does.</summary>
    private static async Task<(ApiClient api, string email, string phone)> SignUp()
    {
        int n = Interlocked.Increment(ref _next);
        string email = $"ogrenci{n}@ornek.com", phone = $"0532 000 00 {n:00}";
        var api = new ApiClient();
        var r = await api.RegisterAsync("Ayşe Yılmaz", email, phone, "gizli123");
        Assert.True(r.Ok, r.Error);
        api.Token = r.Data!.Token;
        return (api, email, phone);
    }

    [Fact]
    public async Task Sign_up_gives_a_token_and_user_that_Store_keeps()
    {
        // This email is fixed, so registering it succeeds only once per server run; the other
        // tests use SignUp's unique addresses instead.
        var r = await new ApiClient().RegisterAsync("Ali Veli", "ali@ornek.com", "0555 111 22 33", "gizli123");
        Assert.True(r.Ok, r.Error);
        Store.SaveAuth(r.Data!);
        Assert.Equal(("Ali Veli", r.Data!.Token), (Store.Auth?.User?.FullName, Store.Auth?.Token));
        Assert.NotEmpty(r.Data.Token);
    }

    [Fact]
    public async Task Sign_in_takes_the_email_or_the_phone()
    {
        var (api, email, phone) = await SignUp();
        var byPhone = await new ApiClient().LoginAsync(phone, "gizli123");
        var byEmail = await new ApiClient().LoginAsync(email, "gizli123");
        Assert.True(byPhone.Ok && byEmail.Ok);
        Assert.Equal("Ayşe Yılmaz", byEmail.Data!.User!.FullName);
        // Each sign-in issues a new token, so the login token differs from the one given at
        // sign-up.
        Assert.NotEqual(api.Token, byEmail.Data.Token);
    }

    [Fact]
    public async Task A_WhatsApp_code_resets_the_password_once()
    {
        var (_, email, phone) = await SignUp();
        var api = new ApiClient();
        Assert.True((await api.ForgotAsync(email)).Ok);
        // The stub prints the phone and then the message. Regex.Escape keeps the spaces in the
        // phone literal, and the lazy .*? stops at the first run of six digits; the two-digit
        // number earlier in the message can't satisfy that.
        var code = server.WaitForOutput(Regex.Escape(phone) + @".*?(\d{6})").Groups[1].Value;

        var reset = await api.ResetAsync(email, code, "yeni-sifre");
        Assert.True(reset.Ok, reset.Error);
        Assert.NotNull(reset.Data!.User);
        Assert.True((await api.LoginAsync(email, "yeni-sifre")).Ok);
        Assert.False((await api.LoginAsync(email, "gizli123")).Ok);
        // The server clears the code once it is used, so the same code is refused the second time.
        Assert.False((await api.ResetAsync(email, code, "baska-sifre")).Ok);
    }

    [Fact]
    public async Task Catalog_syncs_then_unchanged_gives_the_cached_copy()
    {
        var api = new ApiClient();
        var cat = await api.SyncCatalogAsync();
        Assert.NotNull(cat);
        Assert.NotEmpty(cat.Categories["kelime_200"].Words);
        Assert.NotEmpty(cat.Categories["paragraflar"].Words);
        var lesson = cat.Lessons["TR_F"][0];
        Assert.True(lesson.RepeatRequired > 0 && lesson.Levels[0].Text.Length > 0);
        Assert.NotEmpty(cat.Lessons["TR_Q"]);

        // The label is changed only in the saved copy. Seeing it again after the second sync shows
        // the client kept its cache when the server answered unchanged for the same version.
        cat.Categories["kelime_200"].Label = "önbellekteki";
        Store.SaveCatalog(cat);
        var again = await api.SyncCatalogAsync();
        Assert.Equal("önbellekteki", again?.Categories["kelime_200"].Label);
    }

    [Fact]
    public async Task Pushed_progress_comes_back_on_pull()
    {
        var (api, _, _) = await SignUp();
        var item = new ProgressItem { LessonId = "q-temel-1", LevelId = "q-temel-1-2", Layout = "TR_Q", Repeats = 2, BestAccuracy = 97.5, BestWpm = 31, Completed = 1 };
        await api.PushProgressAsync([item]);
        // Clearing Store first makes the last assertion prove that pulling wrote the server's rows
        // into Store.
        Store.Progress = [];

        var pulled = await api.PullProgressAsync();
        var back = Assert.Single(pulled!.Value.progress);
        Assert.Equal((item.LessonId, item.LevelId, item.Layout, 2, 97.5, 31.0, 1),
            (back.LessonId, back.LevelId, back.Layout, back.Repeats, back.BestAccuracy, back.BestWpm, back.Completed));
        Assert.Equal("q-temel-1-2", Assert.Single(Store.Progress).LevelId);
    }

    [Fact]
    public async Task Pushed_sessions_come_back_newest_first_in_sessions_json()
    {
        var (api, _, _) = await SignUp();
        foreach (var (layout, wpm) in new[] { ("TR_Q", 28.0), ("TR_F", 42.5) })
            await api.PushSessionAsync(new
            {
                mode = "speed_test", layout, lesson_id = (string?)null, level_id = (string?)null, duration_sec = 60,
                stats = new { wpm, cpm = wpm * 5, accuracy = 95.0, correct_words = 40, wrong_words = 2 },
            });

        // The server keeps sessions in push order and sends them reversed, so TR_F, pushed second,
        // comes first; the test then reads the rows Store saved from the pull.
        await api.PullProgressAsync();
        var rows = Store.Read<List<SessionRow>>("sessions.json")!;
        Assert.Equal([("TR_F", 42.5), ("TR_Q", 28.0)], rows.Select(r => (r.Layout, r.Wpm)));
        Assert.All(rows, r => Assert.True(r.Mode == "speed_test" && r.Accuracy == 95 && r.CreatedAt.Length > 0));
    }

    [Fact]
    public async Task The_server_refuses_a_wrong_password_a_taken_email_and_a_missing_token()
    {
        var (_, email, _) = await SignUp();
        var api = new ApiClient();
        var login = await api.LoginAsync(email, "yanlis");
        var taken = await api.RegisterAsync("Başka Biri", email, "0599 999 99 99", "gizli123");
        // The server did answer, with a 400, so Offline stays false and Error carries the server's
        // own text.
        Assert.Equal((false, false, "E-posta/telefon veya şifre hatalı."), (login.Ok, login.Offline, login.Error));
        Assert.Equal((false, "Bu e-posta ile kayıtlı bir hesap var."), (taken.Ok, taken.Error));
        // This client never got a token, so the server answers 401 and the pull gives null.
        Assert.Null(await api.PullProgressAsync());
    }

    [Fact]
    public async Task An_unreachable_server_gives_offline_with_its_message()
    {
        var url = Environment.GetEnvironmentVariable("TORNENEX_API_URL");
        // With nothing listening on the port, the connection fails outright. The original URL is
        // put back in finally so later tests in the class reach the server again.
        Environment.SetEnvironmentVariable("TORNENEX_API_URL", $"http://127.0.0.1:{CourseServerFixture.FreePort()}/api/app");
        try
        {
            var r = await new ApiClient().LoginAsync("ali@ornek.com", "gizli123");
            Assert.Equal((false, true), (r.Ok, r.Offline));
            Assert.StartsWith("Siteye ulaşılamadı", r.Error);
        }
        finally { Environment.SetEnvironmentVariable("TORNENEX_API_URL", url); }
    }
}
