/*
 * Tests AssetActions without MT5. Build turns an asset and some account snapshots into a plan, and
 * Run sends one command per planned position through the delegate Rig records. OnResult takes the
 * reader's acks, and once every sent command is answered Finished is raised with a title, a
 * per-position report and a failure flag. Each test answers a command with that command's own "id"
 * and then checks the one report. The class shares an xUnit collection, so it never runs in
 * parallel with other tests in that collection.
 */
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>Job 25: close all or break-even on one asset, as MainWindow.AssetAction and the reader's acks drive it.</summary>
[Collection(SharedState.Name)]
public class AssetActionsTests
{
    /// <summary>
    /// Every account is from company "Alpha", so report lines tell accounts apart only by login, as
    /// in "Alpha #1" and "Alpha #2".
    /// </summary>
    static Snapshot Account(string path, long login, params Trade[] trades) =>
        new() { Path = path, Company = "Alpha", Server = "Alpha-Live", Login = login, Trades = [.. trades] };

    /// <summary>
    /// Volume is always 0.5, which shows in report lines as "BUY 0.5 …". A stop of 0 is not taken
    /// as being at the entry: ticket 3 in the Build test is still planned for break-even.
    /// </summary>
    static Trade Pos(long ticket, string symbol, double open, double sl = 0, string side = "BUY") =>
        new() { Ticket = ticket, Symbol = symbol, Side = side, Volume = 0.5, PriceOpen = open, Sl = sl };

    /// <summary>The window's wiring: reader.Send for commands, Finished raised into a list.</summary>
    static (AssetActions, List<Dictionary<string, object>>, List<(string Title, string Body, bool Failed)>) Rig(bool reachable = true)
    {
        var sent = new List<Dictionary<string, object>>();
        var finished = new List<(string, string, bool)>();
        // The cast makes the test throw if a command isn't a string-keyed dictionary. The returned
        // bool says whether the reader took the command, and with false Run fails that position at
        // once.
        var actions = new AssetActions(c => { sent.Add((Dictionary<string, object>)c); return reachable; });
        actions.Finished += (t, b, f) => finished.Add((t, b, f));
        return (actions, sent, finished);
    }

    [Fact]
    public void Close_all_sends_one_close_per_position_and_reports_once()
    {
        var (actions, sent, finished) = Rig();
        var a = Account("A", 1, Pos(11, "XAUUSD.r", 2000), Pos(12, "EURUSD", 1.1));
        var b = Account("B", 2, Pos(21, "GOLD", 2010));

        // XAUUSD.r and GOLD both count as the asset XAUUSD, while EURUSD does not, so only tickets
        // 11 and 21 are sent.
        Assert.True(actions.Run(AssetActions.Build(AssetActions.Kind.Close, "XAUUSD", [a, b]), s => s.Path));

        Assert.Equal([("close", "A", 11L), ("close", "B", 21L)], sent.Select(c => ((string)c["cmd"], (string)c["path"], (long)c["ticket"])));
        // With B still unanswered nothing is reported yet.
        actions.OnResult("A", new OrderResult { Id = (string)sent[0]["id"], Ok = true, Gone = true });
        Assert.Empty(finished);
        // Gone with the message "Already closed" is reported as "was already closed" rather than
        // "closed".
        actions.OnResult("B", new OrderResult { Id = (string)sent[1]["id"], Ok = true, Gone = true, Message = "Already closed" });
        // A repeated ack for an id already answered must neither count again nor raise a second
        // Finished.
        actions.OnResult("B", new OrderResult { Id = (string)sent[1]["id"], Ok = true, Gone = true });  // a repeated ack

        var done = Assert.Single(finished);
        Assert.Equal(("Close all XAUUSD: done",
            "✓  Alpha #1  BUY 0.5 XAUUSD.r #11: closed\n✓  Alpha #2  BUY 0.5 GOLD #21: was already closed", false), done);
        // Busy is cleared after the last ack, so a new plan could be run.
        Assert.False(actions.Busy);
    }

    [Fact]
    public void Build_leaves_out_what_cant_or_neednt_be_touched()
    {
        // Break-even cases: BUY stop 2000 equals the entry (skipped), BUY 1990 is below it (kept),
        // BUY has no stop (kept), SELL 1995 is past the entry (skipped) and SELL 2010 is above it
        // (kept).
        var ok = Account("A", 1, Pos(1, "XAUUSD", 2000, sl: 2000), Pos(2, "XAUUSD", 2000, sl: 1990), Pos(3, "XAUUSD", 2000),
            Pos(4, "XAUUSD", 2000, sl: 1995, side: "SELL"), Pos(5, "XAUUSD", 2000, sl: 2010, side: "SELL"));
        var blocked = Account("B", 2, Pos(6, "XAUUSD", 2000), Pos(7, "XAUUSD", 2000));
        blocked.ExpertAllowed = false;
        var algoOff = Account("C", 3, Pos(8, "XAUUSD", 2000));
        algoOff.AlgoTrading = false;
        // The accounts with an error or no login get no Skipped line at all; they simply add
        // nothing to the plan.
        var broken = Account("D", 4, Pos(9, "XAUUSD", 2000));
        broken.Error = "no connection";
        var noLogin = Account("E", 5, Pos(10, "XAUUSD", 2000));
        noLogin.Login = null;

        var plan = AssetActions.Build(AssetActions.Kind.BreakEven, "XAUUSD", [ok, blocked, algoOff, broken, noLogin]);

        Assert.Equal([2L, 3L, 5L], plan.Items.Select(i => i.Trade.Ticket));
        Assert.Equal([
            "Alpha #1: BUY XAUUSD #1 already has its stop at or past the entry",
            "Alpha #1: SELL XAUUSD #4 already has its stop at or past the entry",
            "Alpha #2: 2 positions left alone, the broker blocks EA trading",
            "Alpha #3: 1 position left alone, Algo Trading is off in this MT5",
        ], plan.Skipped);
        // Close ignores stops, so all five of the first account's positions are planned.
        Assert.Equal(5, AssetActions.Build(AssetActions.Kind.Close, "XAUUSD", [ok]).Items.Count);
    }

