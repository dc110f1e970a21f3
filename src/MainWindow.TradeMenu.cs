/*
 * Handles the per-trade actions in the trade grid. A themed menu opened from a trade cell leads to
 * dialogs that either send immediate TP/SL modify commands through reader.Send, or store
 * break-even, stop-at and trailing rules in settings, keyed by account key and ticket. Each
 * command carries an id with a kind prefix and is recorded in an in-flight map, so OnTpResult and
 * OnRuleResult can match the reader's answer to a readable label. CheckRules checks the stored
 * rules against one account snapshot and calls MoveStop. MoveStop limits resends through
 * ruleSentAt and warns only once, through ruleBlockedWarned, while EA trading is off. Basket-close
 * thresholds are edited in their own dialog.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using MT5TradeManager.ViewModels;
using MT5TradeManager.Views;

namespace MT5TradeManager;

public partial class MainWindow : Window
{
    // ---------------------------------------------------------------------
    // Trade menu
    // ---------------------------------------------------------------------

    private void TradeMenu_Click(object sender, MouseButtonEventArgs e)
    {
        // Marks the click handled so handlers further up the element tree don't also react to it.
        e.Handled = true;
        // Leaves without a menu unless the clicked element is bound to a TradeCellVM that has at
        // least one ticket.
        if (sender is not FrameworkElement icon || icon.DataContext is not TradeCellVM cell || cell.Tickets.Count == 0) return;

        // The row is only needed for its snapshot.
        var r = RowOf(icon);
        // If no row is found, the list stays empty and the method returns below.
        var trades = r?.Snapshot.Trades.Where(t => cell.Tickets.Contains(t.Ticket)).ToList() ?? new();
        if (trades.Count == 0) return;
        // Shows one value when all trades agree. For example, {1.2345} is formatted, {0} shows
        // blank because no TP is set, and {1.2, 1.3} shows "mixed".
        var tps = trades.Select(t => t.Tp).Distinct().ToList();
        string tpCur = tps.Count == 1 ? (tps[0] > 0 ? Fmt.Price(tps[0]) : "") : "mixed";
        var sls = trades.Select(t => t.Sl).Distinct().ToList();
        string slCur = sls.Count == 1 ? (sls[0] > 0 ? Fmt.Price(sls[0]) : "") : "mixed";
        // Takes the side and symbol from the first trade only, e.g. "BUY EURUSD  ·  3 positions",
        // before it is upper-cased for the header.
        string scope = trades[0].Side + " " + trades[0].Symbol + (trades.Count > 1 ? $"  ·  {trades.Count} positions" : "");

        // The header item has no action. The SL-at value has its "at " prefix stripped for
        // display.
        ShowThemedMenu(icon, PlacementMode.Bottom,
            new ThemedItem("", scope.ToUpperInvariant(), "", null),
            new ThemedItem("\uE7C1", "Update take profit…", tpCur, () => TpFrom(icon, false)),
            new ThemedItem("\uE71A", "Update stop loss…", slCur, () => TpFrom(icon, true)),
            new ThemedItem("\uE71A", "Update stop loss at…", cell.SlAt == "" ? "" : cell.SlAt.Replace("at ", ""), () => SlAtFrom(icon)),
            new ThemedItem("\uE72E", "Break-even at a price…", cell.BeAt, () => BeAtFrom(icon)),
            new ThemedItem("\uE8AB", "Trailing stop…", cell.Trail, () => TrailFrom(icon)),
            null,
            new ThemedItem("\uE7BA", "Add warning…", cell.WarnText == "" ? "" : "1+ saved", () => AddWarningFrom(icon)),
            new ThemedItem("\uED1A", "Hide this trade…", "", () => HideTradeFrom(icon)));
    }

    private void TpFrom(object sender, bool isSl)
    {
        // A null result means there is nothing to act on.
        var targets = TargetsOf(sender);
        if (targets == null) return;
        var first = targets[0];
        // Account path, asset and side of the first target are kept so the callback below can
        // rebuild the target list for the same group.
        string accountPath = first.Account.Path, asset = TradeGroup.AssetOf(first.Trades[0].Symbol, first.Account.Company);
        string side = first.Trades[0].Side;
        var dlg = new TpDialog(this, targets, isSl,
            // Re-checked at the moment of typing, so a position that left the book while the
            // dialog is open is not written to from a stale list.
            () => TargetsFor(accountPath, asset, side));
        if (dlg.ShowDialog() != true) return;

        int sent = 0;
        // A null value sends null under "sl" or "tp". A price also sends its distance from the
        // entry: open 1.1000 with value 1.1050 gives dist 0.0050.
        foreach (var (acc, trade, value) in dlg.Jobs)
        {
            // The "tp-" prefix is what OnTpResult filters on. The twelve hex characters keep ids
            // apart.
            var id = "tp-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var msg = new Dictionary<string, object?>
            {
                ["cmd"] = "modify", ["id"] = id, ["path"] = acc.Path, ["ticket"] = trade.Ticket,
                [isSl ? "sl" : "tp"] = value is double d ? new Dictionary<string, object?> { ["price"] = d, ["dist"] = d - trade.PriceOpen, ["mode"] = "price" } : null,
            };
            // Only commands that Send accepted are tracked and counted, so tpPending matches the
            // answers expected.
            if (reader.Send(msg))
            {
                tpInflight[id] = $"{trade.Side} {trade.Symbol} #{trade.Ticket} on {acc.DisplayName}";
                sent++;
            }
        }
        // These fields describe only the latest batch. OnTpResult counts tpPending down and
        // tpFailed up as answers arrive.
        tpPending = sent;
        tpFailed = 0;
        tpWhat = isSl ? "Stop loss" : "Take profit";
        JournalStatus.Text = sent > 0 ? $"Setting the {tpWhat.ToLowerInvariant()} on {sent} position{(sent == 1 ? "" : "s")}…"
            : $"Couldn't reach the reader: no {tpWhat.ToLowerInvariant()} was changed";
        if (dlg.Skipped.Count > 0)
            // The EA blocked the write on these accounts. Say so, and say how to fix it.
            alerts.Push("warn", tpWhat + " skipped", $"EA trading is off on {string.Join(", ", dlg.Skipped.Select(a => a.DisplayName))}, " +
                $"so the {tpWhat.ToLowerInvariant()} wasn't changed there. Set it in MT5 or turn Algo Trading on (Ctrl+E).");
    }

    // Handles the reader's answers to the TP/SL changes sent by TpFrom.
    private void OnTpResult(string path, OrderResult res)
    {
        // Only ids still in tpInflight are handled. Remove makes a repeated answer for the same id
        // count once.
        if (res.Id == null || !res.Id.StartsWith("tp-") || !tpInflight.Remove(res.Id, out var label)) return;
        if (!res.Ok)
        {
            tpFailed++;
            alerts.Push("danger", tpWhat + " not set", $"{label}: {res.Message ?? "MT5 refused"}");
        }
        else if (!string.IsNullOrEmpty(res.Message) && res.Message != "No change needed")
            alerts.Push("warn", tpWhat, $"{label}: {res.Message}");
        // When the last answer of the batch arrives, the status is summed up. For example, 3 sent
        // with 1 refused gives "Take profit: 1 position failed (see alerts)".
        if (--tpPending <= 0)
            JournalStatus.Text = tpFailed > 0 ? $"{tpWhat}: {tpFailed} position{(tpFailed == 1 ? "" : "s")} failed (see alerts)" : tpWhat + " updated";
        RenderSoon();
    }

    // ---------------------------------------------------------------------
    // Break-even at a price, trailing stop
    // ---------------------------------------------------------------------

    private void BeAt_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; BeAtFrom(sender); }
    private void Trail_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; TrailFrom(sender); }

    private void BeAtFrom(object sender)
    {
        var targets = TargetsOf(sender);
        if (targets == null) return;
        var first = targets[0];
        // Prefilled from the first trade that has a setting.
        double? cur = first.Trades.Select(t => settings.BeAt(first.Account.Key, t.Ticket)).FirstOrDefault(p => p.HasValue);
        // The predicate tells the dialog which targets already have a break-even level on any of
        // their trades.
        var dlg = new BeAtDialog(this, targets, cur,
            t => t.Trades.Any(x => settings.BeAt(t.Account.Key, x.Ticket).HasValue));
        if (dlg.ShowDialog() != true) return;
        // A null Price clears the level on every trade of each selected target.
        foreach (var t in dlg.Selected)
            foreach (var trade in t.Trades)
            {
                settings.SetBeAt(t.Account.Key, trade.Ticket, dlg.Price);
                // Clearing the warned key lets MoveStop warn again if the new rule is blocked.
                ruleBlockedWarned.Remove($"be|{t.Account.Key}|{trade.Ticket}");
            }
        string where = dlg.Selected.Count == 1 ? dlg.Selected[0].Account.DisplayName : $"{dlg.Selected.Count} accounts";
        JournalStatus.Text = dlg.Price is double bp
            ? $"{first.Trades[0].Symbol} on {where}: the stop moves to the entry when the price reaches {Fmt.Price(bp)}"
            : "Break-even level removed from " + first.Trades[0].Symbol + " on " + where;
        Render();
        // Runs the rules now, so a price already past the new level acts without waiting for the
        // next check.
        foreach (var t in dlg.Selected) CheckRules(t.Account);
    }

    private void SlAt_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; SlAtFrom(sender); }

    private void SlAtFrom(object sender)
    {
        var targets = TargetsOf(sender);
        if (targets == null) return;
        var first = targets[0];
        var cur = first.Trades.Select(t => settings.SlAt(first.Account.Key, t.Ticket)).FirstOrDefault(x => x.HasValue);
        var dlg = new SlAtDialog(this, targets, cur,
            t => t.Trades.Any(x => settings.SlAt(t.Account.Key, x.Ticket).HasValue));
        if (dlg.ShowDialog() != true) return;
        foreach (var t in dlg.Selected)
            foreach (var trade in t.Trades)
            {
                settings.SetSlAt(t.Account.Key, trade.Ticket, dlg.Rule);
                ruleBlockedWarned.Remove($"slat|{t.Account.Key}|{trade.Ticket}");
            }
        string where = dlg.Selected.Count == 1 ? dlg.Selected[0].Account.DisplayName : $"{dlg.Selected.Count} accounts";
        // Per the checks in CheckRules, Rule holds (trigger, stop, below). Item1 is the trigger
        // and Item2 the new stop.
        JournalStatus.Text = dlg.Rule is { } sr
            ? $"{first.Trades[0].Symbol} on {where}: the stop loss moves to {Fmt.Price(sr.Item2)} when the price reaches {Fmt.Price(sr.Item1)}"
            : "Stop-loss level removed from " + first.Trades[0].Symbol + " on " + where;
        Render();
        foreach (var t in dlg.Selected) CheckRules(t.Account);
    }

    private void TrailFrom(object sender)
    {
        var targets = TargetsOf(sender);
        if (targets == null) return;
        var first = targets[0];
        var cur = first.Trades.Select(t => settings.Trail(first.Account.Key, t.Ticket)).FirstOrDefault(x => x.HasValue);
        var dlg = new TrailDialog(this, targets, cur,
            t => t.Trades.Any(x => settings.Trail(t.Account.Key, x.Ticket).HasValue));
        if (dlg.ShowDialog() != true) return;
        foreach (var t in dlg.Selected)
            foreach (var trade in t.Trades)
            {
                settings.SetTrail(t.Account.Key, trade.Ticket, dlg.Trail);
                ruleBlockedWarned.Remove($"trail|{t.Account.Key}|{trade.Ticket}");
            }
        string where = dlg.Selected.Count == 1 ? dlg.Selected[0].Account.DisplayName : $"{dlg.Selected.Count} accounts";
        // Trail holds (gap, start): Item1 is the distance behind the price and Item2 the profit
        // needed before trailing begins.
        JournalStatus.Text = dlg.Trail is { } tr
            ? $"{first.Trades[0].Symbol} on {where}: trailing {Fmt.Price(tr.Item1)} behind the price once +{Fmt.Price(tr.Item2)} in profit"
            : "Trailing stop removed from " + first.Trades[0].Symbol + " on " + where;
        Render();
        foreach (var t in dlg.Selected) CheckRules(t.Account);
    }

    // Fires the break-even, stop-loss and trailing rules of one account.
    private void CheckRules(Snapshot s)
    {
        // Errored or logged-out snapshots are skipped, so their rules are kept unchanged.
        if (s.Error != null || s.Login == null) return;
        var beTickets = settings.BeAtTickets(s.Key);
        var trTickets = settings.TrailTickets(s.Key);
        var slTickets = settings.SlAtTickets(s.Key);
        if (beTickets.Count == 0 && trTickets.Count == 0 && slTickets.Count == 0) return;
        // If a ticket appears twice, its first trade is used.
        var byTicket = s.Trades.GroupBy(t => t.Ticket).ToDictionary(g => g.Key, g => g.First());
        double now = NowSec();
        foreach (long tk in beTickets)
        {
            // A rule whose ticket is missing from the snapshot is deleted.
            if (!byTicket.TryGetValue(tk, out var t)) { settings.SetBeAt(s.Key, tk, null); continue; }
            bool buy = t.Side == "BUY";
            double target = settings.BeAt(s.Key, tk) ?? 0;
            // Already protected: the stop is at or past the entry.
            if (t.Sl > 0 && (buy ? t.Sl >= t.PriceOpen : t.Sl <= t.PriceOpen)) { settings.SetBeAt(s.Key, tk, null); continue; }
            if (target <= 0 || t.PriceCurrent <= 0) continue;
            // Example: a SELL opened at 1.2000 with target 1.1950 fires at price 1.1949 and moves
            // the stop to 1.2000.
            if (buy ? t.PriceCurrent >= target : t.PriceCurrent <= target)
                MoveStop(s, t, t.PriceOpen, "be", "reached " + Fmt.Price(target), now);
        }
        foreach (long tk in slTickets)
        {
            if (!byTicket.TryGetValue(tk, out var t)) { settings.SetSlAt(s.Key, tk, null); continue; }
            // Leaves rules that don't match the three-part shape unchanged.
            if (settings.SlAt(s.Key, tk) is not (double trig, double sl, bool below)) continue;
            // With below true the rule fires once the price is at or above trig; with below false,
            // once it is at or below trig.
            if (t.PriceCurrent <= 0 || (below ? t.PriceCurrent < trig : t.PriceCurrent > trig)) continue;
            // The stop is at the rule already: nothing left to do.
            if (Math.Abs(t.Sl - sl) < 1e-9) { settings.SetSlAt(s.Key, tk, null); continue; }
            MoveStop(s, t, sl, "slat", "reached " + Fmt.Price(trig), now);
        }
        foreach (long tk in trTickets)
        {
            if (!byTicket.TryGetValue(tk, out var t)) { settings.SetTrail(s.Key, tk, null); continue; }
            if (settings.Trail(s.Key, tk) is not (double gap, double start)) continue;
            if (t.PriceCurrent <= 0) continue;
            bool buy = t.Side == "BUY";
            // Profit is measured in price units, the same units as gap and start.
            double profit = buy ? t.PriceCurrent - t.PriceOpen : t.PriceOpen - t.PriceCurrent;
            if (profit < start) continue;
            double desired = buy ? t.PriceCurrent - gap : t.PriceCurrent + gap;
            // With no stop set, moveBy is the maximum value, so the first trail always sends.
            double moveBy = t.Sl <= 0 ? double.MaxValue : buy ? desired - t.Sl : t.Sl - desired;
            // Example: BUY open 1.1000, price 1.1060, gap 0.0030 gives desired 1.1030. A stop at
            // 1.1025 moves (0.0005 ≥ 0.0003), one at 1.1028 does not. A negative moveBy never
            // lowers the stop.
            if (moveBy < gap * 0.1) continue;   // hasn't moved far enough yet
            MoveStop(s, t, desired, "trail", "trailing", now);
        }
    }

    private void MoveStop(Snapshot s, Trade t, double sl, string kind, string why, double now)
    {
        // The key format matches the keys cleared in the dialog handlers and in OnRuleResult.
        var key = $"{kind}|{s.Key}|{t.Ticket}";
        // Do not resend while waiting for MT5.
        if (ruleSentAt.TryGetValue(key, out var last) && now - last < (kind == "trail" ? 5 : 20)) return;

        var name = $"{t.Side} {t.Symbol} #{t.Ticket} on {s.DisplayName}";
        // The EA refuses SL/TP changes while EA trading is off. Report it once instead of
        // resending the same change.
        if (!s.ExpertAllowed || !s.AlgoTrading)
        {
            // HashSet.Add returns false for a key already present, so each blocked rule alerts
            // once until its key is cleared.
            if (ruleBlockedWarned.Add(key))
                alerts.Push("warn", (kind == "be" ? "Break-even" : kind == "slat" ? "Stop loss update" : "Trailing stop") + " waiting · " + s.DisplayName,
                    $"{name}: {why}, but {(s.ExpertAllowed ? "Algo Trading is off in this MT5" : "the broker blocks EA trading")}, so the stop wasn't moved. " +
                    "It moves as soon as EA trading is allowed again.");
            return;
        }

        var uid = kind + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        var msg = new Dictionary<string, object?> { ["cmd"] = "modify", ["id"] = uid, ["path"] = s.Path, ["ticket"] = t.Ticket,
            ["sl"] = new Dictionary<string, object?> { ["price"] = sl, ["dist"] = 0.0, ["mode"] = "price" } };
        // On a failed send nothing is recorded, so the next CheckRules tries again at once.
        if (!reader.Send(msg)) return;
        ruleSentAt[key] = now;
        ruleInflight[uid] = (s.Key, t.Ticket, name, kind);
    }

    // Handles the reader's answer to a stop move sent by MoveStop.
    private void OnRuleResult(string path, OrderResult res)
    {
        // Ids starting "bk-" are ignored here, and so are ids not found in ruleInflight.
        if (res.Id == null || res.Id.StartsWith("bk-") || !ruleInflight.Remove(res.Id, out var r)) return;
        var blockedKey = $"{r.Kind}|{r.AccountKey}|{r.Ticket}";
        ruleBlockedWarned.Remove(blockedKey);

        if (r.Kind == "slat")
        {
            // The stop-at rule is deleted whatever the answer. Its value is read first so the
            // alert can show the new stop.
            ruleSentAt.Remove(blockedKey);
            var was = settings.SlAt(r.AccountKey, r.Ticket);
            settings.SetSlAt(r.AccountKey, r.Ticket, null);
            // Only a success with no message counts as good. Any message is reported as a failure.
            if (res.Ok && string.IsNullOrEmpty(res.Message))
                alerts.Push("good", "Stop loss updated", $"{r.Label}: the stop loss moved to {(was is { } w ? Fmt.Price(w.Item2) : "the new level")}");
            else
                // The level stays removed either way: set it again, or move the stop in MT5.
                alerts.Push("danger", "Stop loss not updated", $"{r.Label}: {res.Message ?? "MT5 refused"}. The rule was removed: set it again or move the stop in MT5.");
        }
        else if (r.Kind == "be")
        {
            // Break-even works the same way: the level is removed after any answer.
            ruleSentAt.Remove(blockedKey);
            settings.SetBeAt(r.AccountKey, r.Ticket, null);
            if (res.Ok) alerts.Push("good", "Break-even", $"{r.Label}: the stop loss moved to the entry");
            else alerts.Push("danger", "Break-even failed", $"{r.Label}: {res.Message ?? "MT5 refused"}. " +
                "The break-even level was removed: set it again or move the stop in MT5.");
        }
        else if (!res.Ok)
        {
            // Wait longer before the next try.
            ruleSentAt[blockedKey] = NowSec() + 25;
            // Setting the send time 25 ahead, plus the 5-unit trail wait, delays the next attempt
            // by about 30. On success the trail rule stays in place and keeps following the price.
            alerts.Push("warn", "Trailing stop", $"{r.Label}: MT5 refused to move the stop ({res.Message ?? "no reason given"}). It tries again shortly.");
        }
        RenderSoon();
    }

    private void Basket_Click(object sender, MouseButtonEventArgs e)
    {
        // Close the settings menu when the dialog opens.
        SettingsMenu.IsOpen = false;
        e.Handled = true;
        // Snapshots come in the saved order first, then any not in that order. Logged-out, errored
        // and hidden accounts are left out.
        var list = order.Where(snaps.ContainsKey).Select(p => snaps[p])
            .Concat(snaps.Values.Where(s => !order.Contains(s.Path)))
            .Where(s => s.Login != null && s.Error == null && !IsHidden(s))
            .ToList();
        var dlg = new BasketDialog(this, settings, list);
        if (dlg.ShowDialog() != true) return;
        // New thresholds: forget the current state, check it again now.
        basketFired.Clear();
        Render();
        JournalStatus.Text = "Basket close saved";
    }

    /// <summary>
    /// Example: (Profit 100, Loss null) gives "Basket close: +" followed by the money-formatted
    /// 100. Null gives an empty string, and each missing side is dropped by OfType.
    /// </summary>
    private static string BasketText((double? Profit, double? Loss)? b) => b is { } v
        ? "Basket close: " + string.Join("  ·  ", new[] { v.Profit is { } p ? "+" + Fmt.Money(p) : null,
                                                        v.Loss is { } l ? "−" + Fmt.Money(l) : null }.OfType<string>())
        : "";
}
