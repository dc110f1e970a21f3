/*
 * Builds the themed popup menus, handles the window's Options, Show-only, alerts and sign-out
 * clicks, and keeps three locks in step with the server's status answer. CheckPhone and Recheck
 * fetch a status through the session, and ApplyStatus passes it to ApplySubscription and
 * ApplyRelease. Those set subscriptionLocked and updateLocked and raise the subscribe cover or the
 * block cover. An AuthError from either fetch goes to LockedOut, which either restarts after an
 * access denial or sets offlineLocked once the offline grace has run out; the next successful
 * answer clears offlineLocked again. Restart disposes the reader, launches a new copy of the
 * process and shuts this one down.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using MT5TradeManager.ViewModels;
using MT5TradeManager.Views;

namespace MT5TradeManager;

public partial class MainWindow : Window
{
    // One row of a themed popup menu. A null item means "a divider here". `Click == null` is just a heading over the next group.
    public record ThemedItem(string Glyph, string Label, string? Note, Action? Click)
    {
        /// <summary>
        /// A heading is just an item whose Click is null, which is the test ThemedMenuView uses to
        /// draw it as a heading instead of a clickable row.
        /// </summary>
        public static ThemedItem Header(string text) => new("", text, null, null);
        /// <summary>
        /// Returns null deliberately, with the null-forgiving operator hiding the nullable warning;
        /// ThemedMenuView checks for exactly this null to draw a divider.
        /// </summary>
        public static ThemedItem Sep() => null!;
    }

    // Builds the body of a themed popup menu: a row per item, a heading where an item has no action, a divider where the item is null.
    // `close` runs before the item's action.
    public static FrameworkElement ThemedMenuView(IEnumerable<ThemedItem> items, Action close)
    {
        var stack = new StackPanel { MinWidth = 240 };
        // UiFont, Divider and HeaderBg must exist in the application resources, since FindResource
        // throws when a key is missing.
        var uiFont = (FontFamily)Application.Current.FindResource("UiFont")!;

        foreach (var item in items)
        {
            // Checked before anything else, because every later step reads the item's members.
            if (item == null)
            {
                stack.Children.Add(new System.Windows.Shapes.Rectangle { Height = 1, Fill = (Brush)Application.Current.FindResource("Divider")!,
                    Margin = new Thickness(0, 4, 0, 4) });
                continue;
            }
            // A heading uses only Label; its Glyph and Note are ignored.
            if (item.Click == null)
            {
                stack.Children.Add(new TextBlock { Text = item.Label, Foreground = Palette.Dim, FontSize = 10.5, FontWeight = FontWeights.Bold,
                    FontFamily = uiFont, Margin = new Thickness(14, 6, 14, 4) });
                continue;
            }
            var glyph = new TextBlock { Text = item.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13, Width = 26,
                Foreground = Palette.Muted, VerticalAlignment = VerticalAlignment.Center };
            var label = new TextBlock { Text = item.Label, FontFamily = uiFont, FontSize = 12, Foreground = Palette.Fg,
                VerticalAlignment = VerticalAlignment.Center };
            // A null Note leaves this block empty, so the row shows only the glyph and the label.
            var note = new TextBlock { Text = item.Note, FontFamily = uiFont, FontSize = 11.5, Foreground = Palette.Dim,
                Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Glyph docks left and note docks right; the label gets no dock and fills the space
            // between them.
            DockPanel.SetDock(glyph, Dock.Left);
            DockPanel.SetDock(note, Dock.Right);
            var inner = new DockPanel();
            inner.Children.Add(glyph);
            inner.Children.Add(note);
            inner.Children.Add(label);  // Last, so it takes the rest of the width
            // A transparent background, rather than none, makes the whole padded row hit-testable
            // for hover and clicks.
            var row = new Border { Child = inner, Background = Brushes.Transparent, Padding = new Thickness(14, 8, 16, 8), Cursor = Cursors.Hand };
            row.MouseEnter += delegate { row.Background = Palette.Track; label.Foreground = Palette.Accent; glyph.Foreground = Palette.Accent; };
            // Leaving restores exactly the colours set when the row was built, so hover never
            // leaves a row recoloured.
            row.MouseLeave += delegate { row.Background = Brushes.Transparent; label.Foreground = Palette.Fg; glyph.Foreground = Palette.Muted; };
            // Close before running it, and run it async, so the menu is gone by the time a dialog opens.
            var act = item.Click;
            // Handled stops the click from bubbling on to whatever hosts the menu.
            row.MouseLeftButtonUp += (_, e) => { e.Handled = true; close(); row.Dispatcher.BeginInvoke(act!); };
            stack.Children.Add(row);
        }

        // The outer border supplies the background, the one-unit divider-coloured edge, the
        // rounded corners and the shadow; the caller places it and decides what close does.
        return new Border
        {
            Child = stack, Background = (Brush)Application.Current.FindResource("HeaderBg")!,
            BorderBrush = (Brush)Application.Current.FindResource("Divider")!, BorderThickness = new Thickness(1),
            Padding = new Thickness(0, 4, 0, 4), Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(4),
            Effect = new System.Windows.Media.Effects.DropShadowEffect()
            { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.5 },
        };
    }

    // "Show only" from the Show menu: bring one account's MT5 up and minimises every other one, via `Win32.ShowOnlyTerminal`
    void ShowOnly_Click(object sender, MouseButtonEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null) return;   // The Whole basket has no window of its own
        // The text below treats a negative result as the window not being found, and any other
        // value as the number of other windows minimised. For example, 0 gives just "Showing X
        // only", 1 adds "minimised 1 other … window", and 3 adds "… windows".
        int minimised = Win32.ShowOnlyTerminal(row.Snapshot.Path);
        JournalStatus.Text = minimised >= 0
            ? $"Showing {row.Snapshot.DisplayName} only" + (minimised > 0 ? $"  ·  minimised {minimised} other MT5 window{(minimised == 1 ? "" : "s")}" : "")
            : $"Couldn't find the MT5 window of {row.Snapshot.DisplayName}";
    }

    void SettingsButton_Click(object sender, MouseButtonEventArgs e)
    {
        // Toggles, so a second click on the button closes the menu it opened.
        SettingsMenu.IsOpen = !SettingsMenu.IsOpen;
    }

    // Any click on an item of the options menu closes it
    void OptionsMenu_ItemClicked(object sender, MouseButtonEventArgs e) => SettingsMenu.IsOpen = false;

    // Shows progress text in the options button, or its plain label when there is none
    void OptionsProgress(string? text) => SettingsButton.Text = text == null ? "Options  ▾" : "Options  ·  " + text;

    void MenuPreferences_Click(object sender, MouseButtonEventArgs e)
    {
        // Closed first so the menu isn't left open behind the modal dialog.
        SettingsMenu.IsOpen = false;
        // Only OK (true) continues; Cancel or closing the dialog gives false or null and changes
        // nothing.
        if (new PreferencesDialog(this, settings).ShowDialog() != true) return;
        ApplyJournalSync();
        // The dialog may have changed AlwaysOnTop, so the window reapplies it directly.
        Topmost = settings.AlwaysOnTop;
        UpdateNewsBanner();   // Connecting or disconnecting either news source changes which banner, if any, shows
        // Last, so the redraw sees every setting applied above.
        Render();
    }
    void MenuSymbolGroups_Click(object sender, MouseButtonEventArgs e)
    {
        SettingsMenu.IsOpen = false;
        // The dialog gets a function rather than a list, so it reads the current snapshots each
        // time it calls it.
        if (new SymbolGroupsDialog(this, () => snaps.Values.ToList(), symbolCatalog).ShowDialog() == true)
            Render();   // Regrouping reorders the list to match
    }

    // The button carries the count of unseen alerts, so it is the "you have something waiting" mark
    void UpdateBell()
    {
        int unseen = alerts.Unseen;
        // For example, 1 gives "1 new alert", 4 gives "4 new alerts", and 0 or less gives the
        // plain label.
        Bell.Text = unseen <= 0 ? "🔔  Alerts" : $"🔔  {unseen} new alert{(unseen != 1 ? "s" : "")}";
        // Amber when something is unseen, so it still calls attention after the window is dismissed;
        // Muted once read, so the bar isn't carrying a button that's always bright.
        Bell.Foreground = unseen > 0 ? Palette.Amber : Palette.Muted;
    }

    void Bell_Click(object sender, MouseButtonEventArgs e)
    {
        SettingsMenu.IsOpen = false;
        // A window that is still loaded is brought forward instead of a second one being opened; a
        // closed one reports IsLoaded false and is replaced.
        if (alertsWindow is { IsLoaded: true }) alertsWindow.Activate();
        else { alertsWindow = new AlertsWindow(this, alerts, settings); alertsWindow.Show(); }
        // Seen now, so the button cools off straight away; read states catch up as rows are clicked
        alerts.Unseen = 0;
        // Unseen is zeroed first, so this redraw shows the plain, muted label.
        UpdateBell();
    }

    async Task CheckPhone(bool signIn = false)
    {
        // While offline no request is made and no lock changes.
        if (!Online) return;
        System.Text.Json.Nodes.JsonObject st;
        try { st = await session.GetStatus(signIn); }
        catch (AuthError e) { LockedOut(e); return; }

        ApplyStatus(st);
        // Opens the phone dialog only when the status asks for it and no loaded one is already
        // showing, so repeated checks never stack dialogs; Cover stays up until PhoneDone hides
        // it.
        if (st["required"]?.GetValue<bool>() == true && phoneDialog is not { IsLoaded: true })
        {
            Cover.Visibility = Visibility.Visible;
            phoneDialog = new PhoneDialog(this, session, st);
            phoneDialog.Show();
        }
    }

    async Task Recheck()
    {
        if (!Online) return;
        // The same fetch as CheckPhone, but with no phone step and no signIn flag.
        try { ApplyStatus(await session.GetStatus()); }
        catch (AuthError e) { LockedOut(e); }
    }

    // Applies the account as the server last reported it: the subscription first, then the release; an answer at all lifts the offline lock.
    void ApplyStatus(System.Text.Json.Nodes.JsonObject status)
    {
        ApplySubscription(status);
        ApplyRelease(status["app"] as System.Text.Json.Nodes.JsonObject);
        // Only a lock that is actually set is cleared and redrawn.
        if (offlineLocked) { offlineLocked = false; UpdateBlockCover(); }
        // Let a confirmed subscriber skip the check next launch, but only while neither cover is up; a blocked account having reached this line would otherwise earn itself a grace period it hasn't earned
        if (status["subscription"] != null && !subscriptionLocked && !updateLocked)
            settings.AccessCheckedAt = DateTime.UtcNow;
    }

    // Decides whether this release may still run, and says so through the block cover; an available but optional update becomes an alert.
    void ApplyRelease(System.Text.Json.Nodes.JsonObject? app)
    {
        if (app == null) return;   // No answer about it this time, so say nothing

        // A missing or false flag counts as not required.
        var required = app["update_required"]?.GetValue<bool>() == true;
        var latest = app["latest_version"]?.GetValue<string>() ?? "";
        var notes = app["notes"]?.GetValue<string>() ?? "";
        var url = app["download_url"]?.GetValue<string>();   // An empty string from the server reads as unset, not as a page to open
        blockUrl = string.IsNullOrEmpty(url) ? null : url;

        // Acts only when the flag changes, so ResetAll runs once on the switch from blocked to
        // allowed, not on every check.
        if (required != updateLocked)
        {
            updateLocked = required;
            if (!required) copier.ResetAll();   // A fixed release earns a fresh look at the same copies
        }

        // Only while not blocked: the cover is what says this then
        if (!required && app["update_available"]?.GetValue<bool>() == true && updateNoticeFor != latest)
        {
            // Remembering the version means each new version raises one alert per run; later
            // checks that report the same version are skipped.
            updateNoticeFor = latest;
            alerts.Push("good", "Update available", $"DorveZa Trade Manager {latest} is out (you have {Auth.AppVersion}).{(notes.Length > 0 ? " " + notes : "")}");
        }
        // Rebuilt on every check, even when no update is required, so the cover always has current
        // wording whenever it is shown.
        updateText = $"This version ({Auth.AppVersion}) is no longer supported. Download DorveZa Trade Manager {latest} to keep using it." +
            (notes.Length > 0 ? "\n\nWhat's new: " + notes : "");
        UpdateBlockCover();
    }

    // The "app is blocked" cover, worded fresh each check: an update needed (with the button that opens the download) or the server unreachable past the grace period.
    void UpdateBlockCover()
    {
        // An update lock wins over the offline lock when both are set.
        if (updateLocked)
        {
            BlockTitle.Text = "Update required";
            BlockText.Text = updateText;
            BlockAction.Content = "Download update";
            BlockAction.Visibility = blockUrl != null ? Visibility.Visible : Visibility.Collapsed;
        }
        else if (offlineLocked)
        {
            BlockTitle.Text = "Can't reach the server";
            BlockText.Text = $"DorveZa Trade Manager needs to confirm your subscription at least every {3} days. " +
                "Check your internet connection, then try again.";
            BlockAction.Visibility = Visibility.Collapsed;
        }
        // With neither lock set the cover is hidden, and the text already in it is left as it was.
        BlockCover.Visibility = (updateLocked || offlineLocked) ? Visibility.Visible : Visibility.Collapsed;
    }

    void BlockAction_Click(object sender, RoutedEventArgs e)
    {
        if (blockUrl == null) return;
        // UseShellExecute hands the link to the shell, which opens it in the default browser; a
        // failure is shown on the cover instead of escaping the handler.
        try { Process.Start(new ProcessStartInfo(blockUrl) { UseShellExecute = true }); }
        catch (Exception ex) { BlockText.Text = "Couldn't open the download link: " + ex.Message; }
    }

    /// <summary>
    /// async void fits the event handler signature; Recheck catches AuthError itself.
    /// </summary>
    async void BlockRecheck_Click(object sender, RoutedEventArgs e) => await Recheck();

    // Raises or lowers the subscribe cover from a status. A check that carries no "subscription" block, or no "active" flag, is allowed
    // through, so switching enforcement on never locks anyone out before the server is ready to say no.
    void ApplySubscription(System.Text.Json.Nodes.JsonObject status)
    {
        var sub = status["subscription"] as System.Text.Json.Nodes.JsonObject;
        // For example, no subscription block, {"active": true} or a block with no "active" all
        // count as active; only {"active": false} locks.
        var active = sub == null || sub["active"]?.GetValue<bool>() != false;
        // When active equals !subscriptionLocked the cover already shows the right state.
        if (active == !subscriptionLocked) return;   // The cover already matches; nothing to say twice
        subscriptionLocked = !active;
        SubscribeCover.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        if (!active)
        {
            // A missing price shows as $0. The 0.## format drops trailing zeros, so 9.9 shows as
            // "$9.9" and 10 as "$10".
            var price = sub!["price_usd"]?.GetValue<double>() ?? 0.0;
            SubscribeText.Text = $"DorveZa Trade Manager costs ${price:0.##} a month, including the trade copier and the online trade journal. " +
                "Subscribe in your browser, then come back here.";
        }
        else
        {
            // Paid for again: the copier starts afresh
            copier.ResetAll();
        }
    }

    async void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        // Returns at once when EnsureSignedIn reports false.
        if (!EnsureSignedIn()) return;   // Subscribing needs to know which account is paying; send the owner to sign in
        // The link comes from the session and opens in the default browser; an AuthError's message
        // replaces the subscribe text.
        try { Process.Start(new ProcessStartInfo(await session!.JournalLink()) { UseShellExecute = true }); }
        catch (AuthError ex) { SubscribeText.Text = ex.Message; }
    }

    async void SubscribeRecheck_Click(object sender, RoutedEventArgs e) => await Recheck();
    public void PhoneDone(string message)
    {
        // Hides the cover that CheckPhone raised with the dialog.
        Cover.Visibility = Visibility.Collapsed;
        alerts.Push("good", "Phone verification", message);
    }

    public void LockedOut(Exception e)
    {
        // Only AccessDenied counts as a refusal; any other exception is treated as the server
        // being unreachable.
        if (e is AccessDenied)
        {
            // The server refused the account: drop the session and start again, showing the text the server sent
            Auth.ClearSession();
            // Cleared so the next launch can't skip the check on the strength of an old
            // confirmation.
            settings.AccessCheckedAt = null;
            Restart(e.Message);
            return;
        }
        // Can't reach the server: keep going within the grace period, then block
        if (!settings.OfflineGraceOk && !offlineLocked)
        {
            // Set once; later failures while already locked change nothing until a successful
            // answer clears it in ApplyStatus.
            offlineLocked = true;
            UpdateBlockCover();
        }
    }

    // Signs the account out at the server and starts the app again, ready for whoever signs in next.
    public async void SignOut()
    {
        // With no session there is nothing to sign out at the server, so EnsureSignedIn runs
        // instead.
        if (session == null) { EnsureSignedIn(); return; }
        await session.SignOut();
        settings.LastEmail = null;    // Going back through the door, so it shows the same as the first time
        // Cleared so the next launch checks access again rather than trusting the signed-out
        // account's confirmation.
        settings.AccessCheckedAt = null;
        Restart("Signed out.");
    }

    void SignOut_Click(object sender, MouseButtonEventArgs e) => SignOut();

    void Restart(string message)
    {
        reader.Dispose();   // Released now, before the new process starts reading the same file
        // The message reaches the new process as a --message= argument; with UseShellExecute false
        // the executable is started directly.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, ArgumentList = { "--message=" + message } });
        // Shutdown comes after Process.Start, so the new copy is already launched when this one
        // exits.
        Application.Current.Shutdown();
    }
}
