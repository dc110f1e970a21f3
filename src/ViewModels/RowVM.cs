/*
 * Models one dashboard row for an account snapshot: an AccountVM, a RiskVM, a news banner and a
 * fixed set of trade tiles created in the constructor. On each refresh, Show takes a new Snapshot
 * and updates the account and risk panels. It then drops hidden trades, groups the rest by asset,
 * and maps each tile to one group through the columns list. Finally it passes each tile the ticket
 * lookups, its asset's warnings and the matching pending orders.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MT5TradeManager.Core;

namespace MT5TradeManager.ViewModels;

/// <summary>One MT5 folder = one dashboard row.</summary>
public sealed class RowVM : Observable
{
    private bool newsBlocked;
    private string newsCurrencies = "", newsDetail = "";

    public RowVM(Snapshot s, int visibleColumns)
    {
        Path = s.Path;
        Snapshot = s;
        // The tile count is fixed here and Show only fills these tiles. Columns beyond
        // visibleColumns are never shown, and a columns list shorter than the tile count leaves
        // the extra tiles without a group.
        for (var i = 0; i < visibleColumns; i++) Trades.Add(new TradeCellVM());
    }

    public string Path { get; }
    public int Number { get; init; }
    public Snapshot Snapshot { get; private set; }

    /// <summary>Set while a news window is on and the account is a prop-firm one;
    /// <see cref="ShowNews"/> fills in the currencies and the window.</summary>
    public bool NewsBlocked { get => newsBlocked; private set => Set(ref newsBlocked, value); }
    public string NewsCurrencies { get => newsCurrencies; private set => Set(ref newsCurrencies, value); }
    public string NewsDetail { get => newsDetail; private set => Set(ref newsDetail, value); }

    public void ShowNews((string Currencies, string Event, DateTime From, DateTime To)? news, bool propFirm)
    {
        NewsBlocked = news != null && propFirm;
        // When not blocked the method returns before the currency and detail texts are touched, so
        // they keep their previous values and only NewsBlocked changes.
        if (!NewsBlocked) return;
        var (currencies, ev, from, to) = news!.Value;
        NewsCurrencies = currencies;
        NewsDetail = $"News between {from:HH:mm} and {to:HH:mm}   ·   {ev}";
    }
    public AccountVM Account { get; } = new();
    public RiskVM Risk { get; } = new();
    public ObservableCollection<TradeCellVM> Trades { get; } = new();

    /// <param name="columns">the asset and group index shown on each of the row's tiles.</param>
    /// <param name="beAtOf">ticket → where this account's terminal last moved its stop to.
    /// null = not seen yet.</param>
    /// <param name="trailOf">ticket → (dist, start) for a trade the trail is on: how far behind the
    /// price the stop stays and how far price must move before it keeps pace. null = trail off.</param>
    /// <param name="hiddenOf">ticket → whether that trade is off this row.</param>
    /// <param name="warnOf">asset → the warnings for its tile, text and colour. null = none.</param>
    public void Show(Snapshot s, bool stale, LimitState lim,
        System.Collections.Generic.IReadOnlyList<(string Asset, int Index)> columns, string? chosenKind = null,
        Func<long, double?>? beAtOf = null, Func<long, (double Dist, double Start)?>? trailOf = null, string basket = "",
        Func<long, bool>? hiddenOf = null, Func<string, System.Collections.Generic.List<(string, string)>?>? warnOf = null,
        Func<long, (double Trigger, double Sl, bool Up)?>? slAtOf = null)
    {
        Snapshot = s;
        Account.Show(s, stale, lim, AccountKinds.Of(s, chosenKind),
            chosenKind != null);
        // RiskVM gets the limit state only for a snapshot without an error; an errored snapshot
        // passes null.
        Risk.Show(s.Error == null ? lim : null);

        // Hidden tickets are removed before grouping, so they reach no tile.
        var visible = hiddenOf == null ? s.Trades : s.Trades.Where(t => !hiddenOf(t.Ticket));
        var groups = TradeGroup.From(visible, s.Company).ToLookup(g => g.Asset);
        for (var i = 0; i < Trades.Count; i++)
        {
            // Column i takes the group at its Index among the groups of its asset. An asset with
            // no groups yields an empty sequence, and ElementAtOrDefault then gives null; a tile
            // past the end of columns also gets null. For example, column (A, 1) when asset A has
            // only one group gets an empty tile.
            var g = i < columns.Count ? groups[columns[i].Asset].ElementAtOrDefault(columns[i].Index) : null;
            Trades[i].Show(g, s.Error == null, beAtOf, trailOf, slAtOf);
            if (g == null) continue;
            // When the asset has more than one group (e.g. a buy and a sell box), each tile shows
            // only the pendings on its own side.
            var twoBoxes = groups[g.Asset].Count() > 1;
            var warnings = warnOf?.Invoke(g.Asset) ?? new System.Collections.Generic.List<(string, string)>();
            Trades[i].ShowWarnings(warnings);
            // The pendings on this column's asset, on its own side when the asset has two boxes.
            Trades[i].ShowPending(s.Orders.Where(o =>
                TradeGroup.AssetOf(o.Symbol, s.Company) == g.Asset && (!twoBoxes || o.Side == g.Side)));
        }

        Account.Basket = basket;
    }
}
