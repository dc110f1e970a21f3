/*
 * Builds two pieces of the WPF interface: an editable row for one per-asset lot-sizing rule, and
 * the Google sign-in window that gates the app. An AssetRow is filled from an AssetRule, keeps its
 * unit label and value box in step with the chosen lot mode, returns a new rule through Read, and
 * raises Remove when its link is clicked. LoginWindow loads the auth config once; both the quiet
 * resume and the button-driven sign-in end in Done or Failed. Only Done with a session sets Result
 * and closes the dialog with a true result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using Brushes = System.Windows.Media.Brushes;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Control = System.Windows.Controls.Control;
using CheckBox = System.Windows.Controls.CheckBox;
using Grid = System.Windows.Controls.Grid;
using Orientation = System.Windows.Controls.Orientation;
using RowDefinition = System.Windows.Controls.RowDefinition;
using Selector = System.Windows.Controls.Primitives.Selector;
using StackPanel = System.Windows.Controls.StackPanel;

namespace MT5TradeManager.Views;

/// <summary>One editable asset rule (asset · lot sizing · lot value).</summary>
sealed class AssetRow
{
    readonly TextBox asset;
    readonly ComboBox mode = new() { Width = 170, Margin = new Thickness(8, 4, 8, 4) };
    readonly TextBlock unit = new() { Foreground = Palette.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Width = 56 };
    readonly TextBox value;
    public StackPanel Panel { get; } = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Raised by the row's Remove link; the row does not take itself out of any layout.
    /// </summary>
    public event Action? Remove;

    public AssetRow(AssetRule a)
    {
        asset = Ui.Box(a.Asset, 110);
        asset.ToolTip = "e.g. XAUUSD, GBPJPY, US30. Broker suffixes and names like GOLD are matched automatically.";
        value = Ui.Box(Fmt.Num(a.LotValue), 76);

        // Each lot mode becomes an item whose Tag holds its key. The item matching the rule's mode
        // is preselected; if none matches, nothing is selected and Mode falls back to multiplier.
        foreach (var (key, label, _) in CopyRule.LotModes)
        {
            var item = new ComboBoxItem { Content = label, Tag = key };
            mode.Items.Add(item);
            if (key == a.LotMode) mode.SelectedItem = item;
        }
        // The handler is attached after the loop, so the initial selection never fired it; the
        // explicit call below sets the label and visibility for that starting mode.
        mode.SelectionChanged += delegate { ModeChanged(); };
        ModeChanged();

        Panel.Children.Add(asset); Panel.Children.Add(mode); Panel.Children.Add(unit); Panel.Children.Add(value);
        var rm = Ui.Link("Remove", delegate { Remove?.Invoke(); });
        rm.Margin = new Thickness(14, 0, 0, 0); rm.VerticalAlignment = VerticalAlignment.Center;
        Panel.Children.Add(rm);
    }

    /// <summary>
    /// With no selection, or a Tag that is not a string, the key is multiplier.
    /// </summary>
    string Mode => (mode.SelectedItem as ComboBoxItem)?.Tag as string ?? "multiplier";

    void ModeChanged()
    {
        var key = Mode;
        // Any key not listed here, multiplier included, gets the factor label.
        unit.Text = key switch { "same" => "", "fixed" => "Lots", "risk_pct" => "Risk %", "risk_usd" => "Risk $", _ => "× Factor" };
        // Mode same takes no value, so its box is hidden and Read ignores it.
        value.Visibility = key == "same" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The rule read back out, or <c>null</c> when the value is not a positive number.</summary>
    public AssetRule? Read()
    {
        var key = Mode;
        // Mode same skips value parsing entirely and leaves LotValue at its default.
        if (key == "same") return new AssetRule { Asset = TradeGroup.AssetOf(Text, null), LotMode = key };
        // Every other mode needs a parsed number above zero. Zero, a negative number, or a parse
        // that yields no number gives null.
        return Parse.Optional(value.Text, out var v) && v is > 0
            ? new AssetRule { Asset = TradeGroup.AssetOf(Text, null), LotMode = key, LotValue = v!.Value } : null;
    }

    /// <summary>
    /// The trimmed raw text, which Read hands to AssetOf.
    /// </summary>
    public string Text => asset.Text.Trim();
}

/// <summary>An account the user can pick as a source, a destination, or a mirror target.</summary>
public sealed record AccountChoice(string Key, string Name, string Company, string Detail,
                                   bool CanReceive)
{
    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string Warning { get; init; } = "";
}

/// <summary>
/// The sign-in screen. Google, nothing else — there is no bypass argument and no local
/// password. On failure the error is shown here and the app does not open.
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Null when LoadConfig threw. In that case sign-in returns early and no resume is scheduled.
    /// </summary>
    private readonly ApiConfig? cfg;
    /// <summary>
    /// Replaced on every sign-in click, so Cancel always targets the latest attempt.
    /// </summary>
    private CancellationTokenSource? cancel;
    private readonly Func<Session?>? offline;

    /// <summary>The session to run the app with once login completes.</summary>
    public Session? Result { get; private set; }

    public LoginWindow(string? message, Func<Session?>? offline = null)
    {
        this.offline = offline;
        InitializeComponent();
        Win32.UseDarkTitleBar(this);

        // A config error disables the button, leaving only the message on screen.
        try { cfg = Auth.LoadConfig(); }
        catch (AuthError e)
        {
            Show(e.Message, Palette.Red);
            GoogleButton.IsEnabled = false;
        }
        // A caller's message is written after any config error, so it replaces that error in
        // Status.
        if (message != null) Show(message, Palette.Amber);

        // A saved session means no sign-in. Refresh it quietly; only a session that
        // is no longer accepted sends the user back to this screen.
        if (cfg != null && Auth.LoadSession() != null) Loaded += async (_, _) => await Resume();
    }

    void Show(string text, System.Windows.Media.Brush color)
    {
        Status.Text = text;
        Status.Foreground = color;
    }

    private async Task Resume()
    {
        // Only scheduled when cfg loaded. A null from ResumeSession goes to Done's cancelled
        // branch, which re-enables the button. When the server can't be reached, the offline
        // grace session, if the app gives one, is used instead.
        try { Done(await Auth.ResumeSession(cfg!)); }
        catch (AuthError e)
        {
            if (e is not AccessDenied && offline?.Invoke() is { } grace) Done(grace);
            else Failed(e);
        }
    }

    private async void Google_Click(object sender, RoutedEventArgs e)
    {
        if (cfg == null) return;
        cancel = new CancellationTokenSource();
        // The button stays disabled until Done or Failed runs, so a second click cannot start a
        // parallel sign-in.
        GoogleButton.IsEnabled = false;
        CancelLink.Visibility = Visibility.Visible;
        Show("Finish signing in with Google in your browser…", Palette.Muted);
        try
        {
            // The callback updates the status and hides Cancel once the browser step is over. The
            // finally hides Cancel on every other way out.
            Done(await Auth.SignInInteractive(cfg, cancel.Token,
                () =>
                {
                    Show("Signing you in…", Palette.Muted);
                    CancelLink.Visibility = Visibility.Collapsed;
                    BringToFront();   // the browser has closed — get back in front
                }));
        }
        catch (AuthError ex) { Failed(ex); }
        finally { CancelLink.Visibility = Visibility.Collapsed; }
    }

    // Surface the window after the browser closes, so the exchange carries on in
    // front of the user rather than behind it.
    private void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // Turning Topmost on and then off lifts the window above others without leaving it pinned
        // on top.
        Topmost = true;
        Activate();
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// Only signals the token passed to SignInInteractive. Before the first click, cancel is null
    /// and nothing happens.
    /// </summary>
    private void Cancel_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => cancel?.Cancel();

    /// <summary>A null session means the exchange was cut off — nothing is reported.</summary>
    private void Done(Session? session)
    {
        if (session == null)
        {          // cancelled — nothing to report, the user asked for it
            GoogleButton.IsEnabled = true;
            Show("", Palette.Muted);
            return;
        }
        // Result is set before DialogResult, which closes a dialog window, so it is in place when
        // the dialog returns.
        Result = session;
        DialogResult = true;
    }

    private void Failed(AuthError e)
    {
        GoogleButton.IsEnabled = true;
        // AccessDenied shows in red and every other auth error in amber. Either way the button is
        // enabled again for another try.
        Show(e.Message, e is AccessDenied ? Palette.Red : Palette.Amber);
    }

}
