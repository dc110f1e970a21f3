/*
 * Turns one account's snapshot into the strings and brushes that a bound view shows. Show is the
 * single entry point: it sets the account kind and the company and per-trade risk, then either
 * clears the figures and shows an error or fills in identity, balance, equity, overall take-profit
 * and open P/L. The kind-derived properties are computed from the private kind field and have no
 * setters, so ShowKind raises their change notices itself, and only when the kind actually
 * changes.
 */
using MT5TradeManager.Core;

namespace MT5TradeManager.ViewModels;

public sealed class AccountVM : Observable
{
    string basket = "";
    /// <summary>
    /// BasketVisible is computed from basket and has no setter, so it is raised here or a bound
    /// view would keep the old visibility.
    /// </summary>
    public string Basket { get => basket; set { Set(ref basket, value); Raise(nameof(BasketVisible)); } }
    public System.Windows.Visibility BasketVisible => basket == "" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;


    string company = "";
    public string Company { get => company; set => Set(ref company, value); }

    string ident = "";
    public string Ident { get => ident; set => Set(ref ident, value); }

    System.Windows.Media.Brush identBrush = Palette.Muted;
    public System.Windows.Media.Brush IdentBrush { get => identBrush; set => Set(ref identBrush, value); }

    string balance = "";
    public string Balance { get => balance; set => Set(ref balance, value); }
    string equity = "";
    public string Equity { get => equity; set => Set(ref equity, value); }
    string riskPerTrade = "";
    public string RiskPerTrade { get => riskPerTrade; set => Set(ref riskPerTrade, value); }

    string plCaption = "";
    public string PlCaption { get => plCaption; set => Set(ref plCaption, value); }
    System.Windows.Media.Brush plCaptionBrush = Palette.Muted;
    public System.Windows.Media.Brush PlCaptionBrush { get => plCaptionBrush; set => Set(ref plCaptionBrush, value); }
    string pl = "";
    public string Pl { get => pl; set => Set(ref pl, value); }
    System.Windows.Media.Brush plBrush = Palette.Fg;
    public System.Windows.Media.Brush PlBrush { get => plBrush; set => Set(ref plBrush, value); }

    string overallTp = "";
    public string OverallTp { get => overallTp; set => Set(ref overallTp, value); }
    string overallTpCaption = "Overall TP";
    public string OverallTpCaption { get => overallTpCaption; set => Set(ref overallTpCaption, value); }
    string overallTpTip = "";
    public string OverallTpTip { get => overallTpTip; set => Set(ref overallTpTip, value); }
    System.Windows.Media.Brush overallTpBrush = Palette.Muted;
    public System.Windows.Media.Brush OverallTpBrush { get => overallTpBrush; set => Set(ref overallTpBrush, value); }

    /// <summary>
    /// Example: with 5 open trades, 3 of them with a take-profit, the caption reads "Overall TP (3
    /// of 5)", the value is the sum of those 3 TpUsd amounts, and the tip adds that 2 trades have
    /// no take profit and aren't counted.
    /// </summary>
    void ShowOverallTp(Snapshot s)
    {
        int open = s.Trades.Count;
        var withTp = s.Trades.Where(t => t.TpUsd.HasValue).ToList();
        OverallTpCaption = withTp.Count > 0 && withTp.Count < open
            ? $"Overall TP ({withTp.Count} of {open})" : "Overall TP";

        // The caption is already set before this check, and with no trades it stays plain because
        // withTp is empty.
        if (open == 0) { OverallTp = "—"; OverallTpBrush = Palette.Dim; OverallTpTip = "No open trades on this account."; return; }
        if (withTp.Count == 0)
        { OverallTp = "N/A"; OverallTpBrush = Palette.Muted; OverallTpTip = "None of this account's open trades has a take profit set."; return; }

        // The null-forgiving operator holds because withTp keeps only trades whose TpUsd has a
        // value.
        double sum = withTp.Sum(t => t.TpUsd!.Value);
        OverallTp = Fmt.Money(sum, true);
        // A total below zero means the take-profits would close at a net loss, so it is shown red
        // rather than in the target colour.
        OverallTpBrush = sum < 0 ? Palette.Red : Palette.Target;
        OverallTpTip = "Total profit if every open trade on this account closes at its take profit (in USD)."
                     + (withTp.Count < open ? $"\n{open - withTp.Count} trade{(open - withTp.Count > 1 ? "s have" : " has")} no take profit and {(open - withTp.Count > 1 ? "aren't" : "isn't")} counted." : "");
    }

