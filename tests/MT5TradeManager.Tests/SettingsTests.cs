/*
 * Checks what Settings keeps per account, per ticket and per symbol, writing through one instance
 * and reading through a new one that loads settings.json afresh. Each case follows a dialog's
 * read, change and write-back, then asserts that only the touched field changed and that clearing
 * a value removes it.
 */
using MT5TradeManager.Core;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>Jobs 3, 14, 15 and 19-24: what the dialogs store in settings.json, read back by a new Settings as the next start would.
/// Every class that writes settings.json joins the one "Shared app state" collection, since each Settings rewrites the whole file.</summary>
[Collection("Shared app state")]
public class SettingsTests
{
    [Theory]
    [InlineData(null, false)]   // never confirmed
    [InlineData(-1.0, true)]    // confirmed an hour ago
    [InlineData(-73.0, false)]  // past the 72 hours
    [InlineData(0.25, false)]   // clock set back 15 minutes
    [InlineData(0.05, true)]    // clock set back 3 minutes: tolerated
    public void Offline_grace_holds_for_72_hours_after_the_last_check(double? hoursFromNow, bool ok)
    {
        // Setting AccessCheckedAt on a throwaway instance is saved at once, so the next instance
        // reads it. A check time up to 3 minutes ahead still passes, but 15 minutes ahead fails.
        new Settings().AccessCheckedAt = hoursFromNow is { } h ? DateTime.UtcNow.AddHours(h) : null;
        Assert.Equal(ok, new Settings().OfflineGraceOk);
    }

    [Fact]
    public void Risk_per_trade_and_hiding_change_only_their_own_field()
    {
        var settings = new Settings();
        settings.SetAccount("Srv|14", new AccountLimits { Size = 50000, NewsMinutes = 2 });
        // Each edit reads the record, changes one field and writes it back, so Size and
        // NewsMinutes from the first write survive both edits.
        var a = settings.Account("Srv|14");     // MissingRiskDialog: read, set, write back
        a.RiskUsd = 40;
        settings.SetAccount("Srv|14", a);
        a = settings.Account("Srv|14");         // SetHidden (MW3x)
        a.Hidden = true;
        settings.SetAccount("Srv|14", a);
        var back = new Settings().Account("Srv|14");
        Assert.Equal((50000.0, 2, 40.0, true), (back.Size, back.NewsMinutes, back.RiskUsd, back.Hidden));

        // Hidden set to null reads back as null, not false.
        back.Hidden = null;                     // unhide
        settings.SetAccount("Srv|14", back);
        Assert.Null(new Settings().Account("Srv|14").Hidden);
    }

    [Fact]
    public void Per_trade_rules_stay_with_their_account_and_ticket_until_cleared()
    {
        var settings = new Settings();
        settings.SetBeAt("Srv|12", 501, 1.105);
        settings.SetSlAt("Srv|12", 502, (1.11, 1.10, false));
        settings.SetTrail("Srv|12", 503, (0.003, 0.005));
        // The Srv|123 entry stays out of every Srv|12 lookup and ticket list, so account keys
        // don't match by prefix.
        settings.SetBeAt("Srv|123", 601, 1.2);   // a login that starts with the other's
        var back = new Settings();
        Assert.Equal(1.105, back.BeAt("Srv|12", 501));
        Assert.Equal((1.11, 1.10, false), back.SlAt("Srv|12", 502));
        Assert.Equal((0.003, 0.005), back.Trail("Srv|12", 503));
        Assert.Equal(new[] { 501L, 502L, 503L },
                     back.BeAtTickets("Srv|12").Concat(back.SlAtTickets("Srv|12")).Concat(back.TrailTickets("Srv|12")));

        // Passing null clears each rule and drops its ticket from the matching list.
        settings.SetBeAt("Srv|12", 501, null);
        settings.SetSlAt("Srv|12", 502, null);
        settings.SetTrail("Srv|12", 503, null);
        back = new Settings();
        Assert.Equal((null, null, null), (back.BeAt("Srv|12", 501), back.SlAt("Srv|12", 502), back.Trail("Srv|12", 503)));
        Assert.Empty(back.BeAtTickets("Srv|12").Concat(back.SlAtTickets("Srv|12")).Concat(back.TrailTickets("Srv|12")));
        Assert.Equal(new[] { 601L }, back.BeAtTickets("Srv|123"));
    }

    [Fact]
    public void Hidden_trades_are_listed_until_shown_again()
    {
        var settings = new Settings();
        settings.SetTradeHidden("Srv|22", 701, true);
        settings.SetTradeHidden("Srv|22", 702, true);
        // Unhiding 701 takes it off HiddenTradeTickets, leaving only 702.
        settings.SetTradeHidden("Srv|22", 701, false);
        var back = new Settings();
        Assert.Equal((false, true), (back.TradeHidden("Srv|22", 701), back.TradeHidden("Srv|22", 702)));
        Assert.Equal(new[] { 702L }, back.HiddenTradeTickets("Srv|22"));
    }

    [Fact]
    public void Warnings_are_trimmed_capped_and_removed_by_index()
    {
        var settings = new Settings();
        settings.AddWarning("Srv|23", "XAUUSD", "  NFP at 14:30  ", "#F87171");
        settings.AddWarning("Srv|23", "XAUUSD", "   ", "#F87171");                  // blank: not added
        // Text longer than WarningMax is cut to that length, and warnings keep the order they were
        // added in.
        settings.AddWarning("Srv|23", "XAUUSD", new string('x', 130), "#FBBF24");
        var warnings = new Settings().Warnings("Srv|23", "XAUUSD");
        Assert.Equal(("NFP at 14:30", "#F87171"), warnings[0]);
        Assert.Equal(Settings.WarningMax, warnings[1].Text.Length);
        Assert.Equal(2, warnings.Count);

        // Removal goes by position. Index 5 is ignored, the first removal at 0 moves the long
        // warning to index 0, and the second removal empties the list.
        settings.RemoveWarning("Srv|23", "XAUUSD", 5);                                 // out of range: nothing
        settings.RemoveWarning("Srv|23", "XAUUSD", 0);
        Assert.Equal(Settings.WarningMax, Assert.Single(new Settings().Warnings("Srv|23", "XAUUSD")).Text.Length);
        settings.RemoveWarning("Srv|23", "XAUUSD", 0);
        Assert.Empty(new Settings().Warnings("Srv|23", "XAUUSD"));
    }

    [Fact]
    public void Basket_keeps_only_positive_values_and_clears_when_neither_is()
    {
        var settings = new Settings();
        // A zero amount reads back as null, and Settings.AllAccounts is stored as a key like any
        // account's.
        settings.SetBasket(Settings.AllAccounts, 80, null);
        settings.SetBasket("Srv|24", 0, 50);
        var back = new Settings();
        Assert.Equal((80.0, (double?)null), back.Basket(Settings.AllAccounts));
        Assert.Equal(((double?)null, 50.0), back.Basket("Srv|24"));
        Assert.Contains("Srv|24", back.BasketKeys());

        // When neither value is positive the whole entry goes, so Basket returns null and the key
        // leaves BasketKeys.
        settings.SetBasket("Srv|24", null, -5);   // what CheckBaskets does once a basket fires
        back = new Settings();
        Assert.Null(back.Basket("Srv|24"));
        Assert.DoesNotContain("Srv|24", back.BasketKeys());
    }
}
