/*
 * Builds a WPF dialog that takes one trade (reference account, symbol, side, market or pending
 * entry, required stop loss and optional take profit) and places it on every ticked account. Place
 * checks the input, saves the choices to settings and sends a "size" command to each account. It
 * then waits for every answer through OnResult, or for a single timeout, before Review shows them
 * all in OrderReviewDialog. On confirmation, Execute sends "open" commands, or queues order-form
 * tickets that RunForms opens one by one off the UI thread. Replies are routed by id to either the
 * preview round or the sent orders, and a one-second timer marks orders that get no answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using MT5TradeManager.Core;
using MT5TradeManager.Services;

namespace MT5TradeManager.Views;

/// <summary>A new trade on several accounts at once. The symbol and prices come from one
/// reference account, the stop loss is required, and each account risks its own risk per trade.</summary>
public sealed class NewTradeDialog : Window
{
    /// <summary>Prefixed on the id of every order this dialog opens.</summary>
    public const string IdPrefix = "tm-";
    /// <summary>How long a command is given before it is reported as unanswered.</summary>
    private const double ReplySeconds = 20;

    /// <summary>
    /// Holds each account's risk per trade, the last form and the last ticked accounts; Place
    /// writes the last two back.
    /// </summary>
    private readonly Settings settings;
    /// <summary>
    /// Hands a command dictionary to the MT5 reader; false means it wasn't delivered, which turns
    /// into a failed row at once instead of a wait.
    /// </summary>
    private readonly Func<object, bool> send;
    private readonly SymbolCatalog catalog;
    private readonly IReadOnlyList<CopyRule> copyRules;
    /// <summary>
    /// Accounts that can serve as reference; the reference combo's index points into this list, so
    /// the two must be filled in the same order.
    /// </summary>
    private readonly List<Snapshot> refs = [];
    /// <summary>
    /// Optional lookup of a fresher snapshot by account path; it is used only by the review
    /// dialog's refresh.
    /// </summary>
    private readonly Func<string, Snapshot?>? latest;
    private readonly ComboBox reference, symbol;
    private readonly TextBox entry, sl, tp;
    /// <summary>
    /// Each returns the key of its checked segment: "BUY" or "SELL", and "market" or "pending".
    /// </summary>
    private readonly Func<string> side, order;
    private readonly List<Choice> choices = [];
    /// <summary>
    /// Real orders keyed by their "tm-" id; Done is set by a reply, by expiry, or at once for
    /// order-form rows, which never get a reply.
    /// </summary>
    private readonly Dictionary<string, Sent> sent = [];
    private readonly StackPanel results = new() { Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock error = Ui.Error(), symbolNote = Ui.Hint("");
    /// <summary>
    /// Runs only while some sent order is still waiting, and expires waiting orders after
    /// ReplySeconds.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>Order forms of the accounts that have to be traded by hand, opened one at a time.</summary>
    private readonly Queue<(Snapshot Account, OrderForm.Ticket Ticket, Sent Row, string Press)> forms = [];
    /// <summary>
    /// Keeps a single RunForms loop draining the queue; tickets queued while it awaits a form are
    /// picked up by that same loop.
    /// </summary>
    private bool formsRunning;
    /// <summary>The symbol to choose on the next catalog: the one the user picked or restored,
    /// matched by group where the receiving account spells it differently.</summary>
    private string wantSymbol = "";

    /// <summary>The order the user is reviewing; what comes back from every account is checked
    /// and, when every answer is there, shown as a single preview.</summary>
    private Job? job;
    /// <summary>
    /// One timeout for the whole preview round, replaced at each Place.
    /// </summary>
    private DispatcherTimer? previewTimer;
    /// <summary>
    /// Preview answers keyed by "pv-" id; cleared at each Place, so a late answer from an earlier
    /// round no longer matches anything and is dropped.
    /// </summary>
    private readonly Dictionary<string, Preview> previews = [];

    /// <summary>
    /// Everything shown comes from the accounts passed in here; catalog.Changed is subscribed for
    /// the dialog's life and unsubscribed on Closed, so a closed dialog is never refilled.
    /// </summary>
    public NewTradeDialog(Window owner, Settings settings, IReadOnlyList<Snapshot> accounts,
        SymbolCatalog catalog, Func<object, bool> send,
        IReadOnlyList<CopyRule> copyRules, Func<string, Snapshot?>? latest = null)
    {
        this.latest = latest;
        this.settings = settings; this.send = send; this.catalog = catalog; this.copyRules = copyRules;
        Ui.SetupDialog(this, owner, "New trade");

        // Never throws: any unreadable saved form gives the defaults.
        var form = Load();
        wantSymbol = form.Symbol;

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20), Width = 940 };
        panel.Children.Add(Ui.Title("New trade on several accounts"));
        panel.Children.Add(Ui.Sub("Places the same trade on every account you tick (accounts " +
            "without algo trading get MT5's order form, filled in). Prices are the reference " +
            "account's; each account risks its own risk per trade (⚙ Broker settings). You " +
            "review every order before it's sent."));

        // Two columns: the trade on the left, the accounts picker on the right.
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.Children.Add(columns);

        var form0 = new Ui.Form();
        columns.Children.Add(form0.Grid);
        // Only accounts with a login and no error can be the reference, while the picker on the
        // right also lists errored ones, greyed out.
        refs = accounts.Where(a => a.Login != null && a.Error == null).ToList();
        reference = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 4, 0, 4) };
        foreach (var a in refs) reference.Items.Add(a.DisplayName);
        // Choice order: the saved reference, then the first account whose company name contains a
        // fixed broker name, then the first account; -1 remains only when refs is empty, which
        // leaves Reference null.
        var pick = refs.FindIndex(a => a.Key == form.Reference);
        if (pick < 0) pick = refs.FindIndex(a => (a.Company ?? "").Contains("FundingPips", StringComparison.OrdinalIgnoreCase));
        if (pick < 0 && refs.Count > 0) pick = 0;
        reference.SelectedIndex = pick;
        form0.Row("Reference broker/account", reference, "Its symbols are listed below, and the prices you type are its prices.");

        // Text search, so typing "XAU" finds the symbol in the reference Market Watch.
        symbol = new ComboBox { Width = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4) };
        symbol.IsTextSearchEnabled = true;
        var symbolPanel = new StackPanel();
        symbolPanel.Children.Add(symbol);
        symbolPanel.Children.Add(symbolNote);
        form0.Row("Symbol", symbolPanel, null);
        // FillSymbols clears the items, which raises this with no selection; the pattern skips
        // null, so the wanted symbol survives the refill.
        symbol.SelectionChanged += (_, _) =>
        {
            if (symbol.SelectedItem is string picked) wantSymbol = picked;
        };
        // Passing true asks for the new reference's catalogue if it hasn't been read.
        reference.SelectionChanged += (_, _) => FillSymbols(true);
        catalog.Changed += CatalogChanged;
        Closed += (_, _) => catalog.Changed -= CatalogChanged;

        // Segments returns the control and a getter of its checked key; the saved side is
        // preselected.
        var segments = Ui.Segments([("BUY", "Buy"), ("SELL", "Sell")], form.Side);
        side = segments.Item2;
        form0.Row("Direction", segments.Item1, null);
        var orders = Ui.Segments([("market", "At market"), ("pending", "Pending at price")], form.Order);
        order = orders.Item2;
        entry = Ui.Box("", 120);
        var orderPanel = new StackPanel();
        orderPanel.Children.Add(orders.Item1);
        orderPanel.Children.Add(entry);
        form0.Row("Order", orderPanel, "Pending: each account places a limit or a stop order, whichever its current price calls for.");
        sl = Ui.Box("", 120);
        form0.Row("Stop loss (price)", sl, "Required.");
        tp = Ui.Box("", 120);
        form0.Row("Take profit (price)", tp, "Optional: leave blank for none.");
        // Dims and disables the entry box unless the order is pending; its text is kept, but Place
        // reads it only for pending orders.
        void SyncEntry()
        {
            entry.IsEnabled = order.Invoke() == "pending";
            entry.Opacity = entry.IsEnabled ? 1.0 : 0.4;
        }
        // Radios expects the segments to be a Border around a Panel; any other layout yields no
        // radios, and only the first SyncEntry below runs.
        foreach (var radio in Radios(orders.Item1)) radio.Checked += (_, _) => SyncEntry();
        SyncEntry();

        // The accounts, right of the trade, with the links that work on all of them above the list.
        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        columns.Children.Add(right);
        var heading = new DockPanel { Margin = new Thickness(0, 4, 0, 6) };
        var links = new StackPanel { Orientation = Orientation.Horizontal };
        links.Children.Add(Ui.Link("Set risk per trade…", EditRisk));
        links.Children.Add(new TextBlock { Text = "  ·  ", Foreground = Palette.Dim });
        links.Children.Add(Ui.Link("Tick all allowed", () => TickAll(false)));
        links.Children.Add(new TextBlock { Text = "  ·  ", Foreground = Palette.Dim });
        links.Children.Add(Ui.Link("Tick all accounts", () => TickAll(true)));
        DockPanel.SetDock(links, Dock.Right);
        heading.Children.Add(links);
        heading.Children.Add(new TextBlock
        { Text = "ACCOUNTS", Foreground = Palette.Dim, FontSize = 11, FontWeight = FontWeights.Bold });
        right.Children.Add(heading);

        // Whoever was ticked last time gets it by default.
        var tickedBefore = settings.TradeAccounts.ToHashSet();
        var rows = new StackPanel();
        // Every logged-in account gets a row; unavailable ones are disabled and greyed, so they
        // can't be ticked.
        foreach (var a in accounts.Where(a => a.Login != null))
        {
            var (mode, why) = ModeOf(a);
            var info = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
            var box = new CheckBox
            {
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        { Text = a.DisplayName, Foreground = mode == Mode.Unavailable ? Palette.Dim : Palette.Fg,
                            FontSize = 13, FontWeight = FontWeights.SemiBold },
                        info
                    }
                },
                IsEnabled = mode != Mode.Unavailable,
                Margin = new Thickness(0, 5, 0, 5)
            };
            // An unavailable account is never pre-ticked, even if it was ticked last time.
            box.IsChecked = mode != Mode.Unavailable && tickedBefore.Contains(a.Key);
            var choice = new Choice(a, box, mode, why, info);
            choices.Add(choice);
            ShowAccountLine(choice);
            rows.Children.Add(box);
        }
        if (choices.Count == 0) rows.Children.Add(Ui.Hint("No accounts are connected."));
        // A border and some room between the boxes, so the list reads as one picker.
        right.Children.Add(new Border
        {
            BorderBrush = Palette.Track, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Child = new ScrollViewer { Content = rows, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(10, 4, 10, 4) }
        });

        panel.Children.Add(results);
        panel.Children.Add(error);
        // place and cancel are readonly fields declared below; a constructor may assign them.
        cancel = Ui.Button("Cancel", false, (_, _) => Close());
        place = Ui.Button("Review order", true, (_, _) => Place());
        panel.Children.Add(Ui.Buttons(cancel, place));
        Content = panel;
        timer.Tick += (_, _) => ExpireReplies();
        // The preview round's timer stops too, so it can't run Review on a closed dialog.
        Closed += (_, _) => { timer.Stop(); previewTimer?.Stop(); };
        // Fills the symbol list now, or asks for the reference's catalogue and shows the loading
        // note.
        FillSymbols(true);
    }

    private readonly Button place;
    private readonly Button cancel;

    private static IEnumerable<RadioButton> Radios(FrameworkElement segments)
        => ((segments as Border)?.Child as Panel)?.Children.OfType<RadioButton>() ?? [];

    /// <summary>
    /// Null when nothing is selected or the index is outside refs.
    /// </summary>
    private Snapshot? Reference => reference.SelectedIndex >= 0 && reference.SelectedIndex < refs.Count
        ? refs[reference.SelectedIndex] : null;

    /// <summary>A client catalogue arrived: the open dialog's symbol list is refilled without
    /// waiting to be asked.</summary>
    private void CatalogChanged() => Dispatcher.BeginInvoke(() => FillSymbols(false));

    /// <summary>The reference's own Market Watch: a symbol the reference does not carry cannot be
    /// traded here. Until its catalogue has been read, the list says it is loading.</summary>
    private void FillSymbols(bool request)
    {
        // Items are cleared before any early return, so a list from another reference never stays
        // on screen.
        var r = Reference;
        symbol.Items.Clear();
        if (r == null) { symbolNote.Text = "No account to take symbols from."; return; }
        var names = catalog.For(r.Path);
        if (names == null)
        {
            // This account's catalogue has not been read yet: ask for it, and fill the list
            // when it arrives.
            symbolNote.Text = "Loading this account's symbols…";
            if (request) catalog.Request(r.Path, false);
            return;
        }
        foreach (var name in names) symbol.Items.Add(name);
        // Copied because selecting below raises SelectionChanged, which overwrites wantSymbol.
        var keep = wantSymbol;
        var match = names.FirstOrDefault(n => n.Equals(keep, StringComparison.OrdinalIgnoreCase))
                    ?? (keep == "" ? null
                        : names.FirstOrDefault(n =>
                            TradeGroup.AssetOf(n, r.Company) == TradeGroup.AssetOf(keep, null)));
        symbol.SelectedItem = match ?? names.FirstOrDefault();
        // The wanted symbol is kept as asked, so switching the reference back finds it again.
        wantSymbol = keep == "" ? symbol.SelectedItem as string ?? "" : keep;
        symbolNote.Text = names.Count == 0 ? "This account's Market Watch is empty."
            : $"{names.Count} symbols in {r.Company}'s Market Watch.";
    }

    /// <summary>How each account gets the trade: automatically, through MT5's own order form
    /// when EA trading is off (which needs the MT5 data folder), or not at all when the account
    /// has an error, no server connection or has stopped updating.</summary>
    private static (Mode Mode, string Why) ModeOf(Snapshot a)
    {
        if (a.Error != null) return (Mode.Unavailable, a.Error);
        if (!a.Connected) return (Mode.Unavailable, "No server connection");
        if (a.Time is { } saw && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 - saw > 10)
            return (Mode.Unavailable, "Not updating");
        if (!a.ExpertAllowed || !a.AlgoTrading)
            return a.DataPath == null
                ? (Mode.Unavailable, "EA trading is off and the MT5 folder isn't known")
                : (Mode.OrderForm, !a.ExpertAllowed
                    ? "Broker blocks EA trading: MT5's order form opens, you press Buy/Sell"
                    : "Algo Trading is off: MT5's order form opens, you press Buy/Sell");
        return (Mode.Auto, "");
    }

    /// <summary>
    /// Redrawn from settings each time, so risk edits made through MissingRiskDialog show up once
    /// every line is redrawn. A null, zero or negative risk reads as unset.
    /// </summary>
    private void ShowAccountLine(Choice c)
    {
        // An account without a risk can't be sized yet: said on the line itself, and fixed by "Set risk…".
        var risk = settings.Account(c.Account.Key).RiskUsd;
        c.Line.Inlines.Clear();
        if (c.Mode == Mode.Unavailable)
            c.Line.Inlines.Add(new Run(c.Why) { Foreground = Palette.Amber });
        else
        {
            c.Line.Inlines.Add(risk is > 0 ? new Run("Risk " + Fmt.Money(risk, false))
                    { Foreground = Palette.Accent }
                : new Run("No risk per trade set") { Foreground = Palette.Amber });
            c.Line.Inlines.Add(new Run("  ·  Balance " + Fmt.Money(c.Account.Balance, false))
            { Foreground = Palette.Muted });
            if (c.Mode == Mode.OrderForm)
                c.Line.Inlines.Add(new Run(Environment.NewLine + c.Why) { Foreground = Palette.Amber });
        }
    }

    /// <summary>
    /// Offers every available account, ticked or not, and redraws all lines only when the dialog
    /// returns true.
    /// </summary>
    private void EditRisk()
    {
        var need = choices.Where(c => c.Mode != Mode.Unavailable).Select(c => c.Account).ToList();
        if (need.Count == 0) return;
        if (new MissingRiskDialog(this, settings, need, true).ShowDialog() == true)
            foreach (var c in choices) ShowAccountLine(c);
    }

    /// <summary>
    /// Only ticks and never unticks; unavailable accounts are never touched, and order-form
    /// accounts only when formsToo is true.
    /// </summary>
    private void TickAll(bool formsToo)
    {
        foreach (var c in choices.Where(c => c.Mode == Mode.Auto || (formsToo && c.Mode == Mode.OrderForm)))
            c.Box.IsChecked = true;
    }

    /// <summary>
    /// Any failure, including null or malformed JSON, gives a default form.
    /// </summary>
    private Form Load()
    {
        try { return JsonSerializer.Deserialize<Form>(settings.TradeForm) ?? new Form(); }
        catch (Exception) { return new Form(); }
    }

    /// <summary>
    /// Serialized into settings.TradeForm with its property names as JSON keys, so renaming a
    /// property loses that saved value.
    /// </summary>
    private sealed class Form
    {
        public string Reference { get; set; } = "";
        public string Symbol { get; set; } = "";
        public string Side { get; set; } = "BUY";
        public string Order { get; set; } = "market";
    }

    private enum Mode { Auto, OrderForm, Unavailable }

    /// <summary>
    /// Immutable: Review replaces a choice with a copy through with, both in choices and in its
    /// Preview.
    /// </summary>
    private sealed record Choice(Snapshot Account, CheckBox Box, Mode Mode, string Why, TextBlock Line);

    /// <summary>
    /// At is in Unix seconds, compared with Now() by ExpireReplies; Form marks rows handled through
    /// MT5's order form.
    /// </summary>
    private sealed class Sent
    {
        public Snapshot Account = null!;
        public TextBlock Line = null!;
        public double At;
        public bool Done;
        public bool Form;
    }

    /// <summary>
    /// Accepts a comma as the decimal mark and only positive values. Example: "1,2345" parses to
    /// 1.2345, while "0", "-5" and "1,234.5" (which becomes "1.234.5") all fail.
    /// </summary>
    private static bool Num(string text, out double v)
        => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0;

    /// <summary>
    /// Checks run in order and stop at the first error. Example: a buy pending at 2000 with SL 1990
    /// and TP 2020 passes, while SL 2005 fails the below-entry check. A market order has no entry,
    /// so only the TP-against-SL side check applies to it. A take of 0 means no take profit.
    /// </summary>
    private void Place()
    {
        error.Text = "";
        var r = Reference;
        var s = symbol.SelectedItem as string ?? "";
        var buy = side() == "BUY";
        var pending = order() == "pending";
        double entryPrice = 0, stop, take = 0;
        if (r == null) { error.Text = "Choose the reference broker/account."; return; }
        if (s == "") { error.Text = "Choose the symbol."; return; }
        if (pending && !Num(entry.Text, out entryPrice)) { error.Text = "Type the entry price for the pending order."; return; }
        if (!Num(sl.Text, out stop)) { error.Text = "A stop loss is required: type its price."; return; }
        if (tp.Text.Trim() != "" && !Num(tp.Text, out take)) { error.Text = "The take profit isn't a price (leave it blank for none)."; return; }
        if (pending && (buy ? stop >= entryPrice : stop <= entryPrice)) { error.Text = $"For a {(buy ? "buy" : "sell")} the stop loss must be {(buy ? "below" : "above")} the entry."; return; }
        if (pending && take > 0 && (buy ? take <= entryPrice : take >= entryPrice)) { error.Text = $"For a {(buy ? "buy" : "sell")} the take profit must be {(buy ? "above" : "below")} the entry."; return; }
        if (take > 0 && (buy ? take <= stop : take >= stop)) { error.Text = "The take profit is on the stop loss's side."; return; }

        // Ticked accounts that are still available; unticked or unavailable ones get no preview.
        var ok = choices.Where(c => c.Box.IsChecked == true && c.Mode != Mode.Unavailable).ToList();
        if (ok.Count == 0) { error.Text = "Tick at least one account."; return; }
        // A ticked account with no risk set yet gets asked for one now: its lot size needs it.
        var missing = ok.Where(c => settings.Account(c.Account.Key).RiskUsd is not > 0).Select(c => c.Account).ToList();
        if (missing.Count > 0)
        {
            // Cancelling here leaves settings untouched and sends nothing.
            if (new MissingRiskDialog(this, settings, missing, false).ShowDialog() != true) return;
            foreach (var c in choices) ShowAccountLine(c);
        }

        // Remembered for next time, reference and all: nothing the user chose is lost when
        // the dialog is reopened.
        settings.TradeForm = JsonSerializer.Serialize(new Form
        { Reference = r.Key, Symbol = s, Side = side(), Order = order() });
        settings.TradeAccounts = ok.Select(c => c.Account.Key).ToList();
        job = new Job(r, s, buy, pending, entryPrice, stop, take);

        // A preview order from every account: what its worker would do, without trading;
        // the review dialog sits between that and the real order.
        previews.Clear();
        foreach (var c in ok)
        {
            // A "pv-" id plus 12 hex digits of a new Guid, so preview ids never collide with order
            // ids, which use IdPrefix.
            var id = "pv-" + Guid.NewGuid().ToString("N")[..12];
            var p = new Preview { Choice = c };
            previews[id] = p;
            // A failed send counts as answered at once with a failed result, so the round never
            // waits on it.
            if (!send(Command(c.Account, "size", id, job)))
                { p.Done = true; p.Res = new OrderResult { Ok = false, Message = "couldn't reach the MT5 reader" }; }
        }
        place.IsEnabled = false;
        place.Content = "Working out…";
        error.Foreground = Palette.Muted;
        error.Text = "Working out each account's lots and loss at the stop loss…";
        // Stops a previous round's timer so its tick can't run Review for this round.
        previewTimer?.Stop();
        previewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ReplySeconds) };
        // After ReplySeconds every unanswered preview is marked failed and Review runs; Review
        // stops this timer, so it fires once.
        previewTimer.Tick += (_, _) =>
        {
            foreach (var p in previews.Values.Where(p => !p.Done))
                { p.Done = true; p.Res = new OrderResult { Ok = false, Message = "no answer from MT5" }; }
            Review();
        };
        previewTimer.Start();
        if (previews.Values.All(p => p.Done)) Review();        // every send failed: nothing to wait for
    }

    /// <summary>
    /// Builds the command sent for both the preview ("size") and the real order ("open"), from the
    /// same Job. Distances are signed, price minus entry: a buy pending at 2000 with SL 1990 sends
    /// dist -10. A market order sends dist 0. tp is null when there is none, and risk_usd is 0 when
    /// the account has no risk set.
    /// </summary>
    private Dictionary<string, object?> Command(Snapshot a, string cmdName, string id, Job j)
    {
        var cmd = new Dictionary<string, object?>
        {
            ["cmd"] = cmdName, ["id"] = id, ["path"] = a.Path, ["symbol"] = j.Symbol,
            ["side"] = j.Buy ? "BUY" : "SELL", ["magic"] = 0, ["comment"] = "TM multi",
            ["deviation"] = 20, ["require_sl"] = true,
            // The stop and take profit as prices, with their distance from the entry for a
            // pending order.
            ["sl"] = new Dictionary<string, object?>
            { ["price"] = j.Sl, ["dist"] = j.Pending ? j.Sl - j.Entry : 0.0, ["mode"] = "price" },
            ["tp"] = j.Tp > 0 ? new Dictionary<string, object?>
            { ["price"] = j.Tp, ["dist"] = j.Pending ? j.Tp - j.Entry : 0.0, ["mode"] = "price" } : null,
            // Each account's own risk per trade.
            ["risk_usd"] = settings.Account(a.Key).RiskUsd ?? 0
        };
        if (j.Pending) cmd["entry"] = j.Entry;
        // The reference gets its own symbol name. Another account gets the group's name on its
        // broker, and gets no "map" key when either the group or that name isn't known.
        var group = SymbolGroups.GroupOf(j.Symbol, j.Ref.Company);
        if (a.Key == j.Ref.Key) cmd["map"] = j.Symbol;                       // the reference's own name
        else if (group != null)
        {
            var name = SymbolGroups.SymbolFor(group, a.Company);
            if (name != null) cmd["map"] = name;                             // the group's name on this broker
        }
        return cmd;
    }

    /// <summary>Every preview answer is in: one review dialog with each account's numbers,
    /// and the order is placed only if the user confirms it.</summary>
    private void Review()
    {
        previewTimer?.Stop();
        error.Text = "";
        error.Foreground = Palette.Red;
        place.IsEnabled = true;
        place.Content = "Review order";
        var j = job!;
        var rows = previews.Values.ToList();
        var ok = rows.Where(p => p.Res?.Ok == true).ToList();

        // A warning for every enabled copy rule whose source and receiver both get this trade:
        // the receiver would get it twice.
        var warnings = string.Concat(copyRules
            .Where(rule =>
                rule.Enabled
                && ok.Any(p => p.Choice.Account.Key == rule.Source)
                && ok.Any(p => p.Choice.Account.Key == rule.Receiver))
            .Select(rule =>
                $"⚠ The copier copies {rule.SourceName} to {rule.ReceiverName}, " +
                $"so {rule.ReceiverName} would get this trade twice.\n")
            .Distinct()).TrimEnd();
        if (new OrderReviewDialog(this, j.Buy,
                $"{(j.Buy ? "BUY" : "SELL")} {j.Symbol} {(j.Pending ? "pending at " + Fmt.Price(j.Entry) : "at market")}"
                + $"  ·  SL {Fmt.Price(j.Sl)}  ·  TP {(j.Tp > 0 ? Fmt.Price(j.Tp) : "none")}",
                rows.Select(p => new OrderReviewDialog.Row(
                    p.Choice.Account.DisplayName, p.Choice.Mode == Mode.Auto,
                    settings.Account(p.Choice.Account.Key).RiskUsd ?? 0, p.Res,
                    p.Choice.Mode == Mode.Unavailable ? p.Choice.Why : null)).ToList(),
            warnings,
            latest == null ? null : () =>
            {
                // Fresher account data, so the review shows each account's current state.
                foreach (var p in rows)
                {
                    // Accounts with no fresher snapshot keep their old state.
                    var fresh = latest(p.Choice.Account.Path);
                    if (fresh == null) continue;
                    var (mode, why) = ModeOf(fresh);
                    var i = choices.IndexOf(p.Choice);
                    // The refreshed choice is written back into choices and redrawn, so the main
                    // dialog also shows the new mode.
                    p.Choice = p.Choice with { Account = fresh, Mode = mode, Why = why };
                    if (i >= 0) { choices[i] = p.Choice; ShowAccountLine(p.Choice); }
                }
                return rows.Select(p => new OrderReviewDialog.Row(
                    p.Choice.Account.DisplayName, p.Choice.Mode == Mode.Auto,
                    settings.Account(p.Choice.Account.Key).RiskUsd ?? 0, p.Res,
                    p.Choice.Mode == Mode.Unavailable ? p.Choice.Why : null)).ToList();
            }).ShowDialog() != true) return;

        // Rechecks the mode after any refresh, so an account that became unavailable during the
        // review gets nothing.
        Execute(rows.Where(p => p.Res?.Ok == true && p.Choice.Mode != Mode.Unavailable).ToList());
    }

    /// <summary>
    /// Prices come from job, and each account's size was already worked out in its preview. Cancel
    /// turns into Close and Place stays disabled, so the same order can't be placed twice.
    /// </summary>
    private void Execute(List<Preview> ok)
    {

        var j = job!;                                         // set by Place()
        place.IsEnabled = false;
        cancel.Content = "Close";
        results.Children.Clear();
        results.Children.Add(new TextBlock
        { Text = "RESULTS", Foreground = Palette.Dim, FontSize = 11, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4) });
        foreach (var p in ok)
        {
            var a = p.Choice.Account;
            var line = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            results.Children.Add(line);
            // "tm-" plus 12 hex digits of a new Guid; OnResult finds the row by this id.
            var id = IdPrefix + Guid.NewGuid().ToString("N")[..12];
            var sentRow = new Sent { Account = a, Line = line, At = Now(), Form = p.Choice.Mode == Mode.OrderForm };
            if (sentRow.Form)
            {
                // An order-form row is done at once, because no reply comes back for it; its line
                // is updated by RunForms instead.
                sentRow.Done = true;
                sent[id] = sentRow;
                EnqueueForm(sentRow, p.Res!);               // the preview's size: nothing worked out twice
                continue;
            }
            if (send(Command(a, "open", id, j)))
            {
                sent[id] = sentRow;
                SetLine(line, a, "waiting for MT5…", Palette.Muted);
            }
            else SetLine(line, a, "✗ couldn't reach the MT5 reader", Palette.Red);
        }
        // The timer starts only when some row is waiting for a reply.
        if (sent.Values.Any(s => !s.Done)) timer.Start();
    }

    /// <summary>
    /// Unix time in seconds, with milliseconds as the fraction.
    /// </summary>
    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    private static void SetLine(TextBlock line, Snapshot a, string text, System.Windows.Media.Brush color)
    {
        line.Inlines.Clear();
        line.Inlines.Add(new Run(a.DisplayName) { Foreground = Palette.Fg, FontWeight = FontWeights.SemiBold });
        line.Inlines.Add(new Run("  —  " + text) { Foreground = color });
    }

    /// <summary>
    /// Gives "" when the key is missing or isn't a JSON string.
    /// </summary>
    private static string Extra(OrderResult res, string key)
        => res.Extra != null && res.Extra.TryGetValue(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Gives 0 when the key is missing or isn't a JSON number.
    /// </summary>
    private static double ExtraNum(OrderResult res, string key)
        => res.Extra != null && res.Extra.TryGetValue(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
            ? v.GetDouble() : 0;

    /// <summary>A reply from a terminal's reader. Replies carry the id of their request: a
    /// preview's answer or an order's result.</summary>
    public void OnResult(string path, OrderResult res)
    {
        if (res.Id != null && previews.TryGetValue(res.Id, out var pv))
        {
            // A duplicate answer, or one arriving after the timeout, is dropped, so Review runs at
            // most once per round.
            if (pv.Done) return;
            pv.Done = true;
            pv.Res = res;
            if (previews.Values.All(p => p.Done)) Review();
            return;
        }
        // A reply for an order already expired by ExpireReplies is dropped, and its line keeps the
        // no-answer text.
        if (res.Id == null || !sent.TryGetValue(res.Id, out var x) || x.Done) return;
        x.Done = true;
        // The reader's message, when there is one, is appended in brackets to a success line.
        var added = string.IsNullOrEmpty(res.Message) ? "" : "  (" + res.Message + ")";
        if (!res.Ok) SetLine(x.Line, x.Account, "✗ " + (res.Message ?? "failed"), Palette.Red);
        else SetLine(x.Line, x.Account,
            res.Pending != null
                ? $"✓ {res.Pending} {Fmt.Num(res.Volume)} {res.Symbol} at {Fmt.Price(res.Price)} placed, order #{res.Ticket}{added}"
                : $"✓ {Fmt.Num(res.Volume)} lots {res.Symbol} opened at {Fmt.Price(res.Price)}, ticket #{res.Ticket}{added}",
            Palette.Green);
        if (sent.Values.All(s => s.Done)) timer.Stop();
    }

    /// <summary>One autotrading-off account's ticket: filled into MT5's own order form, the
    /// forms opened one after another off the UI thread.</summary>
    private void EnqueueForm(Sent x, OrderResult res)
    {
        var digits = (int)ExtraNum(res, "digits");
        string P(double v) => v > 0 ? v.ToString("F" + digits, CultureInfo.InvariantCulture) : "";
        var kind = Extra(res, "kind");
        var t = new OrderForm.Ticket(res.Symbol ?? "", kind == "" ? "market" : kind,
            res.Volume.ToString("0.########", CultureInfo.InvariantCulture),
            kind is "limit" or "stop" ? P(res.Price) : "", P(ExtraNum(res, "sl")), P(ExtraNum(res, "tp")),
            "TM multi");
        forms.Enqueue((x.Account, t, x, res.Pending ?? ""));
        SetLine(x.Line, x.Account,
            $"{Fmt.Num(res.Volume)} lots {res.Symbol}: opening MT5's order form…", Palette.Muted);
        RunForms();
    }

    /// <summary>
    /// Runs on the UI thread and awaits each form in turn, so the forms open strictly one after
    /// another in queue order. The button to press is the preview's pending label, otherwise Buy or
    /// Sell for the reviewed order's side.
    /// </summary>
    private async void RunForms()
    {
        if (formsRunning) return;
        formsRunning = true;
        var buy = job!.Buy;
        while (forms.Count > 0)
        {
            var (a, t, x, pending) = forms.Dequeue();
            var press = pending != "" ? pending : buy ? "Buy" : "Sell";
            // This local error shadows the dialog's error TextBlock inside the loop.
            var error = await Task.Run(() => OpenForm(a, t));
            // The order form being open is the only success; the user still has to press the button.
            if (error == null)
                SetLine(x.Line, a,
                    $"✓ MT5's order form is open with {t.Volume} lots {t.Symbol}: press {press} there",
                    Palette.Accent);
            else SetLine(x.Line, a, "✗ " + error, Palette.Red);
        }
        formsRunning = false;
    }

    /// <summary>Opens one autotrading-off account's order form, off the UI thread: the symbol's
    /// chart is asked for through a request file, the terminal is brought up, and the form is
    /// filled in there.</summary>
    private static string? OpenForm(Snapshot a, OrderForm.Ticket t)
    {
        // DataPath is set here because only order-form accounts reach this method, and ModeOf
        // gives that mode only when DataPath is known.
        var chartFile = Path.Combine(a.DataPath!, "MQL5", "Files", "TradeManager", "open_chart.txt");
        // The expert on a chart in that terminal reads the request and deletes the file.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(chartFile)!);
            // The request is two CRLF-terminated lines, "symbol=" with the name, then "end=1".
            File.WriteAllText(chartFile, "symbol=" + t.Symbol + "\r\nend=1\r\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "Couldn't ask MT5 to show " + t.Symbol + ": " + e.Message;
        }
        Win32.ShowTerminal(a.Path);
        // Polls every 100 ms, 30 times at most, for the file to be gone.
        for (var n = 0; n < 30 && File.Exists(chartFile); n++) Thread.Sleep(100);
        if (File.Exists(chartFile))
        {
            // The request was not taken within 3 s: nothing in that terminal reads it, so it is
            // taken back.
            try { File.Delete(chartFile); }
            catch (Exception) { }
            return "Trade Assistant isn't on a chart in this MT5, so the " + t.Symbol
                + " chart couldn't be brought up. Add it to a chart and try again.";
        }
        Thread.Sleep(600);          // the fresh chart still settling
        // OrderForm.Fill returns null on success, or an error text that is shown on the row.
        var error = OrderForm.Fill(a.Path, t);
        // The chart may have switched to another symbol during the fill: one quiet retry.
        if (error != null && error.Contains("another symbol"))
        {
            Thread.Sleep(1200);
            error = OrderForm.Fill(a.Path, t);
        }
        return error;
    }

    /// <summary>Orders with no reply after <see cref="ReplySeconds"/> are reported as unanswered.</summary>
    private void ExpireReplies()
    {
        foreach (var x in sent.Values.Where(x => !x.Done && Now() - x.At > ReplySeconds))
        {
            x.Done = true;
            SetLine(x.Line, x.Account, "no answer from MT5 yet: check that terminal before trying again", Palette.Amber);
        }
        if (sent.Values.All(s => s.Done))
            timer.Stop();
    }

    /// <summary>
    /// Prices are the reference's; Entry is 0 for a market order and Tp is 0 when there is none.
    /// </summary>
    private sealed record Job(Snapshot Ref, string Symbol, bool Buy, bool Pending, double Entry, double Sl, double Tp);

    /// <summary>One account's calculated order, the worker's own answer.</summary>
    private sealed class Preview
    {
        public Choice Choice = null!;
        public OrderResult? Res;
        public bool Done;
    }
}
