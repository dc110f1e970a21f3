/*
 * Turns one asset's positions across accounts into a plan, sends one close or modify command per
 * position through the injected send delegate, and turns the acks into a summary. Build only
 * filters. Run, OnResult and the timeout share the inflight map and the done and failed lists, and
 * only one plan runs at a time. Whichever ack or timeout empties the map calls Finish, which
 * raises Finished once.
 */
using MT5TradeManager.Core;

namespace MT5TradeManager.Services;

/// <summary>
/// Instant per-asset actions triggered from a grouped asset row: close every position the
/// account holds on one asset, or move every stop on that asset to break-even. Work in
/// flight is tracked by a correlation id echoed back in the ack, and anything that doesn't
/// answer in 30 seconds is reported as failed instead of hanging forever.
/// </summary>
public sealed class AssetActions
{
    public enum Kind { Close, BreakEven }

    public sealed record Item(Snapshot Account, Trade Trade);
    public sealed record Plan(Kind Kind, string Asset, List<Item> Items, List<string> Skipped);
    private sealed record Pending(Item Item, Kind Kind);

    private readonly Func<object, bool> send;
    /// <summary>
    /// Keyed by the short command id. An entry leaves once, on its ack or on timeout, so an ack
    /// that arrives after its timeout is ignored.
    /// </summary>
    private readonly Dictionary<string, Pending> inflight = [];
    private readonly List<string> done = [];
    private readonly List<string> failed = [];
    /// <summary>
    /// Non-null while a plan runs. Finish clears it, so a second call to Finish does nothing.
    /// </summary>
    private Plan? running;

    /// <summary>
    /// Carries the title, the newline-joined summary body and whether anything failed.
    /// </summary>
    public event Action<string, string, bool>? Finished;

    public AssetActions(Func<object, bool> send) { this.send = send; }

    public bool Busy => running != null;

    /// <summary>Every position on the asset across the given accounts, with the ones the
    /// operation can't apply to (no stop to move, nothing open) split out into a skip list.</summary>
    public static Plan Build(Kind kind, string asset, IEnumerable<Snapshot> accounts)
    {
        var items = new List<Item>();
        var skipped = new List<string>();
        // Accounts with an error or no login are dropped without a skip line.
        foreach (var s in accounts.Where(a => a.Error == null && a.Login != null))
        {
            var hits = s.Trades.Where(t => TradeGroup.AssetOf(t.Symbol, s.Company) == asset).ToList();
            if (hits.Count == 0) continue;
            var label = $"{hits.Count} position{(hits.Count == 1 ? "" : "s")}";
            // A blocked account gets one skip line for all its hits, not one per position.
            if (!s.ExpertAllowed) { skipped.Add($"{s.DisplayName}: {label} left alone, the broker blocks EA trading"); continue; }
            if (!s.AlgoTrading) { skipped.Add($"{s.DisplayName}: {label} left alone, Algo Trading is off in this MT5"); continue; }
            foreach (var t in hits)
            {
                if (kind == Kind.BreakEven && AtBreakEven(t))
                    skipped.Add($"{s.DisplayName}: {t.Side} {t.Symbol} #{t.Ticket} already has its stop at or past the entry");
                else
                    items.Add(new Item(s, t));
            }
        }
        return new Plan(kind, asset, items, skipped);
    }

    /// <summary>
    /// A BUY stop at or above entry, or any other side's stop at or below it, counts, while a zero
    /// stop counts as none. For example, a BUY opened at 1.1000 with its stop at 1.1005 is skipped.
    /// </summary>
    private static bool AtBreakEven(Trade t) => t.Sl > 0 && (t.Side == "BUY" ? t.Sl >= t.PriceOpen : t.Sl <= t.PriceOpen);

    /// <summary>Send one command per position and start waiting for the acks.</summary>
    public bool Run(Plan plan, Func<Snapshot, string> pathOf)
    {
        // Refuses while a plan is running or when nothing is sendable, so a plan with only skips
        // returns false and raises no Finished.
        if (running != null || plan.Items.Count == 0) return false;
        running = plan;
        done.Clear(); failed.Clear();
        foreach (var it in plan.Items)
        {
            var path = pathOf(it.Account);
            // The first 12 hex characters of a new GUID, matched against the ack in OnResult.
            var id = Guid.NewGuid().ToString("N")[..12];
            object cmd = plan.Kind == Kind.Close
                ? new Dictionary<string, object> { ["cmd"] = "close", ["id"] = id, ["path"] = path!, ["ticket"] = it.Trade.Ticket, ["deviation"] = 20 }
                : new Dictionary<string, object> { ["cmd"] = "modify", ["id"] = id, ["path"] = path!, ["ticket"] = it.Trade.Ticket,
                    ["sl"] = new Dictionary<string, object> { ["price"] = it.Trade.PriceOpen, ["dist"] = 0d, ["mode"] = "price" } };
            // A missing path or refused send fails that position at once, and it never enters the
            // map.
            if (path == null || !send(cmd)) { failed.Add(Name(it) + ": couldn't reach the MT5 reader"); continue; }
            inflight[id] = new Pending(it, plan.Kind);
        }
        // If every send failed, no ack or timeout will come, so the run finishes here.
        if (inflight.Count == 0) Finish();
        else _ = TimeOut(inflight.Keys.ToList());
        return true;
    }

    private async Task TimeOut(List<string> ids)
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        var stuck = false;
        foreach (var id in ids)
            if (inflight.Remove(id, out var p)) { failed.Add(Name(p.Item) + ": no answer from MT5 within 30 seconds, check the terminal"); stuck = true; }
        if (stuck) Finish();
    }

    /// <summary>Picks up the order acks tagged with our ids.</summary>
    public void OnResult(string path, OrderResult res)
    {
        // Acks without an id, or whose id has left the map, are dropped.
        if (res.Id == null || !inflight.Remove(res.Id, out var p)) return;
        var name = Name(p.Item);
        if (!res.Ok) failed.Add(name + ": " + res.Message);
        else if (p.Kind == Kind.Close) done.Add(res.Gone && res.Message == "Already closed" ? name + ": was already closed" : name + ": closed");
        else if (!string.IsNullOrEmpty(res.Message)) done.Add(res.Message.Contains("past the current price") ? name + ": not moved, the trade isn't in profit yet (the entry is on the wrong side of the price)" : name + ": " + res.Message);
        else done.Add(name + ": stop moved to the entry (" + Fmt.Num(p.Item.Trade.PriceOpen) + ")");
        if (inflight.Count == 0) Finish();
    }

    private void Finish()
    {
        if (running == null) return;
        var p = running; running = null;
        var verb = p.Kind == Kind.Close ? "Close all " + p.Asset : p.Asset + " to break-even";
        // Failures come first, then successes, then skips, each line behind its own mark.
        var body = string.Join("\n", failed.Select(f => "✕  " + f).Concat(done.Select(d => "✓  " + d)).Concat(p.Skipped.Select(s => "–  " + s)));
        // Only failures change the title; skipped positions don't count as failed.
        Finished?.Invoke(failed.Count == 0 ? $"{verb}: done" : $"{verb}: {failed.Count} failed", body, failed.Count > 0);
    }

    private static string Name(Item i) => i.Account.DisplayName + "  " + i.Trade.Side + " " + Fmt.Num(i.Trade.Volume) + " " + i.Trade.Symbol + " #" + i.Trade.Ticket;
}
