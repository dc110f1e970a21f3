/*
 * Asks which accounts should hide a trade's box, describing the trade from the first position of
 * the first target. It returns the ticked accounts in Selected once Hide is pressed with at least
 * one account ticked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

/// <summary>Hide a trade's box on the accounts you pick. The positions stay open and are still watched and counted - only the box is hidden.</summary>
public sealed class HideTradeDialog : Window
{
    public List<TradeTarget> Selected { get; private set; } = new();

    public HideTradeDialog(Window owner, List<TradeTarget> targets)
    {
        Ui.SetupDialog(this, owner, "Hide this trade");
        // Both targets and the first target's Trades must be non-empty, or these indexers throw.
        var first = targets[0];
        var t = first.Trades[0];
        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 470 };
        panel.Children.Add(Ui.Title("Hide this trade"));
        panel.Children.Add(Ui.Sub(
            $"{t.Side} {t.Symbol}: hide its box on every ticked account. The positions stay open and are still watched and counted in the P/L, risk and basket close."));
        // Only the first target matches the selection predicate.
        var picker = new TargetPicker(targets, _ => "", tt => tt == first);
        panel.Children.Add(picker.View);
        panel.Children.Add(Ui.Hint("Show them again from \"hidden\" at the bottom of the window. A hidden position that closes is forgotten."));
        var error = Ui.Error();
        panel.Children.Add(error);
        panel.Children.Add(Ui.Buttons(
            Ui.Button("Cancel", primary: false, (_, _) => DialogResult = false),
            Ui.Button("Hide", primary: true, (_, _) =>
            {
                // Selected stays an empty list on Cancel, so the caller should act on it only when
                // DialogResult is true.
                Selected = picker.Selected;
                if (Selected.Count == 0) { error.Text = "Tick at least one account."; return; }
                DialogResult = true;
            })));
        Content = panel;
    }
}
