/*
 * Lays out a review grid with one line per account for a multi-account order and sums loss, profit
 * and configured risk into a totals row. The go button closes with DialogResult true and Back with
 * false. Most per-order numbers come from each row's Extra JSON through Num, which yields 0 for
 * anything missing or non-numeric. Build does all the layout and assigns Content. When a reload
 * delegate is given, Refresh calls it and runs Build again, replacing everything with fresh rows
 * and a timestamp. Blocked or failed rows show a reason and are left out of every total and count.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

/// <summary>Shows what a multi-account order will do, before anything is sent. Accounts that are
/// not placed automatically get the order's MT5 form instead, where the operator presses the
/// buy or sell button.</summary>
public sealed class OrderReviewDialog : Window
{
    /// <summary>One account's line. Per-order figures such as the price digits, the loss at the
    /// stop loss, the stop loss, the take profit and the profit are in Res.Extra.</summary>
    public sealed record Row(string Account, bool Auto, double Risk, OrderResult Res, string? Blocked = null);

    /// <summary>
    /// Returns 0 when Extra is null, the key is absent or the value is not a JSON number. Callers
    /// treat 0 as no value, so a missing stop loss prints as "none".
    /// </summary>
    static double Num(OrderResult r, string key) =>
        r.Extra is not null && r.Extra.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    /// <param name="reload">Recomputes the rows and returns them. Shows the Refresh control when given.</param>
    public OrderReviewDialog(Window owner, bool buy, string what, List<Row> rows, string warning, Func<List<Row>>? reload = null)
    {
        Ui.SetupDialog(this, owner, "Review order");
        Build(buy, what, rows, warning, reload, null);
    }

    /// <summary>Builds the dialog for the current rows. Rebuilds itself when Refresh is clicked.</summary>
    void Build(bool buy, string what, List<Row> rows, string warning, Func<List<Row>>? reload, string? refreshedAt)
    {
        var root = new StackPanel { Margin = new Thickness(22, 18, 22, 18), MinWidth = 860, MaxWidth = 1060 };

        var head = new DockPanel();
        if (reload is not null)
        {
            // Refresh sits at the dialog's right; the timestamp shows how fresh the numbers are.
            var refresh = Ui.Link("↻ Refresh", () => Build(buy, what, reload(), warning, reload, DateTime.Now.ToString("HH:mm:ss")));
            refresh.VerticalAlignment = VerticalAlignment.Center;
            refresh.ToolTip = "Read each account's EA trading (Algo Trading) state again, after you turn it on or off in MT5";
            DockPanel.SetDock(refresh, Dock.Right);
            head.Children.Add(refresh);
            if (refreshedAt is not null)
            {
                var at = new TextBlock { Text = "Refreshed at " + refreshedAt, Foreground = Palette.Dim,
                    FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                DockPanel.SetDock(at, Dock.Right);
                head.Children.Add(at);
            }
        }
        head.Children.Add(Ui.Title("Review the order"));
        root.Children.Add(head);
        root.Children.Add(new TextBlock { Text = what, Foreground = buy ? Palette.Green : Palette.Red,
                                          FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 12) });

        // Accounts that are not placed automatically get their MT5 form instead, where the
        // operator presses the button.
        var grid = new Grid();
        // There are nine star weights, one per header and per Cell column 0 to 8. Adding a column
        // means changing both arrays and the spans of 8 and 6 used below.
        double[] weights = new[] { 2.2, 1.6, 1.4, 1.1, 1.0, 1.0, 1.0, 1.0, 1.0 };
        foreach (var w in weights) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });

        // r is the grid row that Cell writes into, and row 0 holds the headers. Each new line must
        // add a RowDefinition and increment r before its Cell calls.
        int r = 0;
        grid.RowDefinitions.Add(new RowDefinition());
        var heads = new[] { "ACCOUNT", "HOW", "ORDER", "ENTRY", "STOP LOSS", "TAKE PROFIT", "LOSS AT SL", "PROFIT AT TP", "MAX RISK" };
        // Columns 6 to 8 hold money and are right-aligned.
        for (int i = 0; i < heads.Length; i++) Cell(heads[i], i, Palette.Dim, bold: true, right: i >= 6);

        double totalLoss = 0, totalRisk = 0, totalProfit = 0;
        bool hasProfit = false;
        int autoTotal = 0, manualTotal = 0;
        foreach (var item in rows)
        {
            r++;
            grid.RowDefinitions.Add(new RowDefinition());
            Cell(item.Account, 0, Palette.Fg, bold: true, right: false);
            var res = item.Res;
            // A skipped account keeps its name in column 0 and its reason spans columns 1 to 8.
            // The continue keeps it out of the totals and the auto and manual counts.
            if (item.Blocked is not null) { Cell("✗ Skipped: " + item.Blocked, 1, Palette.Red, span: 8); continue; }
            if (!res.Ok) { Cell("✗ Skipped: " + (res.Message ?? "couldn't work out the order"), 1, Palette.Red, span: 8); continue; }

            // The cast truncates. A missing digits entry gives 0, so prices then print with no
            // decimals.
            int digits = (int)Num(res, "digits");
            // Prints a price to the symbol's digits, so 1.08345 with digits 5 stays 1.08345 and
            // with digits 2 becomes 1.08. Zero or below prints "none".
            string P(double v) => v > 0 ? v.ToString("F" + digits, CultureInfo.InvariantCulture) : "none";
            var loss = Num(res, "loss");
            totalLoss += loss;
            if (item.Auto) autoTotal++; else manualTotal++;
            // A manual account names the button to press: the pending order type when there is
            // one, otherwise Buy or Sell from the direction.
            Cell(item.Auto ? "Placed now" : "MT5 form: you press " + (res.Pending ?? (buy ? "Buy" : "Sell")), 1, item.Auto ? Palette.Accent : Palette.Amber); // HOW
            Cell(Fmt.Num(res.Volume) + " lots " + res.Symbol + (res.Pending is null ? "" : "\n" + res.Pending), 2, Palette.Fg); // ORDER
            Cell(res.Pending is null ? "market (now " + P(res.Price) + ")" : P(res.Price), 3, Palette.Fg); // ENTRY
            Cell(P(Num(res, "sl")), 4, Palette.Fg); // STOP LOSS
            Cell(P(Num(res, "tp")), 5, Palette.Fg); // TAKE PROFIT
            Cell("-" + Fmt.Money(loss), 6, Palette.Red, bold: true, right: true); // LOSS AT SL
            // Profit at TP: what the order makes if its take profit is hit.
            if (Num(res, "tp") > 0 && res.Extra is not null &&
                res.Extra.TryGetValue("profit", out var profitCell) && profitCell.ValueKind == JsonValueKind.Number)
            {
                var profit = profitCell.GetDouble();
                totalProfit += profit;
                hasProfit = true;
                Cell(Fmt.Money(profit, signed: true), 7, Palette.Green, bold: true, right: true);
            }
            else
            {
                Cell("—", 7, Palette.Dim, right: true);
            }
            // Max risk is the account's configured risk per trade, independent of this order.
            totalRisk += item.Risk;
            // An unset risk of 0 adds nothing to totalRisk and shows "not set" in amber.
            Cell(item.Risk > 0 ? Fmt.Money(item.Risk) : "not set", 8, item.Risk > 0 ? Palette.Accent : Palette.Amber, bold: true, right: true); // MAX RISK
            // A non-empty message on a placed row gets its own extra grid row under the figures,
            // spanning columns 1 to 8.
            if (!string.IsNullOrEmpty(res.Message)) { r++; grid.RowDefinitions.Add(new RowDefinition()); Cell(res.Message!, 1, Palette.Muted, span: 8); }
        }

        r++;
        // The separator row is sized Auto, so it stays as thin as the one-pixel rule plus its
        // margins.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var rule = new System.Windows.Shapes.Rectangle { Height = 1, Fill = Palette.Track, Margin = new Thickness(0, 4, 0, 2) };
        Grid.SetRow(rule, r); Grid.SetColumn(rule, 0); Grid.SetColumnSpan(rule, grid.ColumnDefinitions.Count);
        grid.Children.Add(rule);
        r++;
        grid.RowDefinitions.Add(new RowDefinition());
        // Worst case: the summed loss if every account's stop loss is hit, and the summed profit
        // if every account's take profit is hit; both are the per-account figures above.
        Cell(hasProfit ? "Totals: every stop loss hit · every take profit hit" : "Total if every stop loss is hit", 0, Palette.Muted, bold: false, right: false, span: 6);
        Cell("-" + Fmt.Money(totalLoss), 6, Palette.Red, bold: true, right: true);
        Cell(hasProfit ? Fmt.Money(totalProfit, signed: true) : "—", 7, hasProfit ? Palette.Green : Palette.Dim, bold: true, right: true);
        Cell(Fmt.Money(totalRisk), 8, Palette.Accent, bold: true, right: true);

        var scroller = new ScrollViewer { Content = grid, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                          Padding = new Thickness(12, 6, 12, 6) };
        root.Children.Add(new Border { Child = scroller, BorderBrush = Palette.Track, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) });

        root.Children.Add(Ui.Hint("Loss at SL: what the order loses if its stop loss is hit (lots are rounded down, so it can be under the max risk). " +
            "Profit at TP: what it makes if its take profit is hit (shown when a take profit is set). Max risk: the account's risk per trade. " +
            "Market orders: the loss uses the current price; the fill price can move it slightly. Nothing has been sent yet."));
        if (warning != "") root.Children.Add(new TextBlock { Text = warning, Foreground = Palette.Amber, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

        // Two auto and one manual give "Place on 2, open 1 form". Three auto only give "Place on 3
        // accounts". Zero auto and two manual give "Open 2 order forms".
        string goLabel = autoTotal > 0 && manualTotal > 0 ? $"Place on {autoTotal}, open {manualTotal} form{(manualTotal == 1 ? "" : "s")}"
                       : autoTotal > 0 ? $"Place on {autoTotal} account{(autoTotal == 1 ? "" : "s")}" : $"Open {manualTotal} order form{(manualTotal == 1 ? "" : "s")}";
        var go = Ui.Button(goLabel, true, (_, _) => { DialogResult = true; });
        // When every row is skipped both counts are 0, so the go button is disabled and only Back
        // remains among the buttons.
        go.IsEnabled = autoTotal + manualTotal > 0;
        root.Children.Add(Ui.Buttons(Ui.Button("Back", false, (_, _) => { DialogResult = false; }), go));
        Content = root;

        // Places one wrapped TextBlock at the current r in the captured grid. The span lets
        // skipped reasons, messages and the totals label cover several columns.
        void Cell(string text, int col, Brush color, bool bold = false, bool right = false, int span = 1)
        {
            var t = new TextBlock { Text = text, Foreground = color, FontSize = 12.5,
                                    FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 10, 4),
                                    TextAlignment = right ? TextAlignment.Right : TextAlignment.Left };
            Grid.SetRow(t, r); Grid.SetColumn(t, col); Grid.SetColumnSpan(t, span);
            grid.Children.Add(t);
        }
    }
}
