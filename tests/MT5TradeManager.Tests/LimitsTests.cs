/*
 * Checks the risk figures LimitState.Compute derives from a snapshot and the account's effective
 * settings, along with money formatting, firm profile lookup and account-kind detection. Each test
 * stores per-account limits through one Settings and reads them back through another, so these
 * tests depend on the shared settings file. Unless a test changes them, the figures come from a
 * balance of 98000, an equity of 97000 and a broker clock 7200 seconds ahead of Time.
 */
using MT5TradeManager.Core;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>Jobs 9, 12 and 13: the risk figures MainWindow.Limits computes from Settings.Effective, firm presets and the account kind.</summary>
[Collection("Shared app state")]
public class LimitsTests
{
    const double Day = 1704844800;   // 2024-01-10 00:00 on the broker's clock

    /// <summary>
    /// RecentDeals holds [time, profit] pairs. The deal an hour before Day falls outside the day,
    /// so only the −1500 and +500 count toward today.
    /// </summary>
    static Snapshot Account(string company, params Trade[] trades) => new()
    {
        Path = $"C:/MT5/{company}/terminal64.exe", Server = company + "-Server", Login = 9001, Company = company,
        Balance = 98000, Equity = 97000, ServerNow = Day + 8 * 3600, Time = Day + 6 * 3600,
        RecentDeals = [[Day + 3600, -1500], [Day + 7200, 500], [Day - 3600, -3000]],   // today's net −1000: the day opened at 99000
        Trades = trades.ToList(),
    };

    /// <summary>
    /// A stop price with a null dollar value is a stop that has not been valued, while sl: 0 with a
    /// null value is a trade with no stop at all.
    /// </summary>
    static Trade Stop(double? usd, double sl = 1.1) => new() { Symbol = "EURUSD", Sl = sl, SlUsd = usd };

    static LimitState Limits(Snapshot s)
    {
        var settings = new Settings();
        return LimitState.Compute(s, settings.Effective(s), settings.IsIgnored(s.Company!));
    }

    [Fact]
    public void Limits_dialog_values_give_the_budgets_use_and_the_breach_if_every_stop_hits()
    {
        var s = Account("Delta Markets", Stop(-1200), Stop(-2000));
        var settings = new Settings();
        var a = settings.Account(s.Key);
        a.Size = 100000;
        a.RiskUsd = 250;
        settings.SetAccount(s.Key, a);

        var lim = Limits(s);
        // The daily and max budgets are 4% and 8% of the 100000 size. Daily use is 99000 − 97000 =
        // 2000, and max use is 100000 − 97000 = 3000.
        Assert.Equal((Day, 100000.0, 4000.0, 2000.0, 8000.0, 3000.0), (lim.DayStart, lim.Size, lim.DailyAmt, lim.DailyUsed, lim.MaxAmt, lim.MaxUsed));
        // Risk sums the valued stops, −1200 + −2000 = −3200, and RiskPerTrade takes the stored
        // RiskUsd.
        Assert.Equal((-3200.0, 0, 250.0), (lim.Risk, lim.NoSl, lim.RiskPerTrade));
        Assert.True(lim.SlBreachDaily);    // 99000 − (98000 − 3200) = 4200 > 4000
        Assert.False(lim.SlBreachMax);     // 100000 − 94800 = 5200 < 8000
    }

    [Fact]
    public void Money_gets_a_plus_only_where_a_caller_asks_for_one()
    {
        // A negative amount puts its minus before the dollar sign, and zero gets no plus even when
        // one is asked for.
        Assert.Equal(("$100,250.00", "-$492.09", "+$12.50", "$0.00"),
                     (Fmt.Money(100250), Fmt.Money(-492.09), Fmt.Money(12.5, true), Fmt.Money(0, true)));
    }

    [Fact]
    public void Breach_is_claimed_only_when_every_stop_is_valued_and_the_history_is_in()
    {
        // The sl: 0 trade counts in NoSl and adds nothing to Risk, and that one missing stop is
        // enough to withhold both breach flags.
        var noStop = Limits(Account("Beta Markets", Stop(-9000), Stop(null, sl: 0)));
        Assert.Equal((1, -9000.0, false, false), (noStop.NoSl, noStop.Risk, noStop.SlBreachDaily, noStop.SlBreachMax));
        // A stop with no dollar value does not count as missing, but it still withholds the breach
        // claim.
        var unvalued = Limits(Account("Beta Markets", Stop(-9000), Stop(null)));
        Assert.Equal((0, false, false), (unvalued.NoSl, unvalued.SlBreachDaily, unvalued.SlBreachMax));
        var flat = Limits(Account("Beta Markets"));
        Assert.False(flat.SlBreachDaily || flat.SlBreachMax);

        var waiting = Account("Beta Markets", Stop(-9000));
        waiting.RecentDeals = null;
        // Compute returns null rather than figures when RecentDeals is null.
        Assert.Null(Limits(waiting));
    }

