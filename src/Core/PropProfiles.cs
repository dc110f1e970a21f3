/*
 * Holds a fixed table of prop-firm rule presets and finds one either by its Id or by scanning an
 * account's company name for any of a profile's match strings. Both lookups walk All in
 * declaration order and return the first hit, or null. The Custom entry has no match strings, so
 * only ById can return it.
 */
using System.Linq;

namespace MT5TradeManager.Core;

/// <summary>
/// Prop-firm rule presets: each firm's daily / max loss limits, profit target, and trading restrictions,
/// matched to an account by its company name. Sizes vary by account; verify against your own program before
/// relying on them, and for your own limits switch to Custom rules and edit freely.
/// </summary>
public sealed record PropProfile(
    string Id,
    string Name,
    string[] Match,             // lower-case substrings matched against the account's company name
    double DailyPct,
    string DailyBasis,          // "size" | "sod"
    double MaxPct,
    string MaxType,             // "static" | "trailing"
    double? ProfitTargetPct,    // challenge phase 1 target (funded targets differ, check your program)
    int NewsMinutes,            // no-trade window around high-impact news (0 = none)
    bool NoWeekend,             // some accounts must not hold over the weekend
    double? MaxLots,
    string Note);

public static class PropProfiles
{
    /// <summary>
    /// Order matters here: For returns the first profile with a fitting match string, so a company
    /// name holding strings of two firms resolves to the earlier entry. Match strings must be
    /// lower-case, because only the company name is lowered before comparing. The trailing space in
    /// "e8 " means it only matches when a space follows "e8".
    /// </summary>
    public static readonly PropProfile[] All = new[]
    {
        new PropProfile("ftmo", "FTMO", new[] { "ftmo" }, 5, "size", 10, "static", 10, 2, true, null,
            "FTMO Challenge: 5% daily, 10% max (static), 10% target. On the FTMO Account: no trades 2 minutes around high-impact news, no weekend holding (Swing accounts allow both)."),
        new PropProfile("fundednext", "FundedNext", new[] { "fundednext", "funded next" }, 5, "size", 10, "static", 8, 5, false, null,
            "Stellar 2-Step: 5% daily, 10% max, 8% target in phase 1. Funded accounts: no trades 5 minutes around high-impact news."),
        new PropProfile("fundingpips", "FundingPips", new[] { "fundingpips", "funding pips" }, 5, "size", 10, "static", 8, 5, false, null,
            "2-Step: 5% daily, 10% max, 8% target in phase 1. Funded accounts: news trading restricted around high-impact news."),
        new PropProfile("alphacapital", "Alpha Capital", new[] { "alpha capital", "acg markets" }, 4, "size", 8, "static", 8, 2, false, null,
            "Alpha Pro: 4% daily, 8% max. Check your program; news is restricted on funded accounts."),
        new PropProfile("the5ers", "The5ers", new[] { "5ers", "the5ers" }, 5, "size", 10, "static", 8, 2, false, null,
            "High Stakes: 5% daily, 10% max, 8% target in phase 1. Funded accounts: no trades 2 minutes around high-impact news."),
        new PropProfile("e8", "E8 Markets", new[] { "e8 ", "e8markets", "e8 markets", "e8 funding" }, 5, "sod", 8, "trailing", 8, 0, false, null,
            "E8 One: 5% daily, 8% trailing max drawdown. Check your program."),
        new PropProfile("goatfunded", "Goat Funded Trader", new[] { "goat funded", "goatfunded" }, 4, "size", 10, "static", 8, 5, false, null,
            "2-Step: 4% daily, 10% max. Check your program."),
        new PropProfile("equityedge", "Equity Edge", new[] { "equity edge", "equityedge" }, 3, "size", 10, "static", 10, 5, false, null,
            "Check your program's published rules and adjust."),
        new PropProfile("custom", "Custom rules", System.Array.Empty<string>(), 4, "size", 8, "static", null, 0, false, null,
            "Your own rules: set each value."),
    };

    /// <summary>
    /// Exact, case-sensitive comparison against Id, so "FTMO" finds nothing while "ftmo" does; an
    /// unknown id yields null.
    /// </summary>
    public static PropProfile? ById(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>First profile one of whose match strings occurs in the lower-cased <paramref name="company"/>; null if none.</summary>
    public static PropProfile? For(string company)
    {
        // A null company becomes the empty string; no match string is empty, so empty or null
        // input makes For return null.
        var c = (company ?? "").ToLowerInvariant();
        // This is a substring test, not a word match: "The5ers Ltd" lowers to "the5ers ltd", which
        // contains "5ers", so The5ers is returned.
        return All.FirstOrDefault(p => p.Match.Any(m => c.Contains(m)));
    }
}
