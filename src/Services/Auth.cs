/*
 * Handles account access for the desktop app: it reads the API settings, signs in through the
 * system browser with Google, stores the resulting token, and sends authenticated JSON requests.
 * Sign-in runs GoogleAuthorize to get an authorization code through a loopback listener. It then
 * trades that code for a token through Api and saves the token with DPAPI, so LoadSession,
 * StoredSession and ResumeSession can reuse it on later starts. Every request goes through Api,
 * which turns HTTP failures into AuthError, AccessDenied or RequestRejected. Session holds the
 * config and token and wraps each account endpoint as a single Api call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MT5TradeManager.Core;

namespace MT5TradeManager.Services;

/// <summary>
/// Speaks to the DorveZa Trade Manager API with a bearer token. Sign-in uses the
/// PKCE authorization-code flow: we open the system browser and catch the redirect
/// on a loopback port.
/// </summary>
public static class Auth
{
    /// <summary>The app version (three parts), sent to the API with every request.</summary>
    public static readonly string AppVersion =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The environment variable, when set, replaces the default path in the roaming app folder.
    /// </summary>
    static readonly string SessionPath = Environment.GetEnvironmentVariable("MT5TM_SESSION_FILE")
        ?? Path.Combine(AppPaths.Roaming, "session.bin");

    /// <summary>
    /// One shared client for every request, including the Warm ping; each send fails after 30
    /// seconds.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    const string DonePage =
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>DorveZa Trade Manager</title></head>\r\n" +
        "<body style=\"background:#071319;color:#e7f4f8;font-family:Segoe UI,sans-serif;display:flex;align-items:center;\r\n" +
        "justify-content:center;height:100vh;margin:0\"><div style=\"text-align:center\">\r\n" +
        "<div style=\"color:#22d3ee;letter-spacing:3px;font-size:13px;font-weight:600\">DORVEZA TRADE MANAGER</div>\r\n" +
        "<h2 style=\"font-weight:600\">{0}</h2><p style=\"color:#8ca9b5\">{1}</p></div></body></html>";

    /// <summary>
    /// When both sources exist, the file next to the executable wins, because it is read second and
    /// overwrites the embedded text.
    /// </summary>
    public static ApiConfig LoadConfig()
    {
        // Packaged build: api_config.json is embedded in the exe. Dev run: next to it.
        string? json = null;
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("api_config.json");
        if (stream != null) json = new StreamReader(stream).ReadToEnd();

        string dev = Path.Combine(AppContext.BaseDirectory, "api_config.json");
        if (File.Exists(dev)) json = File.ReadAllText(dev);

        if (json == null)
            throw new AuthError("The app is not configured yet (api_config.json not found).");

        // A missing key or a JSON null yields null, which is mapped to an empty string so the
        // single check below rejects both cases.
        var cfg = JsonNode.Parse(json)!;
        string apiUrl = (string?)cfg["apiUrl"] ?? "";
        string googleClientId = (string?)cfg["googleClientId"] ?? "";
        if (apiUrl == "" || googleClientId == "")
            throw new AuthError("api_config.json needs apiUrl and googleClientId.");

        return new ApiConfig(apiUrl.TrimEnd('/'), googleClientId);
    }

    // --- session cache (Windows DPAPI, per user) ---

    public static void SaveSession(string token)
    {
        // The folder may not exist on first run, and WriteAllBytes would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
        File.WriteAllBytes(SessionPath,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>Token from disk, or null. Connectivity is the caller's call — no network here.</summary>
    public static string? LoadSession()
    {
        // Any failure gives null and is treated as no session: a missing file, a file written by
        // another Windows user, or corrupt bytes.
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), null, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }

    public static void ClearSession()
    {
        try { File.Delete(SessionPath); } catch { /* fine */ }
    }

    // --- HTTP ---

    public static async Task<JsonObject> Api(ApiConfig cfg, HttpMethod method, string path,
                                             object? body = null, string? token = null)
    {
        // The path is appended as given, so callers pass it with a leading slash and any query
        // string included.
        using var req = new HttpRequestMessage(method, cfg.ApiUrl + path);
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Add("X-App-Version", AppVersion);
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // JsonContent serializes anonymous objects, dictionaries and JsonNode batches alike, and
        // sends them as application/json.
        if (body != null) req.Content = JsonContent.Create(body);

        HttpResponseMessage res;
        try { res = await Http.SendAsync(req); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new AuthError("Can't reach the DorveZa Trade Manager server: " + ex.Message); }

        JsonObject data;
        // An empty or non-object body is replaced with an empty object, so the message lookup
        // below never sees null data.
        try { data = JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject ?? new(); }
        catch (JsonException) { data = new(); }
        if (res.IsSuccessStatusCode) return data;

        // The server's message is used when present; otherwise, for example, a 500 becomes "Server
        // error (500)". A 401 always gets the fixed sign-in-again text instead.
        string message = (string?)data["message"] ?? $"Server error ({(int)res.StatusCode})";
        if (res.StatusCode == HttpStatusCode.Unauthorized)
            throw new AccessDenied("Your session has ended. Please sign in again.");
        if (res.StatusCode == HttpStatusCode.Forbidden) throw new AccessDenied(message);
        if (res.StatusCode == HttpStatusCode.UnprocessableEntity) throw new RequestRejected(message);
        throw new AuthError(message);
    }

    // --- sign-in ---

    /// <summary>URL-safe base64 without padding (the PKCE wire encoding).</summary>
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Runs the PKCE loopback flow and returns (authorizationCode, verifier, redirectUri).
    /// Uses the OS browser and catches the redirect on a loopback port.
    /// </summary>
    static async Task<(string code, string verifier, string redirectUri)> GoogleAuthorize(
        ApiConfig cfg, CancellationToken cancel)
    {
        // 48 random bytes encode to exactly 64 URL-safe characters with no padding, which becomes
        // the PKCE verifier.
        string verifier = B64Url(RandomNumberGenerator.GetBytes(48));
        // The 32-byte SHA-256 digest encodes to 44 base64 characters; trimming the one "=" leaves
        // the 43-character S256 challenge.
        string challenge = B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        string state = B64Url(RandomNumberGenerator.GetBytes(18));

        // Port 0 lets the OS choose a free loopback port, and that port is then read back to build
        // the redirect URI.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string redirect = $"http://127.0.0.1:{port}";

        string url = "https://accounts.google.com/o/oauth2/v2/auth?" + string.Join("&",
            new Dictionary<string, string>
            {
                ["client_id"] = cfg.GoogleClientId,
                ["redirect_uri"] = redirect,
                ["response_type"] = "code",
                ["scope"] = "openid email profile",
                ["code_challenge"] = challenge,
                ["code_challenge_method"] = "S256",
                ["state"] = state,
                ["prompt"] = "select_account",
            }.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        // The linked source fires on the caller's cancel or after five minutes, whichever comes
        // first, and stops the pending accept or read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        try
        {
            // UseShellExecute hands the URL to the user's default browser instead of trying to run
            // it as a program. It runs inside the try, so a failed launch still stops the listener.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(timeout.Token);
                using var stream = client.GetStream();
                string? requestLine = await new StreamReader(stream, Encoding.ASCII)
                    .ReadLineAsync(timeout.Token);
                // Only the request line is read. "GET /?state=abc&code=xyz HTTP/1.1" gives the
                // path "/?state=abc&code=xyz", and an empty line falls back to "/". The dummy host
                // only makes the path a valid absolute URI for parsing.
                string path = (requestLine ?? "").Split(' ').ElementAtOrDefault(1) ?? "/";
                var q = HttpUtility.ParseQueryString(new Uri("http://x" + path).Query);

                // Any request without the matching state gets a 404, and the loop keeps waiting
                // for the real redirect.
                if (q["state"] != state)
                {
                    await Respond(stream, 404, "");   // favicon etc., not our callback
                    continue;
                }
                bool ok = q["code"] != null;
                await Respond(stream, 200, string.Format(DonePage,
                    ok ? "You're signed in" : "Sign-in cancelled",
                    ok ? "You can close this tab and return to the app." : "Return to the app to try again."));
                // The browser page is sent before throwing, so the user sees the cancelled page
                // even when the error carries Google's error value.
                if (!ok) throw new AuthError("Google sign-in was not completed (" + (q["error"] ?? "no code") + ").");
                return (q["code"]!, verifier, redirect);
            }
        }
        catch (OperationCanceledException)
        {
            // The caller's token tells the two causes apart: if it was not cancelled, the
            // five-minute timer fired.
            throw new AuthError(cancel.IsCancellationRequested ? "Sign-in cancelled."
                                                               : "Sign-in timed out. Please try again.");
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Writes a minimal HTTP/1.1 response. Content-Length counts UTF-8 bytes, not characters, and
    /// any non-200 status is labelled "Not Found".
    /// </summary>
    static async Task Respond(NetworkStream stream, int status, string html)
    {
        byte[] body = Encoding.UTF8.GetBytes(html);
        string head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\n" +
                      $"Content-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\n" +
                      "Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(body);
    }

    public static async Task<Session> SignInInteractive(ApiConfig cfg, CancellationToken cancel,
                                                         Action? browserDone = null)
    {
        // The task is not awaited; Warm catches its own exceptions, so a failed ping never affects
        // sign-in.
        _ = Warm(cfg);   // wake the api server while the browser does its thing
        var (code, verifier, redirect) = await GoogleAuthorize(cfg, cancel);
        // Called once the browser step succeeds and before the token exchange, so the UI can move
        // on while the API call runs.
        browserDone?.Invoke();
        JsonObject data = await Api(cfg, HttpMethod.Post, "/api/auth/google",
            new Dictionary<string, string>
            {
                ["code"] = code,
                ["code_verifier"] = verifier,
                ["redirect_uri"] = redirect,
                ["device_name"] = Environment.MachineName,
            });
        // The token is written to disk before the Session is returned, so a later ResumeSession
        // can pick it up.
        string token = (string)data["token"]!;
        SaveSession(token);
        return new Session(cfg, token, data["status"] as JsonObject ?? new());
    }

    /// <summary>Hit the API's cheap /up route during sign-in, ignore the result — it only
    /// wakes the server ahead of the real request.</summary>
    static async Task Warm(ApiConfig cfg)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var _ = await Http.GetAsync(cfg.ApiUrl.TrimEnd('/') + "/up", cts.Token);
        }
        catch { /* advisory only */ }
    }

    /// <summary>The cached session, no network. The email is passed in, since the cached
    /// token alone doesn't know whose it is.</summary>
    public static Session? StoredSession(ApiConfig cfg, string email)
    {
        var token = LoadSession();
        // The status holds only the given email, so Email works before any status request has been
        // made.
        return token == null ? null : new Session(cfg, token, new JsonObject { ["email"] = email });
    }

    /// <summary>Validate the cached session. Throws AccessDenied (and clears the cache) when
    /// the session is over; returns null when no session is cached.</summary>
    public static async Task<Session?> ResumeSession(ApiConfig cfg)
    {
        string? token = LoadSession();
        if (token == null) return null;
        try
        {
            // A successful status call proves the token is still accepted.
            JsonObject status = await Api(cfg, HttpMethod.Get, "/api/status", token: token);
            return new Session(cfg, token, status);
        }
        catch (AccessDenied)
        {
            // Only AccessDenied clears the cached token. Network errors rethrow as AuthError and
            // leave it in place for a later retry.
            ClearSession();
            throw;
        }
    }
}

