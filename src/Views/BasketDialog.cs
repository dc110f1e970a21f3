/*
 * Builds a grid with one row for all accounts combined and one per account, each showing its
 * current open profit and two boxes filled from the stored basket settings. On Save every box is
 * parsed and checked first. Only when all rows pass are the values written back through
 * settings.SetBasket, so one bad entry leaves every stored value as it was. A blank box passes as
 * null and clears that line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

/// <summary>
/// Basket close: set the dollar target and loss limit for every account, and for all
/// accounts combined, in one pass. Blank leaves that line unset.
/// </summary>
public sealed class BasketDialog : Window
{
    public BasketDialog(Window owner, Settings settings, List<Snapshot> accounts)
    {
        Ui.SetupDialog(this, owner, "Basket close");

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 560 };
        panel.Children.Add(Ui.Title("Basket close"));
        panel.Children.Add(Ui.Sub(
            "Close all open positions once their combined open profit reaches the target, or the loss reaches the limit. " +
            "Leave both blank for none. Each fires once and is then cleared; pending orders are left alone."));

        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

        // Each entry ties a settings key and a row name to that row's two boxes, so Save can walk
        // the rows in display order and name the failing one in its error.
        var boxes = new List<(string Key, string Name, TextBox Close, TextBox Losses)>();
        // r is the current grid row. Row 0 holds the headers, and Row bumps r before adding each
        // data row, so Cell always places into the newest row.
        int r = 0;
        grid.RowDefinitions.Add(new RowDefinition());
        void Cell(UIElement e, int col) { Grid.SetRow(e, r); Grid.SetColumn(e, col); grid.Children.Add(e); }
        Cell(Head("ACCOUNT"), 0); Cell(Head("OPEN P/L"), 1); Cell(Head("CLOSE AT +$"), 2); Cell(Head("CLOSE AT −$"), 3);

        void Row(string key, string name, double pl, bool bold)
        {
            r++; grid.RowDefinitions.Add(new RowDefinition());
            Cell(new TextBlock
            {
                Text = name, Foreground = Palette.Fg, FontSize = 12.5,
                FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 3, 8, 3),
            }, 0);
            Cell(new TextBlock
            {
                Text = Fmt.Money(pl, true), Foreground = Palette.Pl(pl), FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
            }, 1);
            // A missing basket entry or an unset limit shows as an empty box, not as zero.
            var b = settings.Basket(key);
            var close = Ui.Box(b?.Target is { } c ? Fmt.Num(c) : "", 100);
            var max = Ui.Box(b?.Stop is { } m ? Fmt.Num(m) : "", 100);
            Cell(close, 2); Cell(max, 3);
            boxes.Add((key, name, close, max));
        }
        // The combined row uses the key "all" and sums every trade on every account. With no
        // accounts it shows 0 and is the only row.
        Row("all", "All accounts combined", accounts.Sum(a => a.Trades.Sum(t => t.ProfitUsd)), true);
        foreach (var a in accounts)
            Row(a.Key, a.DisplayName, a.Trades.Sum(t => t.ProfitUsd), false);

        panel.Children.Add(new ScrollViewer
        {
            Content = grid, MaxHeight = 380,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        panel.Children.Add(Ui.Hint(
            "Open P/L is the positions' profit as MT5 shows it. Accounts where EA trading is off can't be closed from here. Trade Manager watches the P/L: it must be running."));

        var error = Ui.Error();
        panel.Children.Add(error);
        panel.Children.Add(Ui.Buttons(
            Ui.Button("Cancel", primary: false, (_, _) => DialogResult = false),
            Ui.Button("Save", primary: true, (_, _) =>
            {
                var values = new List<(string Key, double? Close, double? Losses)>();
                foreach (var (key, name, close, max) in boxes)
                {
                    // The pattern c is <= 0 never matches null, so an empty result passes, while a
                    // parsed 0 or -50 stops the save and names this row.
                    if (!Parse.Optional(close.Text, out double? c) || c is <= 0)
                    { error.Text = name + ": the target must be a dollar amount above 0, or blank."; return; }
                    if (!Parse.Optional(max.Text, out double? m) || m is <= 0)
                    { error.Text = name + ": the loss limit must be a dollar amount above 0, or blank."; return; }
                    values.Add((key, c, m));
                }
                // Reached only when every row passed, so the settings are written all together or
                // not at all.
                foreach (var (key, c, m) in values)
                    settings.SetBasket(key, c, m);
                DialogResult = true;
            })));
        Content = panel;
    }

    /// <summary>
    /// A small bold, dim header label for one grid column.
    /// </summary>
    internal static TextBlock Head(string t) => new()
    {
        Text = t, Foreground = Palette.Dim, FontSize = 11, FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 0, 8, 4),
    };
}
