/*
 * Runs the window's trade actions: basket auto-closes, closing or moving stops to break-even on
 * one asset across accounts, hiding accounts and trades, per-asset warning notes and small popup
 * menus. Everything reads the latest account snapshots in `snaps` and the stored `settings`.
 * Basket closes go out through `reader.Send`, and each is tracked in `ruleInflight` under a "bk-"
 * id until `OnBasketResult` matches its reply. Hide, unhide and warning changes write to
 * `settings` and then call `Render` to redraw.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using MT5TradeManager.ViewModels;
using MT5TradeManager.Views;
namespace MT5TradeManager;

public partial class MainWindow : Window
{
    // Baskets: close every trade on the listed accounts, once their combined floating P/L crosses a target or a loss limit.
    void CheckBaskets()
    {
        var keys = settings.BasketKeys();
        if (keys.Count == 0) return;
        // Only snapshots with no error and a login take part, so a disconnected account's trades
        // are never summed or closed.
        var connected = snaps.Values.Where(s => s.Error == null && s.Login != null).ToList();
        foreach (var key in keys)
        {
            var b = settings.Basket(key);
            // A basket already in `basketFired` is skipped even if its settings are still present.
            if (b is null || basketFired.Contains(key)) continue;
            // The key "all" pools every connected account; any other key keeps only the snapshots
            // whose Key matches it.
            var accounts = key == "all" ? connected : connected.Where(s => s.Key == key).ToList();
            if (accounts.Count == 0) continue; // the watched account is not connected
            var trades = accounts.SelectMany(a => a.Trades).ToList();
            if (trades.Count == 0) continue;
            // Example: trades at +120 and -30 give pl 90. That hits a target of 80, while a loss
            // limit of 100 is hit only once pl falls to -100 or below.
            var pl = trades.Sum(t => t.ProfitUsd);
            var hitTarget = b.Value.Target is { } tg && pl >= tg;
            var hitLimit = b.Value.Stop is { } l && pl <= -l;
            if (!hitTarget && !hitLimit) continue;

            basketFired.Add(key); // a basket is one shot: it must be re-armed before it closes again
            // Clearing target and loss in settings disarms the basket for good, while
            // `basketFired` blocks a repeat during the same pass and while its closes are pending.
            settings.SetBasket(key, null, null);

            // For a named key, the first matching account's name labels the alert.
            var closing = key == "all" ? "all accounts" : accounts[0].DisplayName;
            var sent = 0;
            var skipped = new List<string>();
            // Accounts with no trades are left out, so they are not reported as skipped.
            foreach (var a in accounts.Where(a => a.Trades.Count > 0))
            {
                // Where expert or algo trading is off, no close is sent; the account is named in
                // the alert instead.
                if (!a.ExpertAllowed || !a.AlgoTrading) { skipped.Add(a.DisplayName); continue; }
                foreach (var t in a.Trades)
                {
                    // The "bk-" prefix is what `OnBasketResult` uses to tell basket replies from
                    // other order results; 12 hex characters of a GUID make the rest of the id.
                    var id = "bk-" + Guid.NewGuid().ToString("N")[..12];
                    // Only commands that `Send` accepts are counted and tracked, so a refused send
                    // never waits for a reply.
                    if (reader.Send(new Dictionary<string, object?>
                    {
                        ["cmd"] = "close", ["id"] = id, ["path"] = a.Path, ["ticket"] = t.Ticket, ["deviation"] = 20
                    }))
                    {
                        sent++;
                        // The tag is the readable text shown if this close fails; the kind
                        // "basket" lets `OnBasketResult` tell whether basket closes are still
                        // pending.
                        ruleInflight[id] = (a.Key, t.Ticket, $"{t.Side} {t.Symbol} #{t.Ticket} on {a.DisplayName}", "basket");
                    }
                }
            }
            // `sent` counts commands handed over, not confirmed closes; failures are reported
            // later, one by one, in `OnBasketResult`.
            alerts.Push(hitTarget ? "good" : "danger",
                $"Basket close · {closing}",
                $"Open P/L {Fmt.Money(pl, true)} reached the {(hitTarget ? "target" : "loss limit")}: " +
                $"closing {sent} position{(sent == 1 ? "" : "s")}." +
                (skipped.Count > 0 ? " Not closed (EA trading off): " + string.Join(", ", skipped) + "." : ""));
        }
    }

    void OnBasketResult(string path, OrderResult res)
    {
        // Results without an id, with another prefix, or already removed are ignored; `Remove`
        // both drops the entry and returns its info.
        if (res.Id is null || !res.Id.StartsWith("bk-") || !ruleInflight.Remove(res.Id, out var info))
            return;
        // A missing message from MT5 falls back to a fixed text.
        if (!res.Ok)
            alerts.Push("danger", "Basket close: not closed", info.Label + ": " + (res.Message ?? "MT5 refused") + ". Close it in MT5.");
        // Clear the fired baskets once the last close answers, so they can fire again.
        if (!ruleInflight.Values.Any(v => v.Kind == "basket"))
            basketFired.Clear();
    }

    void MinimiseTerminals_Click(object sender, MouseButtonEventArgs e)
    {
        SettingsMenu.IsOpen = false;
        // The count of minimised windows chooses between the two status texts.
        var n = Win32.MinimiseTerminals();
        JournalStatus.Text = n == 0 ? "No MT5 window to minimise" : $"Minimised {n} MT5 window{(n == 1 ? "" : "s")}";
    }

    void MenuRisk_Click(object sender, MouseButtonEventArgs e)
    {
        SettingsMenu.IsOpen = false;
        // Accounts listed in `order` come first in that order, then any snapshot not in it; only
        // logged-in, non-hidden accounts remain.
        var connected = order.Where(snaps.ContainsKey).Select(k => snaps[k])
            .Concat(snaps.Values.Where(s => !order.Contains(s.Path)))
            .Where(s => s.Login != null && !IsHidden(s)).ToList();
        if (connected.Count == 0)
        {
            Ui.Confirm(this, "Risk per trade", "No account is connected.", "OK");
            return;
        }
        // A cancelled or closed dialog returns false or null, and nothing changes.
        if (!new MissingRiskDialog(this, settings, connected, editAll: true).ShowDialog().GetValueOrDefault()) return;
        // Clearing `limitCache` keeps `Render` from reusing values worked out under the old risk
        // settings.
        limitCache.Clear();
        Render();
        JournalStatus.Text = "Risk per trade saved";
    }

    void AssetClose_Click(object sender, MouseButtonEventArgs e) => AssetAction(sender, AssetActions.Kind.Close);
    void AssetBreakEven_Click(object sender, MouseButtonEventArgs e) => AssetAction(sender, AssetActions.Kind.BreakEven);

    /// <summary>
    /// Close all, or move every stop to break-even, on one asset's trades across the accounts together.
    /// </summary>
    void AssetAction(object sender, AssetActions.Kind kind)
    {
        // Only elements bound to a `TradeHeader` with a non-null `Asset` trigger an action.
        if ((sender as FrameworkElement)?.DataContext is not TradeHeader { Asset: { } asset }) return;

        // One asset action runs at a time, so the answers from two plans never mix.
        if (assetActions.Busy)
        {
            Ui.Confirm(this, "Still working", "The last close or break-even is still waiting for MT5's answers. Try again in a moment.", "OK");
            return;
        }

        // The plan splits the asset's trades into items to send and skipped reasons to show.
        var plan = AssetActions.Build(kind, asset, snaps.Values);
        var close = kind == AssetActions.Kind.Close;
        var title = close ? "Close all " + asset + " trades" : "Move " + asset + " stops to break-even";

        if (plan.Items.Count == 0)
        {
            var none = close
                ? "No " + asset + " position can be closed from here."
                : "No " + asset + " position needs its stop moved.";
            if (plan.Skipped.Count > 0)
                none += "\n\nLeft alone:\n" + string.Join("\n", plan.Skipped.Select(x => "–  " + x));
            Ui.Confirm(this, title, none, "OK");
            return;
        }

        // A close always asks first; a break-even asks when the settings say so.
        if (close || settings.ConfirmBreakEven)
            if (!new AssetActionDialog(this, plan).ShowDialog().GetValueOrDefault()) return;

        // The selector gives `Run` each snapshot's Path.
        assetActions.Run(plan, s => s.Path);

        JournalStatus.Text = title + ": sent to MT5, waiting for answers…";
    }

    /// <summary>Report the outcome on the status line and in a dialog.</summary>
    void ShowActionReport(string title, string text, bool failed)
    {
        JournalStatus.Text = title;
        Ui.Confirm(this, title, text, "OK", failed);
    }

    // ---- Hiding ----

    bool IsHidden(Snapshot s) => s.Login is not null && settings.Account(s.Key).Hidden == true;

    void SetHidden(Snapshot s, bool hide)
    {
        var a = settings.Account(s.Key);
        // Unhiding stores null rather than false; `IsHidden` tests for true, so both read as
        // shown.
        a.Hidden = hide ? true : null;
        settings.SetAccount(s.Key, a);
    }

    void HideRow_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled stops it from bubbling to the elements beneath the icon.
        e.Handled = true;
        var rv = RowOf(sender);
        // Accounts without a login can't be hidden; this matches `IsHidden`, which also requires a
        // login.
        if (rv is null || rv.Snapshot.Login is null) return;
        SetHidden(rv.Snapshot, true);
        JournalStatus.Text = $"Hid {rv.Snapshot.DisplayName}  ·  show it again from \"hidden\" at the bottom";
        Render();
    }

    void HiddenLink_Click(object sender, MouseButtonEventArgs e)
    {
        // A null Company gets "~" as its sort key.
        var hidden = snaps.Values.Where(IsHidden).OrderBy(s => s.Company ?? "~").ToList();
        var boxes = HiddenBoxes();
        if (hidden.Count + boxes.Count == 0) return;
        var items = new List<ThemedItem?>();
        // Header items have no action, and null entries separate the groups.
        if (hidden.Count > 0) items.Add(new ThemedItem("", "HIDDEN ACCOUNTS", "", null));
        foreach (var s in hidden)
            items.Add(new ThemedItem("\uE7B3", "Show " + s.DisplayName, "", () => { SetHidden(s, false); Render(); }));
        if (boxes.Count > 0)
        {
            if (hidden.Count > 0) items.Add(null);
            items.Add(new ThemedItem("", "HIDDEN TRADES", "", null));
            foreach (var (s, label, tickets) in boxes)
                items.Add(new ThemedItem("\uE7B3", "Show " + label, s.DisplayName,
                    () => { foreach (var tk in tickets) settings.SetTradeHidden(s.Key, tk, false); Render(); }));
        }
        // "Show everything" is added only when there is more than one entry to show.
        if (hidden.Count + boxes.Count > 1)
        {
            items.Add(null);
            items.Add(new ThemedItem("\uE890", "Show everything hidden", "", () =>
            {
                // These lambdas use the lists built when the menu opened, not a fresh lookup.
                foreach (var s in hidden) SetHidden(s, false);
                foreach (var (s, _, tickets) in boxes) foreach (var tk in tickets) settings.SetTradeHidden(s.Key, tk, false);
                Render();
            }));
        }
        ShowThemedMenu(HiddenLink, PlacementMode.Top, items);
    }

    // ---- Hide one trade ----

    IEnumerable<Trade> ShownTrades(Snapshot s) => s.Trades.Where(t => !settings.TradeHidden(s.Key, t.Ticket));

    /// <summary>Hidden trades of the shown accounts, one box per side and symbol.</summary>
    List<(Snapshot s, string label, List<long> tickets)> HiddenBoxes() => snaps.Values
        .Where(s => s.Login is not null && !IsHidden(s)).OrderBy(s => s.Company ?? "~")
        .SelectMany(s => s.Trades.Where(t => settings.TradeHidden(s.Key, t.Ticket))
            .GroupBy(t => (t.Side, t.Symbol)).OrderBy(g => g.Key.Symbol)
            .Select(g => (s, label: g.Key.Side + " " + g.Key.Symbol + (g.Count() > 1 ? $" ({g.Count()})" : ""),
                tickets: g.Select(t => t.Ticket).ToList())))
        .ToList();

    /// <summary>When an account's trades no longer include a hidden ticket, it has closed: forget it.</summary>
    void ForgetClosedHidden(Snapshot s)
    {
        // Errored or logged-out snapshots are skipped; otherwise their trade list would read as
        // every hidden ticket having closed.
        if (s.Error is not null || s.Login is null) return;
        var open = s.Trades.Select(t => t.Ticket).ToHashSet();
        foreach (var tk in settings.HiddenTradeTickets(s.Key))
            if (!open.Contains(tk)) settings.SetTradeHidden(s.Key, tk, false);
    }

    // Hide the trade on the accounts picked in the dialog.
    void HideTradeFrom(object sender)
    {
        // A sender with no targets leaves everything unchanged.
        if (TargetsOf(sender) is not { } targets) return;
        var dlg = new HideTradeDialog(this, targets);
        if (dlg.ShowDialog() != true) return;
        // Each trade of every chosen account is hidden by ticket, per account key.
        foreach (var target in dlg.Selected)
            foreach (var tr in target.Trades) settings.SetTradeHidden(target.Account.Key, tr.Ticket, true);
        // The status text names the first target's first trade.
        var tr0 = targets[0].Trades[0];
        var who = dlg.Selected.Count == 1 ? dlg.Selected[0].Account.DisplayName : $"{dlg.Selected.Count} accounts";
        JournalStatus.Text = $"Hid {tr0.Side} {tr0.Symbol} on {who}  ·  show it again from \"hidden\" at the bottom";
        Render();
    }

    // ---- Warnings ----
    // A note saved per account and asset.

    void AddWarningFrom(FrameworkElement icon)
    {
        if (RowOf(icon) is not { } rv) return;
        // Cells with an empty asset cannot carry a warning.
        if (icon.DataContext is not TradeCellVM { Asset: not "" } cell) return;

        if (TargetsFor(rv.Snapshot.Path, cell.Asset, null) is not { } targets) return;
        var dlg = new AddWarningDialog(this, cell.Asset, targets);
        if (dlg.ShowDialog() != true) return;

        // The same text and colour are saved separately for each chosen account.
        foreach (var target in dlg.Selected)
            settings.AddWarning(target.Account.Key, cell.Asset, dlg.Text, dlg.Color);

        var who = dlg.Selected.Count == 1 ? dlg.Selected[0].Account.DisplayName : $"{dlg.Selected.Count} accounts";
        JournalStatus.Text = $"Warning saved on {cell.Asset} for {who}";
        Render();
    }

    void ViewWarnings_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (RowOf(sender) is not { } rv) return;
        if (sender is not FrameworkElement { DataContext: TradeCellVM { Asset: not "" } cell }) return;
        var asset = cell.Asset;
        var path = rv.Snapshot.Path;
        // The loader is a function rather than a list, so the dialog gets current data each time
        // it calls it. It puts the clicked account first, then sorts by company, and keeps only
        // accounts with warnings for this asset. The remover deletes warning index i and redraws.
        new WarningsDialog(this, asset, path,
            () =>
            {
                return snaps.Values.Where(s => s.Login != null)
                    .OrderBy(s => s.Path == path ? 0 : 1).ThenBy(s => s.Company ?? "~")
                    .Select(s => (s, settings.Warnings(s.Key, asset)))
                    .Where(x => x.Item2.Count > 0).ToList();
            },
            (a, i) => { settings.RemoveWarning(a.Key, asset, i); Render(); }).ShowDialog();
    }

    // ---- Themed popups ----
    // A menu in a popup that closes on the first click outside it.

    static void ShowThemedMenu(FrameworkElement target, PlacementMode placement,
        params IEnumerable<ThemedItem?> items)
    {
        // StaysOpen false closes the popup on the first click outside it; AllowsTransparency is
        // set alongside the fade animation.
        var popup = new Popup
        {
            PlacementTarget = target, Placement = placement,
            StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
        };
        // The close callback lets the menu view shut the popup after an item is chosen.
        popup.Child = ThemedMenuView(items, () => popup.IsOpen = false);
        popup.IsOpen = true;
    }
}
