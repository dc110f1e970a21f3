/*
 * Tests CopierStore, which keeps copy rules and the master switch, and CopierEngine, which turns
 * source and receiver snapshots into open, modify and close commands for the receiver. Rig wires
 * them up. Feed stores a snapshot by path and hands it to OnSnapshot, and the send delegate
 * records commands while Reachable. The account lookup returns a live snapshot with that key and a
 * login, and Reply answers the last command through OnResult. Linked builds the usual start, a
 * source trade copied and confirmed. Saved rules are read back through fresh CopierStore
 * instances.
 */
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>Jobs 28-31: the copier's rules and switch in copier.json, and the engine MainWindow feeds.</summary>
[Collection(SharedState.Name)]
public class CopierTests
{
    /// <summary>
    /// RecvPath doubles as the path OnResult is called with, so replies count as coming from the
    /// receiver.
    /// </summary>
    const string SrcPath = "src.exe", RecvPath = "recv.exe";

    /// <summary>
    /// A new store loads whatever an earlier test saved, so every rule is removed to start empty.
    /// </summary>
    static CopierStore EmptyStore()
    {
        var store = new CopierStore();
        foreach (var r in store.Rules.ToList()) store.Remove(r.Id);
        return store;
    }

    /// <summary>The window's wiring: one store, reader.Send, accounts by key among the live snapshots.</summary>
    sealed class Rig
    {
        public readonly CopierStore Store = EmptyStore();
        public readonly Dictionary<string, Snapshot> Snaps = [];
        public readonly List<Dictionary<string, object?>> Sent = [];
        /// <summary>
        /// "S|1" and "R|2" must equal the Key of the Src and Recv snapshots (server S, login 1;
        /// server R, login 2) for the lookup to find them.
        /// </summary>
        public readonly CopyRule Rule = new() { Source = "S|1", Receiver = "R|2", SourceName = "Src", ReceiverName = "Recv" };
        public CopierEngine Engine;
        /// <summary>False: the reader can't be reached, so nothing is queued.</summary>
        public bool Reachable = true;

        /// <summary>
        /// edit runs before Put, so the changed rule is what the store saves and the engine sees.
        /// </summary>
        public Rig(Action<CopyRule>? edit = null)
        {
            edit?.Invoke(Rule);
            Store.Put(Rule);
            Store.Enabled = true;
            Engine = Start();
        }

        /// <summary>
        /// Each call builds a new engine on the same store, which loses the engine's own memory the
        /// way a restart does. Snapshots without a login are never returned as accounts.
        /// </summary>
        public CopierEngine Start() => new(Store, c => { if (Reachable) Sent.Add((Dictionary<string, object?>)c); return Reachable; },
            key => Snaps.Values.FirstOrDefault(s => s.Key == key && s.Login != null), s => s.Path);

        public void Feed(Snapshot s) { Snaps[s.Path] = s; Engine.OnSnapshot(s); }

        public Dictionary<string, object?> Last => Sent[^1];

        /// <summary>The receiver's answer to the last command sent.</summary>
        public void Reply(bool ok = true, long ticket = 0, double volume = 0, bool gone = false, string? message = null) =>
            Engine.OnResult(RecvPath, new OrderResult { Id = (string)Last["id"]!, Ok = ok, Ticket = ticket, Volume = volume, Symbol = "EURUSD", Gone = gone, Message = message });
    }

    /// <summary>
    /// Src has twice the balance of Recv (10000 vs 5000), which the balance sizing below uses.
    /// </summary>
    static Snapshot Src(params Trade[] trades) =>
        new() { Path = SrcPath, Server = "S", Login = 1, Company = "Alpha", Balance = 10000, Equity = 10000, Trades = [.. trades] };

    static Snapshot Recv(params Trade[] trades) =>
        new() { Path = RecvPath, Server = "R", Login = 2, Company = "Beta", Balance = 5000, Equity = 5000, Trades = [.. trades] };

    /// <summary>
    /// The default stop 1.09 is below the 1.1 entry, so a BUY has a valid stop unless sl is 0.
    /// </summary>
    static Trade T(long ticket, double sl = 1.09, double volume = 1, string symbol = "EURUSD", string side = "BUY") =>
        new() { Ticket = ticket, Symbol = symbol, Side = side, Volume = volume, PriceOpen = 1.1, Sl = sl };

    /// <summary>
    /// Magic holds the source ticket and the comment is "CP 1", as the open command sets them, so a
    /// copy seen on the receiver can be tied back to its source trade.
    /// </summary>
    static Trade Copy(long ticket, long source, double volume = 1, double sl = 1.09) =>
        new() { Ticket = ticket, Symbol = "EURUSD", Volume = volume, PriceOpen = 1.1, Sl = sl, Magic = (ulong)source, Comment = "CP 1" };

