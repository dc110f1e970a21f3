/*
 * Checks RuleCheck.Run, which flags as breaches the trades opened within an account's NewsMinutes
 * of an event, taking each ticket's open time in Unix seconds. The limits are stored through one
 * Settings and read back through another.
 */
using MT5TradeManager.Core;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>Jobs 9 and 36: Render's news-rule check on the limits the dialog stored.</summary>
[Collection("Shared app state")]
public class RuleCheckTests
{
    static readonly DateTime News = new(2024, 7, 10, 14, 30, 0, DateTimeKind.Local);

    static double Opened(int secondsFromNews) => new DateTimeOffset(News.AddSeconds(secondsFromNews)).ToUnixTimeMilliseconds() / 1000.0;

    static Snapshot Account(string? error = null) => new()
    {
        Path = "C:/MT5/ftmo/terminal64.exe", Server = "FTMO-Server", Login = 3601, Company = "FTMO Global Markets", Error = error,
        Trades = Enumerable.Range(1, 5).Select(i => new Trade { Ticket = i, Symbol = "XAUUSD" }).ToList(),
    };

    [Fact]
    public void Trades_opened_within_the_firms_news_window_are_breaches()
    {
        var s = Account();
        var ftmo = PropProfiles.ById("ftmo")!;
        new Settings().SetAccount(s.Key, new AccountLimits { Profile = ftmo.Id, NewsMinutes = ftmo.NewsMinutes });
        var lim = new Settings().Account(s.Key);
        // 4 was open before the app saw it (NaN); 5 has no open time at all
        var opened = new Dictionary<long, double> { [1] = Opened(-90), [2] = Opened(90), [3] = Opened(180), [4] = double.NaN };

        // The profile's window is 2 minutes, so #1 at −90 s and #2 at +90 s fall inside it and #3
        // at 180 s is outside. #4 (NaN) and #5 (no entry) are skipped, and the event three hours
        // earlier matches nothing.
        var findings = RuleCheck.Run(s, lim, opened, [News.AddHours(-3), News]);
        Assert.Equal(new[] { "XAUUSD #1 was opened within 2 min of high-impact news (14:30)", "XAUUSD #2 was opened within 2 min of high-impact news (14:30)" },
                     findings.Select(f => f.Text));
        Assert.All(findings, f => Assert.True(f.Breach));
        Assert.Equal("FTMO", PropProfiles.ById(lim.Profile!)?.Name);
    }

    [Fact]
    public void Nothing_is_checked_without_a_news_rule_events_or_a_clean_snapshot()
    {
        var opened = new Dictionary<long, double> { [1] = Opened(0) };
        // Run returns nothing when NewsMinutes is unset or zero, when the event list is empty, or
        // when the snapshot carries an error.
        Assert.Empty(RuleCheck.Run(Account(), new AccountLimits(), opened, [News]));
        Assert.Empty(RuleCheck.Run(Account(), new AccountLimits { NewsMinutes = 0 }, opened, [News]));
        Assert.Empty(RuleCheck.Run(Account(), new AccountLimits { NewsMinutes = 5 }, opened, []));
        Assert.Empty(RuleCheck.Run(Account("terminal closed"), new AccountLimits { NewsMinutes = 5 }, opened, [News]));
    }
}
