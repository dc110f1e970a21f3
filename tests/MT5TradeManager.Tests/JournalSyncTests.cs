using System.Collections.Concurrent;
using System.Text.Json;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>Job 32: JournalSync as MainWindow runs it, fed the reader's lines and sending through its callback.</summary>
public class JournalSyncTests
{
    static readonly string Dir = Path.Combine(AppPaths.Local, "journal");
    const string Terminal = "C:/MT5/acme/terminal64.exe";

    /// <summary>A reader line, parsed as ReaderService parses it.</summary>
    static Snapshot Line(string json) => JsonSerializer.Deserialize<Snapshot>(json, Snapshot.Json)!;

    static Snapshot Account(long login) => Line($$"""{"path":"{{Terminal}}","server":"Acme-Live","login":{{login}},"company":"Acme","balance":1000,"equity":1000,"recent_deals":[]}""");

    static OrderResult History(object? id, bool more) => Line($$$"""
        {"path":"{{{Terminal}}}","result":{"id":"{{{id}}}","cmd":"history","ok":true,"more":{{{(more ? "true" : "false")}}},
         "trades":[{"position_id":11,"closed_at":1500,"symbol":"EURUSD","profit":-20}],"cash":[]}}
        """).Result!;

    static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>Starts from an empty journal folder, links the account and lets it ask for its history.</summary>
    static async Task<(JournalSync, List<Dictionary<string, object?>>, ConcurrentQueue<string>)> Linked(Loopback server, Snapshot s)
    {
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        var sent = new List<Dictionary<string, object?>>();
        var journal = new JournalSync(new Session(server.Config, "tok", new()), c => { sent.Add((Dictionary<string, object?>)c); return true; });
        var said = new ConcurrentQueue<string>();
        journal.Changed += () => said.Enqueue(journal.StatusText);
        journal.OnSnapshot(s);
        await Until(() => said.Any(t => t.Contains("importing")));
        journal.OnSnapshot(s);
        return (journal, sent, said);
    }

    const string LinkPath = "/api/journal/accounts", LinkReply = """{"account_id":7,"synced_until":null,"history_from":1000}""";

    [Fact]
    public async Task Closed_trades_are_read_through_the_reader_queued_and_uploaded()
    {
        using var server = new Loopback(path => (200, path == LinkPath ? LinkReply : "{}"));
        var s = Account(3201);
        var (journal, sent, _) = await Linked(server, s);
        var ask = Assert.Single(sent);
        Assert.Equal(("history", Terminal, 1000.0), ((string)ask["cmd"]!, (string)ask["path"]!, (double)ask["from"]!));

        journal.OnResult(s.Path, History(ask["id"], more: true));
        // more rows waiting: the next page is asked for at once, past the position just queued
        Assert.Equal(1500.0, (double)sent[1]["from"]!);
        Assert.Equal(new[] { 11L }, (List<long>)sent[1]["skip"]!);
        await Until(() => server.Requests.Any(r => r.Path == "/api/journal/accounts/7/trades")
                           && Directory.GetFiles(Path.Combine(Dir, "outbox")).Length == 0);
        var upload = server.Requests.Single(r => r.Path == "/api/journal/accounts/7/trades");
        Assert.Equal(("POST", "Bearer tok"), (upload.Method, upload.Bearer));
        Assert.Contains("\"position_id\":11", upload.Body);
        Assert.DoesNotContain("account_id", upload.Body);

        // cash entries alone move the cutoff on, so the next page doesn't ask for them again
        journal.OnResult(s.Path, Line($$$"""
            {"path":"{{{Terminal}}}","result":{"id":"{{{sent[1]["id"]}}}","cmd":"history","ok":true,"more":true,"trades":[],"cash":[{"time":1700,"amount":500}]}}
            """).Result!);
        Assert.Equal(1700.0, (double)sent[2]["from"]!);

        // a restart resumes from the saved cutoff without linking again
        var again = new List<Dictionary<string, object?>>();
        new JournalSync(new Session(server.Config, "tok", new()), c => { again.Add((Dictionary<string, object?>)c); return true; }).OnSnapshot(s);
        Assert.Equal(1700.0, (double)Assert.Single(again)["from"]!);
        Assert.Single(server.Requests, r => r.Path == LinkPath);
    }

    [Theory]
    [InlineData(422, "failed", "Journal: a batch was refused (Bad rows)")]   // refused for good: set aside
    [InlineData(500, "outbox", "Journal: 1 waiting to upload (Bad rows)")]   // server trouble: kept for the next pass
    public async Task A_refused_batch_is_set_aside_and_a_failed_upload_kept(int status, string folder, string message)
    {
        using var server = new Loopback(path => path == LinkPath ? (200, LinkReply) : (status, """{"message":"Bad rows"}"""));
        var s = Account(3202);
        var (journal, sent, said) = await Linked(server, s);
        journal.OnResult(s.Path, History(Assert.Single(sent)["id"], more: false));
        await Until(() => said.Contains(message));
        Assert.Single(Directory.GetFiles(Path.Combine(Dir, folder)));
        Assert.Equal(folder == "outbox" ? 1 : 0, Directory.GetFiles(Path.Combine(Dir, "outbox")).Length);
    }
}
