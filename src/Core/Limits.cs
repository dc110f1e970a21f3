/*
 * Describes per-account loss-limit settings and works out when the daily limit resets.
 * AccountLimits holds optional values, where null means the global value is used. EffectiveLimits
 * is the resolved set, and ResetTime pairs a reset hour and zone with a note of where that setting
 * came from. FirmPresets matches a broker company name against a fixed list to pick a preset reset
 * time, falling back to midnight server time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MT5TradeManager.Core;

public sealed class AccountLimits
{
    // Nullable so per-account overrides can inherit the global value field by field
    // (null = follow the global).
    public double? Size { get; set; }                       // nominal size in currency units: max-loss % × this
    public double? DailyPct { get; set; }                   // typed in %
    public string? DailyBasis { get; set; }                 // "nominal" | "live"
    public double? MaxPct { get; set; }
    public string? MaxType { get; set; }                    // "fixed" | "trailing"
    /// <summary>
    /// Hour of day for the daily reset; ResetTime shows it as two digits followed by ":00".
    /// </summary>
    public int? ResetHour { get; set; }
    public string? ResetZone { get; set; }                  // "server" | "America/New_York" | "Europe/Prague" | "UTC"
    public string? Kind { get; set; }                       // "" (budget) | "prop"
    public bool? Hidden { get; set; }
    public double? RiskUsd { get; set; }
    public string? Profile { get; set; }                    // link to a named profile (null = standalone)
    public int? NewsMinutes { get; set; }                   // 0 = off
}

/// <summary>The limit settings actually in force, resolved from the global or per-account values.</summary>
public sealed record EffectiveLimits(double? Size, double DailyPct, string DailyBasis, double MaxPct, string MaxType,
                                     ResetTime Reset, bool ResetIsCustom, double? RiskUsd = null);

/// <summary>When the daily limit resets: an hour in a time zone, and where that setting came from.</summary>
public sealed record ResetTime(int Hour, string Zone, string Source)
{
    /// <summary>
    /// FirstOrDefault on a tuple array yields a tuple of nulls when no Id matches, so an unlisted
    /// zone shows its raw id.
    /// </summary>
    public string ZoneLabel => Zones.FirstOrDefault(z => z.Id == Zone).Label ?? Zone;
    /// <summary>
    /// For example, Hour 17 with zone "America/New_York" gives "17:00 New York".
    /// </summary>
    public string Describe => $"{Hour:00}:00 {ZoneLabel}";

    /// <summary>
    /// Ids are tz database names or "server". "Etc/GMT-3" follows the tz sign convention, where
    /// minus means ahead of UTC, hence the GMT+3 label.
    /// </summary>
    public static readonly (string Id, string Label)[] Zones = {
        ("server", "Server time"),
        ("America/New_York", "New York"),
        ("Europe/London", "London"),
        ("Europe/Prague", "Prague (CE(S)T)"),
        ("Etc/GMT-3", "GMT+3"),
        ("UTC", "UTC"),
    };
}

public static class FirmPresets
{
    /// <summary>
    /// Each entry lists lower-case name fragments; a company matches an entry if its lower-cased
    /// name contains any of them.
    /// </summary>
    static readonly (string[] Match, ResetTime Value)[] List = {
        (new[] { "ftmo" }, new ResetTime(0, "Europe/Prague", "FTMO rules: midnight CE(S)T")),
        (new[] { "alpha capital", "acg markets" }, new ResetTime(0, "Etc/GMT-3", "Alpha Capital Group: 00:00 GMT+3")),
        (new[] { "fundednext", "funded next" }, new ResetTime(0, "Etc/GMT-3", "FundedNext: 00:00 GMT+3")),
        (new[] { "e8 ", "e8markets", "e8 markets", "e8 funding" }, new ResetTime(17, "America/New_York", "E8 Markets: 5 PM New York")),
        (new[] { "fundingpips", "funding pips" }, new ResetTime(0, "Etc/GMT-3", "FundingPips: 00:00 GMT+3")),
        (new[] { "equity edge", "equityedge" }, new ResetTime(22, "Etc/GMT-3", "Equity Edge: 22:00 GMT+3")),
        (new[] { "goat funded", "goatfunded" }, new ResetTime(17, "America/New_York", "Goat Funded Trader: 5 PM New York (ET)")),
    };

    public static readonly ResetTime Default = new(0, "server", "Default: midnight server time");

    /// <summary>
    /// Uses the same matching as For, so it is true exactly when For returns a preset rather than
    /// Default. A null company is treated as empty and never matches.
    /// </summary>
    public static bool IsPropFirm(string company)
    {
        var c = (company ?? "").ToLowerInvariant();
        return List.Any(f => f.Match.Any(m => c.Contains(m)));
    }

    public static ResetTime For(string company)
    {
        var c = (company ?? "").ToLowerInvariant();
        // Entries are tried in list order and the first match wins.
        foreach (var (match, value) in List)
            if (match.Any(m => c.Contains(m))) return value;
        return Default;
    }
}
