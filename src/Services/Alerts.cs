/*
 * Collects the dashboard's alerts. Push records each one in a capped history, increments Unseen,
 * signals by sound, toast and window flash according to Settings, then raises Changed. Check runs
 * per account on each watch cycle: an errored snapshot goes to Disconnected, otherwise every close
 * event is pushed and trades without a stop loss are checked. Dedupe sets keyed by account path
 * persist between cycles, so each condition is reported once until it clears.
 */
using System;
using System.Collections.Generic;
using Microsoft.Toolkit.Uwp.Notifications;
using MT5TradeManager.Core;

namespace MT5TradeManager.Services;

/// <summary>An alert worth reading back.</summary>
public sealed record AlertItem(DateTime When, string Level, string Title, string Message);

/// <summary>Everything that can go wrong on the dashboard, in one place. What it says,
/// it says once, by sound, toast and a flashing window.</summary>
public sealed class Alerts(Settings settings, System.Windows.Window owner)
{
    public int Unseen { get; set; }        // alerts since the bell was last opened
    public event Action? Changed;          // the toolbar refreshes itself
    public List<AlertItem> Items { get; } = new();

    private readonly HashSet<(string Root, long Ticket)> noSl = new();       // armed until the SL returns
    private readonly Dictionary<(string Root, string Symbol, double Level), double> levels = new();
    private readonly HashSet<(string Root, string Symbol, double Price)> slBreach = new();
    private readonly HashSet<string> down = new();      // accounts already reported

    public void Push(string level, string title, string message)
    {
        Items.Add(new AlertItem(DateTime.Now, level, title, message));
        // Only the newest 300 items are kept; older ones are removed from the front.
        if (Items.Count > 300) Items.RemoveRange(0, Items.Count - 300);
        Unseen++;
        // "danger" plays the Hand sound and every other level plays Exclamation.
        if (settings.Sound) (level == "danger" ? System.Media.SystemSounds.Hand : System.Media.SystemSounds.Exclamation).Play();
        if (settings.Toast)
            try
            {
                // A toast that throws is ignored, so the flash and Changed still happen.
                new ToastContentBuilder().AddText(title).AddText(message).Show();
            }
            catch (Exception) { }
        Win32.Flash(owner);
        Changed?.Invoke();
    }

    public void Clear()
    {
        // Only the history is emptied; Unseen and the dedupe sets are left as they are.
        Items.Clear();
        Changed?.Invoke();
    }

    /// <summary>One watch cycle: the account's counters in, the alerts that are owed out.</summary>
    public void Check(string path, Snapshot s, LimitState lim)
    {
        if (s.Error != null) { Disconnected(path, s, s.Error); return; }
        // A good snapshot re-arms the not-updating alert for this path.
        down.Remove(path);
        var name = s.DisplayName;

        foreach (var e in s.Events)
            switch (e.Reason)
            {
                case "tp":
                    Push("good", "Take profit hit · " + name, $"{e.Symbol} closed at TP: {Fmt.Money(e.ProfitUsd, true)}");
                    break;
                case "sl":
                    Push("danger", "Stop loss hit · " + name, $"{e.Symbol} closed at SL: {Fmt.Money(e.ProfitUsd, true)}");
                    break;
                // Any reason other than "tp" or "sl" is reported as a stop out.
                default:
                    Push("danger", "Stop out · " + name, $"{e.Symbol} closed by the broker: {Fmt.Money(e.ProfitUsd, true)}");
                    break;
            }

        // Open trades with no stop loss: warn once per ticket, and again only after it
        // has had a stop in between. Pruned against this cycle's trades, so closed
        // tickets do not linger.
        var open = new HashSet<(string, long)>();
        foreach (var g in s.Trades)
        {
            var key = (path, g.Ticket);
            open.Add(key);
            // A trade counts as unprotected only when SlUsd is null and Sl is 0. HashSet.Add
            // returns false for a key already present, which keeps the warning from repeating.
            if (g.SlUsd is null && g.Sl == 0)
            {
                if (noSl.Add(key))
                    Push("warn", "No stop loss · " + name, $"{g.Symbol} {g.Side} {Fmt.Num(g.Volume)} lots has no stop loss");
            }
            else noSl.Remove(key);
        }
        // Only this path's keys are pruned, so other accounts' entries survive until their own
        // Check runs.
        noSl.RemoveWhere(k => k.Root == path && !open.Contains(k));
    }

    public void Disconnected(string path, Snapshot s, string why)
    {
        // Add returns false while the path is still in down, so repeated errors push one alert
        // until a good snapshot removes it.
        if (down.Add(path)) Push("warn", "Terminal not updating · " + s.DisplayName, why);
    }
}