    static object? Sl(Dictionary<string, object?> cmd) => ((Dictionary<string, object?>)cmd["sl"]!)["price"];

    /// <summary>Both accounts seen, a new source trade #100 copied and confirmed as #500.</summary>
    static Rig Linked(Action<CopyRule>? edit = null, double recvVolume = 1)
    {
        var rig = new Rig(edit);
        // The empty Src is fed before #100 so that #100 is new rather than existing, which a rule
        // without CopyExisting needs before it copies.
        rig.Feed(Recv());
        rig.Feed(Src());
        rig.Feed(Src(T(100)));
        rig.Reply(ticket: 500, volume: recvVolume);
        rig.Feed(Recv(Copy(500, 100, recvVolume)));
        return rig;
    }

    [Fact]
    public void The_switch_is_kept_and_an_off_copier_sends_nothing()
    {
        var rig = new Rig(r => r.CopyExisting = true);
        rig.Store.Enabled = false;
        // A fresh store reads the switch back as off.
        Assert.False(new CopierStore().Enabled);
        rig.Feed(Recv());
        rig.Feed(Src(T(100)));
        Assert.Empty(rig.Sent);
        Assert.Equal(("Copier is off", "dim"), rig.Engine.Status(rig.Rule));

        rig.Store.Enabled = true;
        // The engine is reset after the switch goes on, and then the same trade is sent exactly
        // once.
        rig.Engine.ResetAll();
        Assert.True(new CopierStore().Enabled);
        rig.Feed(Src(T(100)));
        Assert.Single(rig.Sent);
    }

    [Fact]
    public void A_saved_rule_replaces_its_old_self_and_a_new_store_reads_it_back()
    {
        var store = EmptyStore();
        var a = new CopyRule { Source = "S|1", Receiver = "R|2", LotMode = "fixed", LotValue = 0.2 };
        var b = new CopyRule { Source = "S|1", Receiver = "R|3" };
        store.Put(a);
        store.Put(b);
        // The clone is edited, so the stored rule a keeps no asset rules until the clone is saved.
        var edited = a.Clone();
        edited.LotValue = 0.3;
        edited.AssetRules.Add(new AssetRule { Asset = "XAUUSD", LotMode = "risk_pct", LotValue = 0.5 });
        // Putting a rule with an existing Id replaces it in place, so the order stays a then b.
        store.Put(edited);

        Assert.Empty(a.AssetRules);
        var read = new CopierStore().Rules;
        Assert.Equal([(a.Id, 0.3), (b.Id, 1d)], read.Select(r => (r.Id, r.LotValue)));
        // The XAUUSD asset rule also answers for "GOLD".
        Assert.Equal(("risk_pct", 0.5), read[0].SizingFor("GOLD"));
    }

    [Fact]
    public void A_paused_rule_copies_nothing_and_a_deleted_one_stays_gone()
    {
        var rig = new Rig(r => r.CopyExisting = true);
        var other = new CopyRule { Source = "S|1", Receiver = "R|3" };
        rig.Store.Put(other);
        rig.Rule.Enabled = false;
        rig.Store.Save();
        // After pausing, the engine is reset for that rule so the pause takes effect.
        rig.Engine.Reset(rig.Rule.Id);
        rig.Feed(Recv());
        rig.Feed(Src(T(100)));
        Assert.Empty(rig.Sent);
        Assert.Equal(("Rule paused", "dim"), rig.Engine.Status(rig.Rule));

        rig.Engine.Reset(other.Id);
        // Removing the other rule is saved too: a fresh store finds only the paused rule.
        rig.Store.Remove(other.Id);
        var read = Assert.Single(new CopierStore().Rules);
        Assert.Equal((rig.Rule.Id, false), (read.Id, read.Enabled));
    }

