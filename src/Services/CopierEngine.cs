/*
 * Copies trades from a source MT5 account to a receiver account by reacting to account snapshots
 * and order replies. Each snapshot that touches an enabled rule runs Sync for that rule. Sync
 * checks that both accounts are ready, re-finds existing copies, lets ManageLinks reconcile the
 * linked pairs, and then sends opens for new source trades. Every command goes out through the
 * send callback with a short id that is recorded in inflight. OnResult matches each reply by that
 * id to create, update or drop a link, and ExpireReplies gives up on replies not received within
 * ReplySeconds. The per-rule state (links, opening, watchedFrom, waitingSl) is keyed by rule id
 * and source ticket, and Reset clears it for one rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MT5TradeManager.Core;

namespace MT5TradeManager.Services;

/// <summary>
/// Makes the receiver account a mirror image of the source: when the source opens a trade,
/// the receiver opens the same trade; when the source closes, changes SL/TP, or partially closes,
/// the receiver follows. The link between trades lives in the receiver's magic number (the source
/// ticket) and comment ("CP " + source login), so it survives restarts.
///
/// The engine runs on the watchdog thread: OnSnapshot() on every snapshot, OnResult() for every order
/// reply. All MT5 access goes through two callbacks into the dispatcher, exactly like the
/// watchdog's or instrument's commands.
/// </summary>
public sealed class CopierEngine
{
    /// <summary>
    /// Copies carry this prefix plus the source login in their comment. Sync uses the bare prefix
    /// to keep copies out of the source trade list, and Adopt matches the full tag.
    /// </summary>
    public const string CommentPrefix = "CP ";

    // An account this quiet is offline as far as copying goes.
    const double StaleSeconds    = 10;
    // MT5 orders are async: a sent command must be answered within this window.
    const double ReplySeconds    = 20;
    // New positions get a grace period before "gone" can close their link.
    const double OpenGraceSeconds = 6;
    // After an error, wait before trying the same thing again (lets retry_price refresh).
    const double RetrySeconds    = 15;
    // Copies always carry enough slippage room for the open itself.
    const int SlippagePoints = 20;

    /// <summary>
    /// Holds the rules and the global Enabled switch that every entry point checks first.
    /// </summary>
    readonly CopierStore store;
    /// <summary>
    /// A false return means the instruction could not be queued; Send then logs it and records
    /// nothing in flight.
    /// </summary>
    readonly Func<object, bool> send;                       // queue an instruction to an MT5 terminal
    /// <summary>
    /// Keyed the same way as rule.Source and rule.Receiver; a null result is reported by Ready as
    /// an offline account.
    /// </summary>
    readonly Func<string, Snapshot?> account;               // latest snapshot for an account
    /// <summary>
    /// A null folder makes Sync stop silently for that rule, before any adoption or command.
    /// </summary>
    readonly Func<Snapshot, string?> pathOf;                // per-account folder

    /// <summary>Funded-broker trading-rules check (sessions, market hours, holding rules,
    /// first-minute rule) for the receiver account — installed by the host. Returns a reason
    /// to block, or null.</summary>
    public Func<Snapshot, string?>? Blocked { get; set; }

    /// <summary>
    /// Raised after log entries, real status changes and Reset, so the UI can refresh.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Raised only for failed command replies, once per rule and message until that rule next
    /// succeeds.
    /// </summary>
    public event Action<string, string>? Problem;           // (title, body) for a tray bubble

    // ruleId+sourceTicket -> link (what the receiver has mirrored from that source trade)
    readonly Dictionary<(string, long), Link> links = new();
    // trades whose open is in flight: ruleId+sourceTicket -> sent-at
    readonly Dictionary<(string, long), double> opening = new();
    // source trades that are never copied: those already open when the rule started watching
    // (unless the rule copies existing trades), skipped ones and failed opens. Keyed by rule.
    readonly Dictionary<string, HashSet<long>> watchedFrom = new();
    // command replies we're waiting for: id -> detail
    readonly Dictionary<string, Pending> inflight = new();
    // per-rule live status, shown in the UI
    readonly Dictionary<string, (string Text, string Level)> status = new();
    // errors already notified: ruleId + "|" + message
    readonly HashSet<string> lastErrors = new();
    // source trades held back because they have no stop loss yet
    readonly HashSet<(string, long)> waitingSl = new();
    // the log (newest last, capped)
    public List<CopierLogItem> Log { get; } = new();

    public CopierEngine(CopierStore store, Func<object, bool> send,
                        Func<string, Snapshot?> account, Func<Snapshot, string?> pathOf)
    {
        this.store = store;
        this.send = send;
        this.account = account;
        this.pathOf = pathOf;
    }

    /// <summary>
    /// Unix time in seconds with a millisecond fraction. Created, BusyUntil, opening and
    /// Pending.Sent all use this clock, so they can be subtracted directly.
    /// </summary>
    static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// Checks the global switch, then the rule pause, then the last status Sync set; a rule Sync
    /// has not reached yet shows the waiting text.
    /// </summary>
    public (string Text, string Level) Status(CopyRule r) =>
        !store.Enabled ? ("Copier is off", "dim")
        : !r.Enabled   ? ("Rule paused", "dim")
        : status.TryGetValue(r.Id, out var s) ? s
        : ("Waiting for both accounts", "dim");

    /// <summary>How many pairs the rule is currently mirroring (for the summary line).</summary>
    public int OpenCopies(string ruleId) => links.Values.Count(l => l.RuleId == ruleId);

    /// <summary>Forget everything a rule has been doing (link edit or Reset): existing trades
    /// are adopted again as already-open, so editing sizing never closes a copy.</summary>
    public void Reset(string ruleId)
    {
        // The keys are copied with ToList first, because removing from a dictionary while
        // enumerating its keys would throw.
        foreach (var k in links.Keys.Where(k => k.Item1 == ruleId).ToList()) links.Remove(k);
        foreach (var k in opening.Keys.Where(k => k.Item1 == ruleId).ToList()) opening.Remove(k);
        // Dropping the watched set makes the next Sync rebuild it from the trades open at that
        // moment. Copies re-found by Adopt are taken out of it again. Commands already in flight
        // are kept, so a late open reply still creates its link.
        watchedFrom.Remove(ruleId);
        waitingSl.RemoveWhere(k => k.Item1 == ruleId);
        status.Remove(ruleId);
        Changed?.Invoke();
    }

    public void ResetAll()
    {
        // Reset only touches the engine's own dictionaries, so store.Rules is not modified while
        // it is enumerated.
        foreach (var r in store.Rules) Reset(r.Id);
    }

    void Add(string level, string text)
    {
        Log.Add(new CopierLogItem(DateTime.Now, level, text));
        // Keeps the newest 300 entries: at 301 entries, RemoveRange(0, 1) drops the oldest.
        if (Log.Count > 300) Log.RemoveRange(0, Log.Count - 300);
        Changed?.Invoke();
    }

    void SetStatus(CopyRule r, string text, string level = "good")
    {
        // Returns before raising Changed when nothing differs, so the "Active" status set on every
        // sync does not refresh the UI each time.
        if (status.TryGetValue(r.Id, out var old) && old.Text == text && old.Level == level) return;
        status[r.Id] = (text, level);
        Changed?.Invoke();
    }

    /// <summary>Called by the watchdog for every fresh snapshot.</summary>
    public void OnSnapshot(Snapshot snap)
    {
        // While the copier is off, no rule syncs and pending replies do not expire; they are timed
        // out on the first snapshot after it is switched back on.
        if (!store.Enabled) return;
        foreach (var rule in store.Rules.ToList())   // ToList: a command reply can change rules
        {
            if (!rule.Enabled) continue;
            // A snapshot from either side triggers a full sync of the rule, which reads both
            // accounts fresh through the account callback.
            if (rule.Source != snap.Key && rule.Receiver != snap.Key) continue;
            Sync(rule);
        }
        // Expiry runs only here, so a command is timed out on the first snapshot after
        // ReplySeconds, not at that exact moment.
        ExpireReplies();
    }

    string Ready(Snapshot? s, string role)
    {
        // An empty string means ready; otherwise the role-prefixed reason is returned. Staleness
        // is checked only when Time is present: a snapshot 12 s old exceeds the 10 s limit and
        // gives "account not updating".
        if (s == null)              return role + " account offline";
        if (s.Error != null)        return role + ": " + s.Error;
        if (!s.Connected)           return role + " terminal has no server connection";
        if (s.Time is double t && Now() - t > StaleSeconds) return role + " account not updating";
        return "";
    }

    void Sync(CopyRule rule)
    {
        var src = account(rule.Source);
        var recv = account(rule.Receiver);
        var hold = Ready(src, "Source");
        // The receiver is checked only when the source is ready, so the status shows the first
        // problem found.
        if (hold == "") hold = Ready(recv, "Receiver");
        // A funded broker forbids automated trading — both start AND closing — so while
        // that's off there's nothing this rule can do; say so instead of erroring per move.
        if (hold == "" && recv!.ExpertAllowed == false)
            hold = "The receiver's broker doesn't allow automated trading on this account";
        else if (hold == "" && recv!.AlgoTrading == false)
            hold = "Turn on Algo Trading in the receiver's MT5 terminal";
        // Any hold stops the sync: no adoption, no closes and no opens, so links and watched sets
        // stay untouched until both accounts are usable again.
        if (hold != "") { SetStatus(rule, hold, "warn"); return; }

        // recv is non-null here because Ready returned an empty string for it.
        var recvPath = pathOf(recv!);
        if (recvPath == null) return;        // account opened without a shared folder

        var now = Now();
        // Adopt runs before the receiver-ticket set is built, so the copies it re-finds are
        // counted in that set.
        Adopt(rule, src!, recv!);
        // Holds the receiver tickets of every link across all rules. Together with the
        // comment-prefix test, this keeps copies from being treated as new source trades, for
        // example when one account is the receiver in one rule and the source in another.
        var receiverCp = new HashSet<long>(links.Values.Select(l => l.RecvTicket));
        var sources = src!.Trades.Where(t => !t.Comment.StartsWith(CommentPrefix) && !receiverCp.Contains(t.Ticket)).ToList();

        if (!watchedFrom.TryGetValue(rule.Id, out var known))
        {
            // On the rule's first sync with CopyExisting off, every source trade open now is
            // marked known and is never copied. With CopyExisting on, the set starts empty and
            // every open trade qualifies.
            known = rule.CopyExisting ? new HashSet<long>() : sources.Select(t => t.Ticket).ToHashSet();
            // Sources that already have a link are removed from the set, so ManageLinks keeps
            // following them.
            known.ExceptWith(links.Values.Where(l => l.RuleId == rule.Id).Select(l => l.SrcTicket));
            watchedFrom[rule.Id] = known;
            Add("info", Name(rule) + ": watching for new trades" + (known.Count > 0 ? $" ({known.Count} already open left alone)" : ""));
        }

        // Links are reconciled before new opens, so closes and SL/TP moves still go out on a sync
        // that also opens trades.
        ManageLinks(rule, src, recv!, recvPath, now);

        // Trades are taken in ascending ticket order, so older source trades are sent first.
        foreach (var t in sources.OrderBy(t => t.Ticket))
        {
            var key = (rule.Id, t.Ticket);
            // A trade is passed over if it is known, already linked, or its open is still awaiting
            // a reply. Entries in opening are cleared only by OnResult, ExpireReplies, Adopt or
            // Reset.
            if (known.Contains(t.Ticket) || links.ContainsKey(key) || opening.ContainsKey(key)) continue;
            // No stop loss → no copy. The stop is the same price level on every account, which
            // is what sizes the copy to the receiver's equity.
            // The trade is retried on every sync until the source sets one.
            if (t.Sl == 0)
            {
                // HashSet.Add returns false for a key already held, so the warning is logged once
                // per trade rather than once per sync.
                if (waitingSl.Add(key)) Add("warn", $"{Name(rule)}: {t.Side} {t.Symbol} has no stop loss: it will be copied once it gets one");
                continue;
            }
            waitingSl.Remove(key);
            // The host's trading-rules check runs first; the rule's own Filter is consulted only
            // when that check returns null.
            var skip = Blocked?.Invoke(recv!) ?? Filter(rule, t, src.Company);
            if (skip != null)
            {
                // A skip is permanent for that source trade, whether it came from the host check
                // or from Filter.
                known.Add(t.Ticket);               // don't retry a deliberate skip
                Add("warn", $"{Name(rule)}: skipped {t.Side} {t.Symbol}: {skip}");
                continue;
            }
            // Only a successfully queued open is recorded. If Send fails, nothing is stored and
            // the trade is tried again on the next sync.
            if (Open(rule, t, src, recv!, recvPath)) opening[key] = now;
        }

        SetStatus(rule, "Active", "good");
    }

    /// <summary>Re-find existing copy trades in the receiver account (after a restart) by
    /// their magic (source ticket) and "CP <login>" comment.</summary>
    void Adopt(CopyRule rule, Snapshot src, Snapshot recv)
    {
        // The tag includes the source login, so copies made from another source account are told
        // apart.
        var comment = $"{CommentPrefix}{src.Login}";
        foreach (var t in recv.Trades)
        {
            // The magic carries the source ticket. Zero means no link, and a value beyond the long
            // range cannot be one of these tickets, so both cases are passed over.
            if (t.Magic == 0 || t.Magic > long.MaxValue) continue;
            var srcTicket = (long)t.Magic;
            var source = src.Trades.FirstOrDefault(x => x.Ticket == srcTicket);
            var tagged = t.Comment.StartsWith(comment, StringComparison.Ordinal);
            // Either proof is enough: the magic matches a live source ticket, or the comment
            // carries this source's tag. A tagged copy whose source is already closed is still
            // adopted, so ManageLinks can close it.
            if (source == null && !tagged) continue;            // a copy of someone else's account, leave it
            var key = (rule.Id, srcTicket);
            // An existing link whose receiver trade is still present is kept; one whose receiver
            // trade has vanished is replaced by this trade.
            if (links.TryGetValue(key, out var have) && recv.Trades.Any(x => x.Ticket == have.RecvTicket)) continue;
            // A receiver trade that is already linked, possibly under another rule, is not claimed
            // a second time.
            if (links.Values.Any(x => x.RecvTicket == t.Ticket)) continue;
            // When the source is already closed, SrcVol0 is 0, which turns off the partial-close
            // ratio. Created is backdated by the grace period, so on a later sync a missing
            // receiver trade is dropped without waiting.
            links[key] = new Link {
                RuleId = rule.Id, SrcTicket = srcTicket, RecvTicket = t.Ticket, Symbol = t.Symbol,
                SrcVol0 = source?.Volume ?? 0, RecvVol0 = t.Volume,
                LastSrcVol = source?.Volume ?? 0, LastSl = source?.Sl ?? 0, LastTp = source?.Tp ?? 0,
                Created = Now() - OpenGraceSeconds,     // existing copy, not a new open: close freely if its source is gone
            };
            // Any open still in flight for this source is forgotten here, because the copy already
            // exists.
            opening.Remove(key);
        }
    }

    void ManageLinks(CopyRule rule, Snapshot src, Snapshot recv, string recvPath, double now)
    {
        // The matching links are copied with ToList because entries are removed inside the loop.
        foreach (var (key, link) in links.Where(kv => kv.Value.RuleId == rule.Id).ToList())
        {
            // BusyUntil holds a link while a command awaits its reply, or after a failure, so the
            // same change is not sent again meanwhile.
            if (link.BusyUntil > now) continue;
            var t = recv.Trades.FirstOrDefault(x => x.Ticket == link.RecvTicket);
            var s = src.Trades.FirstOrDefault(x => x.Ticket == link.SrcTicket);

            if (t == null)                                       // receiver position is gone
            {
                // A link created from an open reply can arrive before the trade shows up in the
                // receiver snapshot, so for 6 s a missing trade is waited for.
                if (now - link.Created < OpenGraceSeconds) continue;        // just opened, not arrived yet
                links.Remove(key);
                watchedFrom[rule.Id].Add(link.SrcTicket);                // not copied again
                // This is logged only when the source is still open; if both sides are gone, the
                // link is dropped silently.
                if (s != null) Add("info", $"{Name(rule)}: the copy of {link.Symbol} was closed on the receiver (SL, TP or by hand)");
                continue;
            }
            if (s == null)                                       // source closed
            {
                if (!rule.SyncCloses) { links.Remove(key); continue; }      // stays as an independent trade
                // Command marks the link busy. The link is removed when the reply reports the
                // position gone.
                Command(rule, link, recvPath, "close",
                        new() { ["ticket"] = link.RecvTicket },
                        $"close {t.Side} {Fmt.Num(t.Volume)} {t.Symbol} (source closed)");
                continue;
            }
            // Source volume changed.
            if (s.Volume > link.LastSrcVol + 1e-9)
            {
                // It went UP (a top-up add-on): this is now a different position, so
                // restart the ratio from here instead of closing out of the original size.
                link.SrcVol0 = link.LastSrcVol = s.Volume;
                // The new baseline is the receiver's current volume, so later partial closes scale
                // from the combined size.
                link.RecvVol0 = t.Volume;
            }
            else if (s.Volume < link.LastSrcVol - 1e-9)
            {
                if (rule.PartialCloses && link.SrcVol0 > 0)
                {
                    // Example: a copy opened as 1.0 source lots to 0.5 receiver lots, with the
                    // source now at 0.4, gives a target of 0.5 × 0.4 / 1.0 = 0.2. The receiver
                    // holds 0.5, so 0.3 is closed.
                    var target = link.RecvVol0 * s.Volume / link.SrcVol0;   // keep the original ratio
                    // Rounding to 8 places strips floating-point residue. A result at or below
                    // zero (receiver already at or under the target) sends nothing.
                    var close = Math.Round(t.Volume - target, 8);
                    if (close > 0)
                    {
                        // The new source volume is recorded when the reply confirms the close, so
                        // a close that can't be queued, is refused or gets no reply is sent again.
                        Command(rule, link, recvPath, "close",
                                new() { ["ticket"] = link.RecvTicket, ["volume"] = close },
                                $"partial close {Fmt.Num(close)} of {t.Symbol} (source now {Fmt.Num(s.Volume)} lots)", s);
                        // SL/TP changes for this link wait until a sync after the close reply.
                        continue;
                    }
                }
                // LastSrcVol is updated even when partial closes are off, so a later increase is
                // measured against the reduced size.
                link.LastSrcVol = s.Volume;
            }
            // SL and TP: source changed them → move ours to the same levels.
            if (rule.SyncSlTp && (s.Sl != link.LastSl || s.Tp != link.LastTp))
            {
                var args = new Dictionary<string, object?> { ["ticket"] = link.RecvTicket };
                // A source stop removed to 0 is not copied as a removal; the receiver keeps its
                // stop.
                if (s.Sl != link.LastSl && s.Sl != 0)
                    args["sl"] = Level(rule, s.Sl, s.PriceOpen);
                if (rule.CopyTp && s.Tp != link.LastTp)
                    args["tp"] = Level(rule, s.Tp, s.PriceOpen);
                // args always holds the ticket, so a count above 1 means at least one level was
                // added.
                if (args.Count > 1)                              // something actually changed
                {
                    // The levels are recorded when the reply confirms them, so a change that
                    // can't be queued, is refused or gets no reply is sent again.
                    Command(rule, link, recvPath, "modify", args, "update SL/TP on " + t.Symbol, s);
                    continue;
                }
                // nothing to send (TP not copied, or the source removed its stop): the levels
                // are recorded, and it falls through so a missing stop below is still handled
                link.LastSl = s.Sl;
                link.LastTp = s.Tp;
            }
            // The receiver's position has lost its stop: a trade without a stop must never
            // be left on the receiver.
            if (t.Sl == 0 && s.Sl != 0) Command(rule, link, recvPath, "modify",
                new() { ["ticket"] = link.RecvTicket, ["sl"] = Level(rule, s.Sl, s.PriceOpen) },
                "set the missing stop loss on " + t.Symbol);
        }
    }

    /// <summary>Stops and TPs are sent by price, together with the distance from the source's
    /// open and the rule's level mode; null when there is no level.</summary>
    static object? Level(CopyRule rule, double price, double open) =>
        price == 0 ? null : new Dictionary<string, object?> { ["price"] = price, ["dist"] = price - open, ["mode"] = rule.Levels };

    // ----- opening -------------------------------------------------------------------

    /// <summary>null = copy it; otherwise the reason it's skipped.</summary>
    static string? Filter(CopyRule rule, Trade t, string? broker)
    {
        // Direction values other than "buy" or "sell" copy both sides.
        if (rule.Direction == "buy" && t.Side != "BUY") return "rule copies buys only";
        if (rule.Direction == "sell" && t.Side != "SELL") return "rule copies sells only";
        // The include and exclude lists are tested against all names CoreNames returns for the
        // symbol on this broker; a match on any one of them counts.
        var names = CopyRule.CoreNames(t.Symbol, broker);
        var inc = CopyRule.SymbolList(rule.Include);
        if (inc.Count > 0 && !inc.Overlaps(names)) return "not in the rule's symbol list";
        // Exclusion is tested after inclusion and wins when a symbol appears in both lists.
        if (CopyRule.SymbolList(rule.Exclude).Overlaps(names)) return "symbol is excluded by the rule";
        var mode = rule.SizingFor(t.Symbol, broker).Mode;
        return (mode == "risk_pct" || mode == "risk_usd") && t.Sl == 0
            ? "risk sizing needs a stop loss and the trade has none"
            : null;
    }

    bool Open(CopyRule rule, Trade t, Snapshot src, Snapshot recv, string recvPath)
    {
        // The magic (the source ticket) and the comment tag are exactly what Adopt reads back
        // after a restart.
        var args = new Dictionary<string, object?>
        {
            ["symbol"] = t.Symbol, ["side"] = t.Side,
            ["magic"] = t.Ticket, ["comment"] = $"{CommentPrefix}{src.Login}",
            ["deviation"] = SlippagePoints,
            // levels by price; null = the source has none (or TP copying is off)
            ["sl"] = Level(rule, t.Sl, t.PriceOpen), ["tp"] = rule.CopyTp ? Level(rule, t.Tp, t.PriceOpen) : null,
            ["require_sl"] = true,       // protected in the first call, or not at all
        };
        // Which name the receiver's broker uses for this symbol: the rule's own map first
        // (exact core name, then the source broker's names), then our table for the common brokers.
        var ruleMap = rule.Map();
        // The rule map is looked up by the exact core name first, then by each of the source
        // broker's names in turn; the first non-null value wins.
        var mapped = ruleMap.GetValueOrDefault(CopyRule.Core(t.Symbol))
                  ?? CopyRule.CoreNames(t.Symbol, src.Company).Select(n => ruleMap.GetValueOrDefault(n)).FirstOrDefault(m => m != null);
        // SymbolGroups is used only when the rule map has nothing; if neither matches, no map is
        // sent.
        if (mapped == null && SymbolGroups.GroupOf(t.Symbol, src.Company) is { } grp)
            mapped = SymbolGroups.SymbolFor(grp, recv.Company);
        if (mapped != null) args["map"] = mapped;
        switch (rule.SizingFor(t.Symbol, src.Company).Mode)
        {
            // Example: a receiver balance of 10,000 with a value of 1 sends risk_usd = 100.
            case "risk_pct": args["risk_usd"] = recv.Balance * rule.SizingFor(t.Symbol, src.Company).Value / 100; break;
            case "risk_usd": args["risk_usd"] = rule.SizingFor(t.Symbol, src.Company).Value; break;
            case "fixed":    args["lots"] = rule.SizingFor(t.Symbol, src.Company).Value; break;
            default:
                var k = rule.SizingFor(t.Symbol, src.Company).Value;
                // Example: receiver balance 5,000, source balance 10,000 and k = 1.5 give a factor
                // of 0.75, so 2 source lots become 1.5. A source balance or equity of 0 gives 0,
                // and an unknown mode gives 1.
                double factor = rule.SizingFor(t.Symbol, src.Company).Mode switch {
                    "multiplier" => k,
                    "balance"    => src.Balance > 0 ? recv.Balance / src.Balance * k : 0,
                    "equity"     => src.Equity  > 0 ? recv.Equity  / src.Equity  * k : 0,
                    _            => 1,
                };
                args["lots"] = t.Volume * factor;                    // the EA scales + checks margin/min/step
                args["src_contract"] = t.Contract;   // for the pip-value cross-check
                break;
        }
        // The source Trade is kept in Pending, so OnResult builds the link from the volumes seen
        // at send time.
        return Send(rule, recvPath, "open", args, t, $"{t.Side} {Fmt.Num(t.Volume)} {t.Symbol}");
    }

    void Command(CopyRule rule, Link link, string path, string kind, Dictionary<string, object?> args, string text, Trade? source = null)
    {
        // Only a queued command marks the link busy. The source trade, when given, is what OnResult
        // records as acted on once the reply confirms the command.
        if (Send(rule, path, kind, args, source, text, link.SrcTicket))
            link.BusyUntil = Now() + ReplySeconds;           // hold further changes until this lands
    }

    bool Send(CopyRule rule, string path, string kind, Dictionary<string, object?> args, Trade? source, string text, long srcTicket = 0)
    {
        // The reply id is the first 12 hex characters of a new Guid.
        var id = Guid.NewGuid().ToString("N")[..12];
        args["cmd"] = kind; args["id"] = id; args["path"] = path;
        // A failed queue is only logged; it raises no Problem notification.
        if (!send(args)) { Add("bad", Name(rule) + ": couldn't reach the MT5 reader to " + text); return false; }
        // Opens take the source ticket from the trade; commands from Command take it from
        // srcTicket.
        inflight[id] = new Pending(rule.Id, source?.Ticket ?? srcTicket, kind, Now(), source, text);
        return true;
    }

    void ExpireReplies()
    {
        var now = Now();
        foreach (var (id, p) in inflight.Where(kv => now - kv.Value.Sent > ReplySeconds).ToList())
        {
            inflight.Remove(id);
            // A timed-out open is handled like a failed one: it leaves opening and is marked
            // known, so that source trade is not copied again. A timed-out close or modify only
            // logs, and ManageLinks retries once BusyUntil has passed.
            if (p.Kind == "open") { opening.Remove((p.RuleId, p.SrcTicket)); if (watchedFrom.TryGetValue(p.RuleId, out var w)) w.Add(p.SrcTicket); }
            Add("bad", RuleName(p.RuleId) + ": no reply from MT5 for \"" + p.Text + "\"");
        }
    }

    /// <summary>Called by the watchdog for every order reply.</summary>
    public void OnResult(string path, OrderResult res)
    {
        // Replies with no id, or with an id no longer in flight, are ignored. Remove both finds
        // the entry and consumes it.
        if (res.Id == null || !inflight.Remove(res.Id, out var p)) return;
        var key = (p.RuleId, p.SrcTicket);
        var name = RuleName(p.RuleId);
        var info = string.IsNullOrEmpty(res.Message) ? "" : " " + res.Message;

        if (!res.Ok)
        {
            // A failed open marks the source known for good. Other failures pause the link for
            // RetrySeconds, after which ManageLinks tries again.
            if (p.Kind == "open") { opening.Remove(key); if (watchedFrom.TryGetValue(p.RuleId, out var w)) w.Add(p.SrcTicket); }
            else if (links.TryGetValue(key, out var link)) link.BusyUntil = Now() + RetrySeconds;
            Add("bad", $"{name}: couldn't {Verb(p)}: {res.Message}");
            // notify once per (rule, message) until the account succeeds again
            if (lastErrors.Add(p.RuleId + "|" + res.Message))
                Problem?.Invoke("Trade copier problem", name + ": " + res.Message);
            return;
        }
        // Any success clears that rule's remembered errors, so the same failure notifies again
        // later.
        lastErrors.RemoveWhere(e => e.StartsWith(p.RuleId + "|"));
        switch (p.Kind)
        {
            case "open":
                opening.Remove(key);
                var src = p.Source!;
                // The link takes the source volumes and levels as they were at send time, and the
                // receiver ticket and filled volume from the reply.
                links[key] = new Link {                              // ratio baseline = what THIS copy actually got
                    RuleId = p.RuleId, SrcTicket = src.Ticket, RecvTicket = res.Ticket,
                    Symbol = res.Symbol ?? src.Symbol,
                    SrcVol0 = src.Volume, RecvVol0 = res.Volume,
                    LastSrcVol = src.Volume, LastSl = src.Sl, LastTp = src.Tp, Created = Now(),
                };
                Add("good", $"{name}: copied {src.Side} {Fmt.Num(src.Volume)} {src.Symbol} → {Fmt.Num(res.Volume)} lots {res.Symbol} at {Fmt.Num(res.Price)}" + info);
                break;
            case "close":
                if (links.TryGetValue(key, out var l))
                {
                    // Gone means the position is fully closed. Otherwise the partial close landed,
                    // and clearing BusyUntil frees the link on the next sync.
                    if (res.Gone) links.Remove(key); else l.BusyUntil = 0;
                    // A partial close records the source volume it followed.
                    if (p.Source != null) l.LastSrcVol = p.Source.Volume;
                }
                Add("good", $"{name}: {(res.Gone ? "closed" : "partly closed")} {res.Symbol}{(res.Volume > 0 ? " (" + Fmt.Num(res.Volume) + " lots)" : "")}" + info);
                break;
            case "modify":
                // The 3 s hold lets a fresh snapshot show the new levels before the missing-stop
                // check looks again.
                if (links.TryGetValue(key, out var lm))
                {
                    lm.BusyUntil = Now() + 3;
                    // A levels update records the source levels it carried, now confirmed on the
                    // receiver.
                    if (p.Source != null) { lm.LastSl = p.Source.Sl; lm.LastTp = p.Source.Tp; }
                    if (res.Gone) links.Remove(key);
                }
                Add("info", $"{name}: updated SL/TP on {res.Symbol}" + info);
                break;
        }
    }

    /// <summary>
    /// Opens read as "copy" plus the trade text; other kinds reuse their text as it is.
    /// </summary>
    static string Verb(Pending p) => p.Kind switch { "open" => "copy " + p.Text, _ => p.Text };

    /// <summary>
    /// Replies can arrive after their rule has been deleted.
    /// </summary>
    string RuleName(string id) => store.Rules.FirstOrDefault(r => r.Id == id) is { } r ? Name(r) : "Deleted rule";

    static string Name(CopyRule r) => $"{Short(r.SourceName)} → {Short(r.ReceiverName)}";
    /// <summary>
    /// Example: a 30-character name becomes its first 27 characters plus "…", 28 in all.
    /// </summary>
    static string Short(string name) => name.Length > 28 ? name[..27] + "…" : name;

    /// <summary>An open mirrored position.</summary>
    sealed class Link
    {
        /// <summary>
        /// SrcVol0 and RecvVol0 are the ratio baseline; LastSrcVol, LastSl and LastTp are the
        /// source values last acted on; Created and BusyUntil use the Now() clock.
        /// </summary>
        public string RuleId = "", Symbol = "";
        public long SrcTicket, RecvTicket;
        public double SrcVol0, RecvVol0, LastSrcVol, LastSl, LastTp, Created, BusyUntil;
    }

    /// <summary>An in-flight command and what it was.</summary>
    sealed record Pending(string RuleId, long SrcTicket, string Kind, double Sent, Trade? Source, string Text);
}
