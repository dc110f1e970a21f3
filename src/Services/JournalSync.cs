/*
 * Links each connected trading account to the journal once, then keeps asking the terminal,
 * through send, for closed trades and cash entries after a saved cutoff. Each non-empty answer is
 * written to the outbox and uploaded oldest first. OnSnapshot drives the cycle: it starts Link for
 * unknown accounts and Fetch for linked ones. OnResult matches each reply to its request through
 * inflight, advances the account's cutoff, chains another Fetch while more remains, and starts
 * Upload. Per-account progress persists in state.json, so a restart resumes from the same cutoff,
 * and status changes are published through Changed.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using MT5TradeManager.Core;

namespace MT5TradeManager.Services;

/// <summary>
/// Downloads the manager's own MT5 trade history and uploads it to the web journal — automatically,
/// while the manager is doing what traders open it for. Never blocks the terminal connection: the
/// reads on the account's history line run between the snapshot syncs. Work survives a closed
/// manager or a blocked connection, because it lands in an outbox directory first.
/// </summary>
public sealed class JournalSync
{
    private const double FetchEverySeconds = 120;
    private const double RetryLinkSeconds = 60;
    /// <summary>
    /// An inflight request older than this counts as lost and is dropped in OnSnapshot, which lets
    /// the account fetch again.
    /// </summary>
    private const double ReplySeconds = 180;
    /// <summary>
    /// Sent to the terminal as the request's "limit".
    /// </summary>
    private const int BatchSize = 25;

    private static readonly string Dir = Path.Combine(AppPaths.Local, "journal");
    private static readonly string StatePath = Path.Combine(Dir, "state.json");
    private static readonly string Outbox = Path.Combine(Dir, "outbox");
    private static readonly string Failed = Path.Combine(Dir, "failed");
    private static readonly JsonSerializerOptions Json = new(Snapshot.Json) { WriteIndented = false };

    private sealed class AccountState
    {
        public long AccountId { get; set; }

        /// <summary>Epoch seconds syncing continues from.</summary>
        public double From { get; set; }

        /// <summary>Position ids already queued for upload, with their close times.</summary>
        public Dictionary<long, double> Sent { get; set; } = new();
    }

    private readonly Session session;
    private readonly Func<object, bool> send;
    /// <summary>
    /// Keyed by Snapshot.Key and holding only linked accounts; an account missing here is linked
    /// before any history is fetched.
    /// </summary>
    private readonly Dictionary<string, AccountState> state;
    private readonly Dictionary<string, double> lastFetch = new();
    private readonly Dictionary<string, double> linkFailedAt = new();
    private readonly HashSet<string> linking = new();
    /// <summary>
    /// Request id mapped to account key and send time. While an account has an entry here, no new
    /// fetch is started for it, so requests never overlap.
    /// </summary>
    private readonly Dictionary<string, (string Key, double At)> inflight = new();
    /// <summary>
    /// The previous snapshot's trade count, so a drop can be read as a trade closing.
    /// </summary>
    private readonly Dictionary<string, int> lastTradeCount = new();
    /// <summary>
    /// Keeps a second Upload call from walking the outbox while one is already running.
    /// </summary>
    private bool uploading;

    public string StatusText { get; private set; } = "Journal: starting…";
    public bool HasProblem { get; private set; }
    public event Action? Changed;

    public JournalSync(Session session, Func<object, bool> send)
    {
        this.session = session;
        this.send = send;
        Directory.CreateDirectory(Outbox);
        try
        {
            // A missing or unreadable state file falls back to empty state, so every account is
            // linked again on its next snapshot.
            state = JsonSerializer.Deserialize<Dictionary<string, AccountState>>(File.ReadAllText(StatePath), Json) ?? new();
        }
        catch (Exception) { state = new(); }
    }

    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>Called after every snapshot.</summary>
    public void OnSnapshot(Snapshot s)
    {
        if (s.Error != null || s.Login == null || !s.HasHistory) return;   // nothing connected / no history connection
        var key = s.Key;
        if (!state.TryGetValue(key, out var account))
        {
            // An account that never failed has a failure time of 0, so it links at once; after an
            // AuthError it waits RetryLinkSeconds. Link is not awaited, and linking keeps a second
            // link from starting meanwhile.
            if (!linking.Contains(key) && Now() - linkFailedAt.GetValueOrDefault(key) > RetryLinkSeconds) _ = Link(s);
            return;
        }

        // A trade closing since last time → ask now rather than waiting out the interval.
        var closed = lastTradeCount.TryGetValue(key, out var was) && s.Trades.Count < was || s.Events.Count > 0;
        lastTradeCount[key] = s.Trades.Count;
        var waiting = inflight.Values.Any(v => v.Key == key);
        // lastFetch also defaults to 0, so a newly linked account fetches on its first snapshot;
        // afterwards it waits 120 seconds unless a close or an event was seen.
        if (!waiting && (closed || Now() - lastFetch.GetValueOrDefault(key) > FetchEverySeconds))
            Fetch(s.Path!, key, account);

        // A command that never answered (terminal crashed mid-read): ask again.
        foreach (var (id, (_, at)) in inflight.Where(kv => Now() - kv.Value.At > ReplySeconds).ToList())
            inflight.Remove(id);
    }

    private async Task Link(Snapshot s)
    {
        linking.Add(s.Key);
        try
        {
            var account = await session.LinkJournalAccount(new
            {
                server = s.Server,
                login = s.Login,
                company = s.Company,
                name = s.Name,
                currency = s.Currency,
                balance = s.Balance,
                equity = s.Equity,
                initial_balance = s.Initial,
            });
            // The cutoff prefers the server's synced_until and falls back to history_from when
            // that is null.
            state[s.Key] = new AccountState
            {
                AccountId = (long)account["account_id"]!,
                From = (double?)account["synced_until"] ?? (double)account["history_from"]!,
            };
            SaveState();
            SetStatus($"Journal: importing your trade history…");
        }
        catch (AuthError e) { linkFailedAt[s.Key] = Now(); SetStatus("Journal: " + e.Message, true); }
        finally { linking.Remove(s.Key); }
    }

    private void Fetch(string path, string key, AccountState acc)
    {
        // "j" plus 10 hex characters of a GUID, echoed back in the reply so OnResult can match it.
        var id = "j" + Guid.NewGuid().ToString("N")[..10];
        lastFetch[key] = Now();
        // lastFetch is set even when send returns false, so a failed send is retried only after
        // the interval. skip lists the positions already queued at the current cutoff.
        if (send(new Dictionary<string, object?> { ["cmd"] = "history", ["id"] = id, ["path"] = path,
                ["from"] = acc.From, ["skip"] = acc.Sent.Keys.ToList(), ["limit"] = BatchSize }))
            inflight[id] = (key, Now());
    }

    /// <summary>
    /// History arrived: finished deals go to the outbox, "sent" advances, then ask for more.
    /// </summary>
    public void OnResult(string path, OrderResult res)
    {
        // Replies to other commands, or to ids already dropped as timed out, are ignored.
        if (res.Cmd != "history" || res.Id == null || !inflight.Remove(res.Id, out var where)) return;
        if (!state.TryGetValue(where.Key, out var acc)) return;
        // The inflight entry is already gone, so a later snapshot will ask again once the interval
        // passes.
        if (!res.Ok) { SetStatus("Journal: couldn't read history (" + res.Message + ")", true); return; }

        // A missing or non-array field becomes an empty array, so the batch is still processed.
        var trades = res.Extra?.GetValueOrDefault("trades").ValueKind == JsonValueKind.Array
            ? JsonNode.Parse(res.Extra["trades"].GetRawText())!.AsArray() : new JsonArray();
        var cash = res.Extra?.GetValueOrDefault("cash").ValueKind == JsonValueKind.Array
            ? JsonNode.Parse(res.Extra["cash"].GetRawText())!.AsArray() : new JsonArray();
        if (trades.Count > 0 || cash.Count > 0)
        {
            // File names sort by time, so the outbox is uploaded oldest first.
            var payload = new JsonObject { ["account_id"] = acc.AccountId, ["trades"] = trades, ["cash"] = cash };
            // Names are timestamp then account id; the fixed-width timestamp makes ordinal sorting
            // chronological.
            File.WriteAllText(Path.Combine(Outbox, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{acc.AccountId}.json"),
                payload.ToJsonString());
        }

        foreach (var t in trades)
        {
            var posId = (long)t!["position_id"]!;
            // Positions are recorded only after their batch is on disk, so a crash before this
            // point causes a repeat rather than a loss.
            acc.Sent[posId] = (double)t["closed_at"]!;
        }
        // "from" moves up to the latest close time; only ids closed at that time are remembered,
        // so the next request skips them.
        if (acc.Sent.Count > 0) acc.From = Math.Max(acc.From, acc.Sent.Values.Max());
        // A batch of cash entries alone moves it up to the latest of their times, so the same
        // entries are not fetched and queued again.
        if (trades.Count == 0 && cash.Count > 0) acc.From = Math.Max(acc.From, cash.Max(c => (double)c!["time"]!));
        // Example: From is 100 and trades close at 100 and 150. From becomes 150, position 100 is
        // dropped, and only 150 is kept to be skipped next time.
        foreach (var posId in acc.Sent.Where(kv => kv.Value < acc.From).Select(kv => kv.Key).ToList())
            acc.Sent.Remove(posId);
        SaveState();
        // The terminal reported more rows past the limit, so the next page is requested at once
        // instead of waiting for a snapshot.
        if (res.More) Fetch(path, where.Key, acc);
        _ = Upload();
    }

    public async Task Upload()
    {
        if (uploading) return;
        uploading = true;
        try
        {
            // Lexical order of the timestamped names gives oldest-first upload.
            var files = Directory.GetFiles(Outbox, "*.json").OrderBy(f => f).ToList();
            var sent = 0;
            foreach (var file in files)
            {
                JsonObject payload;
                // An unparseable file is moved aside so it cannot block every later batch.
                try { payload = JsonNode.Parse(await File.ReadAllTextAsync(file))!.AsObject(); }
                catch (Exception) { MoveToFailed(file); continue; }
                var accountId = (long)payload["account_id"]!;
                // The account id travels as its own argument, so it is removed from the body.
                payload.Remove("account_id");
                try
                {
                    // A RequestRejected batch goes to failed and the loop continues; an AuthError
                    // ends the pass, leaving this file and later ones for the next Upload.
                    await session.UploadJournalTrades(accountId, payload);
                    File.Delete(file);
                    sent++;
                    // Example: 3 files and the first sent gives "2 batches left".
                    SetStatus($"Journal: uploading… {files.Count - sent} batch{(files.Count - sent == 1 ? "" : "es")} left");
                }
                catch (RequestRejected e) { MoveToFailed(file); SetStatus("Journal: a batch was refused (" + e.Message + ")", true); }
                catch (AuthError e) { SetStatus($"Journal: {files.Count - sent} waiting to upload ({e.Message})", true); return; }
            }
            // Reports synced only when no history request is outstanding.
            if (inflight.Count == 0) SetStatus($"Journal: synced {DateTime.Now:HH:mm}");
        }
        finally { uploading = false; }
    }

    private static void MoveToFailed(string file)
    {
        Directory.CreateDirectory(Failed);
        // Overwrites a same-named file in failed. On IOException the file stays in the outbox and
        // is tried again on the next pass.
        try { File.Move(file, Path.Combine(Failed, Path.GetFileName(file)), true); }
        catch (IOException) { }
    }

    private void SaveState()
    {
        try
        {
            // Writing to a temporary file and then moving it keeps the old state.json intact if
            // the write fails partway. On IOException the in-memory state still holds the
            // progress.
            File.WriteAllText(StatePath + ".tmp", JsonSerializer.Serialize(state, Json));
            File.Move(StatePath + ".tmp", StatePath, true);
        }
        catch (IOException) { }
    }

    private void SetStatus(string text, bool problem = false)
    {
        StatusText = text;
        // Any status set without problem clears the flag.
        HasProblem = problem;
        Changed?.Invoke();
    }
}