    [Fact]
    public void Sizing_takes_the_first_matching_asset_rule_and_lists_match_every_spelling()
    {
        var rule = new CopyRule
        {
            LotMode = "multiplier", LotValue = 2,
            AssetRules = [
                new() { Asset = "XAUUSD", LotMode = "fixed", LotValue = 0.1 },
                new() { Asset = "GOLD", LotMode = "risk_usd", LotValue = 50 },
                new() { Asset = "US30", LotMode = "risk_pct", LotValue = 0.5 },
            ],
        };

        // GOLD.r already matches the first rule, XAUUSD, so the later GOLD rule never applies: the
        // first match wins.
        Assert.Equal(("fixed", 0.1), rule.SizingFor("GOLD.r"));
        // "#DJ30cash" at broker Alpha matches US30, and a symbol with no asset rule falls back to
        // the rule's own mode and value.
        Assert.Equal(("risk_pct", 0.5), rule.SizingFor("#DJ30cash", "Alpha"));
        Assert.Equal(("multiplier", 2d), rule.SizingFor("EURUSD"));
        // Commas, semicolons and newlines split the text, items are trimmed and upper-cased, and
        // ".r" is dropped. "US30cash" gives both US30CASH and US30, so the result sorts as four
        // entries.
        Assert.Equal(["EURUSD", "US30", "US30CASH", "XAUUSD"], CopyRule.SymbolList(" xauusd.r, US30cash;\nEURUSD ").Order());
    }

    [Fact]
    public void A_new_source_trade_is_opened_on_the_receiver_linked_and_its_stop_followed()
    {
        var rig = new Rig();
        rig.Feed(Recv());
        rig.Feed(Src());
        // An empty source snapshot comes first, so #100 counts as a new trade.
        rig.Feed(Src(T(100)));

        var open = Assert.Single(rig.Sent);
        // The open keeps the source's side, volume 1 and stop 1.09. It carries the source ticket
        // as magic, the "CP 1" comment and the receiver's path.
        Assert.Equal(new object?[] { "open", RecvPath, "EURUSD", "BUY", 100L, "CP 1", 1d, 1.09 },
            new[] { open["cmd"], open["path"], open["symbol"], open["side"], open["magic"], open["comment"], open["lots"], Sl(open) });
        rig.Reply(ticket: 500, volume: 1);
        // The copy counts as open once the receiver confirms ticket 500.
        Assert.Equal(1, rig.Engine.OpenCopies(rig.Rule.Id));

        rig.Feed(Recv(Copy(500, 100)));
        // The receiver showing the confirmed copy sends nothing more.
        Assert.Single(rig.Sent);
        // Moving the source stop to 1.095 sends a modify of copy 500 to that price.
        rig.Feed(Src(T(100, sl: 1.095)));
        Assert.Equal(new object?[] { "modify", 500L, 1.095 }, new[] { rig.Last["cmd"], rig.Last["ticket"], Sl(rig.Last) });
        Assert.Equal(("Active", "good"), rig.Engine.Status(rig.Rule));
    }

    [Fact]
    public void The_source_closing_closes_the_copy()
    {
        var rig = Linked();
        rig.Feed(Src());
        Assert.Equal(new object?[] { "close", 500L }, new[] { rig.Last["cmd"], rig.Last["ticket"] });
        rig.Feed(Recv(Copy(500, 100)));
        // A receiver snapshot that still shows the copy before the close reply doesn't send a
        // second close.
        Assert.Equal(2, rig.Sent.Count);
        rig.Reply(gone: true, volume: 1);
        Assert.Equal(0, rig.Engine.OpenCopies(rig.Rule.Id));
    }

    [Fact]
    public async Task An_open_that_gets_no_reply_expires_and_is_not_sent_again()
    {
        var rig = new Rig();
        rig.Feed(Recv());
        rig.Feed(Src());
        rig.Feed(Src(T(100)));
        // The wait is longer than the engine waits for an open's reply, so the open expires and
        // the same source trade isn't opened again.
        await Task.Delay(TimeSpan.FromSeconds(20.5));
        rig.Feed(Src(T(100)));

        Assert.Single(rig.Sent);
        Assert.Contains(rig.Engine.Log, l => l.Level == "bad" && l.Text == "Src → Recv: no reply from MT5 for \"BUY 1 EURUSD\"");
        // A reply that arrives after expiry doesn't link a copy.
        rig.Reply(ticket: 500, volume: 1);
        Assert.Equal(0, rig.Engine.OpenCopies(rig.Rule.Id));
    }

    [Fact]
    public void Only_new_trades_with_a_stop_are_copied_unless_the_rule_copies_existing_ones()
    {
        var rig = new Rig();
        rig.Feed(Recv());
        rig.Feed(Src(T(100)));
        // Without CopyExisting, #100 from the first snapshot is an existing trade and is never
        // copied. #101 is new but has no stop, so it is held back and the warning is logged once,
        // even though #101 is seen twice.
        rig.Feed(Src(T(100), T(101, sl: 0)));
        rig.Feed(Src(T(100), T(101, sl: 0)));
        Assert.Empty(rig.Sent);
        Assert.Single(rig.Engine.Log, l => l.Text.Contains("has no stop loss"));
        // Once #101 gets a stop, it is opened.
        rig.Feed(Src(T(100), T(101)));
        Assert.Equal(101L, Assert.Single(rig.Sent)["magic"]);

        var all = new Rig(r => r.CopyExisting = true);
        all.Feed(Recv());
        all.Feed(Src(T(100)));
        Assert.Equal(100L, Assert.Single(all.Sent)["magic"]);
    }

