/*
 * Builds the main dashboard view and runs the bulk start and close commands for the terminals.
 * Render turns the current snapshots into one row per shown account and a shared set of trade
 * columns, then fills in the header, the totals and the trade scrollbar. Column paging state
 * (offset, visibleCols, totalCols) is shared between Render, UpdateTradeBar and ScrollTrades, and
 * every scroll input goes back through Render. Starting and closing are async click handlers that
 * use flag fields to block overlapping runs and report their outcome through alerts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using MT5TradeManager.ViewModels;
using MT5TradeManager.Views;

namespace MT5TradeManager;

public partial class MainWindow : Window
{
    // ---------------- rendering ----------------

    void Render()
    {
        // Stops the renderSoon timer, because this pass already draws the current state.
        renderSoon.Stop();
        var shown = snaps.Values.Where(s => !IsHidden(s)).ToList();
        var hiddenTiles = snaps.Values.Where(IsHidden).ToList();
        int hiddenBoxes = HiddenBoxes().Count;

        // The count joins hidden account tiles with hidden boxes, so the link stays visible while
        // either one is hidden.
        HiddenLink.Visibility = hiddenTiles.Count + hiddenBoxes > 0 ? Visibility.Visible : Visibility.Collapsed;
        HiddenLink.Text = $"{hiddenTiles.Count + hiddenBoxes} hidden ▾";

        // Account order: Broker (alphabetical, ignoring case), then MT5 login number.
        // Identical contents always give the same arrangement.
        var newOrder = shown
            .OrderBy(s => (s.Company ?? "~").ToUpperInvariant(), StringComparer.Ordinal)
            .ThenBy(s => s.Login ?? 0).ThenBy(s => s.Path, StringComparer.Ordinal)
            .Select(s => s.Path).ToList();

        // Trade index = (asset, k-th duplicate). An asset is one trade, so the same asset
        // on two accounts must not push the next asset to another index: index by duplicate.
        var groups = shown
            .SelectMany(s => TradeGroup.From(ShownTrades(s), s.Company).GroupBy(g => g.Asset).Select(g => (g.Key, g.Count())))
            .GroupBy(a => a.Key, StringComparer.Ordinal)
            .OrderBy(a => a.Key, StringComparer.Ordinal)
            .SelectMany(a => Enumerable.Range(0, a.Max(x => x.Item2)).Select(n => (a.Key, n))).ToList();
        // Example: account A holds EURUSD twice and GBPUSD once, and account B holds EURUSD once.
        // The maxima per asset are EURUSD 2 and GBPUSD 1, so groups is (EURUSD,0), (EURUSD,1),
        // (GBPUSD,0) and totalCols is 3. Max(1, …) keeps one column when there are no trades at
        // all.
        totalCols = Math.Max(1, groups.Count);
        fitCols = Math.Min(3, totalCols);

        // Before the first layout ColumnsThatFit gives null and the fitCols guess is used. Either
        // way the result lies between 1 and totalCols.
        int cols = Math.Clamp(ColumnsThatFit() ?? fitCols, 1, totalCols);
        // Keeps the last page full. With totalCols 5 and cols 3 the offset can be at most 2.
        offset = Math.Clamp(offset, 0, totalCols - cols);
        var visible = groups.Skip(offset).Take(cols).ToList();

        // Rows are rebuilt only when the column count or the account order changes. Otherwise the
        // existing RowVMs are updated in place by Show.
        if (cols != visibleCols || !newOrder.SequenceEqual(order))
        {
            visibleCols = cols;
            order = newOrder;
            // Cleared first so accounts that are gone no longer have a row model.
            rowByPath.Clear();
            var list = new System.Collections.ObjectModel.ObservableCollection<RowVM>();
            foreach (var path in order)
            {
                // Numbers are 1-based and follow the sorted order.
                var rv = new RowVM(snaps[path], cols) { Number = list.Count + 1 };
                rowByPath[path] = rv;
                list.Add(rv);
            }
            RowsList.ItemsSource = list;
        }

        // Unix time in fractional seconds, the same unit that s.Time is compared in.
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        var highImpact = news.HighImpactNow();         // nearest high-impact release
        var newsTimes = news.HighImpactTimes();
        foreach (var id in order)
        {
            var s = snaps[id];
            // A snapshot with no Time is never treated as stale.
            bool stale = s.Time is { } tm && now - tm > StaleSeconds;
            if (stale) alerts.Disconnected(id, s, "No data for over 10 seconds");
            // Only accounts with a login read a kind from the settings. For the others kind stays
            // null.
            string? kind = s.Login is { } login ? settings.Account(s.Key).Kind : null;
            rowByPath[id].Show(s, stale, Limits(s), visible,
                kind, t => settings.BeAt(s.Key, t), t => settings.Trail(s.Key, t),
                BasketText(settings.Basket(s.Key)),
                t => settings.TradeHidden(s.Key, t), asset => settings.Warnings(s.Key, asset),
                t => settings.SlAt(s.Key, t));
            // The news banner is marked as relevant only for accounts whose kind resolves to Prop.
            rowByPath[id].ShowNews(highImpact, s.Login != null && AccountKinds.Of(s, kind) == AccountKind.Prop);
            // Rule checks need a logged-in account with no error. An account with no openedAt
            // entry is checked against an empty one.
            if (s.Login is not null && s.Error is null)
            {
                var lim = settings.Account(s.Key);
                var findings = RuleCheck.Run(s, lim, openedAt.GetValueOrDefault(id) ?? new(), newsTimes);
                rowByPath[id].Risk.ShowRules(PropProfiles.ById(lim.Profile)?.Name, findings);
            }
        }

        // There is one header for each visible column. Slots past the known trade groups get a
        // number but no asset.
        var headers = Enumerable.Range(0, visibleCols).Select(i => i < visible.Count
            ? new TradeHeader($"TRADE #{offset + i + 1}  ·  {visible[i].Item1}", visible[i].Item1)
            : new TradeHeader($"TRADE #{offset + i + 1}", null)).ToList();
        string line = string.Join("|", headers.Select(h => h.Text));
        // The header source is replaced only when the joined texts differ, so unchanged headers
        // are not rebuilt on every pass.
        if (headersFor != line) TradeHeaders.ItemsSource = headers;
        headersFor = line;
        UpdateTradeBar();

        EmptyState.Visibility = order.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Trade and P/L totals include hidden accounts, while the account count covers only the
        // shown rows.
        var allTrades = snaps.Values.SelectMany(s => s.Trades).ToList();
        double pl = allTrades.Sum(t => t.ProfitUsd);
        int noTrades = order.Count(p => snaps[p].Trades.Count == 0);
        StatAccounts.Text = noTrades > 0 ? $"{order.Count}  ({noTrades} without trades)" : $"{order.Count}";
        StatTrades.Text = $"{allTrades.Count}";
        StatPl.Text = Fmt.Money(pl, true);
        string basket = BasketText(settings.Basket("all"));
        StatBasket.Text = basket;
        StatBasket.Visibility = basket == "" ? Visibility.Collapsed : Visibility.Visible;
        StatPl.Foreground = Palette.Pl(pl);
        Clock.Text = $"Live  ·  {DateTime.Now:HH:mm:ss}";
        // First render (sizedFor == null) always lays the window out once. Later renders
        // stay quiet until the account count or the trade columns change.
        if (!copierTab && !appsTab && !newsTab && order.Count > 0 && sizedFor != (order.Count, fitCols))
        {
            // The key is recorded before sizing so the same count and column number do not queue
            // AutoSize again. Loaded priority lets it run after this layout pass.
            sizedFor = (order.Count, fitCols);
            Dispatcher.BeginInvoke(AutoSize, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        // The apps view is told on every pass, while the copier view renders only while its tab is
        // open.
        if (copierTab) RenderCopier();
        apps.OnAccountsChanged();
    }

    void UpdateTradeBar()
    {
        // The bar shows only on the trades view, and only when some columns are off screen.
        bool show = !copierTab && !appsTab && !newsTab && totalCols > visibleCols;
        TradeBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // While set, TradeScroll_ValueChanged ignores the value changes below, so setting them
        // does not call ScrollTrades and render again.
        updatingScroll = true;
        TradeScroll.Maximum = totalCols - visibleCols;
        TradeScroll.ViewportSize = visibleCols;
        TradeScroll.Value = offset;
        updatingScroll = false;
        // Example: offset 2, visibleCols 3 and totalCols 5 read "Trades 3–5 of 5".
        TradeCount.Text = $"Trades {offset + 1}–{offset + visibleCols} of {totalCols}   ·   Shift + scroll wheel";
    }

    /// <summary>How many trade columns fit in the viewport; null before the first layout.</summary>
    int? ColumnsThatFit()
    {
        // Takes away 12 while the vertical scrollbar shows, the same width Scroller_ScrollChanged
        // reserves beside the header.
        double width = Scroller.ActualWidth - (Scroller.ComputedVerticalScrollBarVisibility == Visibility.Visible ? 12 : 0);
        // A width of zero or less means no layout yet. Otherwise 564 is subtracted, the rest is
        // divided by MinTradeColWidth and rounded down, and the result is at least 1.
        return width <= 0 ? null
            : Math.Max(1, (int)((width - 564) / MinTradeColWidth));
    }

    /// <summary>Grow the window to fit every account without a horizontal scrollbar. Used on
    /// the first render; manual resizing switches it off.</summary>
    void AutoSize()
    {
        // Does nothing once the window is maximised or minimised, or once the user has resized it.
        if (WindowState != WindowState.Normal || userSized) return;
        var work = SystemParameters.WorkArea;
        // With fitCols 3 this is 564 + 930 + 14 = 1508, capped at the work area width minus 40.
        Width = Math.Min(work.Width - 40, 564 + fitCols * 310 + 14);
        // The height follows the rows, limited to the work area by MaxHeight.
        SizeToContent = SizeToContent.Height;
        MaxHeight = work.Height - 20;
        // Runs at ContextIdle, after the height sizing has been applied. It then fixes the size,
        // lifts the height cap and pulls the window back onto the work area.
        Dispatcher.BeginInvoke(() =>
        {
            SizeToContent = SizeToContent.Manual;
            MaxHeight = double.PositiveInfinity;
            // Math.Max keeps the clamp range valid when the window is wider than the work area.
            // The window then aligns to the left edge.
            Left = Math.Clamp(Left, work.Left, Math.Max(work.Left, work.Right - Width));
            Top = Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - Height));
            ResizeMode = ResizeMode.CanResizeWithGrip;
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    void ScrollTrades(int to)
    {
        // Returning on an unchanged offset avoids a needless render at either end of the range.
        int clamped = Math.Clamp(to, 0, Math.Max(0, totalCols - visibleCols));
        if (clamped == offset) return;
        offset = clamped;
        Render();
    }

    void TradeScroll_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The scrollbar reports a double, so it is rounded to a whole column.
        if (!updatingScroll) ScrollTrades((int)Math.Round(e.NewValue));
    }

    void Scroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Shift on its own pages columns. Wheel-up moves one column left, and marking the
        // event handled stops the vertical scroll.
        if (Keyboard.Modifiers != ModifierKeys.Shift) return;
        ScrollTrades(offset + (e.Delta > 0 ? -1 : 1));
        e.Handled = true;
    }

    /// <summary>
    /// Pads the header by the scrollbar width so the header columns line up with the rows below.
    /// </summary>
    void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        => Header.Margin = new Thickness(0, 0, Scroller.ComputedVerticalScrollBarVisibility == Visibility.Visible ? 12 : 0, 0);

    // ---------------- connection ----------------

    bool Online => session is not null;

    void ShowSignedIn()
    {
        // Demo mode shows a fixed sample address. Otherwise the session email is shown, or a plain
        // status when there is none.
        UserEmail.Text = AppPaths.DemoReader is not null ? "alex.morgan@example.com"
            : session?.Email is { Length: > 0 } email ? email : (Online ? "Signed in" : "Not signed in");
        // LastEmail is written only when it actually changes.
        if (session?.Email is { Length: > 0 } e && e != settings.LastEmail) settings.LastEmail = e;
        SignOutLink.Text = Online ? "Sign out" : "Sign in";
    }
    /// <summary>
    /// Returns true at once when a session exists. Otherwise it shows the login dialog, and a
    /// cancel or an empty result returns false with no session stored.
    /// </summary>
    bool EnsureSignedIn()
    {
        if (session is not null) return true;
        var login = new LoginWindow(null, null) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        if (login.ShowDialog() != true || login.Result is null) return false;
        session = login.Result;
        settings.LastEmail = session.Email;
        ShowSignedIn();
        return true;
    }

    // ---------------- start / close the MT5 terminals ----------------

    /// <summary>Open every MT5 terminal that is not already running. They log into their
    /// account by themselves and show up in Trade Manager once they have.</summary>
    async void StartTerminals_Click(object sender, MouseButtonEventArgs e)
    {
        // Blocks a second start, and any start while a restart or a close is running.
        if (startingTerminals || restartingTerminals || closingTerminals) return;
        var terms = TerminalLauncher.List(settings);
        var configured = terms.Where(t => !t.Ignored).Select(t => t.Exe).ToList();
        // Ignored terminals don't count. The message tells an empty list apart from a list where
        // every terminal is ignored.
        if (configured.Count == 0)
        {
            alerts.Push("warn", "Start terminals",
                terms.Count == 0 ? "No MT5 terminal is listed. Add one in Options ▸ Manage terminals."
                                 : "Every listed terminal is ignored. Untick Ignore in Options ▸ Manage terminals.");
            return;
        }
        // Only terminals that are not already running are started.
        var stopped = configured.Where(x => !TerminalLauncher.IsRunning(x)).ToList();
        if (stopped.Count == 0)
        { alerts.Push("good", "Start terminals", $"All {configured.Count} MT5 terminals are already running."); return; }

        startingTerminals = true;
        var failed = new List<string>();
        try
        {
            // Terminals start one at a time, 4 s apart, and the button shows the progress. A
            // non-null result from Start is a failure message and is kept with the terminal's
            // name.
            for (int i = 0; i < stopped.Count; i++)
            {
                StartTerminalsButton.Text = $"▶  Starting {i + 1} of {stopped.Count}…";
                OptionsProgress($"starting {i + 1} of {stopped.Count}…");
                string? failure = TerminalLauncher.Start(stopped[i]);
                if (failure != null) failed.Add($"{TerminalLauncher.Name(stopped[i])}: {failure}");
                await Task.Delay(TimeSpan.FromSeconds(4));
            }
        }
        finally
        {
            // The finally resets the flag, the button text and the options progress even if Start
            // throws.
            startingTerminals = false;
            StartTerminalsButton.Text = "▶  Start terminals";
            OptionsProgress(null);
        }
        // Example: 5 stopped and 1 failed reads "Started 4 of 5" followed by the failure line.
        int started = stopped.Count - failed.Count;
        if (failed.Count == 0)
            alerts.Push("good", "Start terminals", $"Started {started} MT5 terminal{(started == 1 ? "" : "s")}: "
                + $"{string.Join(", ", stopped.Select(TerminalLauncher.Name))}. "
                + "They appear here once they've logged in.");
        else
            alerts.Push("warn", "Start terminals", $"Started {started} of {stopped.Count}. Couldn't start:\n"
                + string.Join("\n", failed));
    }

    void AddTerminal_Click(object sender, MouseButtonEventArgs e)
        => new TerminalsDialog(this, settings).ShowDialog();

    /// <summary>Ask every running terminal to exit, then close those that wouldn't.</summary>
    async void CloseTerminals_Click(object sender, MouseButtonEventArgs e)
    {
        // The settings menu is closed before any guard check, so it shuts even when nothing runs.
        SettingsMenu.IsOpen = false;
        if (closingTerminals || startingTerminals || restartingTerminals) return;
        // Sorted by name, ignoring case, so the confirmation lists the terminals in a stable
        // order.
        var running = TerminalLauncher.Running().OrderBy(TerminalLauncher.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (running.Count == 0)
        { alerts.Push("good", "Close terminals", "No MT5 terminal is running."); return; }
        // Declining returns before any flag or button changes.
        if (!Ui.Confirm(this, "Close terminals", $"Close all {running.Count} running MT5 terminal{(running.Count == 1 ? "" : "s")}: "
            + string.Join(", ", running.Select(TerminalLauncher.Name)) + "?\n\n"
            + "Open trades and pending orders stay open on the broker's server, but while the terminals are closed "
            + "nothing watches them here: no EAs (Trade Assistant, trailing stops, break-even), no copier and no alerts. "
            + "Open them again with ▶ Start terminals.", "Close all", danger: true)) return;

        closingTerminals = true;
        CloseTerminalsButton.Text = "■  Closing…";
        OptionsProgress($"closing {running.Count} terminal{(running.Count == 1 ? "" : "s")}…");
        var still = new List<string>();
        try
        {
            // Each running terminal gets a release for 120 seconds, keyed by SnapKey(exe), and the
            // closes start 1.5 s later.
            foreach (var exe in running)
                reader.Send(new Dictionary<string, object?> { ["cmd"] = "release", ["path"] = SnapKey(exe), ["seconds"] = 120 });
            await Task.Delay(1500);

            // Ask them all at once: ten terminals each waiting to exit must not queue up.
            var results = await Task.WhenAll(running.Select(exe => Task.Run(()
                => (exe, ok: TerminalLauncher.Close(exe, TimeSpan.FromSeconds(60))))));
            // A terminal that did not exit within its 60 s counts as still open and is reported by
            // name.
            still = results.Where(r => !r.ok).Select(r => TerminalLauncher.Name(r.exe)).ToList();

            // Whatever did not close gets its release undone.
            foreach (var (exe, _) in results.Where(r => !r.ok))
                reader.Send(new Dictionary<string, object?> { ["cmd"] = "resume", ["path"] = SnapKey(exe) });
            // Only terminals that closed leave the view. The ones that failed were sent resume
            // just above.
            RemoveTerminals(results.Where(r => r.ok).Select(r => SnapKey(r.exe)));
        }
        finally
        {
            // Resets the flag, the button and the progress whatever happens inside the try.
            closingTerminals = false;
            CloseTerminalsButton.Text = "■  Close terminals";
            OptionsProgress(null);
        }
        // Example: 4 running and 1 still open gives "Closed 3 of 4" with that terminal's name.
        int closed = running.Count - still.Count;
        if (still.Count == 0)
            alerts.Push("good", "Close terminals", $"Closed {closed} MT5 terminal{(closed == 1 ? "" : "s")}.");
        else
            alerts.Push("warn", "Close terminals", $"Closed {closed} of {running.Count}. Still open (a dialog in MT5 may be waiting for an answer): {string.Join(", ", still)}.");
    }
}
