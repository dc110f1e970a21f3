/*
 * Builds a modal form with one dollar box per account and, on save, writes each amount as that
 * account's RiskUsd through settings. By default the boxes start empty. With editAll each box
 * starts from the saved value, and a bulk box can fill all of them. Save checks every box before
 * writing any and then closes with DialogResult true; Cancel closes with false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

/// <summary>Asks for the <see cref="AccountLimits.RiskUsd"/> of accounts that do not have one yet, or edits it for every account.</summary>
public sealed class MissingRiskDialog : Window
{
    public MissingRiskDialog(Window owner, Settings settings, List<Snapshot> accounts, bool editAll = false)
    {
        Ui.SetupDialog(this, owner, "Risk per trade");

        var root = new StackPanel { Margin = new Thickness(22, 18, 22, 18), MinWidth = 420 };
        root.Children.Add(Ui.Title(editAll ? "Risk per trade" : "Risk per trade missing"));
        root.Children.Add(Ui.Sub(editAll
            ? "How many dollars each account may lose at the stop loss. Type one amount and press Apply to all, or change any account on its own; it is saved to the account's Broker settings."
            : "These accounts have no risk per trade yet. Type how many dollars each may lose at the stop loss; it is saved to the account's Broker settings."));

        var form = new Ui.Form();

        // Bulk area: a second box whose "Apply to all" link copies its text into every account box (still editable afterwards).
        var boxes = new List<(Snapshot Snap, TextBox Box)>();
        if (editAll)
        {
            var all = Ui.Box("", 110);
            var bulk = new StackPanel { Orientation = Orientation.Horizontal };
            bulk.Children.Add(all);
            var apply = Ui.Link("Apply to all", () =>
            {
                // The lambda reads boxes only when clicked, so it sees the account boxes the loop
                // below adds later. The trimmed text is copied as typed, and checking it is left
                // to Save.
                foreach (var (_, b) in boxes) b.Text = all.Text.Trim();
            });
            apply.VerticalAlignment = VerticalAlignment.Center;
            apply.Margin = new Thickness(12, 0, 0, 0);
            bulk.Children.Add(apply);
            form.Row("All accounts ($)", bulk, "Fills every account below with this amount.");
        }

        foreach (var info in accounts)
        {
            var current = editAll ? settings.Account(info.Key).RiskUsd : null;
            // A saved value that is null, zero or below shows an empty box. Otherwise it is
            // written in the invariant culture with up to two decimals, so 40 shows as "40" and
            // 12.5 as "12.5".
            var box = Ui.Box(current is > 0 ? current.Value.ToString("0.##", CultureInfo.InvariantCulture) : "");
            boxes.Add((info, box));
            form.Row(info.DisplayName, box, "Balance " + Fmt.Money(info.Balance));
        }
        root.Children.Add(form.Grid);

        var error = Ui.Error();
        root.Children.Add(error);

        root.Children.Add(Ui.Buttons(
            Ui.Button("Cancel", false, (_, _) => DialogResult = false),
            Ui.Button(editAll ? "Save" : "Save and continue", true, (_, _) =>
            {
                // Validate every box first so a bad one aborts the whole save rather than leaving it half-applied.
                var values = new List<(Snapshot Snap, double Value)>();
                foreach (var (info, box) in boxes)
                {
                    // The pattern v is not > 0 is true for null as well as for zero or negatives.
                    // The first box without a positive amount gets the message and focus, and
                    // nothing is saved.
                    if (!Parse.Optional(box.Text, out var v) || v is not > 0)
                    {
                        error.Text = "Type a dollar amount above 0 for " + info.DisplayName + ".";
                        box.Focus();
                        return;
                    }
                    values.Add((info, v!.Value));
                }
                foreach (var (info, v) in values)
                {
                    // The whole limits object is read, changed and written back, so only RiskUsd
                    // changes.
                    var limits = settings.Account(info.Key);
                    limits.RiskUsd = v;
                    settings.SetAccount(info.Key, limits);
                }
                DialogResult = true;
            })));

        Content = root;
        // With no accounts, FirstOrDefault gives a default tuple whose Box is null, so ?. skips
        // the focus call.
        Loaded += (_, _) => boxes.FirstOrDefault().Box?.Focus();
    }
}
