/*
 * Handles the main window's commands: restarting terminals one at a time, forcing a refresh,
 * opening and syncing the online journal, switching tabs, running the copier page, and collecting
 * the accounts a trade action applies to. The handlers share the window's state, chiefly the snaps
 * dictionary keyed by terminal path, the manager's order list, settings and copierStore, and each
 * one redraws through Render or RenderCopier after it changes that state. Fields such as
 * restartingTerminals, refreshedPaths, newTrade and pressedOn guard against a second click
 * starting work that is already under way or was never fully clicked.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using MT5TradeManager.ViewModels;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;

namespace MT5TradeManager;

public partial class MainWindow
{
    /// <summary>
    /// An async void handler, so the restartingTerminals flag is the only thing stopping a second
    /// click from starting another pass while restarts are still being awaited.
    /// </summary>
    async void RestartTerminals_Click(object sender, MouseButtonEventArgs e)
    {
        if (restartingTerminals) return;
        // Keeps only snapshots with a data path and no error, and takes one per install path,
        // compared case-insensitively, because several accounts on one terminal must restart it
        // once. For example, snapshots with paths C:\MT5\terminal64.exe and c:\mt5\terminal64.exe
        // give a single restart. The list is ordered by company, with a null company sorting as
        // empty.
        var terminals = snaps.Values.Where(s => s.DataPath != null && s.Error == null)
            .GroupBy(s => s.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(s => s.Company ?? "", StringComparer.OrdinalIgnoreCase).ToList();
        if (terminals.Count == 0)
        {
            alerts.Push("warn", "Restart terminals", "No connected MT5 terminal to restart.");
            return;
        }
        if (!Views.Ui.Confirm(this, "Restart terminals",
                $"Close and reopen all {terminals.Count} MT5 terminals, one at a time?\n\n" +
                "Open trades stay open on the broker's server, but while a terminal is closed its EAs don't run " +
                "(no trailing stops, breakeven or copying from it). Each one takes about 10 to 30 seconds.", "Restart", true))
            return;

        // Set only after the user confirms, so cancelling the dialog leaves the button usable.
        restartingTerminals = true;
        var failed = new List<string>();
        try
        {
            // Each restart is awaited before the next begins. A failure is recorded with its
            // company, or its path when there is no company, and the loop moves on to the
            // remaining terminals.
            for (var i = 0; i < terminals.Count; i++)
            {
                var s = terminals[i];
                RestartTerminalsButton.Text = $"⟳  Restarting {i + 1} of {terminals.Count}…";
                OptionsProgress($"restarting {i + 1} of {terminals.Count}…");
                // Progress messages from the installer are thrown away; reader.Send is handed over
                // so the restart can talk to the terminal.
                try { await AppInstaller.RestartTerminal(s.Path, s.DataPath!, new Progress<string>(_ => { }), reader.Send); }
                catch (Exception ex) { failed.Add((s.Company ?? s.Path) + ": " + ex.Message); }
            }
        }
        finally
        {
            // Runs even if something outside the per-terminal catch throws, so the flag, button
            // label and progress line are always restored.
            restartingTerminals = false;
            RestartTerminalsButton.Text = "⟳  Restart terminals";
            OptionsProgress(null);
        }
        if (failed.Count == 0) alerts.Push("good", "Restart terminals", $"All {terminals.Count} MT5 terminals were restarted.");
        else alerts.Push("warn", "Restart terminals", "Some terminals weren't restarted:\n" + string.Join("\n", failed));
    }

    void Refresh_Click(object? sender, MouseButtonEventArgs? e)
    {
        // refreshedPaths does two jobs: while it is non-null a refresh is running, and it holds
        // the paths that answered during that refresh.
        if (refreshedPaths != null) return; // a refresh is already under way
        refreshedPaths = new HashSet<string>();
        RefreshButton.Text = "↻  Refreshing…";
        offset = 0;
        sizedFor = null;      // re-fit the window in case an account was added or removed
        limitCache.Clear();
        reader.Restart();     // re-poll every terminal now, don't wait out the normal interval
        // A one-shot timer that stops on its first tick. Terminals have 15 seconds to answer
        // before anything not in refreshedPaths is dropped.
        var done = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        done.Tick += (_, _) =>
        {
            done.Stop();
            // ToList copies the keys first so that removing from snaps doesn't change the
            // collection being enumerated.
            foreach (var stale in snaps.Keys.Where(p => !refreshedPaths.Contains(p)).ToList())
                snaps.Remove(stale);       // a terminal that didn't answer — drop it rather than show stale numbers
            refreshedPaths = null;
            RefreshButton.Text = "↻  Refresh";
            Render();
        };
        done.Start();
    }

    async void OpenJournal_Click(object sender, MouseButtonEventArgs e)
    {
        // When sign-in is declined, nothing happens and the button label is left unchanged.
        if (!EnsureSignedIn()) return;
        JournalButton.Text = "Opening…";
        try
        {
            // The session is non-null here because EnsureSignedIn passed. The link is opened in
            // the default handler.
            Process.Start(new ProcessStartInfo(await session!.JournalLink()) { UseShellExecute = true });
        }
        catch (AuthError ex) { alerts.Push("warn", "Couldn't open the journal", ex.Message); }
        finally { JournalButton.Text = "Open journal  ↗"; }
    }


    void UpdateJournalStatus()
    {
        // With no journal the status is blank. Amber is used only when HasProblem is true, and
        // muted covers false and no journal.
        JournalStatus.Text = journal?.StatusText ?? "";
        JournalStatus.Foreground = journal?.HasProblem == true ? Palette.Amber : Palette.Muted;
    }

    /// <summary>Turns the "sync to journal" setting into a running <see cref="JournalSync"/> (or stops it).</summary>
    void ApplyJournalSync()
    {
        if (AppPaths.IsSandbox) settings.JournalSync = false;   // the playground never posts real trades, and never asks to sign in
        // A stored preference — and a setup script's settings.json — can turn this on while signed out; sign in
        // (or back out) rather than silently never syncing, and never leave the button unable to do anything.
        if (settings.JournalSync && session == null && !EnsureSignedIn())
        {
            settings.JournalSync = false;
            alerts.Push("warn", "Online sync is off", "Sign in to sync your trades to the online journal.");
        }
        // A journal is created only once. Turning the setting off just drops the reference, and a
        // later turn-on builds a new one.
        if (settings.JournalSync && journal == null)
        {
            journal = new JournalSync(session, reader.Send);
            CheckPhone(false);   // create the first phone link if this is the first on the account (even while syncing is off)
            journal.Changed += () => Dispatcher.BeginInvoke(UpdateJournalStatus);
            if (!Locked) journal.Upload();   // modify/delete are live now; these are the rows you closed while sync was off
        }
        else if (!settings.JournalSync && journal != null)
            journal = null;
        // Runs on every path, so turning sync off also clears the status text.
        UpdateJournalStatus();
    }


    void TabManager_Click(object sender, MouseButtonEventArgs e) => ShowTab("manager");
    void TabCopier_Click(object sender, MouseButtonEventArgs e) => ShowTab("copier");
    void TabApps_Click(object sender, MouseButtonEventArgs e) => ShowTab("apps");
    void TabNews_Click(object sender, MouseButtonEventArgs e) => ShowTab("news");
    /// <summary>
    /// Exactly one of the four views becomes visible for a known name. Any other name collapses all
    /// four and leaves every tab unhighlighted.
    /// </summary>
    void ShowTab(string name)
    {
        copierTab = name == "copier";
        appsTab = name == "apps";
        newsTab = name == "news";
        ManagerView.Visibility = name == "manager" ? Visibility.Visible : Visibility.Collapsed;
        CopierView.Visibility = copierTab ? Visibility.Visible : Visibility.Collapsed;
        AppsHost.Visibility = appsTab ? Visibility.Visible : Visibility.Collapsed;
        NewsHost.Visibility = newsTab ? Visibility.Visible : Visibility.Collapsed;
        // Pairs each tab's border and label with whether it is the active one, so a single loop
        // styles all four tabs.
        var tabs = new[] { (TabManager, TabManagerText, name == "manager"), (TabCopier, TabCopierText, copierTab),
                              (TabApps, TabAppsText, appsTab), (TabNews, TabNewsText, newsTab) };
        foreach (var (tab, label, on) in tabs)
        {
            tab.BorderBrush = on ? Palette.Accent : Brushes.Transparent;
            label.Foreground = on ? Palette.Fg : Palette.Muted;
        }
        if (copierTab || appsTab || newsTab)
        {
            // Built-for-the-page layouts — roomier than the manager grid — and a normal resizable window so
            // the maximised shape of those pages works too. Only adjust when the window is in its normal state:
            // never yank a maximised window back.
            if (WindowState == WindowState.Normal)
            {
                var wa = SystemParameters.WorkArea;
                // Grows the window to at least 1120×640 but never beyond the work area less a
                // margin. For example, with a 1920×1040 work area and a 900×600 window, Width
                // becomes min(1880, 1120) = 1120 and Height becomes min(1020, 640) = 640.
                Width = Math.Min(wa.Width - 40, Math.Max(Width, 1120));
                Height = Math.Min(wa.Height - 20, Math.Max(Height, 640));
                // Keeps the window inside the work area. Math.Max stops the upper bound from
                // falling below the lower one, which Math.Clamp would reject.
                Left = Math.Clamp(Left, wa.Left, Math.Max(wa.Left, wa.Right - Width));
                Top = Math.Clamp(Top, wa.Top, Math.Max(wa.Top, wa.Bottom - Height));
            }
            // The copier page draws its rules. The apps and news pages both call
            // apps.OnAccountsChanged.
            if (copierTab) RenderCopier(); else apps.OnAccountsChanged();
        }
        else sizedFor = null;     // re-fit / re-center with the manager's fixed size on the way back
        UpdateNewsBanner();
        // Before the window has loaded there is nothing to draw into, so only the flags and
        // visibility are set.
        if (IsLoaded) Render();
    }

    /// <summary>The one-day news banner on the manager: shown only while today has relevant releases (event ≠ Holiday).</summary>
    void UpdateNewsBanner()
    {
        // The banner is empty on the news tab itself or when the setting is off.
        var text = newsTab || !settings.NewsBanner ? "" : news.TodaySummary();
        // Text is written only when non-empty, so a collapsed banner keeps its last text.
        if (text != "") NewsBannerText.Text = text;
        var vis = text != "" ? Visibility.Visible : Visibility.Collapsed;
        // Returning when visibility is unchanged keeps sizedFor from being reset, and the window
        // from being re-fitted, on every call.
        if (NewsBanner.Visibility == vis) return;
        NewsBanner.Visibility = vis;
        sizedFor = null;          // the banner changes the manager's height — re-measure on the next Measure pass
    }


    /// <summary>The copier names accounts on its rules from their company — remember what each is called so it can name one no account is connected for right now.</summary>
    void RememberAccountName(Snapshot s)
    {
        // The store is saved only when a name actually changed, so repeated snapshots don't
        // rewrite it. A rule whose source and receiver are the same account updates both names.
        var changed = false;
        foreach (var r in copierStore.Rules)
        {
            if (r.Source == s.Key && r.SourceName != s.DisplayName) { r.SourceName = s.DisplayName; changed = true; }
            if (r.Receiver == s.Key && r.ReceiverName != s.DisplayName) { r.ReceiverName = s.DisplayName; changed = true; }
        }
        if (changed) copierStore.Save();
    }

    /// <summary>
    /// Only accounts with a login count. When several snapshots share a key, the first in
    /// dictionary order wins.
    /// </summary>
    Snapshot? AccountByKey(string key) => snaps.Values.FirstOrDefault(s => s.Key == key && s.Login is not null);

    void RenderCopier()
    {
        // The switch, dot and header are updated even when the copier tab isn't showing. The
        // return below skips only the page contents.
        bool on = copierStore.Enabled;
        MasterText.Text = on ? "COPIER ON" : "COPIER OFF";
        MasterText.Foreground = on ? Palette.Green : Palette.Muted;
        MasterDot.Fill = on ? Palette.Green : Palette.Dim;
        MasterSwitch.Background = on ? Palette.BuyBg : Palette.Track;
        CopierDot.Visibility = on && copierStore.Rules.Any(r => r.Enabled) ? Visibility.Visible : Visibility.Collapsed;
        if (!copierTab) return;

        var rules = copierStore.Rules;
        // Rows are rebuilt only when the rule ids or their order change. Otherwise the existing
        // row view models are updated in place through Show.
        if (!ruleRows.Select(r => r.Rule.Id).SequenceEqual(rules.Select(r => r.Id)))
        {
            ruleRows.Clear();
            foreach (var r in rules) ruleRows.Add(new RuleRowVM(r));
        }
        // After the check above, ruleRows has one row per rule in the same order, so both lists
        // can be indexed by i.
        for (var i = 0; i < rules.Count; i++)
            ruleRows[i].Show(rules[i], AccountByKey(rules[i].Source), AccountByKey(rules[i].Receiver), copier);
        NoRules.Visibility = rules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The log is compared by count. Clearing it drops the count to zero, which also triggers a
        // rebuild; once the engine keeps its newest 300, the count stays put, so a full log is
        // always rebuilt.
        if (copier.Log.Count != shownLogCount || copier.Log.Count >= 300)
        {
            shownLogCount = copier.Log.Count;
            // The list is reversed so the newest entry is on top, and any level other than good,
            // bad or warn is drawn dim.
            ActivityList.ItemsSource = copier.Log.AsEnumerable().Reverse().Select(l => new CopierLogVM(
                l.When.ToString("HH:mm:ss"), l.Text,
                l.Level switch { "good" => Palette.Green, "bad" => Palette.Red, "warn" => Palette.Amber, _ => Palette.Dim })).ToList();
            NoActivity.Visibility = copier.Log.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    void Copier_Press(object sender, MouseButtonEventArgs _) => pressedOn = sender;
    /// <summary>
    /// A click counts only if the mouse went down on the same element it was released on. pressedOn
    /// is cleared on every check, so each press is used once.
    /// </summary>
    bool FullClick(object sender) { var ok = pressedOn == sender; pressedOn = null; return ok; }

    void MasterSwitch_Click(object sender, MouseButtonEventArgs e)
    {
        if (!FullClick(sender)) return;
        // Only turning the copier on asks for confirmation; turning it off happens at once.
        if (!copierStore.Enabled && !Views.Ui.Confirm(this, "Turn the copier on?",
                "From now on, new trades on each rule's source account are copied to its receiver as real orders. " +
                "Trades already open stay as they are unless a rule says to copy them.", "Turn on", true)) return;
        copierStore.Enabled = !copierStore.Enabled;
        // Every rule's state is reset whichever way the switch went.
        copier.ResetAll();
        RenderCopier();
    }

    void NewRule_Click(object sender, RoutedEventArgs e) => EditRule(null);

    void EditRule(CopyRule? existing)
    {
        // The dialog is given only accounts without errors, plus the existing rules.
        var dlg = new Views.CopyRuleDialog(this, existing, snaps.Values.Where(s => s.Error == null).ToList(), copierStore.Rules);
        if (dlg.ShowDialog() != true || dlg.Result is null) return;
        // The rule is stored before its copier state is reset, so the reset works from the saved
        // rule.
        copierStore.Put(dlg.Result);
        copier.Reset(dlg.Result.Id);   // a changed rule copies from scratch; a new one starts linking fresh trades
        RenderCopier();
    }

    static RuleRowVM? RuleOf(object sender) => (sender as FrameworkElement)?.DataContext as RuleRowVM;

    void RuleEdit_Click(object sender, MouseButtonEventArgs e)
    {
        if (FullClick(sender) && RuleOf(sender) is { } row) EditRule(row.Rule);
    }

    void RuleToggle_Click(object sender, MouseButtonEventArgs e)
    {
        if (!FullClick(sender) || RuleOf(sender) is not { } row) return;
        row.Rule.Enabled = !row.Rule.Enabled;
        copierStore.Save();
        copier.Reset(row.Rule.Id);   // resume (or stop) with a clean baseline, so nothing backlogged is replayed if it was paused
        RenderCopier();
    }

    void RuleDelete_Click(object sender, MouseButtonEventArgs e)
    {
        if (!FullClick(sender) || RuleOf(sender) is not { } row) return;
        if (!Views.Ui.Confirm(this, "Delete this rule?", row.SourceCompany + " → " + row.ReceiverCompany +
                ". Copies already open on the receiver stay open; close them in MT5 if needed.", "Delete", false)) return;
        // The copier forgets the rule's state before the rule leaves the store.
        copier.Reset(row.Rule.Id);       // drops its memory of open copies with it
        copierStore.Remove(row.Rule.Id);
        RenderCopier();
    }

    void CopierClear_Click(object sender, MouseButtonEventArgs e) { copier.Log.Clear(); RenderCopier(); }


    /// <summary>
    /// Walks up the visual tree from the sender to the first element whose DataContext is a RowVM.
    /// It returns null when the sender isn't a DependencyObject or no ancestor has one.
    /// </summary>
    static RowVM? RowOf(object? sender)
    {
        for (DependencyObject? d = sender as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
            if (d is FrameworkElement fe && fe.DataContext is RowVM row) return row;
        return null;
    }

    void AccountKind_Click(object sender, MouseButtonEventArgs e)
    {
        // Needs a row whose account has a login, and a FrameworkElement to place the menu under.
        if (RowOf(sender) is not { Snapshot.Login: { } } row || sender is not FrameworkElement fe) return;
        // Marked handled so the click isn't also handled further up the tree.
        e.Handled = true;
        var s = row.Snapshot;
        var limits = settings.Account(s.Key);
        var current = AccountKinds.Detect(s);
        var menu = new ContextMenu { PlacementTarget = fe, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Each item is checked when the stored kind equals its own. A null kind means automatic
        // detection.
        void Pick(string label, string? kind)
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = limits.Kind == kind };
            // Stores the kind through SetAccount when clicked, then redraws.
            item.Click += (_, _) => { var a = settings.Account(s.Key); a.Kind = kind; settings.SetAccount(s.Key, a); Render(); };
            menu.Items.Add(item);
        }
        Pick("♛  Prop firm account", "prop");
        Pick("●  Personal live account", "live");
        Pick("◌  Demo account", "demo");
        menu.Items.Add(new Separator());
        // The label shows what detection currently gives; anything other than Prop or Live is
        // shown as demo.
        Pick("Detect automatically  (now: " + (current == AccountKind.Prop ? "prop firm" : current == AccountKind.Live ? "personal live" : "demo") + ")", null);
        menu.IsOpen = true;
    }

    void EditLimits_Click(object sender, MouseButtonEventArgs e)
    {
        if (RowOf(sender) is not { Snapshot: { Login: not null } } row) return;
        new Views.LimitsDialog(this, row.Snapshot, settings).ShowDialog();
        // Runs whatever the dialog returned.
        SettingsChanged();
    }

    void NewTrade_Click(object sender, MouseButtonEventArgs e)
    {
        // Only one new-trade dialog is kept; while it exists, a click brings it to the front
        // instead of opening another.
        if (newTrade is not null) { newTrade.Activate(); return; }
        // Manager order first, the rest after — the same ordering the dashboard itself uses.
        var ordered = order.Where(snaps.ContainsKey).Select(p => snaps[p])
            .Concat(snaps.Values.Where(s => !order.Contains(s.Path))).ToList();
        // Copy rules are passed only when the copier is on, so the dialog sees none while it is
        // off.
        newTrade = new Views.NewTradeDialog(this, settings, ordered, symbolCatalog, reader.Send,
            copierStore.Enabled ? copierStore.Rules : Array.Empty<CopyRule>(),
            path => snaps.GetValueOrDefault(path));
        newTrade.Closed += (_, _) => newTrade = null;
        newTrade.ShowDialog();
    }

    /// <summary>
    /// Unix time in seconds with a millisecond fraction. For example, 1700000000123 ms gives
    /// 1700000000.123.
    /// </summary>
    static double NowSec() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>The accounts a trade-management action can apply to: the account being clicked plus every other
    /// manager account holding trades on the same asset and direction as the clicked cell.
    /// null = nothing to act on.</summary>
    List<Views.TradeTarget>? TargetsOf(object sender)
    {
        // Returns null when the sender isn't inside an account row, isn't a trade cell, or the
        // cell has no tickets.
        if (RowOf(sender) is not { } row || (sender as FrameworkElement)?.DataContext is not TradeCellVM cell
                                          || cell.Tickets.Count == 0) return null;
        var s = row.Snapshot;
        // Only tickets still present in the account's trades are used; if none remain, there is
        // nothing to act on.
        var cellTrades = s.Trades.Where(t => cell.Tickets.Contains(t.Ticket)).ToList();
        if (cellTrades.Count == 0) return null;
        // The asset and direction come from the first trade in the cell.
        return TargetsFor(s.Path, TradeGroup.AssetOf(cellTrades[0].Symbol, s.Company), cellTrades[0].Side);
    }

    /// <summary>Like <see cref="TargetsOf"/>, but for an account path, asset and direction rather than a
    /// clicked cell. A null side matches both directions. null = no such account or no matching trade.</summary>
    List<Views.TradeTarget>? TargetsFor(string path, string asset, string? side)
    {
        if (!snaps.TryGetValue(path, out var act)) return null;
        // Assets are compared by what TradeGroup.AssetOf returns for each account's own company,
        // not by the raw symbol, and trades are sorted by ticket.
        var actTrades = act.Trades.Where(t => (side == null || t.Side == side) && TradeGroup.AssetOf(t.Symbol, act.Company) == asset).OrderBy(t => t.Ticket).ToList();
        if (actTrades.Count == 0) return null;
        // The clicked account always comes first in the list. It isn't checked for an error or a
        // login, unlike the others.
        var targets = new List<Views.TradeTarget> { new(act, actTrades) };
        // The other accounts follow in manager order, then any not in that order. Accounts with
        // errors, without a login, or without matching trades are left out.
        foreach (var key in order.Where(snaps.ContainsKey).Concat(snaps.Keys.Where(k => !order.Contains(k))))
        {
            var other = snaps[key];
            if (other.Path == act.Path || other.Error != null) continue;
            if (other.Login == null) continue;
            var sameStrategy = other.Trades.Where(t => (side == null || t.Side == side) && TradeGroup.AssetOf(t.Symbol, other.Company) == asset).OrderBy(t => t.Ticket).ToList();
            if (sameStrategy.Count > 0) targets.Add(new Views.TradeTarget(other, sameStrategy));
        }
        return targets;
    }
}