    [Fact]
    public void Break_even_moves_stops_to_entry_and_puts_failures_first()
    {
        var (actions, sent, finished) = Rig();
        // Ticket 4 already has its stop at the entry, so Build skips it and it shows in the report
        // as a "–" line.
        var a = Account("A", 1, Pos(1, "XAUUSD", 2000), Pos(2, "XAUUSD", 2001.5), Pos(3, "XAUUSD", 2002), Pos(4, "XAUUSD", 2000, sl: 2000));
        actions.Run(AssetActions.Build(AssetActions.Kind.BreakEven, "XAUUSD", [a]), s => s.Path);

        Assert.All(sent, c => Assert.Equal("modify", c["cmd"]));
        // sent[1] is ticket 2. Its stop goes as an absolute price equal to the entry 2001.5, with
        // dist 0 and mode "price".
        var sl = (Dictionary<string, object>)sent[1]["sl"];
        Assert.Equal((2001.5, 0d, "price"), ((double)sl["price"], (double)sl["dist"], (string)sl["mode"]));
        actions.OnResult("A", new OrderResult { Id = (string)sent[0]["id"], Ok = true });
        // An ok ack that carries this message is reported as "not moved" with an explanation
        // instead of "stop moved".
        actions.OnResult("A", new OrderResult { Id = (string)sent[1]["id"], Ok = true, Message = "Stop is past the current price" });
        // An id that was never sent is ignored: it neither completes nor fails a position.
        actions.OnResult("A", new OrderResult { Id = "unknown", Ok = false, Message = "ignored" });
        actions.OnResult("A", new OrderResult { Id = (string)sent[2]["id"], Ok = false, Message = "Market closed" });

        // Failures (✕) come first, then successes in send order, then skipped positions (–). The
        // title counts the failures and the flag is true.
        Assert.Equal([("XAUUSD to break-even: 1 failed",
            "✕  Alpha #1  BUY 0.5 XAUUSD #3: Market closed\n"
            + "✓  Alpha #1  BUY 0.5 XAUUSD #1: stop moved to the entry (2000)\n"
            + "✓  Alpha #1  BUY 0.5 XAUUSD #2: not moved, the trade isn't in profit yet (the entry is on the wrong side of the price)\n"
            + "–  Alpha #1: BUY XAUUSD #4 already has its stop at or past the entry", true)], finished);
    }

    [Fact]
    public void Run_fails_unreachable_positions_at_once_and_runs_one_plan_at_a_time()
    {
        // Every send returns false, so both positions fail at once and the report comes without
        // any ack. Run still returns true and Busy ends.
        var (down, _, downDone) = Rig(reachable: false);
        var a = Account("A", 1, Pos(1, "XAUUSD", 2000));
        var b = Account("B", 2, Pos(2, "XAUUSD", 2000));
        var plan = AssetActions.Build(AssetActions.Kind.Close, "XAUUSD", [a, b]);

        Assert.True(down.Run(plan, s => s.Path));
        Assert.Equal([("Close all XAUUSD: 2 failed",
            "✕  Alpha #1  BUY 0.5 XAUUSD #1: couldn't reach the MT5 reader\n✕  Alpha #2  BUY 0.5 XAUUSD #2: couldn't reach the MT5 reader", true)], downDone);
        Assert.False(down.Busy);

        var (actions, sent, finished) = Rig();
        // A position whose path function returns null is failed without being sent, so only B's
        // close goes out.
        Assert.True(actions.Run(plan, s => s.Path == "A" ? null : s.Path));   // A has no path: failed, B sent
        // While B's ack is pending, a second Run is refused.
        Assert.False(actions.Run(plan, s => s.Path));                          // busy
        Assert.Single(sent);
        actions.OnResult("B", new OrderResult { Id = (string)sent[0]["id"], Ok = true, Gone = true });
        Assert.Equal("Close all XAUUSD: 1 failed", Assert.Single(finished).Title);

        // There are no EURUSD positions, so the plan is empty: Run returns false and raises no
        // Finished.
        Assert.False(actions.Run(AssetActions.Build(AssetActions.Kind.Close, "EURUSD", [a]), s => s.Path));  // nothing to send
        Assert.Single(finished);
    }
}
