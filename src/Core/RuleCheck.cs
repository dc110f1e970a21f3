/*
 * Reports, as breach findings, open trades whose open time falls inside the account's news window
 * on either side of a high-impact event; it checks nothing else.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MT5TradeManager.Core;

/// <summary>
/// One result of a rule check: whether it is a breach, and its text.
/// </summary>
public sealed record RuleFinding(bool Breach, string Text);

/// <summary>
/// Account-rule breaches evaluated from what the app already holds (no network calls): whether an open
/// position was opened inside a firm's no-trading-around-news window.
/// </summary>
public static class RuleCheck
{
    /// <param name="openedAt">open time (unix seconds, fractional) per open trade ticket.</param>
    /// <param name="highImpact">high-impact event times, compared with the local open time.</param>
    public static List<RuleFinding> Run(
        Snapshot s, AccountLimits a,
        IReadOnlyDictionary<long, double> openedAt, IReadOnlyList<DateTime> highImpact)
    {
        var findings = new List<RuleFinding>();
        // Returns an empty list, never null, when the snapshot has an error or no login, the news
        // window is null or not positive, or there are no events.
        if (s.Error != null || s.Login is null || a.NewsMinutes is not > 0 || highImpact.Count == 0)
            return findings;
        var span = TimeSpan.FromMinutes(a.NewsMinutes!.Value);
        foreach (var t in s.Trades)
        {
            // Trades with no recorded open time, or a NaN one, are skipped rather than flagged.
            if (!openedAt.TryGetValue(t.Ticket, out var secs) || double.IsNaN(secs)) continue;
            // Fractional seconds are scaled to milliseconds and truncated, then turned into local
            // time to compare with the local event times.
            var opened = DateTimeOffset.FromUnixTimeMilliseconds((long)(secs * 1000)).LocalDateTime;
            // Duration makes the window symmetric: with 2 minutes and news at 14:30, opens at
            // 14:31:30 or 14:28:30 are flagged, 14:33 is not; only the first matching event is
            // reported.
            var near = highImpact.FirstOrDefault(n => (opened - n).Duration() <= span);
            if (near != default)
                findings.Add(new(true,
                    $"{t.Symbol} #{t.Ticket} was opened within {a.NewsMinutes} min of high-impact news ({near:HH:mm})"));
        }
        return findings;
    }
}
