/*
 * Fills the risk panel from a LimitState: the money at risk if every stop-loss hits, a note chosen
 * by priority, daily and max loss usage as text and bars, and when the limits reset. ShowRules is
 * called separately with news-rule findings and drives its own text, tip and visibility. Block is
 * the shared helper that turns used and limit amounts into a bar fill, a label and a colour.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using MT5TradeManager.Core;

namespace MT5TradeManager.ViewModels;

public sealed class RiskVM : Observable
{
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
    public string Note
    {
        get => note;
        set => Set(ref note, value);
    }
    public Brush NoteBrush
    {
        get => noteBrush;
        set => Set(ref noteBrush, value);
    }
    public string Daily
    {
        get => daily;
        set => Set(ref daily, value);
    }
    public Brush DailyBrush
    {
        get => dailyBrush;
        set => Set(ref dailyBrush, value);
    }
    public string Max
    {
        get => max;
        set => Set(ref max, value);
    }
    public Brush MaxBrush
    {
        get => maxBrush;
        set => Set(ref maxBrush, value);
    }

    public BarVM DailyBar { get; } = new BarVM();
    public BarVM MaxBar { get; } = new BarVM();

    string risk = "", note = "", daily = "", max = "", riskCaption = "Risk at SL";
    Brush riskBrush = Palette.Fg, noteBrush = Palette.Muted, dailyBrush = Palette.Fg, maxBrush = Palette.Fg;
    public void Show(LimitState? lim)
    {
        // A null state means history is still loading: every figure is cleared, both bars are
        // drawn empty, and Note ends up as "Loading history…".
        if (lim is null)
        {
            Risk = Note = Daily = Max = ResetInfo = "";
            DailyBar.Show(0, Palette.Green);
            MaxBar.Show(0, Palette.Green);
            Note = "Loading history…";
            NoteBrush = Palette.Dim;
            return;
        }
        // Values within half a cent of zero print as "$0.00" with the plain brush. Example: -0.004
        // shows "$0.00" in Fg, while -0.005 shows in red.
        Risk = Math.Abs(lim.Risk) < 0.005 ? "$0.00" : Fmt.Money(lim.Risk, signed: true);
        RiskBrush = lim.Risk <= -0.005 ? Palette.Red : lim.Risk >= 0.005 ? Palette.Green : Palette.Fg;
        // A positive risk means the stops sit beyond entry in profit, so the caption says what
        // they lock in.
        RiskCaption = lim.Risk >= 0.005 ? "SL locks in" : "Risk at SL";

        // Only one note shows, in this order: warnings off for the broker, trades without
        // stop-loss, a stop-loss breach of the daily limit before the max limit, then the plain
        // percentage.
        if (lim.Ignored) { Note = "Limit warnings off for this broker"; NoteBrush = Palette.Dim; }
        else if (lim.NoSl > 0) { Note = $"Unlimited: {lim.NoSl} trade{(lim.NoSl > 1 ? "s" : "")} without SL"; NoteBrush = Palette.Amber; }
        else if (lim.SlBreachDaily || lim.SlBreachMax)
        { Note = "SL hits would breach the " + (lim.SlBreachDaily ? "daily" : "max") + " limit"; NoteBrush = Palette.Red; }
        else
        {
            // Example: a risk of -500 on a size of 100000 gives "0.50% of account size". A size of
            // zero shows 0% instead of dividing.
            double pct = lim.Size > 0 ? Math.Abs(lim.Risk) / lim.Size * 100 : 0;
            Note = $"{pct:0.00}% of account size" + (lim.Risk >= 0.005 ? " locked in" : "");
            NoteBrush = Palette.Muted;
        }
        (Daily, DailyBrush) = Block(lim.DailyUsed, lim.DailyAmt, DailyBar, lim.Ignored);
        (Max, MaxBrush) = Block(lim.MaxUsed, lim.MaxAmt, MaxBar, lim.Ignored);
        // ResetWat is appended after a separator only when it is non-empty.
        ResetInfo = lim.ResetWat == "" ? "Resets " + lim.Reset.Describe : "Resets " + lim.Reset.Describe + "  ·  " + lim.ResetWat;
    }

    string resetInfo = "";
    public string ResetInfo
    {
        get => resetInfo;
        set => Set(ref resetInfo, value);
    }

    // The outcome of judging the open book against the account's news rule.
    string rulesText = "";
    public string RulesText
    {
        get => rulesText;
        private set { Set(ref rulesText, value); Raise(nameof(RulesVisible)); }
    }
    string rulesTip = "";
    public string RulesTip
    {
        get => rulesTip;
        private set => Set(ref rulesTip, value);
    }
    Brush rulesBrush = Palette.Muted;
    public Brush RulesBrush
    {
        get => rulesBrush;
        private set => Set(ref rulesBrush, value);
    }
    public System.Windows.Visibility RulesVisible => rulesText == "" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    public void ShowRules(string? profile, System.Collections.Generic.List<RuleFinding> findings)
    {
        // Without a profile, the findings are dropped so the tip falls back to "this account's"
        // wording and RulesText collapses the row.
        if (profile is null) findings = new();
        // Every finding that is not a breach counts as a warning.
        int breaches = findings.Count(f => f.Breach), warnings = findings.Count - breaches;

        if (profile is null) RulesText = "";
        else if (breaches > 0) { RulesText = $"✕  {breaches} rule{(breaches == 1 ? "" : "s")} broken"; RulesBrush = Palette.Red; }
        else if (warnings > 0) { RulesText = $"⚠  {warnings} rule warning{(warnings == 1 ? "" : "s")}"; RulesBrush = Palette.Amber; }
        else { RulesText = "✓  " + profile + " rules kept"; RulesBrush = Palette.Green; }

        // With findings, the tip lists each one on its own line, marked ✕ for a breach or ⚠ for a
        // warning.
        RulesTip = findings.Count == 0
            ? "Checked against " + (profile ?? "this account's") + " news rule."
            : string.Join(Environment.NewLine, findings.Select(f => (f.Breach ? "✕  " : "⚠  ") + f.Text));
    }

    /// <summary>
    /// Example: used 1400 of 2000 gives r 0.7, so the bar fills 70% and the label takes the usage
    /// brush. At 0.69 the label stays Fg, and at 1 or more the text reads BREACHED. A limit of zero
    /// gives r 0, and ignored limits draw a dim bar with Fg text.
    /// </summary>
    static (string, Brush) Block(double used, double amt, BarVM bar, bool ignored)
    {
        double r = amt > 0 ? used / amt : 0;
        var brush = ignored ? Palette.Dim : Palette.Usage(r);
        bar.Show(r, brush);
        return (r >= 1 ? "BREACHED" : Fmt.Money(used, false) + " / " + Fmt.Money(amt, false) + "  ·  " + Fmt.Pct(r),
                (!ignored && r >= Rules.WarnAt) ? brush : Palette.Fg);
    }
}
