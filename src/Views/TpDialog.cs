/*
 * Builds a modal WPF window that collects one take-profit or stop-loss price, or a removal, for
 * one asset's positions across several accounts, and turns it into per-position jobs. The
 * constructor lays out the form and mounts a TargetPicker over the given targets. It wires the
 * price box and the picker's Changed event to a local Refresh, which redraws the per-account P/L
 * preview. Update and Remove both run Select, which splits the ticked accounts into those to
 * update and Skipped, then fill Jobs and set DialogResult. When a reload callback is given, the
 * picker can rebuild itself over fresh account data and keep its ticks.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

// Asks for a take profit (or a stop loss) and sets it on every position of that asset, in that
// direction, on every ticked account. "Remove SL/TP from ticked" instead deletes it.
//
// Its P/L line works out, through the same per-price figure the journal uses, what the ticked
// positions make or lose at the typed price; with more than one account it also totals them.
//
// IsSl: stop loss instead of take profit.
public sealed class TpDialog : Window
{
    /// <summary>
    /// Fixed at construction; every label, message and the Level/Wrong logic branch on it.
    /// </summary>
    public bool IsSl { get; }

    private string LevelName => IsSl ? "stop loss" : "take profit";

    /// <summary>
    /// Picks the field being edited, so the same code reads Sl for a stop-loss dialog and Tp
    /// otherwise.
    /// </summary>
    private double Level(Trade x) => IsSl ? x.Sl : x.Tp;

    /// <summary>
    /// Both flags must be true; either one off is enough to skip the account in Refresh and Select.
    /// </summary>
    private static bool CanTrade(Snapshot a) => a.ExpertAllowed && a.AlgoTrading;

    // Says why an account is not being updated - the broker blocking EA trading, or MT5's Algo
    // Trading button being off.
    private string TpNote(Snapshot a) =>
        !a.ExpertAllowed ? $"⚠ The broker blocks EA trading: skipped, set the {LevelName} in MT5."
        : a.AlgoTrading ? ""
        : "⚠ Algo Trading is off in this MT5: skipped unless you turn it on (Ctrl+E).";

    // The level(s) the selected trades have now, named - so the box can say what is being replaced.
    private string TpNow(List<Trade> ts)
    {
        // A value of zero or below counts as no level, so trades with no level collapse into one
        // distinct value; trades with different levels, or an empty list, give "mixed".
        var v = ts.Select(Level).Distinct().ToList();
        if (v.Count != 1) return "mixed";
        return v[0] <= 0 ? "none" : Fmt.Price(v[0]);
    }

    // A take profit has to be beyond the price, and a stop loss behind it - on the side the trade is on.
    private string? Wrong(double p, List<Trade> ts)
    {
        foreach (var x in ts)
        {
            // above is true for a buy TP or a sell SL. Example: a buy at current 1.1000 with a
            // typed TP of 1.0990 hits p <= current and returns the message.
            var buy = x.Side == "BUY";
            bool above = buy != IsSl;                 // buy: SL below, TP above; sell: the other way round
            // A trade whose current price is not yet known cannot be checked, so it never blocks
            // the price.
            if (x.PriceCurrent <= 0) continue;
            if (above ? p <= x.PriceCurrent : p >= x.PriceCurrent)
                return $"for the {(buy ? "buy" : "sell")} {x.Symbol} the {LevelName} must be "
                     + $"{(above ? "above" : "below")} the price now, {Fmt.Price(x.PriceCurrent)}";
        }
        return null;
    }

    // Account money per price unit "through" this trade. It is read off the money the SL loses or the
    // profit the TP takes (both come back from MT5 as account money), else off the current profit.
    private static double? PerPrice(Trade x)
    {
        // The first usable source wins: SL money, then TP money, then live profit; the 1e-12 guard
        // avoids dividing by a zero distance. Example: a buy opened at 1.1000 with SL 1.0950 and
        // SlUsd -50 gives -50 / -0.005 = 10000 per price unit.
        if (x.SlUsd is not null && x.Sl > 0 && Math.Abs(x.Sl - x.PriceOpen) > 1e-12) return x.SlUsd.Value / (x.Sl - x.PriceOpen);
        if (x.TpUsd is not null && x.Tp > 0 && Math.Abs(x.Tp - x.PriceOpen) > 1e-12) return x.TpUsd.Value / (x.Tp - x.PriceOpen);
        // A zero profit would give a ratio of 0 and a flat zero preview, so it is treated as not
        // known.
        if (x.PriceCurrent > 0 && Math.Abs(x.PriceCurrent - x.PriceOpen) > 1e-12 && x.ProfitUsd != 0) return x.ProfitUsd / (x.PriceCurrent - x.PriceOpen);
        return null;
    }

    // The P/L the given trades make once they have gone out at this price: null when one of them's
    // is not known.
    private static double? ProfitAt(double p, List<Trade> ts)
    {
        double sum = 0;
        foreach (var x in ts)
        {
            var per = PerPrice(x);
            if (per is null) return null;
            // The sign of per carries the direction. Example: a sell opened at 1.1000, SL 1.1050,
            // SlUsd -50 gives per -10000; at p = 1.0900 that is -10000 × -0.01 = +100.
            sum += per.Value * (p - x.PriceOpen);
        }
        return sum;
    }

    /// <summary>
    /// Commas become dots, so "1,2345" parses; zero or a negative price is refused, and the preview
    /// then shows the typing prompt.
    /// </summary>
    private static bool Parse(string s, out double p) =>
        double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out p) && p > 0;

    // One entry per position to update; a null price removes the level.
    public List<(Snapshot Account, Trade Trade, double? Price)> Jobs { get; } = [];

    // The ticked accounts where EA trading is off. MT5 takes no EA order there, so nothing is sent to
    // them and they are reported, not falsely "updated".
    public List<Snapshot> Skipped { get; } = [];

    public TpDialog(Window owner, List<TradeTarget> targets, bool isSl = false, Func<List<TradeTarget>?>? reload = null)
    {
        IsSl = isSl;
        string title = isSl ? "Update stop loss" : "Update take profit";
        string word = isSl ? "Stop loss" : "Take profit";
        Ui.SetupDialog(this, owner, title);

        var first = targets[0];
        var trade0 = first.Trades[0];
        // Taken from the first trade of the first target only; it just chooses which hint text the
        // price row shows.
        bool above = !((trade0.Side == "BUY") == isSl);

        var root = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 500 };
        root.Children.Add(Ui.Title(title));
        root.Children.Add(Ui.Sub($"{trade0.Side} {trade0.Symbol}: the {LevelName} of every {trade0.Side.ToLowerInvariant()} position in this asset, on every ticked " +
                                 $"account, is set to this price now. The {(isSl ? "take profit" : "stop loss")} stays as it is."));

        var form = new Ui.Form();
        // FirstOrDefault yields 0 when no trade has a positive current price, which selects "not
        // known yet".
        var now = first.Trades.Select(t => t.PriceCurrent).FirstOrDefault(p => p > 0);
        form.Row("Price now", new TextBlock
        {
            Text = now <= 0 ? "not known yet" : $"{Fmt.Price(now)}   ·   {LevelName} now {TpNow(first.Trades)}",
            Foreground = Palette.Muted,
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 4),
        });

        // the level currently on the trade fills the box, so the one being replaced is shown
        var levels = first.Trades.Select(Level).Distinct().ToList();

        // The box is pre-filled only when every trade shares one positive level; otherwise it
        // starts empty.
        var box = Ui.Box(levels.Count == 1 && levels[0] > 0 ? Fmt.Price(levels[0]) : "", 140);
        form.Row(word, box, isSl
            ? (above ? "Above the price now (where the sells are closed if the price rises)." : "Below the price now (where the buys are closed if the price falls).")
            : (above ? "Above the price now (the buys close in profit there)." : "Below the price now (the sells close in profit there)."));
        root.Children.Add(form.Grid);

        // The P/L the typed price works out to on each ticked account - only where the price is on the
        // right side. Refreshed on a tick change and on every edit of the price.
        var target = new StackPanel { Margin = new Thickness(0, 4, 0, 2) };
        root.Children.Add(new Border
        {
            Child = target,
            Background = Palette.Track,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 6, 0, 0),
        });

        var error = Ui.Error();

        // The note under the picker, saying when the shown accounts were read.
        var refreshed = new TextBlock
        {
            Foreground = Palette.Dim,
            FontSize = 11,
            Margin = new Thickness(0, 3, 0, 0),
            Visibility = Visibility.Collapsed,
        };

        // Stays null until Mount runs, so Mount must come before anything that reads picker!, such
        // as Refresh or Select.
        TargetPicker? picker = null;
        ContentControl holder = new();

        // Each call builds a new picker and swaps it into holder, so the shown view always belongs
        // to the picker that Refresh and Select read.
        void Mount(List<TradeTarget> list, Func<TradeTarget, bool> ticked)
        {
            picker = new TargetPicker(list, t => TpNote(t.Account), ticked,
                reload == null ? null : () =>
            {
                    var fresh = reload();
                    // The current picker and its ticks are kept as they are; only the error line
                    // changes.
                    if (fresh == null) { error.Text = "This account no longer holds the trade: close this window."; return; }

                    // re-built over the account's fresh trades, with the ticks put back, so a refresh
                    // neither leaves the shown total counting a position that is gone nor un-ticks an account
                    var was = picker!.Selected.Select(t => t.Account.Key).ToHashSet();
                    targets = fresh;
                    Mount(fresh, t => was.Contains(t.Account.Key));
                    error.Text = "";

                    // Counts over every fresh target, ticked or not, so the note describes all the
                    // accounts shown.
                    int n = fresh.Count(t => !CanTrade(t.Account));
                    refreshed.Text = $"Refreshed at {DateTime.Now:HH:mm:ss}  ·  "
                                   + (n == 0 ? "EA trading is on everywhere" : $"EA trading off on {n} account{(n == 1 ? "" : "s")}");
                    refreshed.Visibility = Visibility.Visible;
                    // Runs after Mount so the preview reads the new picker's selection.
                    Refresh();
                });
            picker.Changed += Refresh;
            holder.Content = picker.View;
        }

        // At first only the first target is ticked, matched by reference.
        Mount(targets, t => t == first);
        root.Children.Add(holder);
        root.Children.Add(refreshed);

        void Refresh()
        {
            target.Children.Clear();
            var selected = picker!.Selected;
            // Parsing comes before the tick check, so an empty or invalid box shows the typing
            // prompt even when nothing is ticked.
            if (!Parse(box.Text, out var p))
            {
                target.Children.Add(new TextBlock { Text = isSl ? "Type a stop loss to see the P/L if it's hit." : "Type a take profit to see the target profit.", Foreground = Palette.Muted, FontSize = 12 });
                return;
            }
            if (selected.Count == 0)
            {
                target.Children.Add(new TextBlock { Text = isSl ? "Tick an account to see the P/L if it's hit." : "Tick an account to see the target profit.", Foreground = Palette.Muted, FontSize = 12 });
                return;
            }

            target.Children.Add(new TextBlock
            {
                Text = (isSl ? "P/L IF STOPPED OUT AT " : "TARGET PROFIT AT ") + Fmt.Price(p),
                Foreground = Palette.Dim,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4),
            });

            double total = 0;
            bool totalKnown = true;
            foreach (var s in selected)
            {
                bool skipped = !CanTrade(s.Account);
                // Skipped accounts and wrong-side prices get no figure, so they are never added to
                // the total.
                double? profit = skipped || Wrong(p, s.Trades) is not null ? null : ProfitAt(p, s.Trades);
                string text = skipped ? "skipped: EA trading off"
                    : Wrong(p, s.Trades) is not null ? "price on the wrong side"
                    : profit is null ? "not known yet"
                    : Fmt.Money(profit, true);
                // A skipped account leaves the total known, but a wrong-side or unreadable one
                // marks it incomplete. Example: +40, not known, skipped gives a total of 40 shown
                // with "≥ " and the "left out" label.
                if (profit is not null) total += profit.Value; else if (!skipped) totalKnown = false;

                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                var money = new TextBlock
                {
                    Text = text,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = profit is null ? Palette.Amber : profit.Value >= 0 ? Palette.Green : Palette.Red,
                };
                DockPanel.SetDock(money, Dock.Right);
                row.Children.Add(money);
                row.Children.Add(new TextBlock { Text = s.Account.DisplayName, Foreground = Palette.Fg, FontSize = 12.5 });
                target.Children.Add(row);
            }

            // a single account needs no "Total" - it would only repeat its own row
            if (selected.Count > 1)
            {
                var row = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
                var sum = new TextBlock
                {
                    Text = (totalKnown ? "" : "≥ ") + Fmt.Money(total, true),
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = total >= 0 ? Palette.Green : Palette.Red,
                };
                DockPanel.SetDock(sum, Dock.Right);
                row.Children.Add(sum);
                row.Children.Add(new TextBlock { Text = totalKnown ? "Total" : "Total (accounts not known left out)", Foreground = Palette.Fg, FontSize = 13, FontWeight = FontWeights.Bold });
                target.Children.Add(row);
            }
        }

        box.TextChanged += (_, _) => Refresh();
        Refresh();

        root.Children.Add(Ui.Hint("The same price is set on every ticked account, sent to MT5 as soon as you press Update. Ticked accounts where EA trading is off are skipped."));
        root.Children.Add(error);

        // The ticked accounts where EA trading is on, to be updated; those where it is off are kept in
        // Skipped. null when there is nothing at all to update (error already set).
        List<TradeTarget>? Select()
        {
            // Skipped is rewritten only when at least one ticked account can be updated; the error
            // paths return before touching it.
            var selected = picker!.Selected;
            if (selected.Count == 0) { error.Text = "Tick at least one account."; return null; }

            // MT5 ignores an EA's request where EA trading is off, so those accounts are not given one
            var toUpdate = selected.Where(t => CanTrade(t.Account)).ToList();
            if (toUpdate.Count == 0) { error.Text = $"EA trading is off on every ticked account, so nothing can be updated from here. Set the {LevelName} in MT5."; return null; }
            Skipped.Clear();
            Skipped.AddRange(selected.Where(t => !CanTrade(t.Account)).Select(t => t.Account));
            return toUpdate;
        }

        // Remove: one order per carried trade, price null
        var remove = Ui.Button(isSl ? "Remove SL from ticked" : "Remove TP from ticked", false, (_, _) =>
        {
            // Select runs before Jobs is cleared here, so on its error paths Jobs keeps whatever
            // it held.
            var toUpdate = Select();
            if (toUpdate is null) return;
            Jobs.Clear();
            foreach (var t in toUpdate)
                foreach (var x in t.Trades) Jobs.Add((t.Account, x, null));
            // Reached when the updatable ticked accounts carry no trades at all.
            if (Jobs.Count == 0) { error.Text = $"Tick the accounts to remove the {LevelName} from."; return; }
            // Setting DialogResult closes a window shown with ShowDialog; Jobs and Skipped stay
            // public for the caller to read.
            DialogResult = true;
        });
        var cancel = Ui.Button("Cancel", false, (_, _) => DialogResult = false);
        var set = Ui.Button("Update", true, (_, _) =>
        {
            // Cleared first, so a press that returns early never leaves jobs from an earlier
            // press.
            Jobs.Clear();
            var toUpdate = Select();
            if (toUpdate is null) return;   // nothing to update: the error is already shown

            if (toUpdate.Count > 0)
            {
                // Focus goes back to the box so the price can be typed straight away.
                if (!Parse(box.Text, out var p)) { error.Text = $"Type the {LevelName} price."; box.Focus(); return; }

                // an account where the price is on the wrong side is named and the whole set refused
                foreach (var t in toUpdate)
                {
                    var wrong = Wrong(p, t.Trades);
                    if (wrong is not null) { error.Text = $"{t.Account.DisplayName}: {wrong}."; return; }
                    // Every trade on the account gets the same price p.
                    foreach (var x in t.Trades) Jobs.Add((t.Account, x, p));
                }
            }
            // Reached when the accounts to update carry no trades.
            if (Jobs.Count == 0) { error.Text = "Tick at least one account."; return; }
            DialogResult = true;
        });
        root.Children.Add(Ui.Buttons(remove, cancel, set));

        Content = root;
        // Selecting the pre-filled level means typing replaces it instead of appending to it.
        Loaded += delegate { box.Focus(); box.SelectAll(); };
    }
}