/// <summary>An open, validated session.</summary>
public sealed class Session(ApiConfig cfg, string token, System.Text.Json.Nodes.JsonObject status)
{
    /// <summary>
    /// Replaced each time GetStatus runs, so Email always reflects the latest status.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject Status { get; private set; } = status;

    public string Email => (string?)Status["email"] ?? "";

    /// <summary>
    /// With signIn set, "?sign_in=1" is added to the status request; the fetched object becomes the
    /// new Status.
    /// </summary>
    public async Task<System.Text.Json.Nodes.JsonObject> GetStatus(bool signIn = false)
    {
        Status = await Auth.Api(cfg, System.Net.Http.HttpMethod.Get,
            "/api/status" + (signIn ? "?sign_in=1" : ""), token: token);
        return Status;
    }

    /// <summary>
    /// A null phone sends an empty JSON object rather than a null phone field.
    /// </summary>
    public Task<System.Text.Json.Nodes.JsonObject> SendPhoneCode(string? phone)
        => Auth.Api(cfg, System.Net.Http.HttpMethod.Post, "/api/phone/send",
            phone == null ? new { } : new { phone }, token);

    public Task<System.Text.Json.Nodes.JsonObject> VerifyPhoneCode(string code)
        => Auth.Api(cfg, System.Net.Http.HttpMethod.Post, "/api/phone/verify", new { code }, token);