    [Fact]
    public void Start_of_day_basis_and_trailing_max_follow_the_peak_up_to_one_limit()
    {
        var s = Account("Gamma Markets");
        s.Initial = 100000;
        s.Peak = 115000;
        new Settings().SetAccount(s.Key, new AccountLimits { DailyBasis = "sod", MaxType = "trailing" });
        var lim = Limits(s);
        // No size is stored here, so Size comes from the snapshot's Initial.
        Assert.Equal(100000, lim.Size);
        Assert.Equal(0.04 * 99000, lim.DailyAmt, 6);     // 4% of the day's opening balance
        // The trailing peak is capped at 100000 × 1.08 = 108000, so the 115000 peak is not used.
        Assert.Equal(108000 - 97000, lim.MaxUsed, 6);     // the peak counts only up to size + 8%
    }

    [Theory]
    [InlineData("FTMO Global Markets", null, null, "2024-07-10T05:00Z", "2024-07-09T22:00Z")]   // Prague midnight, summer time
    [InlineData("E8 Markets", null, null, "2024-01-10T15:00Z", "2024-01-09T22:00Z")]            // before 5 PM New York: yesterday's reset
    [InlineData("Acme Markets", 22, null, "2024-01-10T03:00Z", "2024-01-09T20:00Z")]            // own hour on the broker's clock (UTC+2)
    [InlineData("Acme Markets", null, "Mars/Base", "2024-01-10T03:00Z", "2024-01-09T22:00Z")]   // unknown zone: broker midnight
    public void Day_starts_at_the_firms_reset_on_the_broker_clock(string company, int? hour, string? zone, string now, string start)
    {
        double Unix(string t) => DateTimeOffset.Parse(t).ToUnixTimeSeconds();
        var s = Account(company);
        s.Time = Unix(now);
        // DayStart is given in broker-clock seconds, so the expected UTC reset is shifted by the
        // same 7200. In the own-hour case, 03:00Z is 05:00 on the broker's clock. The last 22:00
        // broker reset was at 20:00Z the day before, and adding 7200 gives the asserted value.
        s.ServerNow = s.Time.Value + 7200;
        new Settings().SetAccount(s.Key, new AccountLimits { ResetHour = hour, ResetZone = zone });
        Assert.Equal(Unix(start) + 7200, Limits(s).DayStart);
    }

    [Fact]
    public void Firm_rules_are_found_by_company_name_and_by_id()
    {
        // For matches a longer company name to a profile, while ById matches the id exactly, so
        // the upper-case spelling finds nothing.
        Assert.Equal(("ftmo", "the5ers"), (PropProfiles.For("FTMO Global Markets Ltd")?.Id, PropProfiles.For("The5ers Ltd")?.Id));
        Assert.Same(FirmPresets.Default, FirmPresets.For("The5ers Ltd"));   // a profile, but no reset preset
        Assert.Null(PropProfiles.For("Acme Markets"));
        Assert.Same(PropProfiles.For("FTMO"), PropProfiles.ById("ftmo"));
        Assert.Null(PropProfiles.ById("FTMO"));

        var s = Account("FTMO Global Markets");
        s.Initial = 100000;
        // With no risk stored, RiskPerTrade is 0.8% of the 100000 Initial, which is 800.
        Assert.Equal(800, Limits(s).RiskPerTrade!.Value, 6);   // no risk set: 0.8% of size at a prop firm
    }

    [Theory]
    [InlineData("E8 Markets", "E8-Demo", 0, AccountKind.Prop)]          // a firm preset, even on its demo server
    [InlineData("Acme Prop Ltd", "Acme-Demo", 0, AccountKind.Prop)]     // prop word in the company
    [InlineData("Acme", "Acme-Funded-02", 2, AccountKind.Prop)]         // prop word in the server
    [InlineData("Acme", "Acme-Demo", 0, AccountKind.Demo)]
    [InlineData("Acme", "Acme-Live", 2, AccountKind.Live)]
    [InlineData("Acme", "Acme-Live", null, AccountKind.Live)]           // no mode reported
    public void Kind_is_detected_from_names_then_trade_mode(string company, string server, int? mode, AccountKind kind)
    {
        // A firm preset, or a prop word in the company or server, wins over the trade mode. After
        // that, mode 0 gives Demo, and both 2 and an unreported mode give Live.
        Assert.Equal(kind, AccountKinds.Detect(new Snapshot { Company = company, Server = server, TradeMode = mode }));
    }

    [Fact]
    public void Chosen_kind_outlives_a_restart_and_overrides_detection()
    {
        var s = new Snapshot { Company = "Acme", Server = "Acme-Funded-02", Login = 12, TradeMode = 2 };
        var settings = new Settings();
        settings.SetAccount(s.Key, new AccountLimits { Size = 10000 });
        var a = settings.Account(s.Key);
        // Kind is stored as its id string, and Of prefers it over detection, which here would give
        // Prop from the Funded server name.
        a.Kind = AccountKinds.Id(AccountKind.Demo);
        settings.SetAccount(s.Key, a);

        var back = new Settings().Account(s.Key);
        Assert.Equal((AccountKind.Demo, 10000.0), (AccountKinds.Of(s, back.Kind!), back.Size));
        back.Kind = null;                       // "Detect automatically"
        settings.SetAccount(s.Key, back);
        // A null stored kind, passed on with the null-forgiving operator, sends Of back to
        // detection.
        Assert.Equal(AccountKind.Prop, AccountKinds.Of(s, new Settings().Account(s.Key).Kind!));
    }
}
