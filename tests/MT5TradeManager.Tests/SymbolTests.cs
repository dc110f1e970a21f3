/*
 * Tests the symbol catalog, the symbol groups and the asset rows built from trades. Catalog tests
 * give SymbolCatalog a sender that records each command, then feed it replies parsed the same way
 * ReaderService reads them. Group tests load SymbolGroups with Replace and then query it;
 * TradeGroup tests build rows from trades made by T. SymbolGroups is process-wide, so these tests
 * run in the non-parallel SharedState collection, and Dispose clears the groups after each test so
 * no mapping leaks into the next one.
 */
using System.Text.Json;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>
/// Tests that change or read app-wide state (symbol groups, settings.json, copier.json) run alone,
/// so no other test sees their groups or files half-way.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class SharedState { public const string Name = "Shared app state"; }

/// <summary>Jobs 26 and 43: the symbol catalog, symbol groups and the asset rows built on them.</summary>
[Collection(SharedState.Name)]
public class SymbolTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so this empties the
    /// groups that the test loaded.
    /// </summary>
    public void Dispose() => SymbolGroups.Replace([]);

    /// <summary>A reply line as the reader prints it, read the way ReaderService reads it.</summary>
    static OrderResult Reply(string result) =>
        JsonSerializer.Deserialize<Snapshot>($$"""{"path":"A","result":{{result}}}""", Snapshot.Json)!.Result!;

    /// <summary>
    /// Secondaries keep the order given, which the first-group-wins test relies on.
    /// </summary>
    static SymbolGroup Group(string broker, string symbol, params (string Broker, string Symbol)[] others) => new()
    {
        Primary = new() { Broker = broker, Symbol = symbol },
        Secondaries = [.. others.Select(o => new BrokerSymbol { Broker = o.Broker, Symbol = o.Symbol })],
    };

    /// <summary>
    /// Every trade opens at 1.1 with 5 USD profit, so a row's ProfitUsd is 5 times its trade count.
    /// Sl and Tp default to 0, which the row test treats as no level set.
    /// </summary>
    static Trade T(long ticket, string symbol, string side, double volume, double sl = 0, double? slUsd = null, double tp = 0, double? tpUsd = null) =>
        new() { Ticket = ticket, Symbol = symbol, Side = side, Volume = volume, PriceOpen = 1.1, Sl = sl, SlUsd = slUsd, Tp = tp, TpUsd = tpUsd, ProfitUsd = 5 };

    [Fact]
    public void Catalog_asks_a_terminal_once_and_keeps_its_reply()
    {
        // Records each command the catalog sends; returning true reports the send as successful.
        var sent = new List<Dictionary<string, object?>>();
        // The cast fails the test if the catalog sends anything but a dictionary.
        var catalog = new SymbolCatalog(c => { sent.Add((Dictionary<string, object?>)c); return true; });
        var changed = 0;
        catalog.Changed += () => changed++;

        // A second request for the same path before any reply arrives sends nothing, so exactly
        // one "symbols" command goes to A.
        catalog.Request("A");
        catalog.Request("A");
        Assert.Equal(("symbols", "A"), ((string)Assert.Single(sent)["cmd"]!, (string)sent[0]["path"]!));

        // Blank and null names are dropped and the order is kept.
        catalog.OnResult("A", Reply("""{"cmd":"symbols","id":"x","ok":true,"symbols":["EURUSD","",null,"XAUUSD.r"]}"""));
        Assert.Equal(["EURUSD", "XAUUSD.r"], catalog.For("A"));
        Assert.Equal(1, changed);
        // Once a list is stored, a plain Request sends nothing more, and only force: true asks
        // again.
        catalog.Request("A");
        Assert.Single(sent);
        catalog.Request("A", force: true);
        Assert.Equal(2, sent.Count);
    }

    [Fact]
    public void Catalog_ignores_other_replies_and_replaces_a_list_whole()
    {
        var catalog = new SymbolCatalog(_ => true);
        // A reply for another command, a "symbols" field that is not an array, and a failed reply
        // with no list all store nothing, so For stays null rather than empty.
        catalog.OnResult("A", Reply("""{"cmd":"open","symbols":["EURUSD"]}"""));
        catalog.OnResult("A", Reply("""{"cmd":"symbols","symbols":"EURUSD"}"""));
        catalog.OnResult("A", Reply("""{"cmd":"symbols","ok":false}"""));
        Assert.Null(catalog.For("A"));

        // A second list replaces the first instead of merging with it, and lists are kept per
        // path, so B is still unknown.
        catalog.OnResult("A", Reply("""{"cmd":"symbols","symbols":["EURUSD","GBPUSD"]}"""));
        catalog.OnResult("A", Reply("""{"cmd":"symbols","symbols":["USDJPY"]}"""));
        Assert.Equal(["USDJPY"], catalog.For("A"));
        Assert.Null(catalog.For("B"));
    }

    [Fact]
    public void Groups_map_each_brokers_spelling_to_one_asset()
    {
        // Alpha's names are the primaries and Beta's are the secondaries.
        SymbolGroups.Replace([Group("Alpha", "XAUUSD", ("Beta", "GOLD.r")), Group("Alpha", "US30", ("Beta", "DJ30.cash"))]);

        // Lookups ignore case and surrounding spaces in both the symbol and the broker.
        Assert.Equal("XAUUSD", SymbolGroups.PrimaryOf(" gold.R ", "beta"));
        // A spelling matches only under its own broker, so Beta's name asked under Alpha gives
        // null, while a null broker matches any broker.
        Assert.Null(SymbolGroups.PrimaryOf("GOLD.r", "Alpha"));
        Assert.Equal("XAUUSD", SymbolGroups.PrimaryOf("GOLD.r", null));
        // GroupOf still finds the group for a broker with no entries, here from a spelling that
        // adds only a suffix to the primary.
        Assert.Equal("XAUUSD", SymbolGroups.GroupOf("XAUUSDm", "Gamma"));
        Assert.Equal("GOLD.r", SymbolGroups.SymbolFor("xauusd", "Beta"));
        Assert.Null(SymbolGroups.SymbolFor("XAUUSD", "Gamma"));
        // Each pair is (primary, first broker's name, second broker's name), in group order; if
        // one broker has no names, nothing is paired.
        Assert.Equal([("XAUUSD", "XAUUSD", "GOLD.r"), ("US30", "US30", "DJ30.cash")], SymbolGroups.Pairs("Alpha", "Beta"));
        Assert.Empty(SymbolGroups.Pairs("Alpha", "Gamma"));

        // Rows group trades by symbol and side. GOLD.r BUY sums 0.1 + 0.2 to 0.3 over 2 trades,
        // Asset comes from the groups, and DJ30.cash sorts first.
        var rows = TradeGroup.From([T(1, "GOLD.r", "BUY", 0.1), T(2, "DJ30.cash", "SELL", 1), T(3, "GOLD.r", "BUY", 0.2)], "Beta");
        Assert.Equal([("DJ30.cash", "US30", "SELL", 1d, 1), ("GOLD.r", "XAUUSD", "BUY", 0.3, 2)],
            rows.Select(r => (r.Symbol, r.Asset, r.Side, r.Volume, r.Count)));
    }

    [Fact]
    public void Groups_skip_blank_entries_and_let_the_first_group_keep_a_shared_spelling()
    {
        // The groups hold a blank secondary, a name shared case-insensitively by two groups, a
        // blank primary and a blank primary broker.
        SymbolGroups.Replace([
            Group("Alpha", "NAS100", ("Beta", " "), ("Beta", "USTEC")),
            Group("Alpha", "US100.x", ("Beta", "ustec")),
            Group("Alpha", "  ", ("Beta", "GER40")),
            Group("", "UK100", ("Beta", "FTSE")),
        ]);

        // The blank " " entry is skipped, and "ustec" in the second group loses to the first
        // group's USTEC.
        Assert.Equal("NAS100", SymbolGroups.PrimaryOf("USTEC", "Beta"));
        Assert.Equal("USTEC", SymbolGroups.SymbolFor("nas100", "Beta"));
        Assert.Equal("NAS100", SymbolGroups.GroupOf("NDX.y", "Gamma"));
        // A group whose primary is blank is dropped entirely.
        Assert.Null(SymbolGroups.PrimaryOf("GER40", "Beta"));
        // A primary under an empty broker name is not a lookup entry, yet the group's other
        // entries still lead to UK100.
        Assert.Null(SymbolGroups.PrimaryOf("UK100", null));
        Assert.Equal("UK100", SymbolGroups.PrimaryOf("FTSE", "Beta"));
        // NamesOf starts with the symbol as asked, then gives the group's primary and this
        // broker's name.
        Assert.Equal(["ustec.x", "NAS100", "USTEC"], SymbolGroups.NamesOf("ustec.x", "Beta"));

        // With no groups, GroupOf finds nothing, but AssetOf still folds the name to its base
        // asset.
        SymbolGroups.Replace([]);
        Assert.Null(SymbolGroups.GroupOf("USTEC", "Beta"));
        Assert.Equal("US100", TradeGroup.AssetOf("USTEC", "Beta"));
    }

    /// <summary>
    /// Folding drops prefixes such as # and suffixes such as .r, _, m, PRO and Cash, upper-cases
    /// the name, maps names like Gold, GER40 and NAS100, and turns USDT into USD. A name that is
    /// only a suffix stays as it is.
    /// </summary>
    [Theory]
    [InlineData("#US30Cash", "US30")]
    [InlineData("XAUUSD.r", "XAUUSD")]
    [InlineData("Gold", "XAUUSD")]
    [InlineData("GER40_", "DE40")]
    [InlineData("NAS100PRO", "US100")]
    [InlineData("EURUSDm", "EURUSD")]
    [InlineData("usdjpy", "USDJPY")]
    [InlineData("SOLUSDT", "SOLUSD")]
    [InlineData("US500", "US500")]
    [InlineData("PRO", "PRO")]
    public void Base_asset_folds_broker_spellings(string symbol, string asset) =>
        Assert.Equal(asset, TradeGroup.BaseAssetOf(symbol));

    [Fact]
    public void A_row_totals_stops_only_when_every_trade_has_one()
    {
        var rows = TradeGroup.From([
            T(1, "eurusd", "BUY", 0.1, sl: 1.08, slUsd: -10, tp: 1.12, tpUsd: 20),
            T(2, "eurusd", "BUY", 0.2, sl: 1.075, tp: 0),
            T(3, "eurusd", "SELL", 0.3, sl: 1.2, slUsd: -30),
            T(4, "AUDUSD", "SELL", 0.1),
        ]);

        Assert.Equal(["AUDUSD SELL", "eurusd BUY", "eurusd SELL"], rows.Select(r => r.Symbol + " " + r.Side));
        var buy = rows[1];
        // The BUY row sums two trades. SlUsd is null because trade 2 has a stop but no USD value.
        // Trade 2's tp of 0 counts as unset, so TpSet is 1 and TpUsd is trade 1's 20. SlLevel
        // shows the range low–high in three decimals, and ProfitUsd is 5 + 5.
        Assert.Equal((null, 20d, 1, 0, 10d, "1.075 – 1.080", "1.12"), (buy.SlUsd, buy.TpUsd, buy.TpSet, buy.NoSl, buy.ProfitUsd, buy.SlLevel, buy.TpLevel));
        Assert.Equal([1L, 2L], buy.Tickets);
        Assert.Equal((-30d, null, 0), (rows[2].SlUsd, rows[2].TpUsd, rows[2].NoSl));
        // A row whose trade has no stop has a null SlUsd, NoSl 1 and an empty level.
        Assert.Equal((null, 1, ""), (rows[0].SlUsd, rows[0].NoSl, rows[0].SlLevel));
    }
}