    [Fact]
    public void Filtered_trades_are_skipped_for_good_with_the_reason_logged()
    {
        // EURUSD.pro passes the EURUSD include despite its suffix. XAUUSD.r is excluded by "GOLD"
        // as the same asset. Each skipped trade is logged once even though it is fed twice.
        var rig = new Rig(r => { r.Direction = "buy"; r.Include = "EURUSD, XAUUSD"; r.Exclude = "GOLD"; });
        rig.Feed(Recv());
        rig.Feed(Src());
        Trade[] trades = [T(100, side: "SELL"), T(101, symbol: "GBPUSD"), T(102, symbol: "XAUUSD.r"), T(103, symbol: "EURUSD.pro")];
        rig.Feed(Src(trades));
        rig.Feed(Src(trades));

        Assert.Equal(103L, Assert.Single(rig.Sent)["magic"]);
        Assert.Equal([
            "Src → Recv: skipped SELL EURUSD: rule copies buys only",
            "Src → Recv: skipped BUY GBPUSD: not in the rule's symbol list",
            "Src → Recv: skipped BUY XAUUSD.r: symbol is excluded by the rule",
        ], rig.Engine.Log.Where(l => l.Level == "warn").Select(l => l.Text));
    }

    [Fact]
    public void A_refused_open_is_reported_once_and_not_retried()
    {
        var rig = new Rig();
        var problems = new List<string>();
        rig.Engine.Problem += (_, body) => problems.Add(body);
        rig.Feed(Recv());
        rig.Feed(Src());
        rig.Feed(Src(T(100)));
        // The refusal of #100 is final: it is reported through Problem and #100 is not sent again.
        rig.Reply(ok: false, message: "Not enough money");
        rig.Feed(Src(T(100), T(101)));
        // The second refusal has the same text and raises no second Problem.
        rig.Reply(ok: false, message: "Not enough money");
        rig.Feed(Src(T(100), T(101)));

        Assert.Equal(2, rig.Sent.Count);
        Assert.Equal(["Src → Recv: Not enough money"], problems);
        Assert.Equal(0, rig.Engine.OpenCopies(rig.Rule.Id));
    }

    [Fact]
    public void A_partial_source_close_keeps_the_ratio_and_a_removed_source_stop_is_not_copied()
    {
        // Recv holds 0.5 against the source's 1, a ratio of 0.5. When the source drops to 0.4 the
        // copy should hold 0.2, so 0.3 is closed.
        var rig = Linked(recvVolume: 0.5);
        rig.Feed(Src(T(100, volume: 0.4)));
        Assert.Equal(new object?[] { "close", 500L, 0.3 }, new[] { rig.Last["cmd"], rig.Last["ticket"], rig.Last["volume"] });
        rig.Reply(volume: 0.3);
        rig.Feed(Recv(Copy(500, 100, volume: 0.2)));
        // A source stop removed to 0 is not copied, so no modify goes out.
        rig.Feed(Src(T(100, sl: 0, volume: 0.4)));

        Assert.Equal(2, rig.Sent.Count);
        Assert.Equal(1, rig.Engine.OpenCopies(rig.Rule.Id));
    }

    [Fact]
    public void A_partial_close_or_stop_move_that_couldnt_be_queued_is_sent_again()
    {
        var rig = Linked(recvVolume: 0.5);
        rig.Reachable = false;
        // Both the partial close and the stop move fail to queue. On the next feed the close of
        // 0.3 is sent again.
        rig.Feed(Src(T(100, sl: 1.095, volume: 0.4)));
        rig.Reachable = true;
        rig.Feed(Src(T(100, sl: 1.095, volume: 0.4)));
        Assert.Equal(new object?[] { "close", 0.3 }, new[] { rig.Last["cmd"], rig.Last["volume"] });
        rig.Reply(volume: 0.3);

        rig.Reachable = false;
        rig.Feed(Recv(Copy(500, 100, volume: 0.2)));
        rig.Reachable = true;
        // The stop move is queued only once the receiver is reachable and shows the reduced 0.2
        // copy. The three commands are open, close and modify.
        rig.Feed(Recv(Copy(500, 100, volume: 0.2)));
        Assert.Equal(new object?[] { "modify", 1.095 }, new[] { rig.Last["cmd"], Sl(rig.Last) });
        Assert.Equal(3, rig.Sent.Count);
    }

