/*
 * Builds a copy-rule editor entirely in code, with account pickers and lot sizing on the left, a
 * form grid of stop loss, closing, direction and symbol options on the right, and per-asset sizing
 * rows below. The local functions Mode, ShowMode and ShowGroups read the live controls, so
 * captions, hints and the symbol-group text follow the user's picks. Nothing is written to the
 * rule object until Save passes its checks on accounts, duplicate pairs, sizing values and asset
 * rows. Save then copies every control into the rule, sets Result and closes through DialogResult;
 * Cancel closes with Result still null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

/// <summary>Create or edit a copy rule. Result is non-null when saved.</summary>
public sealed class CopyRuleDialog : Window
{
    /// <summary>
    /// Null unless the Save handler got past every check, so a null here after the dialog closes
    /// means nothing should be stored.
    /// </summary>
    public CopyRule? Result { get; private set; }

    /// <summary>
    /// rules is only used to refuse a second rule for the same source and receiver pair. The edited
    /// rule is skipped by Id, so saving it unchanged is not flagged as a duplicate of itself.
    /// </summary>
    public CopyRuleDialog(Window owner, CopyRule? existing, List<Snapshot> accounts, IReadOnlyList<CopyRule> rules)
    {
        Ui.SetupDialog(this, owner, existing is null ? "New copy rule" : "Edit copy rule");
        // All edits go to this object, and only after validation succeeds; until then existing is
        // never touched by this dialog.
        var rule = existing?.Clone() ?? new CopyRule();

        // Accounts without a Login are left out, and the rest are sorted by company and then name.
        // A missing Company is shown as "MT5".
        var choices = accounts.Where(s => s.Login is not null)
                              .Select(s => new AccountChoice(s.Key, s.DisplayName,
                                                             s.Company ?? "MT5",
                                                             $"#{s.Login}  ·  {s.Server}  ·  {Fmt.Money(s.Balance)}",
                                                             s.ExpertAllowed))
                              .OrderBy(a => a.Company).ThenBy(a => a.Name).ToList();
        // For a new rule both keys are "", so nothing is added. For a missing account the company
        // is cut from the stored name, so "Demo #123" gives "Demo". The last argument true keeps
        // the placeholder selectable as a receiver.
        foreach (var (key, name) in new[] { (rule.Source, rule.SourceName), (rule.Receiver, rule.ReceiverName) })
        {
            // Keep a rule offline-tolerant: if an account isn't in the list any more (removed from MT5),
            // still show it so the rule can be viewed, flagged offline, until it reconnects.
            if (key != "" && choices.All(c => c.Key != key))
                choices.Add(new AccountChoice(key, name, name.Split(" #")[0], "Offline", true));
        }

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        panel.Children.Add(Ui.Title(existing is null ? "New copy rule" : "Edit copy rule"));
        panel.Children.Add(Ui.Sub("Every new trade on the source account is copied to the receiver with the settings below. Add as many rules as you like: one source to many receivers, many sources to one receiver, or any mix."));

        var two = new Grid();
        two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        two.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.Children.Add(two);

        var left = new StackPanel();
        two.Children.Add(left);
        left.Children.Add(Section("Copy from (source)"));
        // Each call returns the ComboBox and an accessor for its selected key. Passing true for
        // the receiver disables accounts whose broker blocks automated trading.
        var (sourceBox, sourceValue) = AccountDropdown(choices, rule.Source, false);
        left.Children.Add(sourceBox);
        left.Children.Add(Section("Copy to (receiver)"));
        var (receiverBox, receiverValue) = AccountDropdown(choices, rule.Receiver, true);
        left.Children.Add(receiverBox);
        if (choices.Count == 0)
            left.Children.Add(Ui.Hint("No MT5 accounts are connected yet."));
        else if (choices.Any(c => !c.CanReceive))
            left.Children.Add(Ui.Hint("Greyed-out receivers: the broker blocks automated trading on that account, so it can only be a source."));

        left.Children.Add(Section("Lot sizing"));
        var modeButtons = new List<(string Key, RadioButton Radio)>();
        // One value box serves every lot mode; its caption and hint are swapped by ShowMode, and
        // it is hidden for "same".
        var value = Ui.Box(Fmt.Num(rule.LotValue), 90);
        var valueHint = Ui.Hint("");
        foreach (var (key, name, _) in CopyRule.LotModes)
        {
            var radio = new RadioButton { Content = name, GroupName = "lotmode", IsChecked = key == rule.LotMode,
                                          Foreground = Palette.Fg, Margin = new Thickness(0, 3, 0, 3) };
            modeButtons.Add((key, radio));
            left.Children.Add(radio);
        }
        var valueRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var valueCaption = new TextBlock { Foreground = Palette.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                                           Margin = new Thickness(0, 0, 10, 0), Width = 70 };
        valueRow.Children.Add(valueCaption);
        valueRow.Children.Add(value);
        left.Children.Add(valueRow);
        left.Children.Add(valueHint);

        // When the stored LotMode matches no known key, the second mode is checked. This
        // guarantees Mode() always finds a checked radio, because First would throw otherwise. The
        // shared GroupName keeps it to exactly one.
        if (modeButtons.All(b => !(b.Radio.IsChecked ?? false))) modeButtons[1].Radio.IsChecked = true;
        string Mode() => modeButtons.First(b => b.Radio.IsChecked ?? false).Key;
        void ShowMode()
        {
            var mode = Mode();
            valueRow.Visibility = mode == "same" ? Visibility.Collapsed : Visibility.Visible;
            // Any mode other than the three listed, such as a multiplier mode, falls through to
            // the "× Factor" caption.
            valueCaption.Text = mode switch { "fixed" => "Lots", "risk_pct" => "Risk %", "risk_usd" => "Risk $", _ => "× Factor" };
            valueHint.Text = CopyRule.LotModes.First(x => x.Value == mode).Hint +
                             (mode is "risk_pct" or "risk_usd" ? " Trades without a stop loss are skipped." : "");
        }
        // IsChecked was set before these handlers were attached, so the initial state needs the
        // explicit ShowMode() call that follows.
        foreach (var (_, radio) in modeButtons) radio.Checked += (_, _) => ShowMode();
        ShowMode();

        var groupInfo = new TextBlock { FontSize = 11, Foreground = Palette.Muted, TextWrapping = TextWrapping.Wrap,
                                        MaxWidth = 380 };

        var form = new Ui.Form();
        Grid.SetColumn(form.Grid, 2);
        two.Children.Add(form.Grid);

        var sl = new StackPanel();
        // Always checked and disabled, so Save always stores CopySl as true.
        var copySl = Ui.Check("Copy stop loss (always on: trades wait until they have one)", true);
        copySl.IsEnabled = false;
        var copyTp = Ui.Check("Copy take profit (when the source has one)", rule.CopyTp);
        // The accessor returns the key of the selected segment, "price" or "distance"; the third
        // element is not needed here.
        var (levels, levelsValue, levelsContent) = Ui.Segments(("price", "Same price"), ("distance", "Same distance"), rule.Levels);
        var syncSlTp = Ui.Check("Keep SL/TP in sync when the source changes them", rule.SyncSlTp);
        sl.Children.Add(copySl);
        sl.Children.Add(copyTp);
        sl.Children.Add(levels);
        sl.Children.Add(syncSlTp);
        form.Row("Stop loss / take profit", sl);

        var close = new StackPanel();
        var syncCloses = Ui.Check("Close the copy when the source trade closes", rule.SyncCloses);
        var partials = Ui.Check("Copy partial closes (same proportion)", rule.PartialCloses);
        close.Children.Add(syncCloses);
        close.Children.Add(partials);
        form.Row("Closing", close);

        var (direction, directionValue, _) = Ui.Segments(("both", "Buys & sells"), ("buy", "Buys only"), ("sell", "Sells only"), rule.Direction);
        form.Row("Direction", direction);

        var include = Ui.Box(rule.Include, 230);
        form.Row("Only these symbols", include, "e.g. XAUUSD, GBPJPY. Blank = all symbols");
        var exclude = Ui.Box(rule.Exclude, 230);
        form.Row("Never these symbols", exclude);
        var map = Ui.Box(rule.SymbolMap, 230);
        form.Row("Symbol names", map,
                 "Suffixes (.pro, .x, m) and GOLD/XAUUSD, US30/DJ30 are matched automatically. Add others as SOURCE=RECEIVER, e.g. US30=WS30");
        form.Row("Symbol groups", groupInfo);

        // Recalculated whenever a broker is picked.
        void ShowGroups()
        {
            // An empty key (no selection) or an unknown key gives null. That shows the "Pick both
            // accounts" message instead of looking up pairs.
            string? BrokerOf(string key) => choices.FirstOrDefault(c => c.Key == key)?.Company;
            var source = BrokerOf(sourceValue()); var receiver = BrokerOf(receiverValue());
            var pairs = SymbolGroups.Pairs(source, receiver);
            // A pair whose names match ignoring case is shown once, such as "XAUUSD"; otherwise it
            // is shown as "GOLD → XAUUSD".
            groupInfo.Text = source is null || receiver is null ? "Pick both accounts to see the symbol groups that apply."
                           : pairs.Count == 0 ? "No symbol group covers both of these brokers. Add them under Settings ▸ Symbol groups."
                           : "Copied as: " + string.Join(",  ", pairs.Select(p =>
                               string.Equals(p.FromSymbol, p.ToSymbol, StringComparison.OrdinalIgnoreCase) ? p.FromSymbol : $"{p.FromSymbol} → {p.ToSymbol}")) +
                             ". Symbol lists and asset rules also match every symbol in a group.";
        }
        sourceBox.SelectionChanged += (_, _) => ShowGroups();
        receiverBox.SelectionChanged += (_, _) => ShowGroups();
        ShowGroups();

        var existingTrades = Ui.Check("Also copy trades already open when the rule starts", rule.CopyExisting);
        var enabled = Ui.Check("Rule is on", rule.Enabled);
        var both = new StackPanel();
        both.Children.Add(existingTrades);
        both.Children.Add(enabled);
        form.Row("", both);

        // Per-asset overrides: a specific asset gets its own sizing and everything else uses the main one.
        panel.Children.Add(Section("Asset-specific risk"));
        panel.Children.Add(Ui.Hint("Give an asset its own sizing. It applies to that asset only; every other asset uses the lot sizing above."));
        var assetRows = new List<AssetRow>();
        var assetList = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        void AddAsset(AssetRule a)
        {
            var row = new AssetRow(a);
            // Removing a row drops it from both the list and the panel, so Save never reads a row
            // the user deleted.
            row.Remove += () => { assetRows.Remove(row); assetList.Children.Remove(row.Panel); };
            assetRows.Add(row);
            assetList.Children.Add(row.Panel);
        }
        foreach (var a in rule.AssetRules) AddAsset(a);
        panel.Children.Add(assetList);
        // A new asset row starts with the current main mode and value. If the value box is blank,
        // unparsable or not above 0, it starts with 1 instead; for example "abc" gives 1.
        panel.Children.Add(Ui.Link("+ Add an asset", () => AddAsset(new AssetRule { LotMode = Mode(), LotValue = Parse.Optional(value.Text, out var v) && v is > 0 ? v.Value : 1 })));

        var error = Ui.Error();
        panel.Children.Add(error);
        panel.Children.Add(Ui.Buttons(
            Ui.Button("Cancel", false, (_, _) => DialogResult = false),
            Ui.Button(existing is null ? "Create rule" : "Save", true, (_, _) =>
            {
                string? problem = null;
                var src = sourceValue();
                var recv = receiverValue();
                var hasValue = Parse.Optional(value.Text, out var lotValue);
                var mode = Mode();

                // The checks run in order and only the first failure is kept. The "same" mode
                // ignores the value box entirely, while risk_pct also caps the value at 20, so 25
                // is rejected.
                if (src == "" || recv == "") problem = "Choose a source and a receiver account.";
                else if (src == recv) problem = "The source and the receiver must be different accounts.";
                else if (rules.Any(r => r.Id != rule.Id && r.Source == src && r.Receiver == recv))
                    problem = "There is already a rule for these two accounts. Edit that one instead.";
                else if (mode != "same" && (!hasValue || lotValue is not > 0)) problem = "Enter a sizing value above 0.";
                else if (mode == "risk_pct" && lotValue > 20) problem = "Risk per trade above 20% of the balance isn't allowed.";

                // asset-specific rules
                var built = new List<AssetRule>();
                // Rows with empty Text are skipped without error. The break on an earlier problem
                // keeps a main-form message from being overwritten by an asset-row message. The
                // duplicate test compares Asset with ordinary case-sensitive equality.
                foreach (var row in assetRows.Where(r => r.Text != ""))
                {
                    if (problem is not null) break;
                    var a = row.Read();
                    if (a is null) { problem = $"Enter a sizing value above 0 for {row.Text}."; break; }
                    if (a.LotMode == "risk_pct" && a.LotValue > 20) { problem = $"Risk per trade above 20% of the balance isn't allowed ({a.Asset})."; break; }
                    if (built.Any(x => x.Asset == a.Asset)) { problem = $"{a.Asset} is listed twice."; break; }
                    built.Add(a);
                }

                // On any problem the message is shown and the dialog stays open, with the rule
                // unchanged.
                if (problem is not null) { error.Text = problem; return; }

                // Both keys are non-empty and come from choices items at this point, so the First
                // lookups below always find a match.
                rule.Source = src!; rule.Receiver = recv!;
                rule.SourceName = choices.First(c => c.Key == src).Name;
                rule.ReceiverName = choices.First(c => c.Key == recv).Name;
                rule.LotMode = mode;
                // For "same" the stored value is fixed at 1. In every other mode the earlier check
                // required a parsed value above 0, so lotValue has a value here.
                rule.LotValue = mode == "same" ? 1 : lotValue!.Value;
                rule.AssetRules = built;
                rule.CopySl = copySl.IsChecked == true;
                rule.CopyTp = copyTp.IsChecked == true;
                rule.Levels = levelsValue();
                rule.SyncSlTp = syncSlTp.IsChecked == true;
                rule.SyncCloses = syncCloses.IsChecked == true;
                rule.PartialCloses = partials.IsChecked == true;
                rule.Direction = directionValue();
                // Only surrounding whitespace is removed; the symbol lists and the map are stored
                // as typed.
                rule.Include = include.Text.Trim();
                rule.Exclude = exclude.Text.Trim();
                rule.SymbolMap = map.Text.Trim();
                rule.CopyExisting = existingTrades.IsChecked == true;
                rule.Enabled = enabled.IsChecked == true;
                Result = rule;
                DialogResult = true;
            })));

        // The height is capped at the screen's work area minus 60 pixels, so tall content scrolls
        // instead of running off screen.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                      MaxHeight = SystemParameters.WorkArea.Height - 60 };
    }

    /// <summary>
    /// Section headers are upper-cased with the invariant culture, so the result does not depend on
    /// the user's locale.
    /// </summary>
    private static TextBlock Section(string text) => new()
    {
        Text = text.ToUpperInvariant(), Foreground = Palette.Accent, FontSize = 11,
        FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6)
    };

    /// <summary>
    /// A dropdown of connected accounts, built from the AccountChoice template. Accounts that can't
    /// receive trades are disabled when choosing a receiver. Returns the control and an accessor to
    /// read back the selected account's key.
    /// </summary>
    private static (ComboBox Box, Func<string> Key) AccountDropdown(List<AccountChoice> choices, string? selected, bool receiving)
    {
        // FindResource throws if no "AccountChoice" resource exists, so the application resources
        // must define it.
        var template = (DataTemplate)Application.Current.FindResource("AccountChoice");
        var box = new ComboBox { Tag = "Choose an account…", MinHeight = 34, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var c in choices)
        {
            // The warning is added only to entries in the receiver dropdown; the source dropdown
            // shows every account plainly.
            var item = receiving && !c.CanReceive
                ? c with { Warning = "Broker blocks automated trading" }
                : c;
            var entry = new ComboBoxItem
            {
                Content = item,
                ContentTemplate = template,
                IsEnabled = !receiving || c.CanReceive || c.Key == selected, // can't receive trades
            };
            box.Items.Add(entry);
            if (c.Key == selected) box.SelectedItem = entry;
        }
        // With nothing selected this returns "", which Save reports as a missing account.
        string Key() => box.SelectedItem is ComboBoxItem { Content: AccountChoice a } ? a.Key : "";
        return (box, Key);
    }
}
