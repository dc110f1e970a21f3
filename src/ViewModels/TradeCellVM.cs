/*
 * Holds the display state of one trade tile (one column of an account row) as bindable properties
 * that raise change notifications through Observable's Set and Raise. The row calls Show with the
 * tile's TradeGroup, or null. Show fills the side badge, lots, stop-loss risk, take-profit, profit
 * and the proven BE, SL and trail lines, using per-ticket lookups. For a non-null group the row
 * then calls ShowWarnings and ShowPending. Each Visibility property is derived from a string
 * field, so that string's setter also raises the Visibility name to keep the view in step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MT5TradeManager.Core;

namespace MT5TradeManager.ViewModels;

/// <summary>One box. Hidden entirely when the account has fewer trades than this
/// column.</summary>
public sealed class TradeCellVM : Observable
{
    /// <summary>
    /// Backing fields for the properties below. The strings start as "", so every Visibility
    /// derived from one starts Collapsed until Show fills it.
    /// </summary>
    private bool visible, empty;
    private string symbol = "", side = "", lots = "", riskCaption = "", risk = "";
    private string tpCaption = "", tp = "", pl = "";
    private Brush badgeBg = Palette.BuyBg, badgeFg = Palette.Green;
    private Brush riskBrush = Palette.Fg, tpBrush = Palette.Fg, plBrush = Palette.Fg;
    private string openTip = "", slLevel = "", tpLevel = "", beAt = "";
    /// <summary>The positions inside (hedged groups are several).</summary>
    public List<long> Tickets { get; private set; } = new();
    /// <summary>The asset this tile's trades belong to.</summary>
    public string Asset { get; private set; } = "";
    private string slAt = "";
    private string trail = "";
    private string warnText = "", warnLink = "";
    private Brush warnBrush = Palette.Amber;
    private string pending = "", pendingCaption = "";

    public bool Visible 
    { 
        get => visible; 
        set => Set(ref visible, value); 
    }
    /// <summary>A placeholder for a column with no trade on an account whose
    /// terminal answered.</summary>
    public bool Empty 
    { 
        get => empty; 
        set => Set(ref empty, value); 
    }
    public string Symbol 
    { 
        get => symbol; 
        set => Set(ref symbol, value); 
    }
    public string Side 
    { 
        get => side; 
        set => Set(ref side, value); 
    }
    public string OpenTip 
    { 
        get => openTip; 
        set => Set(ref openTip, value); 
    }
    public Brush BadgeBg 
    { 
        get => badgeBg; 
        set => Set(ref badgeBg, value); 
    }
    public Brush BadgeFg 
    { 
        get => badgeFg; 
        set => Set(ref badgeFg, value); 
    }
    public string Lots 
    { 
        get => lots; 
        set => Set(ref lots, value); 
    }
    public string RiskCaption 
    { 
        get => riskCaption; 
        set => Set(ref riskCaption, value); 
    }
    public string Risk 
    { 
        get => risk; 
        set => Set(ref risk, value); 
    }
    public Brush RiskBrush 
    { 
        get => riskBrush; 
        set => Set(ref riskBrush, value); 
    }
    public string TpCaption 
    { 
        get => tpCaption; 
        set => Set(ref tpCaption, value); 
    }
    public string Tp 
    { 
        get => tp; 
        set => Set(ref tp, value); 
    }
    public Brush TpBrush 
    { 
        get => tpBrush; 
        set => Set(ref tpBrush, value); 
    }
    public string Pl 
    { 
        get => pl; 
        set => Set(ref pl, value); 
    }
    public Brush PlBrush 
    { 
        get => plBrush; 
        set => Set(ref plBrush, value); 
    }
    public string TpLevel 
    { 
        get => tpLevel; 
        set => Set(ref tpLevel, value); 
    }

    public string SlLevel 
    { 
        get => slLevel; 
        set => Set(ref slLevel, value); 
    }
    /// <summary>Proven BE applications: the price the stop was last moved onto, "" = none yet.</summary>
    public string BeAt 
    { 
        get => beAt; 
        // BeAtVisible has no backing field, so it must be raised here whenever beAt changes, or
        // the view would keep the old visibility.
        set { Set(ref beAt, value); Raise(nameof(BeAtVisible)); } }
    
    public Visibility BeAtVisible => beAt == "" ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Proven SL application: "at price → SL price"; "" = not yet proven.</summary>
    public string SlAt
    {
        get => slAt;
        set
        {
            Set(ref slAt, value);
            Raise(nameof(SlAtVisible));
        }
    }
    
    public Visibility SlAtVisible => slAt == "" ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Proven TSL applications: where the stop starts, and the move it waits
    /// for when that is the larger.</summary>
    public string Trail
    {
        get => trail;
        set
        {
            Set(ref trail, value);
            Raise(nameof(TrailVisible));
        }
    }
    
    public Visibility TrailVisible => trail == "" ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>The first warning for this tile's asset, computed by the caller.</summary>
    public string WarnText
    {
        get => warnText;
        set
        {
            Set(ref warnText, value);
            Raise(nameof(WarnVisible));
        }
    }
    
    public string WarnLink 
    { 
        get => warnLink; 
        set => Set(ref warnLink, value); 
    }
    
    public Brush WarnBrush 
    { 
        get => warnBrush; 
        set => Set(ref warnBrush, value); 
    }
    
    public Visibility WarnVisible => warnText == "" ? Visibility.Collapsed : Visibility.Visible;

    public void ShowWarnings(List<(string Text, string Colour)> warnings)
    {
        // With no warnings only WarnText is cleared, which collapses the area; the brush and link
        // keep their old values while hidden. Otherwise the first warning supplies colour and
        // text, and the link counts all of them, e.g. three warnings give "View all 3". WarnText
        // is set last, so brush and link are in place when WarnVisible is raised.
        if (warnings.Count == 0) { WarnText = ""; return; }
        WarnBrush = Palette.FromHex(warnings[0].Colour);
        WarnLink = warnings.Count == 1 ? "View full warning" : $"View all {warnings.Count}";
        WarnText = warnings[0].Text;
    }
    public string Pending
    {
        get => pending;
        set
        {
            Set(ref pending, value);
            Raise(nameof(PendingVisible));
        }
    }
    
    public string PendingCaption 
    { 
        get => pendingCaption; 
        set => Set(ref pendingCaption, value); 
    }
    
    public Visibility PendingVisible => pending == "" ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>The group's resting entry orders, lowest open price first.</summary>
    public void ShowPending(IEnumerable<PendingOrder> orders)
    {
        // Sorting ascending by PriceOpen puts the lowest price first. Each line appends SL or TP
        // only when it is above zero, e.g. Sl 0 with a TP shows only the TP part. An empty
        // sequence gives Pending "" and so collapses the section, even though the caption reads
        // "Pending orders (0)".
        var list = orders.OrderBy(o => o.PriceOpen).ToList();
        PendingCaption = list.Count == 1 ? "Pending order" : $"Pending orders ({list.Count})";
        Pending = string.Join(System.Environment.NewLine, list.Select(o =>
            $"{o.Kind} {Fmt.Num(o.Volume)} @ {Fmt.Price(o.PriceOpen)}" +
            (o.Sl > 0 ? "  ·  SL " + Fmt.Price(o.Sl) : "") +
            (o.Tp > 0 ? "  ·  TP " + Fmt.Price(o.Tp) : "")));
    }

    /// <param name="connected">True when the terminal answered without an error —
    /// an empty column is then shown as "Empty".</param>
    public void Show(TradeGroup? g, bool connected, System.Func<long, double?>? beAtOf = null,
        System.Func<long, (double Dist, double Start)?>? trailOf = null,
        System.Func<long, (double Trigger, double Sl, bool Up)?>? slAtOf = null)
    {
        (double Trigger, double Sl, bool Up)? slApplied =
            g == null || slAtOf == null ? null
                : g.Tickets.Select(slAtOf).FirstOrDefault(x => x != null);

        // The first ticket whose lookup returns a value supplies the text, and null results are
        // skipped. With no group or no lookup the text is "". This runs before the null-group
        // check, so an empty column also clears SlAt.
        SlAt = slApplied == null ? ""
            : $"at {Fmt.Price(slApplied.Value.Trigger)} → SL {Fmt.Price(slApplied.Value.Sl)}";

        Visible = g != null;
        // Empty is true only for a missing group on a connected terminal. When the terminal
        // returned an error, the column shows neither a tile nor the "Empty" placeholder.
        Empty = g == null && connected;
        if (g == null)
        {
            // A hidden tile must not keep the optional lines, asset or tickets of the trade it
            // showed last. The other texts are left as they were because Visible is false.
            BeAt = ""; Trail = ""; Pending = ""; WarnText = ""; Asset = "";
            Tickets = new List<long>();
            return;
        }

        Asset = g.Asset;
        Tickets = g.Tickets;
        (double Dist, double Start)? applied =
            trailOf == null ? null : g.Tickets.Select(trailOf).FirstOrDefault(x => x != null);

        // Only the distance is shown unless Start exceeds Dist. For example, Dist 20 with
        // Start 50 gives the distance, " after +" and the start; Dist 50 with Start 20
        // gives the distance alone. As with SlAt, the first ticket with a value wins.
        Trail = applied == null ? ""
            : applied.Value.Start > applied.Value.Dist
                ? Fmt.Price(applied.Value.Dist) + " after +" + Fmt.Price(applied.Value.Start)
                : Fmt.Price(applied.Value.Dist);

        // OfType drops tickets with no BE price, and Distinct then sorting collapses duplicates. A
        // hedged group moved to one price shows that price; moves to two or more prices show
        // lowest – highest.
        var applications = beAtOf == null ? new List<double>()
            : g.Tickets.Select(beAtOf).OfType<double>().Distinct().OrderBy(p => p).ToList();

        BeAt = applications.Count == 0 ? ""
            : applications.Count == 1 ? Fmt.Price(applications[0])
            : Fmt.Price(applications[0]) + " – " + Fmt.Price(applications[^1]);

        Symbol = g.Symbol;
        Side = g.Side;
        OpenTip = $"Open this trade: bring this account's MT5 up showing the {g.Symbol} chart";
        // Any side other than "BUY" gets the sell colours.
        BadgeBg = g.Side == "BUY" ? Palette.BuyBg : Palette.SellBg;
        BadgeFg = g.Side == "BUY" ? Palette.Green : Palette.Red;
        // The position count is prefixed only when the group holds more than one position, e.g. "3
        // positions · 0.3 lots".
        Lots = g.Count > 1 ? $"{g.Count} positions  ·  {Fmt.Num(g.Volume)} lots" : $"{Fmt.Num(g.Volume)} lots";
        // Order of precedence: any position without a stop wins, shown in amber as "NOT SET" when
        // all lack one or e.g. "NOT SET on 1 of 3". Next, a null SlUsd gives "n/a". A non-negative
        // SlUsd is profit the stop locks in (green), and a negative one is the maximum loss (red).
        if (g.NoSl > 0)
        {
            var warn = g.NoSl == g.Count ? "NOT SET" : $"NOT SET on {g.NoSl} of {g.Count}";
            RiskCaption = "Stop loss"; Risk = warn; RiskBrush = Palette.Amber;
        }
        else if (g.SlUsd is null) { RiskCaption = "Max loss"; Risk = "n/a"; RiskBrush = Palette.Muted; }
        else if (g.SlUsd >= 0) { RiskCaption = "SL locks in"; Risk = Fmt.Money(g.SlUsd, true); RiskBrush = Palette.Green; }
        else { RiskCaption = "Max loss"; Risk = Fmt.Money(g.SlUsd, true); RiskBrush = Palette.Red; }

        // The count is added only when some but not all positions have a TP, e.g. 2 of 3; with
        // none or all the caption stays plain.
        TpCaption = g.TpSet > 0 && g.TpSet < g.Count ? $"Take profit ({g.TpSet} of {g.Count})" : "Take profit";
        if (g.TpUsd is not null)
        {
            Tp = Fmt.Money(g.TpUsd, true);
            TpBrush = Palette.Pl(g.TpUsd.Value);
        }
        else
        {
            Tp = "N/A"; TpBrush = Palette.Muted;
        }

        Pl = Fmt.Money(g.ProfitUsd, true);
        PlBrush = Palette.Pl(g.ProfitUsd);
        // An empty level string from the group is shown as "N/A".
        SlLevel = g.SlLevel == "" ? "N/A" : g.SlLevel;
        TpLevel = g.TpLevel == "" ? "N/A" : g.TpLevel;
    }
}