    public Task<System.Text.Json.Nodes.JsonObject> SkipPhoneCheck()
        => Auth.Api(cfg, System.Net.Http.HttpMethod.Post, "/api/phone/skip", new { }, token);

    // ---------------- journal ----------------

    /// <summary>A single-use signed link to the journal web app, in this account.</summary>
    public async Task<string> JournalLink()
        => (string)(await Auth.Api(cfg, System.Net.Http.HttpMethod.Post, "/api/auth/web-link", new { }, token))["url"]!;

    public Task<System.Text.Json.Nodes.JsonObject> LinkJournalAccount(object account)
        => Auth.Api(cfg, System.Net.Http.HttpMethod.Post, "/api/journal/accounts", account, token);

    /// <summary>
    /// The batch is posted as it is, so the caller builds the JSON shape the endpoint expects.
    /// </summary>
    public Task<System.Text.Json.Nodes.JsonObject> UploadJournalTrades(long accountId, System.Text.Json.Nodes.JsonNode batch)
        => Auth.Api(cfg, System.Net.Http.HttpMethod.Post, $"/api/journal/accounts/{accountId}/trades", batch, token);

    /// <summary>
    /// The server logout is best effort: an AuthError there is swallowed, and the local token is
    /// then deleted anyway.
    /// </summary>
    public async Task SignOut()
    {
        try { await Auth.Api(cfg, System.Net.Http.HttpMethod.Post, "/api/auth/logout", new { }, token); }
        catch (AuthError) { /* best effort */ }
        Auth.ClearSession();
    }
}