    /// <summary>
    /// Null means no kind is shown: the text and glyph are empty, the badge brushes fall back to
    /// the demo colours, and KindVisible collapses the badge.
    /// </summary>
    AccountKind? kind;
    public string KindText => kind is null ? "" : kind.Value switch
    {
        AccountKind.Prop => "PROP FIRM",
        AccountKind.Live => "LIVE  ·  PERSONAL",
        AccountKind.Demo => "DEMO",
        _ => ""
    };
    public string KindGlyph => kind is null ? "" : kind.Value switch
    {
        AccountKind.Prop => "♛",
        AccountKind.Live => "●",
        AccountKind.Demo => "◌",
        _ => ""
    };
    public System.Windows.Media.Brush KindFg => kind is null ? Palette.DemoFg : kind.Value switch
    {
        AccountKind.Prop => Palette.PropFg,
        AccountKind.Live => Palette.Green,
        _ => Palette.DemoFg
    };
    public System.Windows.Media.Brush KindBg => kind is null ? Palette.DemoBg : kind.Value switch
    {
        AccountKind.Prop => Palette.PropBg,
        AccountKind.Live => Palette.BuyBg,
        _ => Palette.DemoBg
    };
    public System.Windows.Media.Brush KindBorder => kind is null ? Palette.DemoEdge : kind.Value switch
    {
        AccountKind.Prop => Palette.PropEdge,
        AccountKind.Live => Palette.LiveEdge,
        _ => Palette.DemoEdge
    };

    /// <summary>
    /// Stripe and Tint switch on the nullable value directly, so null lands in the default arm and
    /// gives Transparent; Tint is also transparent for Demo.
    /// </summary>
    public System.Windows.Media.Brush Stripe => kind switch
    {
        AccountKind.Prop => Palette.PropStripe,
        AccountKind.Live => Palette.LiveStripe,
        AccountKind.Demo => Palette.DemoStripe,
        _ => System.Windows.Media.Brushes.Transparent
    };
    public System.Windows.Media.Brush Tint => kind switch
    {
        AccountKind.Prop => Palette.PropTint,
        AccountKind.Live => Palette.LiveTint,
        _ => System.Windows.Media.Brushes.Transparent
    };
    public System.Windows.Visibility KindVisible => kind is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    string kindTip = "";
    public string KindTip { get => kindTip; private set => Set(ref kindTip, value); }

    /// <summary>
    /// KindTip is rebuilt on every call, even when the kind is unchanged, because the chosen flag
    /// alone changes its wording. The early return then skips the eight change notices when nothing
    /// differs.
    /// </summary>
    void ShowKind(AccountKind? k, bool chosen)
    {
        string what = k switch
        {
            AccountKind.Prop => "Prop firm account: the firm's money and its rules.",
            AccountKind.Live => "Personal live account: your own money.",
            AccountKind.Demo => "Demo account: practice money.",
            _ => ""
        };
        KindTip = k is null ? "" : what + (chosen ? "\nSet by you." : "\nWorked out from the broker's name and MT5's account type.") + "\nClick to change.";
        if (kind == k) return;
        kind = k;
        foreach (var n in new[] { nameof(KindText), nameof(KindGlyph), nameof(KindFg), nameof(KindBg), nameof(KindBorder), nameof(Stripe), nameof(Tint), nameof(KindVisible) })
            Raise(n);
    }

    public void Show(Snapshot s, bool stale, LimitState? lim, AccountKind? accountKind = null, bool kindChosen = false)
    {
        // Without a login the kind is cleared whatever accountKind says, so a disconnected card
        // never shows a badge.
        ShowKind(s.Login is null ? null : accountKind, kindChosen);
        Company = s.Company ?? "MT5 terminal";
        // This is empty when there is no limit state or it carries no per-trade risk.
        RiskPerTrade = (lim?.RiskPerTrade is double perTrade) ? Fmt.Money(perTrade) : "";

        if (s.Error is not null)   // connected to nothing, or connected to the wrong account
        {
            // On this path the ident shows the terminal path, the figures are blanked, and the P/L
            // caption carries the error text in amber.
            Ident = s.Path;
            IdentBrush = Palette.Dim;
            Balance = Equity = OverallTp = OverallTpTip = Pl = "";
            PlCaption = s.Error;
            PlCaptionBrush = Palette.Amber;
            return;
        }
        // Example: Currency "EUR" with a known USD rate gives "  ·  EUR→USD"; without one it gives
        // "  ·  EUR (no USD rate)"; USD gives no suffix.
        var currency = s.Currency == "USD" ? "" : s.UsdKnown ? "  ·  " + s.Currency + "→USD" : "  ·  " + s.Currency + " (no USD rate)";
        Ident = $"#{s.Login}  ·  {s.Server}{currency}";
        IdentBrush = Palette.Muted;
        Balance = Fmt.Money(s.Balance);
        Equity = Fmt.Money(s.Equity);
        ShowOverallTp(s);

        // The open P/L is the sum of each trade's USD profit; it is used only when the data is
        // fresh.
        double o = s.Trades.Sum(t => t.ProfitUsd);
        // When stale, the balance, equity and TP from the snapshot still show, but the P/L is
        // blanked and PlBrush keeps its previous colour.
        if (stale)
        {
            PlCaption = "Not updating…";
            PlCaptionBrush = Palette.Amber;
            Pl = "";
        }
        else
        {
            PlCaption = "Open P/L";
            PlCaptionBrush = Palette.Muted;
            Pl = Fmt.Money(o, signed: true);
            PlBrush = Palette.Pl(o);
        }
    }
}
