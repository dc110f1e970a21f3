/*
 * Builds the Apps tab, with one card per entry in AppInstaller.Catalog; each card has an account
 * chooser, Install and "Install on all terminals" buttons, and two status lines. The owning window
 * drives the tab through two calls. OnAccountsChanged refreshes installed state once per terminal
 * path, and rebuilds every card's chooser only when the set of live accounts changes. OnResult
 * caches each terminal's symbol list from "symbols" answers. A card cannot install until that list
 * has arrived, since the chart's start symbol is picked from it; RequestSymbols asks for it and
 * limits repeat requests per path.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MT5TradeManager.Core;
using MT5TradeManager.Services;

namespace MT5TradeManager.Views;

/// <summary>
/// The Apps tab: free tools that ship inside Pip Sentry. Installing one puts it
/// on a chart of the chosen MT5 terminal with Algo Trading switched on.
/// </summary>
public sealed class AppsView
{
    /// <summary>
    /// The ScrollViewer holding every card; the owning window places it in the tab.
    /// </summary>
    public FrameworkElement Root { get; }

    private readonly Window owner;
    private readonly Func<IEnumerable<Snapshot>> accounts;
    private readonly Func<object, bool> send;
    /// <summary>
    /// Cards in catalog order, so the broadcasts in OnAccountsChanged and OnResult reach every
    /// card.
    /// </summary>
    private readonly List<Card> cards = new();

    /// <summary>
    /// Symbol lists keyed by terminal path and filled by OnResult. A path that has a list here is
    /// never asked again for the rest of the session.
    /// </summary>
    private readonly Dictionary<string, List<string>> symbolsByPath = new();
    /// <summary>
    /// When each path was last asked for symbols; RequestSymbols uses it to wait at least six
    /// seconds between repeat requests.
    /// </summary>
    private readonly Dictionary<string, DateTime> symbolsAskedAt = new();
    private readonly HashSet<string> updated = new();   // terminal paths refreshed this session
    /// <summary>
    /// Path, login and data path of every live account, joined into one string. An empty string
    /// forces the next OnAccountsChanged to rebuild the choosers.
    /// </summary>
    private string accountSignature = "";

    public AppsView(Window owner, Func<IEnumerable<Snapshot>> accounts, Func<object, bool> send)
    {
        this.owner = owner; this.accounts = accounts; this.send = send;

        var stack = new StackPanel { Margin = new Thickness(20, 16, 20, 20) };
        stack.Children.Add(new TextBlock { Text = "Apps", FontSize = 17, FontWeight = FontWeights.Bold });
        stack.Children.Add(new TextBlock
        {
            Text = "Free tools for your MT5 terminals. Pick an account and click Install: the " +
                   "app is added to a chart for you, nothing to drag or attach.",
            Foreground = Palette.Muted, FontSize = 12, Margin = new Thickness(0, 2, 0, 14),
            TextWrapping = TextWrapping.Wrap,
        });

        // Every catalog entry gets its own card; the catalog is read only here, so the cards are
        // fixed for the life of the view.
        foreach (var app in AppInstaller.Catalog)
        {
            var card = new Card(this, app);
            cards.Add(card);
            stack.Children.Add(card.Root);
        }

        Root = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>Called by the window for every account update: schedules symbol
    /// lookups for new or changed accounts, and refreshes what's installed.</summary>
    public void OnAccountsChanged()
    {
        var live = Live();
        // HashSet.Add returns false for a path already seen, so UpdateInstalled runs at most once
        // per terminal path per session, and only once that account reports a data path.
        foreach (var s in live.Where(s => s.DataPath != null && updated.Add(s.Path)))
            AppInstaller.UpdateInstalled(s.DataPath!);

        // Runs on every update rather than only on change, so a chooser still waiting for symbols
        // gets a new request once the throttle window has passed.
        foreach (var card in cards) card.RetrySymbols();

        // Change detection: for two accounts A and B the signature is "A:login:data|B:login:data".
        // Any login, path or data-path change alters it; other snapshot fields do not, so updates
        // that only change those fields leave the choosers alone.
        string signature = string.Join("|", live.Select(s => $"{s.Path}:{s.Login}:{s.DataPath}"));
        if (signature == accountSignature) return;
        accountSignature = signature;
        foreach (var card in cards) card.FillAccounts(live);
    }

    /// <summary>Collect get_symbols answers for whichever account's chooser needs them.</summary>
    public void OnResult(string path, OrderResult res)
    {
        // Answers to other commands are ignored here. A symbols answer must carry an "symbols"
        // JSON array in Extra, or it is dropped.
        if (res.Cmd != "symbols") return;
        if (res.Extra is null || !res.Extra.TryGetValue("symbols", out var raw) ||
            raw.ValueKind != JsonValueKind.Array) return;
        // Null and empty names are dropped, and a later answer for the same path replaces the
        // earlier list.
        symbolsByPath[path] = raw.EnumerateArray()
            .Select(e => e.GetString() ?? "").Where(n => n != "").ToList();
        foreach (var card in cards) card.SymbolsArrived(path);
    }

    /// <summary>
    /// Only accounts with no error and a known login count as live, sorted by company and then
    /// login so the choosers keep a stable order.
    /// </summary>
    private List<Snapshot> Live() => accounts()
        .Where(s => s.Error is null && s.Login is not null)
        .OrderBy(s => s.Company).ThenBy(s => s.Login).ToList();

    private void RequestSymbols(string path)
    {
        // Example: asked at t=0, a retry at t=3 s is skipped and one at t=7 s sends again; once
        // the list is cached no request is sent.
        if (symbolsByPath.ContainsKey(path) ||
            (symbolsAskedAt.TryGetValue(path, out var asked) &&
             DateTime.UtcNow - asked < TimeSpan.FromSeconds(6))) return;
        symbolsAskedAt[path] = DateTime.UtcNow;
        // Each request carries a fresh 32-digit GUID id and the terminal path; the bool that send
        // returns is not used.
        send(new Dictionary<string, object?> { ["cmd"] = "symbols", ["id"] = Guid.NewGuid().ToString("N"), ["path"] = path });
    }

    /// <summary>
    /// One app's card. Its chooser holds AccountChoice items keyed by terminal path, and the live
    /// snapshot is looked up again from that key whenever it is needed.
    /// </summary>
    private sealed class Card
    {
        public readonly Border Root;
        private readonly AppsView view;
        private readonly AppInfo app;
        private readonly ComboBox account = new() { Tag = "Choose an account…", MinHeight = 34 };
        private readonly TextBlock status = new() { FontSize = 12, Foreground = Palette.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBlock installedOn = new() { FontSize = 11.5, Foreground = Palette.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly Button install, installAll;
        /// <summary>
        /// Set for the whole length of an install so that clicking either button again does
        /// nothing.
        /// </summary>
        private bool busy;

        public Card(AppsView view, AppInfo app)
        {
            this.view = view; this.app = app;
            install = Ui.Button("Install", true, (_, _) => Install());
            install.Margin = new Thickness(0, 0, 8, 0);
            installAll = Ui.Button("Install on all terminals", false, (_, _) => InstallAll());
            installAll.Margin = new Thickness(0);
            installAll.ToolTip = "Install this app on every connected MT5 terminal that doesn't have it yet, one terminal at a time";

            var grid = new Grid();
            // Three columns: the description takes the free width, a fixed 28-pixel gap follows,
            // and the install controls sit in a fixed 330-pixel column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });

            var left = new StackPanel();
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock { Text = app.Name, FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            titleRow.Children.Add(Badge("FREE", Palette.Green));
            titleRow.Children.Add(Badge(app.Kind.ToUpperInvariant(), Palette.Accent));
            left.Children.Add(titleRow);
            left.Children.Add(new TextBlock
            {
                Text = app.Tagline, Foreground = Palette.Muted, FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10),
            });
            foreach (var f in app.Features)
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                row.Children.Add(new TextBlock { Text = "✓", Foreground = Palette.Accent, FontWeight = FontWeights.Bold, Width = 18 });
                row.Children.Add(new TextBlock { Text = f, FontSize = 12, TextWrapping = TextWrapping.Wrap });
                left.Children.Add(row);
            }
            left.Children.Add(new TextBlock
            {
                Text = "Turns on Algo Trading in that terminal. Check that your prop firm allows trade-management EAs.",
                Foreground = Palette.Dim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
            });
            grid.Children.Add(left);

            var right = new StackPanel();
            Grid.SetColumn(right, 2);
            right.Children.Add(Label("Install on"));
            // FindResource throws if the application lacks the "AccountChoice" template, and
            // likewise "RowA" and "Divider" below, so they must be present before any card is
            // built.
            account.ItemTemplate = (DataTemplate)System.Windows.Application.Current.FindResource("AccountChoice");
            account.SelectionChanged += (_, _) => AccountPicked();
            right.Children.Add(account);
            right.Children.Add(new TextBlock
            {
                Text = "It opens on a chart by itself. Switch the symbol from the panel and " +
                       "change the timeframe on the chart as usual.",
                Foreground = Palette.Dim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
            });
            var row2 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            row2.Children.Add(install);
            row2.Children.Add(installAll);
            right.Children.Add(row2);
            right.Children.Add(status);
            right.Children.Add(installedOn);
            grid.Children.Add(right);

            Root = new Border
            {
                Child = grid,
                Background = (Brush)System.Windows.Application.Current.FindResource("RowA"),
                BorderBrush = (Brush)System.Windows.Application.Current.FindResource("Divider"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 18, 20, 18), Margin = new Thickness(0, 0, 0, 14),
            };
        }

        private static Border Badge(string text, Brush color) => new()
        {
            Child = new TextBlock { Text = text, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = color },
            BorderBrush = color, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(8, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };

        private static TextBlock Label(string text) => new()
        {
            Text = text.ToUpperInvariant(), Foreground = Palette.Accent, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6),
        };

        /// <summary>
        /// Looked up again from Live on every read, so an account that has errored or disconnected
        /// since it was chosen gives null.
        /// </summary>
        private Snapshot? Selected => account.SelectedItem is AccountChoice c
            ? view.Live().FirstOrDefault(s => s.Path == c.Key) : null;

        public void FillAccounts(List<Snapshot> live)
        {
            // The chosen key is saved first because Items.Clear drops the selection; setting
            // SelectedItem again fires AccountPicked, which asks for symbols again, subject to the
            // throttle.
            var keep = (account.SelectedItem as AccountChoice)?.Key;
            account.Items.Clear();
            foreach (var s in live)
            {
                bool installed = AppInstaller.IsInstalled(s.DataPath, app);
                // A suffix is added only when two live accounts share a Key: for a path
                // "C:\MT5\A\terminal64.exe", GetDirectoryName gives "C:\MT5\A" and GetFileName
                // gives "A".
                string note = live.Count(o => o.Key == s.Key) > 1 ? "  ·  " + Path.GetFileName(Path.GetDirectoryName(s.Path))! : "";
                var choice = new AccountChoice(
                    s.Path, s.DisplayName, s.Company ?? "MT5",
                    $"#{s.Login}  ·  {s.Server}{note}" + (installed ? "  ·  installed" : ""), true);
                account.Items.Add(choice);
                if (choice.Key == keep) account.SelectedItem = choice;
            }

            // Builds the "Installed on" line from the same live list; with no installs the line is
            // blank.
            var worked = live.Where(s => AppInstaller.IsInstalled(s.DataPath, app)).Select(s => s.DisplayName).ToList();
            installedOn.Text = worked.Count == 0 ? "" : "Installed on " + string.Join(", ", worked);

            // Only the no-terminal prompt is cleared on its own; install results and progress stay
            // on screen through a rebuild.
            if (live.Count == 0)
                status.Text = "Open an MT5 terminal to install apps on it.";
            else if (status.Text == "Open an MT5 terminal to install apps on it.")
                status.Text = "";
        }

        private void AccountPicked()
        {
            // Null while the chooser is being cleared or refilled, so those selection changes are
            // ignored.
            var s = Selected;
            if (s is null) return;
            install.Content = AppInstaller.IsInstalled(s.DataPath, app) ? "Reinstall" : "Install";
            view.RequestSymbols(s.Path);
        }

        /// <summary>Try again once a selected account's symbols show up.</summary>
        public void RetrySymbols()
        {
            var s = Selected;
            if (s is not null) view.RequestSymbols(s.Path);
        }

        public void SymbolsArrived(string path)
        {
            var s = Selected;
            // Clears the status only if it still shows the waiting hint for this same path,
            // leaving any other message in place.
            if (s is not null && s.Path == path && status.Text == Waiting)
                Show("", Palette.Muted);
        }

        private const string Waiting = "Reading this terminal's symbols. Try again in a few seconds.";

        /// <summary>The terminal's own name for a liquid symbol: "EURUSD.r" on a
        /// broker that calls it that. Prefers a symbol the account already
        /// trades, then EURUSD, then whatever comes first.</summary>
        private string? StartSymbol(Snapshot s)
        {
            // Null means no list yet, or an empty one; Install and InstallAll both treat that as
            // "not ready".
            if (!view.symbolsByPath.TryGetValue(s.Path, out var names) || names.Count == 0) return null;
            // A traded symbol counts only if its name matches an entry exactly. Example: names
            // ["XAUUSD", "EURUSD.r"] with a GBPUSD trade gives "EURUSD.r"; with no EURUSD-prefixed
            // name, "XAUUSD".
            var traded = s.Trades.Select(t => t.Symbol).FirstOrDefault(names.Contains);
            return traded ?? names.FirstOrDefault(n => n.StartsWith("EURUSD", StringComparison.OrdinalIgnoreCase))
                   ?? names[0];
        }

        private async Task Install()
        {
            if (busy) return;
            var s = Selected;
            if (s is null) { Show("Choose an account first.", Palette.Amber); return; }
            string? symbol = StartSymbol(s);
            // A missing data path or symbol list leads to the same hint; the user is asked to
            // click again rather than the install waiting here.
            if (s.DataPath is null || symbol is null)
            {
                view.RequestSymbols(s.Path);
                Show(Waiting, Palette.Amber);
                return;
            }

            // Decides whether the dialog and button say Install or Reinstall; both paths then call
            // the same AppInstaller.Install.
            bool updating = AppInstaller.IsInstalled(s.DataPath, app);
            if (!Ui.Confirm(view.owner, (updating ? "Reinstall " : "Install ") + app.Name + "?",
                $"{s.DisplayName}: MT5 closes and reopens in a few seconds with {app.Name} on a chart, and Algo Trading switched on. Open trades and pending orders are not affected. The chart stays when MT5 restarts later.",
                updating ? "Reinstall" : "Install", false)) return;

            // Both buttons are disabled, not just this one, so a single install and an
            // install-on-all can't overlap on the same card.
            busy = true; install.IsEnabled = installAll.IsEnabled = false;
            try
            {
                // Created on the UI thread, so each progress report is posted back to it and can
                // update the status text safely.
                var progress = new Progress<string>(text => Show(text, Palette.Muted));
                await AppInstaller.Install(app, s.Path, s.DataPath, symbol, progress, view.send);
                Show($"Installed. {app.Name} opens in {s.Company ?? "MT5"} in a moment: switch the symbol from its panel.", Palette.Green);
                // Clearing the signature makes the next call rebuild the chooser, so the
                // "installed" note and the Install/Reinstall labels pick up the new state.
                view.accountSignature = "";
                view.OnAccountsChanged();
            }
            catch (Exception ex) { Show("Couldn't install: " + ex.Message, Palette.Red); }
            finally { busy = false; install.IsEnabled = installAll.IsEnabled = true; }
        }

        /// <summary>One terminal at a time: each MT5 instance only installs the
        /// app once at its own launch, so the next terminal goes out after the
        /// current one has reopened with the app on its chart.</summary>
        private async Task InstallAll()
        {
            if (busy) return;
            // Accounts without a data path are left out, and several logins on one terminal path,
            // compared without case, collapse to the first so each terminal is installed once.
            var all = view.Live().Where(s => s.DataPath is not null)
                .GroupBy(s => s.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            if (all.Count == 0)
            {
                Show("Open an MT5 terminal to install apps on it.", Palette.Amber);
                return;
            }

            var targets = all.Where(s => !AppInstaller.IsInstalled(s.DataPath, app)).ToList();
            // When every terminal already has the app, the run becomes a reinstall on all of them
            // rather than doing nothing.
            bool updating = targets.Count == 0;
            if (updating) targets = all;

            // The dialog lists every terminal that will restart, one bullet per line.
            string list = string.Join("\n", targets.Select(s => "•  " + s.DisplayName));
            if (!Ui.Confirm(view.owner, updating ? "Reinstall " + app.Name + " on all terminals?" : "Install " + app.Name + " on all terminals?",
                (updating
                    ? $"{app.Name} is already on every terminal. Reinstall it on all {targets.Count}?\n\n"
                    : $"Install {app.Name} on {targets.Count} terminal{(targets.Count == 1 ? "" : "s")}:\n\n") + list +
                "\n\nEach MT5 closes and reopens in turn with the app on a chart and Algo Trading switched on. Open trades and pending orders are not affected.",
                updating ? "Reinstall all" : "Install all", false)) return;

            busy = true; install.IsEnabled = installAll.IsEnabled = false;
            var failed = new List<string>();
            int done = 0;
            try
            {
                // The start symbol comes from the terminal itself, and arrives a
                // moment after Apps was opened: ask for it and wait for every
                // terminal's answer before the first install.
                for (int wait = 0; wait < 30 && targets.Any(s => StartSymbol(s) is null); wait++)
                {
                    // Only terminals still missing a list are asked, up to 30 rounds of 500 ms,
                    // about 15 seconds. RequestSymbols itself still waits six seconds between
                    // repeat sends per path.
                    foreach (var s in targets.Where(s => StartSymbol(s) is null)) view.RequestSymbols(s.Path);
                    Show("Reading the terminals' symbols…", Palette.Muted);
                    await Task.Delay(500);
                }

                // Each install is awaited before the next one starts, so terminals restart
                // strictly in turn.
                for (int i = 0; i < targets.Count; i++)
                {
                    var s = targets[i];
                    string step = $"{i + 1} of {targets.Count}  ·  {s.DisplayName}: ";
                    string? symbol = StartSymbol(s);
                    // A terminal whose symbols never arrived is recorded as failed and skipped,
                    // and the rest still run.
                    if (symbol is null)
                    {
                        failed.Add(s.DisplayName + ": its symbols couldn't be read");
                        continue;
                    }
                    try
                    {
                        // Each report gets a prefix such as "2 of 3  ·  Name: " so the user can
                        // see which terminal is restarting.
                        var progress = new Progress<string>(text => Show(step + text, Palette.Muted));
                        await AppInstaller.Install(app, s.Path, s.DataPath, symbol, progress, view.send);
                        done++;
                    }
                    catch (Exception ex) { failed.Add(s.DisplayName + ": " + ex.Message); }
                }
            }
            finally
            {
                // Runs even if an exception leaves the loop, so the buttons come back and the
                // choosers refresh with whatever did install.
                busy = false; install.IsEnabled = installAll.IsEnabled = true;
                view.accountSignature = "";
                view.OnAccountsChanged();
            }

            // Example: three targets with one failure gives "Done on 2 of 3" in amber; red is used
            // only when none succeeded.
            if (failed.Count == 0)
                Show($"{(updating ? "Reinstalled" : "Installed")} on {done} terminal{(done == 1 ? "" : "s")}. {app.Name} opens on a chart in each one.", Palette.Green);
            else
                Show($"Done on {done} of {targets.Count}. Not installed on:\n" + string.Join("\n", failed),
                    done > 0 ? Palette.Amber : Palette.Red);
        }

        /// <summary>
        /// Every status message passes through here, so text and colour always change together.
        /// </summary>
        private void Show(string text, Brush color)
        {
            status.Text = text;
            status.Foreground = color;
        }
    }
}
