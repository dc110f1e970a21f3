/*
 * Tests Auth.LoadConfig and Session's HTTP calls against a real HttpListener on 127.0.0.1.
 * Loopback takes a free port and records the method, path with query, body and bearer header of
 * each request. It answers with the status and body the test's function gives for the path. Its
 * loop runs on a background task until Dispose closes the listener. The tests compare the recorded
 * requests with what Session sends, and check how status codes and bodies become AuthError,
 * AccessDenied or RequestRejected.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using MT5TradeManager.Services;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>A loopback server started by a test: it records each request and answers it through the handler.</summary>
sealed class Loopback : IDisposable
{
    readonly HttpListener listener = new();
    /// <summary>
    /// This is a concurrent queue because the background loop adds requests while the test thread
    /// reads them.
    /// </summary>
    public readonly ConcurrentQueue<(string Method, string Path, string Body, string? Bearer)> Requests = new();
    public readonly ApiConfig Config;

    public Loopback(Func<string, (int Status, string Body)> answer)
    {
        int port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The base URL has no trailing slash, the same form LoadConfig gives after trimming one.
        Config = new ApiConfig($"http://127.0.0.1:{port}", "client");
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once Dispose closes the listener, GetContextAsync throws, and returning here
                // ends the loop quietly.
                try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
                string path = ctx.Request.Url!.PathAndQuery;
                // The whole request body is read before answering, so Requests holds it by the
                // time the client gets its response.
                Requests.Enqueue((ctx.Request.HttpMethod, path, await new StreamReader(ctx.Request.InputStream).ReadToEndAsync(),
                                  ctx.Request.Headers["Authorization"]));
                var (status, body) = answer(path);
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                // Closing the response completes it, and only then do Session's awaited calls
                // return.
                ctx.Response.Close();
            }
        });
    }

    /// <summary>A loopback port nothing listens on once this returns.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system choose a free loopback port, and stopping releases it for the
        // caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}

/// <summary>Jobs 1, 2, 5-8 and 33: the login window's config and resume, and every account call through Auth.Api.</summary>
public class AuthTests
{
    [Fact]
    public void LoadConfig_next_to_the_exe_needs_both_keys()
    {
        // LoadConfig reads api_config.json from the exe's folder, so the test writes that real
        // file and afterwards restores the old text or deletes it.
        string file = Path.Combine(AppContext.BaseDirectory, "api_config.json");
        string? kept = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            File.WriteAllText(file, "{\"apiUrl\":\"http://127.0.0.1:9/\"}");
            // apiUrl alone is rejected with an AuthError naming both keys.
            Assert.Equal("api_config.json needs apiUrl and googleClientId.", Assert.Throws<AuthError>(Auth.LoadConfig).Message);
            File.WriteAllText(file, "{\"apiUrl\":\"http://127.0.0.1:9/\",\"googleClientId\":\"id\"}");
            // The trailing slash of apiUrl is trimmed in the loaded config.
            Assert.Equal(new ApiConfig("http://127.0.0.1:9", "id"), Auth.LoadConfig());
        }
        finally
        {
            if (kept != null) File.WriteAllText(file, kept); else File.Delete(file);
        }
    }

    [Fact]
    public async Task Resume_without_a_saved_token_gives_null_and_asks_nothing()
    {
        using var server = new Loopback(_ => (200, "{}"));
        // Clearing first means there is no saved token, so ResumeSession has nothing to send.
        Auth.ClearSession();
        Assert.Null(await Auth.ResumeSession(server.Config));
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task Status_call_returns_the_servers_object()
    {
        using var server = new Loopback(_ => (200, "{\"email\":\"a@b.c\",\"required\":false}"));
        var session = new Session(server.Config, "tok", new());
        // signIn adds "?sign_in=1" to the status path, and the "email" field of the answer becomes
        // Session.Email.
        var status = await session.GetStatus(signIn: true);
        Assert.Equal("a@b.c", session.Email);
        Assert.False((bool)status["required"]!);
        Assert.Equal(("GET", "/api/status?sign_in=1", "Bearer tok"), server.Requests.Select(r => (r.Method, r.Path, r.Bearer)).Single());
    }

    /// <summary>
    /// A 401 always gets the fixed sign-in-again text, whatever the server says. 403 and 422 keep
    /// the server's message, and a body without JSON falls back to "Server error" with the code.
    /// </summary>
    [Theory]
    [InlineData(401, "{\"message\":\"expired\"}", typeof(AccessDenied), "Your session has ended. Please sign in again.")]
    [InlineData(403, "{\"message\":\"Account blocked\"}", typeof(AccessDenied), "Account blocked")]
    [InlineData(422, "{\"message\":\"Wrong code\"}", typeof(RequestRejected), "Wrong code")]
    [InlineData(500, "<html>down</html>", typeof(AuthError), "Server error (500)")]
    [InlineData(503, "{\"message\":\"Maintenance\"}", typeof(AuthError), "Maintenance")]
    public async Task A_failed_status_becomes_its_error(int status, string body, Type error, string message)
    {
        using var server = new Loopback(_ => (status, body));
        var session = new Session(server.Config, "tok", new());
        // ThrowsAnyAsync accepts subclasses of AuthError, so the exact type is compared
        // afterwards.
        var e = await Assert.ThrowsAnyAsync<AuthError>(() => session.VerifyPhoneCode("123456"));
        Assert.Equal((error, message), (e.GetType(), e.Message));
    }

    [Fact]
    public async Task Unreachable_server_is_an_AuthError_and_sign_out_still_finishes()
    {
        // Nothing listens on this port, so the connection itself fails.
        var session = new Session(new ApiConfig($"http://127.0.0.1:{Loopback.FreePort()}", "client"), "tok", new());
        Assert.StartsWith("Can't reach", (await Assert.ThrowsAsync<AuthError>(() => session.GetStatus())).Message);
        // SignOut must finish without throwing even though the server can't be reached.
        await session.SignOut();
    }

    [Fact]
    public async Task Sign_out_tells_the_server_and_ignores_its_refusal()
    {
        using var server = new Loopback(_ => (401, "{}"));
        // The 401 from logout is swallowed rather than thrown.
        await new Session(server.Config, "tok", new()).SignOut();
        Assert.Equal(("POST", "/api/auth/logout", "Bearer tok"), server.Requests.Select(r => (r.Method, r.Path, r.Bearer)).Single());
    }

    [Fact]
    public async Task Phone_check_sends_the_typed_number_or_none_then_the_code()
    {
        using var server = new Loopback(_ => (200, "{\"phone\":\"+44 7*** 123\"}"));
        var session = new Session(server.Config, "tok", new());
        // A null number sends an empty JSON object, and the masked phone in the answer is returned
        // as is.
        Assert.Equal("+44 7*** 123", (string?)(await session.SendPhoneCode(null))["phone"]);
        await session.SendPhoneCode("+447700900123");
        await session.VerifyPhoneCode("123456");
        await session.SkipPhoneCheck();
        // Each request body is flattened to "key=value" pairs, so an empty object compares as "".
        Assert.Equal(new[]
        {
            ("/api/phone/send", ""), ("/api/phone/send", "phone=+447700900123"), ("/api/phone/verify", "code=123456"), ("/api/phone/skip", ""),
        }, server.Requests.Select(r => (r.Path, string.Join(",", JsonNode.Parse(r.Body)!.AsObject().Select(kv => $"{kv.Key}={kv.Value}")))));
    }

    [Fact]
    public async Task Journal_link_is_the_url_the_server_signs()
    {
        using var server = new Loopback(_ => (200, "{\"url\":\"https://journal.example/in/abc\"}"));
        Assert.Equal("https://journal.example/in/abc", await new Session(server.Config, "tok", new()).JournalLink());
        Assert.Equal(("POST", "/api/auth/web-link"), server.Requests.Select(r => (r.Method, r.Path)).Single());
    }
}