    [Fact]
    public void A_rule_waits_while_either_account_cant_trade()
    {
        var rig = new Rig(r => r.CopyExisting = true);
        var quiet = Src(T(100));
        // A source snapshot 30 seconds old counts as not updating.
        quiet.Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 30;
        rig.Feed(quiet);
        Assert.Equal(("Source account not updating", "warn"), rig.Engine.Status(rig.Rule));
        // The source is now fresh, but no receiver snapshot has been seen, so the receiver is
        // offline.
        rig.Feed(Src(T(100)));
        Assert.Equal(("Receiver account offline", "warn"), rig.Engine.Status(rig.Rule));
        var algoOff = Recv();
        algoOff.AlgoTrading = false;
        rig.Feed(algoOff);
        Assert.Equal(("Turn on Algo Trading in the receiver's MT5 terminal", "warn"), rig.Engine.Status(rig.Rule));
        Assert.Empty(rig.Sent);

        // Once the receiver can trade, the waiting existing trade #100 is sent.
        rig.Feed(Recv());
        Assert.Single(rig.Sent);
    }

    [Fact]
    public void Opens_are_sized_and_named_for_the_receiver()
    {
        // This group maps Alpha's GOLD.r to Beta's XAUUSD.b. The finally block clears it for other
        // tests.
        SymbolGroups.Replace([new SymbolGroup
        {
            Primary = new() { Broker = "Beta", Symbol = "XAUUSD.b" },
            Secondaries = [new() { Broker = "Alpha", Symbol = "GOLD.r" }],
        }]);
        try
        {
            var rig = new Rig(r =>
            {
                r.CopyExisting = true;
                r.LotMode = "balance";
                r.LotValue = 3;
                r.SymbolMap = "US30.x=WS30";
                r.AssetRules = [new() { Asset = "XAUUSD", LotMode = "risk_pct", LotValue = 1 }];
            });
            rig.Feed(Recv());
            rig.Feed(Src(T(100, volume: 0.4), T(101, symbol: "GOLD.r"), T(102, symbol: "US30.cash")));

            // Balance sizing: 0.4 × 5000 / 10000 × 3 = 0.6. EURUSD keeps its name, so the command
            // has no "map".
            Assert.Equal(0.6, (double)rig.Sent[0]["lots"]!, 9);
            Assert.False(rig.Sent[0].ContainsKey("map"));
            // GOLD.r falls under the XAUUSD asset rule: 1% of the receiver's 5000 gives risk_usd
            // 50 and no lots. The symbol group maps it to XAUUSD.b.
            Assert.Equal(new object?[] { 50d, "XAUUSD.b", false }, new[] { rig.Sent[1]["risk_usd"], rig.Sent[1]["map"], rig.Sent[1].ContainsKey("lots") });
            // US30.cash matches the "US30.x" map entry despite the different suffix and becomes
            // WS30. It is sized 1 × 0.5 × 3 = 1.5.
            Assert.Equal(new object?[] { "WS30", 1.5 }, new[] { rig.Sent[2]["map"], rig.Sent[2]["lots"] });
        }
        finally { SymbolGroups.Replace([]); }
    }

    [Fact]
    public void After_a_restart_existing_copies_are_adopted_not_opened_again()
    {
        var rig = Linked(r => r.CopyExisting = true);
        rig.Engine = rig.Start();
        // The new engine sees copy 500 with magic 100 and no stop, and adopts it instead of
        // opening again. It then sends a modify to bring its stop to the source's 1.09.
        rig.Feed(Recv(Copy(500, 100, sl: 0)));
        rig.Feed(Src(T(100)));

        Assert.Equal(new object?[] { "modify", 500L, 1.09 }, new[] { rig.Last["cmd"], rig.Last["ticket"], Sl(rig.Last) });
        Assert.Equal(2, rig.Sent.Count);
        Assert.Equal(1, rig.Engine.OpenCopies(rig.Rule.Id));
    }

    [Fact]
    public void A_copy_closed_on_the_receiver_is_not_opened_again()
    {
        var rig = Linked();
        rig.Engine = rig.Start();
        rig.Feed(Recv(Copy(500, 100)));
        // Copy 500 vanishes from the receiver while #100 stays open at the source. It is logged as
        // closed on the receiver and never reopened.
        rig.Feed(Recv());
        rig.Feed(Src(T(100)));

        Assert.Single(rig.Sent);
        Assert.Contains(rig.Engine.Log, l => l.Text == "Src → Recv: the copy of EURUSD was closed on the receiver (SL, TP or by hand)");
        Assert.Equal(0, rig.Engine.OpenCopies(rig.Rule.Id));
    }
}
